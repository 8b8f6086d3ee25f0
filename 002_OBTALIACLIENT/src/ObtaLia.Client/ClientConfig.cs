/*
 * Holds the local client settings and a few small state records, and turns the license fields of a
 * settings object into an evaluated license state. ClientLicenseState.FromConfig reads
 * LicenseEnabled, LicenseExpiresUtc and LicenseMessage from a ClientConfig at a supplied or
 * current UTC time. Fingerprint then gives a string that changes whenever any reported license
 * field changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaLia.Client;


/// <summary>
/// Yerel istemci ayarları.
/// </summary>
public sealed class ClientConfig
{
    public string ServerUrl { get; set; } = "https://takip.example";
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceToken { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string DeviceName { get; set; } = Environment.MachineName;
    public string Location { get; set; } = string.Empty;
    public string LicenseNumber { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = "0500 000 00 00";
    public string AboutCopyrightText { get; set; } = "© 2026 MELNELIN COMPUTER CAFE. MELNELIN Performans Takip ve Bilgisayar Sağlık Merkezi yazılımının kaynak kodu, arayüzü, veri işleme yapısı ve tüm kullanım hakları MELNELIN COMPUTER CAFE'ye aittir. Yazılımın izinsiz kopyalanması, çoğaltılması, dağıtılması, değiştirilmesi, tersine mühendislik uygulanması, üçüncü kişilere devredilmesi veya ticari amaçla kullanılması yasaktır. Tüm hakları saklıdır.";
    public int SampleSeconds { get; set; } = 4;
    public int UploadSeconds { get; set; } = 3600;
    public int StatusSeconds { get; set; } = 30;
    public int SettingsSeconds { get; set; } = 30;
    public int UpdateCheckSeconds { get; set; } = 600;
    public bool AutoUpdateEnabled { get; set; } = true;
    public string AdvancedSensorsMode { get; set; } = "auto";
    public string PumpSensorId { get; set; } = string.Empty;
    public string RadiatorFanSensorId { get; set; } = string.Empty;
    public string CoolantSensorId { get; set; } = string.Empty;
    public string GpuHotSpotSensorId { get; set; } = string.Empty;
    public double CpuWarningC { get; set; } = 80;
    public double CpuCriticalC { get; set; } = 90;
    public double GpuWarningC { get; set; } = 82;
    public double GpuCriticalC { get; set; } = 92;
    /// <summary>
    /// The collection expression gives each new ClientConfig its own array, so changing one
    /// instance's targets does not affect another's.
    /// </summary>
    public string[] PingTargets { get; set; } = ["1.1.1.1", "8.8.8.8"];

    public bool LicenseEnabled { get; set; }
    /// <summary>
    /// A null expiry makes FromConfig report an unassigned license even when LicenseEnabled is
    /// true.
    /// </summary>
    public DateTimeOffset? LicenseExpiresUtc { get; set; }
    public string LicenseMessage { get; set; } = string.Empty;
}


/// <summary>
/// Init-only properties, so values are fixed once the object initializer runs.
/// </summary>
public sealed class ClientProfileState
{
    public string CustomerName { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string LicenseNumber { get; init; } = string.Empty;
    public string ContactPhone { get; init; } = string.Empty;
    public string AboutCopyrightText { get; init; } = string.Empty;
}

public sealed class UiRuntimeState
{
    public bool Visible { get; set; } = true;
    public string? LastCommandId { get; set; }
    public string ChangedBy { get; set; } = "startup";
    /// <summary>
    /// The default is taken when the instance is created, not when it is serialized.
    /// </summary>
    public DateTimeOffset ChangedUtc { get; set; } = DateTimeOffset.UtcNow;
    public double? WindowTop { get; set; }
}

public sealed class ClientLicenseState
{
    public bool Enabled { get; init; }
    public bool IsLocked { get; init; }
    public string Status { get; init; } = "SURESIZ";
    public DateTimeOffset? ExpiresUtc { get; init; }
    public int? RemainingDays { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset EvaluatedUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// The optional authoritativeUtc lets a caller pass a time from another clock; without it, the
    /// machine's UtcNow is used.
    /// </summary>
    public static ClientLicenseState FromConfig(ClientConfig config, DateTimeOffset? authoritativeUtc = null)
    {
        var now = authoritativeUtc ?? DateTimeOffset.UtcNow;
        // Both an enabled flag and an expiry are needed for a timed license; otherwise the result
        // is unlocked with no expiry or day count.
        if (!config.LicenseEnabled || config.LicenseExpiresUtc is null)
        {
            return new ClientLicenseState
            {
                Enabled = false,
                IsLocked = false,
                Status = "SURESIZ",
                Message = "Süreli lisans atanmadı.",
                EvaluatedUtc = now
            };
        }

        var expires = config.LicenseExpiresUtc.Value;
        var remaining = expires - now;
        // A remaining time of exactly zero already counts as expired and locks.
        var expired = remaining <= TimeSpan.Zero;
        // Partial days round up: 2.1 days left gives 3, and a few minutes left still gives 1; once
        // expired the count is 0.
        var days = expired ? 0 : Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        // The 14-day boundary is inclusive: 13.5 days rounds to 14 and gives YAKLASIYOR, while
        // 14.2 rounds to 15 and gives AKTIF.
        var status = expired ? "SURESI_DOLDU" : days <= 14 ? "YAKLASIYOR" : "AKTIF";
        // An expired license always gets the fixed lock text, and a custom LicenseMessage is
        // ignored then; otherwise a blank custom message falls back to text showing the expiry in
        // local time.
        var message = expired
            ? "PC KRİTİK DURUMDA — BAKIM ZAMANI GEÇMİŞTİR."
            : !string.IsNullOrWhiteSpace(config.LicenseMessage) ? config.LicenseMessage : $"MELNELIN bakım lisansı {expires.LocalDateTime:dd.MM.yyyy HH:mm} tarihine kadar aktiftir.";
        return new ClientLicenseState
        {
            Enabled = true,
            IsLocked = expired,
            Status = status,
            ExpiresUtc = expires,
            RemainingDays = days,
            Message = message,
            EvaluatedUtc = now
        };
    }

    /// <summary>
    /// EvaluatedUtc is left out, so two evaluations with the same outcome match; a null expiry adds
    /// an empty field.
    /// </summary>
    public string Fingerprint => $"{Enabled}|{IsLocked}|{Status}|{ExpiresUtc:O}|{RemainingDays}|{Message}";
}
