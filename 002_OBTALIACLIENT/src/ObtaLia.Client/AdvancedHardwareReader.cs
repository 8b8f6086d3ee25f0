/*
 * Reads hardware sensors through LibreHardwareMonitor and turns them into a cooling-focused
 * snapshot. Read is the entry point and holds a lock while it runs. It checks the mode, serves a
 * 10-second cache and honours an error backoff window. Only then does it lazily open the Computer
 * and refresh it with UpdateVisitor. Collect flattens the hardware tree into SensorSample records,
 * and BuildSnapshot filters these, picks pump, fan, coolant, GPU, VRM, board and CPU-power
 * readings and raises alerts. The cache, timers, error count and last healthy pump reading persist
 * between calls. After a failure the Computer is closed, and it is rebuilt on the next attempt.
 */
using LibreHardwareMonitor.Hardware;

namespace ObtaLia.Client;

internal sealed class AdvancedHardwareReader : IDisposable
{
    /// <summary>
    /// Read and Dispose both take this lock, so the Computer cannot be closed while a read is using
    /// it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Stays null until EnsureComputer succeeds. It is reset to null in off mode, after a failure
    /// and on Dispose, so the next read opens a fresh instance.
    /// </summary>
    private Computer? _computer;
    private AdvancedSensorSnapshot _cached = new();
    /// <summary>
    /// Failures in a row, reset on success; this sets how long the backoff lasts.
    /// </summary>
    private int _consecutiveErrors;
    /// <summary>
    /// Stamped on every attempt past the cache check, including attempts blocked by backoff, so a
    /// blocked attempt also restarts the 10-second window.
    /// </summary>
    private DateTimeOffset _lastReadUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue means no backoff is active.
    /// </summary>
    private DateTimeOffset _nextAttemptUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// The last pump reading of at least 300 RPM and when it was seen. The stall alert needs an
    /// earlier reading of at least 500 RPM within 24 hours, so a pump that never reported running
    /// cannot trigger it.
    /// </summary>
    private double? _lastHealthyPumpRpm;
    private DateTimeOffset? _lastHealthyPumpUtc;

    public AdvancedSensorSnapshot Read(ClientConfig config, double? cpuTemperatureC, bool forceRefresh = false, bool forceEnable = false)
    {
        lock (_sync)
        {
            // forceEnable overrides the configured mode and also selects the shorter one-minute
            // backoff.
            var mode = forceEnable ? "force" : NormalizeMode(config.AdvancedSensorsMode);
            // Off mode releases the hardware and returns the Off snapshot without touching the
            // cache timers.
            if (mode == "off")
            {
                CloseComputer();
                _cached = AdvancedSensorSnapshot.Off();
                return _cached;
            }

            var utcNow = DateTimeOffset.UtcNow;
            // forceRefresh bypasses both this cache and the backoff check below.
            if (!forceRefresh && utcNow - _lastReadUtc < TimeSpan.FromSeconds(10))
            {
                return _cached;
            }

            _lastReadUtc = utcNow;
            if (!forceRefresh && utcNow < _nextAttemptUtc)
            {
                // Example: 90 seconds left is 1.5 minutes, which rounds up to 2. Math.Max keeps
                // the shown value at 1 or more.
                var remainingMinutes = Math.Max(1, (int)Math.Ceiling((_nextAttemptUtc - utcNow).TotalMinutes));
                // Keeps the previous readings but marks them unavailable.
                _cached = _cached with { Available = false, Status = "HATA_KORUMASI", Message = $"LibreHardwareMonitor geçici olarak durduruldu. Yaklaşık {remainingMinutes} dakika sonra tekrar denenecek." };
                return _cached;
            }

            try
            {
                EnsureComputer();
                var samples = ReadSamples();
                _cached = BuildSnapshot(samples, cpuTemperatureC, config);
                _consecutiveErrors = 0;
                _nextAttemptUtc = DateTimeOffset.MinValue;
                return _cached;
            }
            catch (Exception ex)
            {
                _consecutiveErrors++;
                // Force mode always waits 1 minute. Otherwise the wait is 5 minutes per
                // consecutive error: errors 1 to 6 give 5, 10, … 30 minutes, and later errors stay
                // at 30.
                var delay = mode == "force" ? TimeSpan.FromMinutes(1) : TimeSpan.FromMinutes(Math.Min(30, 5 * _consecutiveErrors));
                _nextAttemptUtc = utcNow.Add(delay);
                // Drops the Computer so the next attempt builds a new one instead of reusing it.
                CloseComputer();
                _cached = new AdvancedSensorSnapshot
                {
                    Available = false,
                    Status = "HATA_KORUMASI",
                    Message = "LibreHardwareMonitor hatası: " + Shorten(ex.Message, 180) + " • Client normal Core Temp takibine devam ediyor."
                };
                return _cached;
            }
        }
    }

