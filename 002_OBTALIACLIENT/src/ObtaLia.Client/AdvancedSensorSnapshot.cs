/*
 * Record that carries the result of one advanced sensor scan: availability and status text,
 * detected cooling readings, GPU and board temperatures, a cooling alert, the scan time and the
 * raw readings. All properties are init-only, so a snapshot is filled in through an object
 * initializer, and any property left unset keeps its default.
 */
using ObtaLia.Shared;
using LibreHardwareMonitor.Hardware;
using System.Text.Json;

namespace ObtaLia.Client;

internal sealed record AdvancedSensorSnapshot
{
    public bool Available { get; init; }
    /// <summary>
    /// Status starts at a fixed label rather than empty, so a snapshot built without one still
    /// shows a status text.
    /// </summary>
    public string Status { get; init; } = "BEKLENIYOR";
    public string Message { get; init; } = string.Empty;

    public int SensorCount { get; init; }
    public string CoolingType { get; init; } = "BILINMIYOR";

    /// <summary>
    /// Readings are nullable, so a missing value stays null and is not mistaken for a real 0 RPM.
    /// </summary>
    public double? PumpRpm { get; init; }
    public string PumpSensorName { get; init; } = string.Empty;

    public double? RadiatorFanRpm { get; init; }
    public string RadiatorFanSensorName { get; init; } = string.Empty;

    public double? MaximumFanRpm { get; init; }
    public string MaximumFanSensorName { get; init; } = string.Empty;

    public double? CoolantTemperatureC { get; init; }
    public string CoolantSensorName { get; init; } = string.Empty;

    public double? GpuHotSpotTemperatureC { get; init; }

    public double? GpuMemoryTemperatureC { get; init; }
    public double? GpuCoreTemperatureC { get; init; }
    public double? GpuCoreLoadPercent { get; init; }
    public double? VrmTemperatureC { get; init; }
    public double? MotherboardTemperatureC { get; init; }
    public double? CpuPackagePowerW { get; init; }

    public bool CoolingAlert { get; init; }
    public string CoolingAlertMessage { get; init; } = string.Empty;
    public DateTimeOffset? ScanUtc { get; init; }
    /// <summary>
    /// The list is created for each instance, so every snapshot starts with its own empty
    /// collection instead of null.
    /// </summary>
    public List<RawAdvancedSensorReading> RawSensors { get; init; } = new();

    public string SelectedPumpSensorId { get; init; } = string.Empty;
    public string SelectedRadiatorFanSensorId { get; init; } = string.Empty;
    public string SelectedCoolantSensorId { get; init; } = string.Empty;
    public string SelectedGpuHotSpotSensorId { get; init; } = string.Empty;

    /// <summary>
    /// Available stays false and every reading stays null, so only Status and Message set this
    /// disabled snapshot apart from a fresh default one.
    /// </summary>
    public static AdvancedSensorSnapshot Off() => new()
    {
        Status = "KAPALI",
        Message = "Gelişmiş sensör takibi Server ayarından kapalı. Ham tarama düğmesi geçici olarak yine tarama yapabilir."
    };
}
