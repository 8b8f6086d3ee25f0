/*
 * Carries per-device settings between server and clients as plain data with no behavior.
 * DeviceSettingsResponse holds the full picture: identity, temperature offsets, upload interval,
 * maintenance and health fields, advanced sensor selections, license state and server timestamps.
 * UpdateDeviceSettingsRequest carries only the editable subset and leaves out the identity and
 * license fields. UpdateAllDeviceSettingsRequest carries a single interval to apply to every
 * computer. The response states the interval in seconds, while both requests state it in minutes.
 */
namespace ObtaLia.Shared;

/// <summary>
/// Cihaz ayarları API cevabı.
/// </summary>
public sealed class DeviceSettingsResponse
{
    public string CustomerName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string LicenseNumber { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = "0500 000 00 00";
    public string AboutCopyrightText { get; set; } =
        "© 2026 DEMO YAZILIM LTD. MELNELIN Performans Takip ve Bilgisayar Sağlık Merkezi yazılımının kaynak kodu, arayüzü, veri işleme yapısı ve tüm kullanım hakları DEMO YAZILIM LTD'ye aittir. Yazılımın izinsiz kopyalanması, çoğaltılması, dağıtılması, değiştirilmesi, tersine mühendislik uygulanması, üçüncü kişilere devredilmesi veya ticari amaçla kullanılması yasaktır. Tüm hakları saklıdır.";
    public double CpuTemperatureOffsetC { get; set; }
    public double GpuTemperatureOffsetC { get; set; }
    /// <summary>
    /// The default of 3600 seconds is one hour, the same span as the requests' default of 60
    /// minutes (60 × 60 = 3600).
    /// </summary>
    public int UploadIntervalSeconds { get; set; } = 3600;
    public DateTimeOffset? LastMaintenanceDate { get; set; }
    public DateTimeOffset? NextMaintenanceDate { get; set; }
    public string MaintenanceActions { get; set; } = string.Empty;
    public string MaintenanceNote { get; set; } = string.Empty;
    public string HealthMessage { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an unset override stays distinct from an override of 0.
    /// </summary>
    public int? HealthScoreOverride { get; set; }
    public string AdvancedSensorsMode { get; set; } = "auto";
    public string PumpSensorId { get; set; } = string.Empty;
    public string RadiatorFanSensorId { get; set; } = string.Empty;
    public string CoolantSensorId { get; set; } = string.Empty;
    public string GpuHotSpotSensorId { get; set; } = string.Empty;
    /// <summary>
    /// The license is off by default, with no expiry, no remaining day count and the fixed status
    /// text below.
    /// </summary>
    public bool LicenseEnabled { get; set; } = false;
    public DateTimeOffset? LicenseExpiresUtc { get; set; }
    public int? LicenseRemainingDays { get; set; }
    public string LicenseStatus { get; set; } = "SURESIZ";
    public string LicenseMessage { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps default to the moment the instance is created, in UTC, unless a caller
    /// overwrites them.
    /// </summary>
    public DateTimeOffset ServerUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Ayar güncelleme isteği.
/// </summary>
public sealed class UpdateDeviceSettingsRequest
{
    public double CpuTemperatureOffsetC { get; set; }
    public double GpuTemperatureOffsetC { get; set; }
    public string MaintenanceActions { get; set; } = string.Empty;
    public string MaintenanceNote { get; set; } = string.Empty;
    public string HealthMessage { get; set; } = string.Empty;
    public string AdvancedSensorsMode { get; set; } = "auto";
    public string PumpSensorId { get; set; } = string.Empty;
    public string RadiatorFanSensorId { get; set; } = string.Empty;
    public string CoolantSensorId { get; set; } = string.Empty;
    public string GpuHotSpotSensorId { get; set; } = string.Empty;
    public DateTimeOffset? LastMaintenanceDate { get; set; }
    public DateTimeOffset? NextMaintenanceDate { get; set; }
    public int? HealthScoreOverride { get; set; }
    /// <summary>
    /// This is in minutes, not seconds, so a value copied into the response's UploadIntervalSeconds
    /// needs multiplying by 60.
    /// </summary>
    public int UploadIntervalMinutes { get; set; } = 60;
}

/// <summary>
/// Tüm bilgisayarlara aynı veri gönderim aralığını uygulama isteği.
/// </summary>
public sealed class UpdateAllDeviceSettingsRequest
{
    public int UploadIntervalMinutes { get; set; } = 60;
}
