/*
 * Exercises the sensor readers on sensor data written to disk in the Linux hwmon layout.
 * HwmonFolder creates a temporary folder, points LHM_HWMON_ROOT at it for the whole process, and
 * writes one value per file, so a test can change a reading between two reads. Temperature files
 * hold millidegrees, so "95000" is read as 95 °C. Classes that set this environment variable share
 * the "hwmon" collection, which keeps xUnit from running them in parallel. The disk health test
 * reads no hwmon data and stays outside that collection.
 */
namespace ObtaLia.Client.Tests;

/// <summary>Writes a hwmon folder and points the LibreHardwareMonitor stand-in at it (LHM_HWMON_ROOT).</summary>
public sealed class HwmonFolder : IDisposable
{
    /// <summary>
    /// Captured when the instance is created so Dispose can restore it, including a null that
    /// removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("LHM_HWMON_ROOT");

    public HwmonFolder()
    {
        // Root is a property initializer, so the folder already exists when this runs.
        Environment.SetEnvironmentVariable("LHM_HWMON_ROOT", Root);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("obtalia-hwmon-").FullName;

    public void Write(string device, string file, string value)
    {
        Directory.CreateDirectory(Path.Combine(Root, device));
        // Each value ends in a newline, as hwmon sysfs files do.
        File.WriteAllText(Path.Combine(Root, device, file), value + "\n");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LHM_HWMON_ROOT", _previous);
        // Deletes everything written, including any extra device folders.
        Directory.Delete(Root, recursive: true);
    }
}

[Collection("hwmon")]
public sealed class HardwareReaderTests
{
    [Fact]
    public void ThresholdsMoveScoreLabelAndStatus()
    {
        using var hwmon = new HwmonFolder();
        hwmon.Write("hwmon0", "name", "coretemp");
        hwmon.Write("hwmon0", "temp1_input", "95000");
        hwmon.Write("hwmon0", "temp1_label", "Package id 0");
        // LibreHardwareMonitor also lists an Intel core's distance to TjMax as a CPU temperature; it is not one.
        hwmon.Write("hwmon0", "temp2_input", "5000");
        hwmon.Write("hwmon0", "temp2_label", "CPU Core #1 Distance to TjMax");
        using var reader = new HardwareReader();

        // Each call changes only the thresholds; the sensor files stay the same.
        TelemetryPacketSummary Read(double warning, double critical)
        {
            var packet = reader.Read("pc", new ClientConfig { CpuWarningC = warning, CpuCriticalC = critical }, new UiRuntimeState(), true);
            return new(packet.CpuTemperatureC, packet.HealthScore, packet.HealthLabel, packet.OverallStatus);
        }

        // At 95 °C with warning 80 and critical 90, the expected score is 65 with status KRITIK.
        // With warning 90 and critical 100 it is 85 and DIKKAT. With both thresholds above 95 it
        // is 100 and NORMAL.
        Assert.Equal(new TelemetryPacketSummary(95, 65, "BAKIM ÖNERİLİR", "KRITIK"), Read(80, 90));
        Assert.Equal(new TelemetryPacketSummary(95, 85, "İYİ", "DIKKAT"), Read(90, 100));
        Assert.Equal(new TelemetryPacketSummary(95, 100, "MÜKEMMEL", "NORMAL"), Read(100, 110));

        // The distance sensor now reads 65, which would exceed the warning of 60 if it were taken
        // as a CPU temperature. The expected 35 and full score show it is ignored.
        hwmon.Write("hwmon0", "temp1_input", "35000");
        hwmon.Write("hwmon0", "temp2_input", "65000");
        Assert.Equal(new TelemetryPacketSummary(35, 100, "MÜKEMMEL", "NORMAL"), Read(60, 90));
    }

