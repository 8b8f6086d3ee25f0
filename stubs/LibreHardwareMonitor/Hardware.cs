// Stand-in for LibreHardwareMonitorLib, which the package registry does not serve.
// Only the members that ObtaLia's AdvancedHardwareReader calls. It reads the sensors that Linux exposes under
// /sys/class/hwmon (or under the folder named by the environment variable LHM_HWMON_ROOT): temperatures, fans
// and power, with their labels. On Windows it finds no sensors, and the client reports SENSOR_YOK.
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }

public enum SensorType { Temperature, Fan, Load, Power }

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IParameter;

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    Identifier Identifier { get; }
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
}

public sealed class Identifier(string value)
{
    public override string ToString() => value;
}

public sealed class Computer : IComputer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    /// <summary>
    /// IsMemoryEnabled, IsControllerEnabled, IsNetworkEnabled and IsPowerMonitorEnabled are never
    /// read in this stub, so setting them adds no hardware, unlike LibreHardwareMonitor, where each
    /// enables its own group of devices.
    /// </summary>
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsPowerMonitorEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>
    /// In this stub, Open only scans hwmon folders and keeps those that have at least one temp, fan
    /// or power input of an enabled type; it adds nothing when the root folder is absent.
    /// LibreHardwareMonitor on Windows instead detects the machine's hardware itself.
    /// </summary>
    public void Open()
    {
        var root = Environment.GetEnvironmentVariable("LHM_HWMON_ROOT") ?? "/sys/class/hwmon";
        if (!Directory.Exists(root))
        {
            return;
        }

        foreach (var folder in Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
        {
            var hardware = new HwmonHardware(folder);
            if (IsEnabled(hardware.HardwareType) && hardware.Sensors.Length > 0)
            {
                _hardware.Add(hardware);
            }
        }
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware)
        {
            hardware.Accept(visitor);
        }
    }

    private bool IsEnabled(HardwareType type) => type switch
    {
        HardwareType.Cpu => IsCpuEnabled,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => IsGpuEnabled,
        HardwareType.Storage => IsStorageEnabled,
        _ => IsMotherboardEnabled
    };
}

internal sealed partial class HwmonHardware : IHardware
{
    public HwmonHardware(string folder)
    {
        var nameFile = Path.Combine(folder, "name");
        Name = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : Path.GetFileName(folder);
        HardwareType = Name.ToLowerInvariant() switch
        {
            "coretemp" or "k10temp" or "zenpower" or "cpu_thermal" => HardwareType.Cpu,
            "nouveau" or "nvidia" => HardwareType.GpuNvidia,
            "amdgpu" or "radeon" => HardwareType.GpuAmd,
            "i915" or "xe" => HardwareType.GpuIntel,
            "nvme" or "drivetemp" => HardwareType.Storage,
            _ => HardwareType.Motherboard
        };

        Sensors = Directory.EnumerateFiles(folder)
            .Select(path => SensorInput().Match(Path.GetFileName(path)))
            .Where(match => match.Success)
            .Select(match => new HwmonSensor(folder, match.Groups[1].Value, int.Parse(match.Groups[2].Value)))
            .OrderBy(sensor => sensor.SensorType)
            .ThenBy(sensor => sensor.Index)
            .ToArray<ISensor>();
    }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; } = [];

    public void Update()
    {
        foreach (HwmonSensor sensor in Sensors)
        {
            sensor.Update();
        }
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    [GeneratedRegex(@"^(temp|fan|power)(\d+)_input$")]
    private static partial Regex SensorInput();
}

internal sealed class HwmonSensor : ISensor
{
    private readonly string _inputFile;
    private readonly double _scale;

    public HwmonSensor(string folder, string prefix, int index)
    {
        Index = index;
        _inputFile = Path.Combine(folder, $"{prefix}{index}_input");
        (SensorType, _scale, var defaultName) = prefix switch
        {
            "temp" => (SensorType.Temperature, 1000d, "Temperature"),
            "fan" => (SensorType.Fan, 1d, "Fan"),
            _ => (SensorType.Power, 1_000_000d, "Power")
        };

        var labelFile = Path.Combine(folder, $"{prefix}{index}_label");
        var label = File.Exists(labelFile) ? File.ReadAllText(labelFile).Trim() : string.Empty;
        Name = label.Length > 0 ? label : $"{defaultName} #{index}";
        Identifier = new Identifier($"/{Path.GetFileName(folder)}/{SensorType.ToString().ToLowerInvariant()}/{index}");
    }

    public int Index { get; }
    public Identifier Identifier { get; }
    public string Name { get; }
    public SensorType SensorType { get; }
    public float? Value { get; private set; }
    public float? Min { get; private set; }
    public float? Max { get; private set; }

    public void Update()
    {
        try
        {
            Value = (float)(double.Parse(File.ReadAllText(_inputFile).Trim()) / _scale);
            Min = Math.Min(Min ?? Value.Value, Value.Value);
            Max = Math.Max(Max ?? Value.Value, Value.Value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Value = null;
        }
    }
}
