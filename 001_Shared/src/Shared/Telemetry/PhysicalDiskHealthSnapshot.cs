/*
 * Describes one physical drive: its identity, media and bus type, health status, SMART figures,
 * error counters and worst latencies. Text fields that describe state start at a fixed
 * placeholder. The numeric readings are nullable, so a counter the drive does not report stays
 * null instead of reading as zero.
 */
namespace ObtaLia.Shared;

/// <summary>
/// Fiziksel disk sağlık özeti.
/// </summary>
public sealed class PhysicalDiskHealthSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string FirmwareVersion { get; set; } = string.Empty;
    /// <summary>
    /// The same placeholder text is the default for MediaType, BusType and HealthStatus.
    /// </summary>
    public string MediaType { get; set; } = "BİLİNMİYOR";
    public string BusType { get; set; } = "BİLİNMİYOR";
    public bool IsVirtual { get; set; }
    public string HealthStatus { get; set; } = "BİLİNMİYOR";
    public string OperationalStatus { get; set; } = string.Empty;
    public bool SmartSupported { get; set; }
    public double? TemperatureC { get; set; }
    public double? WearPercent { get; set; }
    public double? RemainingLifePercent { get; set; }
    public long? PowerOnHours { get; set; }
    public long? ReadErrorsTotal { get; set; }
    public long? ReadErrorsUncorrected { get; set; }
    public long? WriteErrorsTotal { get; set; }
    public long? WriteErrorsUncorrected { get; set; }
    public long? ReadLatencyMaxMs { get; set; }
    public long? WriteLatencyMaxMs { get; set; }
    public long? FlushLatencyMaxMs { get; set; }
    public string Source { get; set; } = string.Empty;
}
