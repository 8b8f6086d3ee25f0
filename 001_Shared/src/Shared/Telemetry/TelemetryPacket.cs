/*
 * Holds one full measurement report from the agent for a device at ObservedUtc: CPU, GPU, RAM,
 * logical and physical disks, health score, network speed, uptime and crash counts, advanced
 * cooling sensors, per-application usage and panel state. Nested lists reuse DiskSnapshot,
 * PhysicalDiskHealthSnapshot, RawAdvancedSensorReading and ApplicationUsageAggregate. They start
 * empty, so a new packet never has a null list. Nullable readings keep a missing sensor value
 * apart from a real zero, while plain numeric fields default to 0.
 */
namespace ObtaLia.Shared;

/// <summary>
/// Agent'ın ölçtüğü standart sistem bilgileri.
/// </summary>
public sealed class TelemetryPacket
{
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset ObservedUtc { get; set; } = DateTimeOffset.UtcNow;

    // CPU
    public double? CpuLoadPercent { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? CpuClockMhz { get; set; }
    public string CpuName { get; set; } = string.Empty;
    /// <summary>CPU sıcaklığının hangi kaynaktan okunduğunu belirtir.</summary>
    public string CpuTemperatureSource { get; set; } = string.Empty;

    // GPU
    public double? GpuLoadPercent { get; set; }
    public double? GpuTemperatureC { get; set; }
    public string GpuName { get; set; } = string.Empty;
    /// <summary>GPU sıcaklığının hangi kaynaktan okunduğunu belirtir.</summary>
    public string GpuTemperatureSource { get; set; } = string.Empty;

    // RAM
    public ulong RamTotalBytes { get; set; }
    /// <summary>
    /// These are unsigned byte counts, and used over total gives the RAM usage share; for example,
    /// 8 GiB used of 16 GiB is 50%.
    /// </summary>
    public ulong RamUsedBytes { get; set; }
    public int? RamSpeedMhz { get; set; }

    // Disk
    public List<DiskSnapshot> Disks { get; set; } = [];

    // Fiziksel disk sağlığı
    public List<PhysicalDiskHealthSnapshot> PhysicalDisks { get; set; } = [];
    /// <summary>
    /// Disk health starts in a waiting state, with no message, no scan time and a 60-minute scan
    /// interval, until a scan result is set.
    /// </summary>
    public string DiskHealthStatus { get; set; } = "BEKLENİYOR";
    public string DiskHealthMessage { get; set; } = string.Empty;
    public DateTimeOffset? DiskHealthScanUtc { get; set; }
    public bool DiskHealthScanInProgress { get; set; }
    public int DiskHealthScanIntervalMinutes { get; set; } = 60;
    /// <summary>
    /// A fresh packet reports the best health: a score of 100 with the matching label and a normal
    /// overall status.
    /// </summary>
    public int HealthScore { get; set; } = 100;
    public string HealthLabel { get; set; } = "MÜKEMMEL";
    public string OverallStatus { get; set; } = "NORMAL";

    // Ağ
    public double DownloadMbps { get; set; }
    public double UploadMbps { get; set; }

    // Sistem Uyanıklığı
    /// <summary>Şu anki açık kalma süresi (saniye).</summary>
    public long SystemUptimeSeconds { get; set; }
    /// <summary>Son boot tamamlanma süresi.</summary>
    public double? LastBootDurationSeconds { get; set; }
    /// <summary>Son 7 gündeki beklenmedik kapanma sayısı.</summary>
    public int UnexpectedShutdowns7Days { get; set; }
    /// <summary>Son 7 gündeki mavi ekran sayısı.</summary>
    public int BlueScreens7Days { get; set; }
    /// <summary>Son BSOD olayının zamanı.</summary>
    public DateTimeOffset? LastBlueScreenUtc { get; set; }

    // İleri Soğutma Sensörleri
    public bool AdvancedSensorsAvailable { get; set; }
    /// <summary>
    /// This status literal is spelled without the dotted capital İ used in DiskHealthStatus, and so
    /// is CoolingType's default, so string checks must match each spelling exactly.
    /// </summary>
    public string AdvancedSensorStatus { get; set; } = "BEKLENIYOR";
    public string AdvancedSensorMessage { get; set; } = string.Empty;
    public int AdvancedSensorCount { get; set; }
    public double? PumpRpm { get; set; }
    public double? RadiatorFanRpm { get; set; }
    public double? MaximumFanRpm { get; set; }
    public double? CoolantTemperatureC { get; set; }
    public double? GpuHotSpotTemperatureC { get; set; }
    public double? GpuMemoryTemperatureC { get; set; }
    public double? VrmTemperatureC { get; set; }
    public double? MotherboardTemperatureC { get; set; }
    public double? CpuPackagePowerW { get; set; }
    public string CoolingType { get; set; } = "BILINMIYOR";
    public string PumpSensorName { get; set; } = string.Empty;
    public string RadiatorFanSensorName { get; set; } = string.Empty;
    public string MaximumFanSensorName { get; set; } = string.Empty;
    public string CoolantSensorName { get; set; } = string.Empty;
    public bool CoolingAlert { get; set; }
    public string CoolingAlertMessage { get; set; } = string.Empty;
    /// <summary>
    /// Raw sensor readings stay in the packet beside the chosen values. The Selected ids parallel
    /// the sensor id fields of DeviceSettingsResponse.
    /// </summary>
    public List<RawAdvancedSensorReading> RawAdvancedSensors { get; set; } = [];
    public string SelectedPumpSensorId { get; set; } = string.Empty;
    public string SelectedRadiatorFanSensorId { get; set; } = string.Empty;
    public string SelectedCoolantSensorId { get; set; } = string.Empty;
    public string SelectedGpuHotSpotSensorId { get; set; } = string.Empty;
    public DateTimeOffset? AdvancedSensorScanUtc { get; set; }

    // Uygulama Kullanım Süresi
    public List<ApplicationUsageAggregate> ApplicationUsage { get; set; } = [];

    // Yönetim
    public string AgentVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Defaults to a visible panel changed at startup, whereas StatusPacket defaults to a hidden
    /// panel with an unknown source.
    /// </summary>
    public bool PanelVisible { get; set; } = true;
    public string PanelChangeSource { get; set; } = "startup";
}
