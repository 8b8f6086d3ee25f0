/*
 * Holds one hardware sensor reading using only strings and nullable doubles, with no types from
 * the hardware library; Value, Minimum and Maximum are null when the sensor gave no number.
 */
namespace ObtaLia.Shared;

/// <summary>
/// LibreHardwareMonitor'dan okunan tek bir ham sensör değeri.
/// </summary>
public sealed class RawAdvancedSensorReading
{
    public string Id { get; set; } = string.Empty;
    public string HardwareName { get; set; } = string.Empty;
    public string HardwareType { get; set; } = string.Empty;
    public string SensorName { get; set; } = string.Empty;
    public string SensorType { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double? Value { get; set; }
    public double? Minimum { get; set; }
    public double? Maximum { get; set; }
}