    /// <summary>
    /// Compares the four values through record equality.
    /// </summary>
    private sealed record TelemetryPacketSummary(double? CpuTemperatureC, int Score, string Label, string Status);
}

[Collection("hwmon")]
public sealed class AdvancedHardwareReaderTests
{
    [Fact]
    public void CoolingSensorsArePickedAlertedOverriddenAndSwitchedOff()
    {
        using var hwmon = new HwmonFolder();
        hwmon.Write("hwmon0", "name", "nct6798");
        hwmon.Write("hwmon0", "fan1_input", "1450");
        hwmon.Write("hwmon0", "fan1_label", "CPU Fan");
        hwmon.Write("hwmon0", "fan2_input", "2600");
        hwmon.Write("hwmon0", "fan2_label", "AIO Pump");
        hwmon.Write("hwmon0", "temp1_input", "52000");
        hwmon.Write("hwmon0", "temp1_label", "Coolant");
        using var reader = new AdvancedHardwareReader();
        var config = new ClientConfig();

        var hot = reader.Read(config, 60, forceRefresh: true);
        // The fan labelled "AIO Pump" is chosen as the pump and the other fan as the radiator fan.
        // The pump's name joins the chip name and the label.
        Assert.Equal((2600d, "nct6798 / AIO Pump", 1450d), (hot.PumpRpm!.Value, hot.PumpSensorName, hot.RadiatorFanRpm!.Value));
        // With the default config, a 52 °C coolant gives status KRITIK and raises the cooling
        // alert.
        Assert.Equal((52d, "SIVI_SOĞUTMA", "KRITIK"), (hot.CoolantTemperatureC!.Value, hot.CoolingType, hot.Status));
        Assert.True(hot.CoolingAlert);

        hwmon.Write("hwmon0", "temp1_input", "38000");
        // The override names fan 1 as the pump, so its 1450 RPM is used, and at 38 °C there is no
        // alert.
        config.PumpSensorId = "/hwmon0/fan/1";
        var manual = reader.Read(config, 60, forceRefresh: true);
        Assert.False(manual.CoolingAlert);
        Assert.Equal("AKTIF", manual.Status);
        Assert.Equal(1450d, manual.PumpRpm);

        // Mode "off" stops reporting entirely: status KAPALI and no pump reading.
        config.AdvancedSensorsMode = "off";
        var off = reader.Read(config, 60, forceRefresh: true);
        Assert.Equal("KAPALI", off.Status);
        Assert.Null(off.PumpRpm);

        // As the engine samples: the panel's CPU temperature reaches the pump-stop check.
        hwmon.Write("hwmon1", "name", "coretemp");
        hwmon.Write("hwmon1", "temp1_input", "95000");
        using var hardware = new HardwareReader();
        // This read sees the pump still at 2600 RPM. The alert is expected only from the read
        // after the pump drops to 100.
        hardware.Read("pc", new ClientConfig(), new UiRuntimeState(), true);
        hwmon.Write("hwmon0", "fan2_input", "100");
        var stopped = hardware.Read("pc", new ClientConfig(), new UiRuntimeState(), true);
        Assert.True(stopped.CoolingAlert);
        Assert.Equal("Pompa devri 100 RPM ve CPU 95°C. Pompa durması şüphesi.", stopped.CoolingAlertMessage);
    }
}

public sealed class DiskHealthReaderTests
{
    [Fact]
    public async Task ScanWaitsForLowLoadThenCachesItsErrorResult()
    {
        using var reader = new DiskHealthReader();

        // At 90 % CPU load the scan does not start.
        var busy = reader.Read(cpuLoadPercent: 90, ramUsedPercent: 40);
        Assert.Equal("DÜŞÜK_YÜK_BEKLENİYOR", busy.Status);
        Assert.False(busy.ScanInProgress);

        // At 10 % CPU and 40 % RAM the scan starts in the background, and this read reports it as
        // running.
        var started = reader.Read(cpuLoadPercent: 10, ramUsedPercent: 40);
        Assert.True(started.ScanInProgress);
        Assert.Equal("TARANIYOR", started.Status);

        // No Windows storage WMI here: the scan fails and the reader keeps its error result instead of rescanning.
        var failed = await reader.ForceRefreshAsync(CancellationToken.None);
        Assert.Equal("HATA", failed.Status);
        Assert.StartsWith("Disk sağlık bilgisi okunamadı", failed.Message);

        // The next read returns the failed result with the same scan time instead of starting a
        // new scan.
        var cached = reader.Read(cpuLoadPercent: 10, ramUsedPercent: 40);
        Assert.False(cached.ScanInProgress);
        Assert.Equal((failed.Status, failed.ScanUtc), (cached.Status, cached.ScanUtc));
    }
}
