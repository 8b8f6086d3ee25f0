namespace ObtaLia.Shared;

/// <summary>
/// Tek bir disk bölümünün anlık kullanım bilgisi.
/// </summary>
public sealed record DiskSnapshot(
    string Name,
    long TotalBytes,
    long FreeBytes,
    double UsedPercent);