    private void EnsureComputer()
    {
        if (_computer is not null)
        {
            return;
        }

        var computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = false,
            IsPowerMonitorEnabled = true
        };

        // Assigned only after Open returns, so if Open throws, _computer stays null and the next
        // attempt tries again.
        computer.Open();
        _computer = computer;
    }

    private List<SensorSample> ReadSamples()
    {
        if (_computer is null)
        {
            throw new InvalidOperationException("LibreHardwareMonitor başlatılamadı.");
        }

        // Calls Update on every hardware node first, so the sensor values read below are current.
        _computer.Accept(new UpdateVisitor());
        var samples = new List<SensorSample>();

        foreach (var hardware in _computer.Hardware)
        {
            Collect(hardware, samples);
        }

        return samples;
    }

    private static void Collect(IHardware hardware, ICollection<SensorSample> samples)
    {
        foreach (var sensor in hardware.Sensors)
        {
            // Sensors without a value, or with NaN or infinity, are skipped, so later comparisons
            // and rounding only see finite numbers.
            if (!sensor.Value.HasValue)
            {
                continue;
            }

            var value = sensor.Value.Value;
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                continue;
            }

            samples.Add(new SensorSample(
                sensor.Identifier.ToString(),
                hardware.Name ?? string.Empty,
                hardware.HardwareType.ToString(),
                sensor.Name ?? string.Empty,
                sensor.SensorType,
                value,
                CleanFloat(sensor.Min),
                CleanFloat(sensor.Max)));
        }

        // Recurses so that sensors on nested sub-hardware are collected as well.
        foreach (var subHardware in hardware.SubHardware)
        {
            Collect(subHardware, samples);
        }
    }

    private AdvancedSensorSnapshot BuildSnapshot(IReadOnlyCollection<SensorSample> samples, double? cpuTemperatureC, ClientConfig config)
    {
        // Out-of-range values are dropped before any pick; for example, a fan reporting 65535 RPM
        // is excluded. A manually selected sensor that fails this filter falls back to automatic
        // matching.
        var healthy = samples.Where(IsReasonable).ToList();

        var pump = PickSelectedOrMaximum(healthy, config.PumpSensorId, SensorType.Fan, ContainsPumpWord);
        var radiatorFan = PickSelectedOrMaximum(healthy, config.RadiatorFanSensorId, SensorType.Fan, x =>
            ContainsAny(x.FullName, "radiator", "rad fan", "cpu fan", "cpu opt"));
        // Takes the fastest fan of any kind; it also decides the cooling type when no pump or
        // coolant sensor is found.
        var maximumFan = PickMaximum(healthy, SensorType.Fan, _ => true);

        var coolant = PickSelectedOrMaximum(healthy, config.CoolantSensorId, SensorType.Temperature, ContainsCoolantWord);
        var gpuHotSpot = PickSelectedOrMaximum(healthy, config.GpuHotSpotSensorId, SensorType.Temperature, x =>
            IsGpu(x) && ContainsAny(x.FullName, "hot spot", "hotspot", "junction"));
        var gpuMem = PickMaximum(healthy, SensorType.Temperature, x => IsGpu(x) && ContainsAny(x.FullName, "memory", "vram", "mem junction"));
        // Matching is by substring, so "core" and "temperature" can also match hot-spot or memory
        // sensors; the highest matching value wins.
        var gpuCore = PickMaximum(healthy, SensorType.Temperature, x => IsGpu(x) && ContainsAny(x.FullName, "gpu core", "core", "temperature"));
        var gpuLoad = PickMaximum(healthy, SensorType.Load, x => IsGpu(x) && ContainsAny(x.FullName, "gpu core", "core", "3d"));

        var vrm = PickMaximum(healthy, SensorType.Temperature, x => ContainsAny(x.FullName, "vrm", "mos", "mosfet", "power stage"));
        var motherboard = PickMaximum(healthy, SensorType.Temperature, x => x.HardwareType.Contains("Motherboard", StringComparison.OrdinalIgnoreCase) && ContainsAny(x.FullName, "motherboard", "mainboard", "system", "board"));
        var cpuPower = PickMaximum(healthy, SensorType.Power, x => x.HardwareType.Contains("Cpu", StringComparison.OrdinalIgnoreCase) && ContainsAny(x.FullName, "package", "cpu package", "cores"));

        // Only readings of 300 RPM or more update the remembered healthy pump state.
        if (pump?.Value >= 300)
        {
            _lastHealthyPumpRpm = pump.Value;
            _lastHealthyPumpUtc = DateTimeOffset.UtcNow;
        }

        var critical = false;
        var alert = string.Empty;
        // Coolant at 48°C or above is critical and takes precedence over the pump-stall check.
        if (coolant?.Value >= 48)
        {
            critical = true;
            alert = $"Sıvı sıcaklığı çok yüksek: {coolant.Value:0}°C";
        }
        else if (pump is not null && pump.Value <= 150 && cpuTemperatureC >= 85 && _lastHealthyPumpRpm >= 500 && DateTimeOffset.UtcNow - _lastHealthyPumpUtc < TimeSpan.FromHours(24))
        {
            // Reached when the pump reads 150 RPM or less, the CPU is at 85°C or more, and the
            // pump read 500 RPM or more within 24 hours. Example: 1200 RPM an hour ago, now 0 RPM
            // with the CPU at 90°C. A null CPU temperature or no healthy history makes the lifted
            // comparisons false.
            critical = true;
            alert = $"Pompa devri {pump.Value:0} RPM ve CPU {cpuTemperatureC:0}°C. Pompa durması şüphesi.";
        }

        // For example, a coolant sensor with no pump still yields SIVI_SOĞUTMA. Fans alone yield
        // FAN_SENSÖRLÜ.
        var coolingType = pump is not null || coolant is not null ? "SIVI_SOĞUTMA" : maximumFan is not null ? "FAN_SENSÖRLÜ" : "SENSÖR_BULUNAMADI";

        // Sorted for a stable order and capped at 300, so SensorCount and availability count at
        // most 300 sensors.
        var rawSensors = healthy
            .OrderBy(x => x.HardwareType)
            .ThenBy(x => x.HardwareName)
            .ThenBy(x => x.Type.ToString())
            .ThenBy(x => x.SensorName)
            .Take(300)
            .Select(x => new ObtaLia.Shared.RawAdvancedSensorReading
            {
                Id = x.Id,
                HardwareName = Shorten(x.HardwareName, 100),
                HardwareType = x.HardwareType,
                SensorName = Shorten(x.SensorName, 100),
                SensorType = x.Type.ToString(),
                Value = Round(x.Value),
                Minimum = Round(x.Minimum),
                Maximum = Round(x.Maximum),
                Unit = UnitFor(x.Type)
            })
            .ToList();

        var version = typeof(Computer).Assembly.GetName().Version?.ToString() ?? "bilinmiyor";
        var available = rawSensors.Count > 0;
        // Counts the configured ids, whether or not each one matched a sensor.
        var manualCount = new[] { config.PumpSensorId, config.RadiatorFanSensorId, config.CoolantSensorId, config.GpuHotSpotSensorId }.Count(x => !string.IsNullOrWhiteSpace(x));

        return new AdvancedSensorSnapshot
        {
            Available = available,
            Status = available ? (critical ? "KRITIK" : "AKTIF") : "SENSOR_YOK",
            Message = available
                ? $"LibreHardwareMonitor {version} • {rawSensors.Count} ham sensör tarandı • {manualCount} manuel eşleştirme kayıtlı."
                : "LibreHardwareMonitor " + version + " açıldı ancak değer yayınlayan sensör bulunamadı.",
            SensorCount = rawSensors.Count,
            CoolingType = coolingType,
            PumpRpm = Round(pump?.Value),
            PumpSensorName = pump?.DisplayName ?? string.Empty,
            RadiatorFanRpm = Round(radiatorFan?.Value),
            RadiatorFanSensorName = radiatorFan?.DisplayName ?? string.Empty,
            MaximumFanRpm = Round(maximumFan?.Value),
            MaximumFanSensorName = maximumFan?.DisplayName ?? string.Empty,
            CoolantTemperatureC = Round(coolant?.Value),
            CoolantSensorName = coolant?.DisplayName ?? string.Empty,
            GpuHotSpotTemperatureC = Round(gpuHotSpot?.Value),
            GpuMemoryTemperatureC = Round(gpuMem?.Value),
            GpuCoreTemperatureC = Round(gpuCore?.Value),
            GpuCoreLoadPercent = Round(gpuLoad?.Value),
            VrmTemperatureC = Round(vrm?.Value),
            MotherboardTemperatureC = Round(motherboard?.Value),
            CpuPackagePowerW = Round(cpuPower?.Value),
            CoolingAlert = critical,
            CoolingAlertMessage = alert,
            ScanUtc = DateTimeOffset.UtcNow,
            RawSensors = rawSensors,
            SelectedPumpSensorId = config.PumpSensorId ?? string.Empty,
            SelectedRadiatorFanSensorId = config.RadiatorFanSensorId ?? string.Empty,
            SelectedCoolantSensorId = config.CoolantSensorId ?? string.Empty,
            SelectedGpuHotSpotSensorId = config.GpuHotSpotSensorId ?? string.Empty
        };
    }

    private static SensorSample? PickSelectedOrMaximum(IReadOnlyCollection<SensorSample> samples, string? selectedId, SensorType type, Func<SensorSample, bool> automaticPredicate)
    {
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            // The id is compared trimmed and case-insensitively. No match, or a match of another
            // sensor type, falls through to the automatic pick.
            var selected = samples.FirstOrDefault(x => x.Type == type && string.Equals(x.Id, selectedId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (selected is not null)
            {
                return selected;
            }
        }

        return PickMaximum(samples, type, automaticPredicate);
    }

    /// <summary>
    /// The highest value wins. Ties keep the earlier sample, because OrderByDescending is a stable
    /// sort.
    /// </summary>
    private static SensorSample? PickMaximum(IEnumerable<SensorSample> samples, SensorType type, Func<SensorSample, bool> predicate)
        => samples.Where(x => x.Type == type && predicate(x)).OrderByDescending(x => x.Value).FirstOrDefault();

    /// <summary>
    /// Each known type has its own plausible range. Every other type only needs an absolute value
    /// below one billion.
    /// </summary>
    private static bool IsReasonable(SensorSample sample)
        => sample.Type switch
        {
            SensorType.Temperature => sample.Value > -40 && sample.Value < 180,
            SensorType.Fan => sample.Value >= 0 && sample.Value < 30000,
            SensorType.Load => sample.Value >= 0 && sample.Value <= 120,
            SensorType.Power => sample.Value >= 0 && sample.Value < 3000,
            _ => Math.Abs(sample.Value) < 1_000_000_000
        };

    /// <summary>
    /// A sensor counts as GPU if its hardware type says so or its hardware name contains a vendor
    /// word.
    /// </summary>
    private static bool IsGpu(SensorSample sample)
        => sample.HardwareType.Contains("Gpu", StringComparison.OrdinalIgnoreCase) || ContainsAny(sample.HardwareName, "nvidia", "radeon", "intel arc");

    private static bool ContainsPumpWord(SensorSample sample)
        => ContainsAny(sample.FullName, "pump", "aio", "water", "liquid", "pompa", "flow");

    private static bool ContainsCoolantWord(SensorSample sample)
        => ContainsAny(sample.FullName, "coolant", "liquid", "water", "h2o", "sıvı", "sivi");

    /// <summary>
    /// Case-insensitive substring match. Callers pass FullName, so a word in the hardware name
    /// matches every sensor on that hardware.
    /// </summary>
    private static bool ContainsAny(string value, params string[] words)
        => words.Any(word => value.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Types not listed here get an empty unit.
    /// </summary>
    private static string UnitFor(SensorType type)
        => type.ToString() switch
        {
            "Temperature" => "°C",
            "Fan" => "RPM",
            "Load" => "%",
            "Control" => "%",
            "Level" => "%",
            "Power" => "W",
            "Voltage" => "V",
            "Clock" => "MHz",
            "Flow" => "L/h",
            "Data" => "GB",
            "SmallData" => "MB",
            "Throughput" => "B/s",
            "Energy" => "mWh",
            "Noise" => "dBA",
            _ => string.Empty
        };

    /// <summary>
    /// Accepts English and Turkish words. Null, blank or unknown input becomes "auto".
    /// </summary>
    private static string NormalizeMode(string? mode)
        => mode?.Trim().ToLowerInvariant() switch
        {
            "off" or "kapali" or "kapalı" => "off",
            "force" or "zorla" => "force",
            _ => "auto"
        };

    private static string Shorten(string? value, int length)
    {
        var text = string.IsNullOrWhiteSpace(value) ? "Bilinmiyor" : value.Trim();
        // Blank input becomes a placeholder. Longer text is cut to length characters plus an
        // ellipsis; for example, a 185-character message becomes 180 characters and "…".
        return text.Length <= length ? text : text[..length] + "…";
    }

    /// <summary>
    /// Rounds to two decimals; null passes through unchanged.
    /// </summary>
    private static double? Round(double? value) => value.HasValue ? Math.Round(value.Value, 2) : null;

    private static double? CleanFloat(float? value)
        => value.HasValue && !float.IsNaN(value.Value) && !float.IsInfinity(value.Value) ? value.Value : null;

    private void CloseComputer()
    {
        // Errors from Close are swallowed so that this cleanup, called from the catch block and
        // Dispose, never throws. The field is nulled either way.
        try { _computer?.Close(); } catch { }
        _computer = null;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            CloseComputer();
        }
    }

    /// <summary>
    /// One flattened reading. Id is the sensor identifier string that manual selections are matched
    /// against.
    /// </summary>
    private sealed record SensorSample(string Id, string HardwareName, string HardwareType, string SensorName, SensorType Type, double Value, double? Minimum, double? Maximum)
    {
        /// <summary>
        /// FullName is used for keyword matching; DisplayName is used for the reported sensor
        /// names.
        /// </summary>
        public string FullName => HardwareName + " " + SensorName;
        public string DisplayName => string.IsNullOrWhiteSpace(HardwareName) ? SensorName : HardwareName + " / " + SensorName;
    }

    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer)
        {
            computer.Traverse(this);
        }

        public void VisitHardware(IHardware hardware)
        {
            // The parent is updated before its sub-hardware is visited; sensors and parameters
            // need no action here.
            hardware.Update();
            foreach (var subHardware in hardware.SubHardware)
            {
                subHardware.Accept(this);
            }
        }

        public void VisitSensor(ISensor sensor)
        {
        }

        public void VisitParameter(IParameter parameter)
        {
        }
    }
}
