namespace ObtaLia.Shared;

/// <summary>
/// Gösterge panelinin hafif durum bildirimi.
/// </summary>
public sealed class StatusPacket
{
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset ObservedUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool PanelVisible { get; set; }
    public string PanelChangeSource { get; set; } = "unknown";
    /// <summary>
    /// Same "1.0.0" default as TelemetryPacket.AgentVersion.
    /// </summary>
    public string AgentVersion { get; set; } = "1.0.0";
}

/// <summary>
/// Cihaz kayıt API cevabı.
/// </summary>
public sealed record RegisterResponse(
    string DeviceId,
    string DeviceToken,
    string CustomerName,
    string DeviceName,
    string LicenseNumber);

/// <summary>
/// Agent → Server komut cevabı.
/// </summary>
public sealed class CommandAckRequest
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Uzaktan panel göster/gizle komutu.
/// </summary>
public sealed class VisibilityCommandRequest
{
    public bool Visible { get; set; }
}

/// <summary>
/// Uzak müdahale bildirimini okunmuş olarak işaretleme isteği.
/// </summary>
public sealed class NotificationReadRequest
{
    /// <summary>
    /// Defaults to the moment the request is built when not supplied.
    /// </summary>
    public DateTimeOffset ReadUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Server → Agent bekleyen komut ("visibility" veya "notification").
/// </summary>
public sealed class ClientCommand
{
    /// <summary>
    /// Each new command gets a fresh id of 32 hex digits without hyphens, unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = string.Empty;
    public VisibilityCommandRequest? Visibility { get; set; }
    public CustomerNotificationPayload? Notification { get; set; }
}
