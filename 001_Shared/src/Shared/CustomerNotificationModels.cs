/*
 * Describes customer notifications in two forms: the payload a server command delivers, and the
 * stored inbox entry. The inbox entry drops OpenPanel and adds a creation time, which defaults to
 * the current UTC time, and a read time, which stays null until the entry is marked read.
 */
namespace ObtaLia.Shared;

/// <summary>
/// Server'dan gelen uzak müdahale bildirimi.
/// </summary>
public sealed class CustomerNotificationPayload
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public bool OpenPanel { get; set; }
}

/// <summary>
/// Bildirim kutusunda listelenen bildirim.
/// </summary>
public sealed class CustomerNotificationHistoryItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ReadUtc { get; set; }
}
