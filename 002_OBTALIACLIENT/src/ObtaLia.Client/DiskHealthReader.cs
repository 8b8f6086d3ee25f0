/*
 * Reads physical disk health from Windows WMI in the background and keeps a cached snapshot, so
 * Read never waits on the query. Read starts a new scan only when the 60-minute interval has
 * passed, any error backoff time has passed and CPU and RAM load are low. ForceRefreshAsync skips
 * those checks: it starts or joins a scan and waits up to 25 seconds. StartScanLocked runs
 * RefreshCore on the thread pool, and a continuation writes the result, timestamps and error count
 * back under _sync and then clears _scanTask. RefreshCore prefers MSFT_PhysicalDisk matched with
 * MSFT_StorageReliabilityCounter rows, falls back to Win32_DiskDrive when the first query finds no
 * disks, and derives one overall status.
 */
using System.Management;
using ObtaLia.Shared;

namespace ObtaLia.Client;

internal sealed class DiskHealthReader : IDisposable
{
    private static readonly TimeSpan NormalInterval = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Guards every field below; the scan continuation also takes it, so all reads and writes of
    /// scan state are serialized.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Non-null exactly while a scan is running; it is set in StartScanLocked and reset to null by
    /// that scan's continuation, so at most one scan runs at a time.
    /// </summary>
    private Task<DiskHealthSnapshot>? _scanTask;
    private DiskHealthSnapshot _cached = DiskHealthSnapshot.Waiting();
    /// <summary>
    /// MinValue means no scan has completed yet, which makes Read treat a scan as due right away.
    /// </summary>
    private DateTimeOffset _lastCompletedUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Earliest time Read may start another scan after failures; MinValue means there is no
    /// backoff.
    /// </summary>
    private DateTimeOffset _nextRetryUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts back-to-back failed scans, including completed scans whose status is "HATA"; any
    /// successful scan resets it to 0.
    /// </summary>
    private int _consecutiveErrors;
    private bool _disposed;

    public DiskHealthSnapshot Read(double cpuLoadPercent, double ramUsedPercent)
    {
        lock (_sync)
        {
            // After Dispose, only the cached snapshot is returned and no scan is started; a scan
            // already running still finishes and updates the cache.
            if (_disposed) return _cached.Clone();

            var now = DateTimeOffset.UtcNow;
            // A scan is due if none has ever completed or at least 60 minutes have passed since
            // the last completion.
            var dueNormal = _lastCompletedUtc == DateTimeOffset.MinValue || now - _lastCompletedUtc >= NormalInterval;
            if (dueNormal && _scanTask is null && now >= _nextRetryUtc)
            {
                // The background scan starts only when CPU is below 55 percent and RAM below 92
                // percent; for example, CPU 60 with RAM 40 defers it to a later Read call.
                if (cpuLoadPercent < 55d && ramUsedPercent < 92d)
                {
                    StartScanLocked();
                }
                else
                {
                    var deferred = _cached.Clone();
                    // The waiting status is shown only while the cache holds no disks, so earlier
                    // results keep their own status while the scan is deferred.
                    deferred.Status = _cached.Disks.Count == 0 ? "DÜŞÜK_YÜK_BEKLENİYOR" : _cached.Status;
                    deferred.Message = $"Disk Doktoru düşük yük bekliyor. CPU %{cpuLoadPercent:0}, RAM %{ramUsedPercent:0}. Mevcut önbellek kullanılmaya devam ediyor.";
                    deferred.ScanInProgress = false;
                    return deferred;
                }
            }

            var snapshot = _cached.Clone();
            // ScanInProgress reflects whether a scan is registered right now, which can include a
            // scan started just above on this same call.
            snapshot.ScanInProgress = _scanTask is not null;
            // The "TARANIYOR" placeholder is used only when there are no disk results to show;
            // with an older cache, its status is kept during a rescan.
            if (snapshot.ScanInProgress && snapshot.Disks.Count == 0)
            {
                snapshot.Status = "TARANIYOR";
                snapshot.Message = "Fiziksel disk sağlığı arka planda taranıyor. Oyun ve Client ekranı bekletilmiyor.";
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Ignores the load check, the interval and the retry time: it joins a running scan or starts a
    /// new one, then waits at most 25 seconds or until the token is cancelled.
    /// </summary>
    public async Task<DiskHealthSnapshot> ForceRefreshAsync(CancellationToken cancellationToken)
    {
        Task<DiskHealthSnapshot> task;
        lock (_sync)
        {
            if (_disposed) return _cached.Clone();
            // Joining the existing task keeps a forced refresh from starting a second, parallel
            // WMI scan.
            task = _scanTask ?? StartScanLocked();
        }

        try
        {
            // Cancellation via the token is not caught here and reaches the caller as an
            // exception; a timeout leaves the scan running.
            await task.WaitAsync(TimeSpan.FromSeconds(25), cancellationToken);
        }
        catch (TimeoutException)
        {
            // The scan keeps running after a timeout, and its continuation still updates the cache
            // later.
            lock (_sync)
            {
                var timeout = _cached.Clone();
                timeout.Status = "TARANIYOR";
                timeout.Message = "Disk sağlık taraması 25 saniyeyi geçti; arka planda tamamlanacak.";
                timeout.ScanInProgress = true;
                return timeout;
            }
        }

        // Reports the cache after the awaited scan, and ScanInProgress tells whether _scanTask is
        // still set.
        lock (_sync)
        {
            var result = _cached.Clone();
            result.ScanInProgress = _scanTask is not null;
            return result;
        }
    }

    /// <summary>
    /// Must be called while holding _sync, as both callers do, because it writes _scanTask without
    /// locking.
    /// </summary>
    private Task<DiskHealthSnapshot> StartScanLocked()
    {
        _scanTask = Task.Run(RefreshCore);
        // The continuation is registered with CancellationToken.None, so it runs on every outcome,
        // including faults; it takes _sync itself before changing shared state.
        _ = _scanTask.ContinueWith(completed =>
        {
            lock (_sync)
            {
                if (completed.Status == TaskStatus.RanToCompletion)
                {
                    _cached = completed.Result;
                    _lastCompletedUtc = DateTimeOffset.UtcNow;
                    // A scan that completes but reports "HATA" counts as a failure, the same as a
                    // faulted task.
                    _consecutiveErrors = completed.Result.Status == "HATA" ? _consecutiveErrors + 1 : 0;
                    // Backoff grows by 10 minutes per consecutive failure and stops at 60: for
                    // example, 1 failure waits 10 minutes, 3 wait 30, and 7 wait 60.
                    _nextRetryUtc = _consecutiveErrors == 0 ? DateTimeOffset.MinValue : DateTimeOffset.UtcNow.AddMinutes(Math.Min(60, 10 * _consecutiveErrors));
                }
                else
                {
                    // This path runs only if the task itself did not complete normally; the cache
                    // is replaced with an error snapshot that has no disks.
                    _consecutiveErrors++;
                    _nextRetryUtc = DateTimeOffset.UtcNow.AddMinutes(Math.Min(60, 10 * _consecutiveErrors));
                    _cached = new DiskHealthSnapshot
                    {
                        Status = "HATA",
                        Message = "Disk sağlık taraması tamamlanamadı. Kapasite ve boş alan takibi çalışmaya devam ediyor.",
                        ScanUtc = DateTimeOffset.UtcNow,
                        IntervalMinutes = 60
                    };
                }
                // Clearing the task last lets the next Read or ForceRefreshAsync start a new scan.
                _scanTask = null;
            }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        return _scanTask;
    }

    /// <summary>
    /// Runs on a thread pool thread without holding _sync. Any exception is turned into an "HATA"
    /// snapshot rather than thrown, so the continuation sees it as a completed scan with an error
    /// status.
    /// </summary>
    private static DiskHealthSnapshot RefreshCore()
    {
        var started = DateTimeOffset.UtcNow;
        try
        {
            var disks = ReadModernStorageDisks();
            var sourceName = "Windows Storage / MSFT_PhysicalDisk";
            // The Win32 fallback runs only when the Storage query returns zero disks; an exception
            // in that query goes straight to the catch below instead.
            if (disks.Count == 0)
            {
                disks = ReadWin32Disks();
                sourceName = "Windows WMI / Win32_DiskDrive";
            }

            foreach (var disk in disks)
            {
                // Only disks without a Source get the query name; both readers set Source on each
                // disk, so this matters only if a reader leaves it blank.
                if (string.IsNullOrWhiteSpace(disk.Source)) disk.Source = sourceName;
            }

            var status = AggregateStatus(disks);
            // Elapsed time in milliseconds for the message, clamped at 0 in case the clock moves
            // backward.
            var elapsed = Math.Max(0, (DateTimeOffset.UtcNow - started).TotalMilliseconds);
            var message = disks.Count == 0
                ? "Fiziksel disk bulunamadı. Sistem CCBoot, sanal disk veya erişilemeyen depolama kullanıyor olabilir."
                : disks.All(x => x.IsVirtual)
                    ? $"{disks.Count} sanal/CCBoot disk görüldü. Fiziksel SMART bu Clientte uygulanmaz."
                    : $"{disks.Count} fiziksel disk bulundu; {disks.Count(x => x.SmartSupported)} diskte güvenilirlik/SMART verisi var. Tarama {elapsed:0} ms sürdü ve 60 dakika önbelleğe alındı.";

            // The snapshot keeps at most 12 disks, while the message above counts every disk
            // found.
            return new DiskHealthSnapshot
            {
                Disks = disks.Take(12).ToList(),
                ScanUtc = DateTimeOffset.UtcNow,
                Status = status,
                Message = message,
                ScanInProgress = false,
                IntervalMinutes = 60
            };
        }
        catch (Exception ex)
        {
            return new DiskHealthSnapshot
            {
                ScanUtc = DateTimeOffset.UtcNow,
                Status = "HATA",
                Message = "Disk sağlık bilgisi okunamadı: " + Shorten(ex.Message, 180) + ". Kapasite/doluluk takibi etkilenmez.",
                ScanInProgress = false,
                IntervalMinutes = 60
            };
        }
    }

    private static List<PhysicalDiskHealthSnapshot> ReadModernStorageDisks()
    {
        // Reliability counters are read first and separately; that reader swallows its own errors,
        // so a failure there leaves only the disk counter fields empty.
        var counters = ReadReliabilityCounters("root\\Microsoft\\Windows\\Storage");
        var results = new List<PhysicalDiskHealthSnapshot>();
        var scope = new ManagementScope("root\\Microsoft\\Windows\\Storage");
        scope.Connect();
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_PhysicalDisk"));
        searcher.Options.Timeout = TimeSpan.FromSeconds(10);
        using var collection = searcher.Get();
        // Position in the query order; it is used for fallback Ids and for index-based counter
        // matching in FindCounter.
        var diskIndex = 0;
        foreach (ManagementObject disk in collection)
        {
            using (disk)
            {
                var id = FirstText(disk, "UniqueId", "ObjectId", "DeviceId", "FriendlyName");
                var model = FirstText(disk, "FriendlyName", "Model");
                var busRaw = ReadNullableInt(disk, "BusType");
                var mediaRaw = ReadNullableInt(disk, "MediaType");
                var healthRaw = ReadNullableInt(disk, "HealthStatus");
                var keys = CandidateKeys(disk, model);
                var counter = FindCounter(counters, keys, diskIndex);
                var wear = counter?.WearPercent;
                // Remaining life is 100 minus wear, and only when wear is within 0 to 100; for
                // example, wear 12.34 gives 87.7.
                var remaining = wear is >= 0 and <= 100 ? Math.Round(100 - wear.Value, 1) : (double?)null;
                var bus = BusTypeName(busRaw);
                var isVirtual = IsVirtualDisk(model, bus, id);
                results.Add(new PhysicalDiskHealthSnapshot
                {
                    Id = string.IsNullOrWhiteSpace(id) ? $"physical-{diskIndex}" : id,
                    Model = Clean(model, "Fiziksel Disk"),
                    SerialNumber = Clean(FirstText(disk, "SerialNumber"), ""),
                    FirmwareVersion = Clean(FirstText(disk, "FirmwareVersion"), ""),
                    MediaType = MediaTypeName(mediaRaw, model),
                    BusType = bus,
                    SizeBytes = Math.Max(0, ReadNullableLong(disk, "Size") ?? 0),
                    HealthStatus = isVirtual ? "SANAL_DISK" : HealthStatusName(healthRaw),
                    OperationalStatus = OperationalStatusText(ReadValue(disk, "OperationalStatus")),
                    IsVirtual = isVirtual,
                    SmartSupported = counter is not null,
                    TemperatureC = ReasonableTemperature(counter?.TemperatureC),
                    WearPercent = ReasonablePercent(wear),
                    RemainingLifePercent = ReasonablePercent(remaining),
                    PowerOnHours = NonNegative(counter?.PowerOnHours),
                    ReadErrorsTotal = NonNegative(counter?.ReadErrorsTotal),
                    ReadErrorsUncorrected = NonNegative(counter?.ReadErrorsUncorrected),
                    WriteErrorsTotal = NonNegative(counter?.WriteErrorsTotal),
                    WriteErrorsUncorrected = NonNegative(counter?.WriteErrorsUncorrected),
                    ReadLatencyMaxMs = NonNegative(counter?.ReadLatencyMaxMs),
                    WriteLatencyMaxMs = NonNegative(counter?.WriteLatencyMaxMs),
                    FlushLatencyMaxMs = NonNegative(counter?.FlushLatencyMaxMs),
                    Source = counter is null ? "Windows Storage sağlık durumu" : "Windows Storage Reliability Counter"
                });
                diskIndex++;
            }
        }
        return results;
    }

    /// <summary>
    /// Any error, including a failed connect, is swallowed, and the rows read so far are returned;
    /// an empty list is a normal result.
    /// </summary>
    private static List<ReliabilityCounter> ReadReliabilityCounters(string storageNamespace)
    {
        var values = new List<ReliabilityCounter>();
        try
        {
            var scope = new ManagementScope(storageNamespace);
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_StorageReliabilityCounter"));
            searcher.Options.Timeout = TimeSpan.FromSeconds(10);
            using var collection = searcher.Get();
            foreach (ManagementObject item in collection)
            {
                using (item)
                {
                    values.Add(new ReliabilityCounter
                    {
                        Keys = CandidateKeys(item, FirstText(item, "FriendlyName")),
                        TemperatureC = ReadNullableDouble(item, "Temperature"),
                        WearPercent = ReadNullableDouble(item, "Wear"),
                        PowerOnHours = ReadNullableLong(item, "PowerOnHours"),
                        ReadErrorsTotal = ReadNullableLong(item, "ReadErrorsTotal"),
                        ReadErrorsUncorrected = ReadNullableLong(item, "ReadErrorsUncorrected"),
                        WriteErrorsTotal = ReadNullableLong(item, "WriteErrorsTotal"),
                        WriteErrorsUncorrected = ReadNullableLong(item, "WriteErrorsUncorrected"),
                        ReadLatencyMaxMs = ReadNullableLong(item, "ReadLatencyMax"),
                        WriteLatencyMaxMs = ReadNullableLong(item, "WriteLatencyMax"),
                        FlushLatencyMaxMs = ReadNullableLong(item, "FlushLatencyMax")
                    });
                }
            }
        }
        catch { }
        return values;
    }

    /// <summary>
    /// Tries a key match first, then falls back: with a single counter, that counter is used for
    /// every disk; otherwise the counter at the disk's query position is used, or none if there are
    /// fewer counters than disks.
    /// </summary>
    private static ReliabilityCounter? FindCounter(IReadOnlyList<ReliabilityCounter> counters, IReadOnlyCollection<string> diskKeys, int diskIndex)
    {
        foreach (var counter in counters)
        {
            if (diskKeys.Any(diskKey => counter.Keys.Any(counterKey => KeysMatch(diskKey, counterKey))))
                return counter;
        }

        if (counters.Count == 1) return counters[0];
        return diskIndex >= 0 && diskIndex < counters.Count ? counters[diskIndex] : null;
    }

    private static List<PhysicalDiskHealthSnapshot> ReadWin32Disks()
    {
        var results = new List<PhysicalDiskHealthSnapshot>();
        // Fallback query; its disks never carry reliability data, so temperature, wear and error
        // counts stay empty.
        using var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID,Model,SerialNumber,FirmwareRevision,InterfaceType,MediaType,Size,Status,PNPDeviceID FROM Win32_DiskDrive");
        searcher.Options.Timeout = TimeSpan.FromSeconds(10);
        using var collection = searcher.Get();
        var index = 0;
        foreach (ManagementObject disk in collection)
        {
            using (disk)
            {
                var model = FirstText(disk, "Model");
                // The interface type is upper-cased so it can be compared with BusTypeName results
                // and the virtual-disk word list.
                var bus = Clean(FirstText(disk, "InterfaceType"), "BİLİNMİYOR").ToUpperInvariant();
                var id = FirstText(disk, "PNPDeviceID", "DeviceID");
                var isVirtual = IsVirtualDisk(model, bus, id);
                var status = FirstText(disk, "Status");
                // A Status of "OK" maps to "SAĞLIKLI", a blank status to "BİLİNMİYOR", and any
                // other text to "DİKKAT", unless the disk is flagged as virtual.
                String healthStatus = isVirtual ? "SANAL_DISK" : string.Equals(status, "OK", StringComparison.OrdinalIgnoreCase) ? "SAĞLIKLI" : string.IsNullOrWhiteSpace(status) ? "BİLİNMİYOR" : "DİKKAT";
                results.Add(new PhysicalDiskHealthSnapshot
                {
                    Id = string.IsNullOrWhiteSpace(id) ? $"win32-{index}" : id,
                    Model = Clean(model, "Fiziksel Disk"),
                    SerialNumber = Clean(FirstText(disk, "SerialNumber"), ""),
                    FirmwareVersion = Clean(FirstText(disk, "FirmwareRevision"), ""),
                    MediaType = MediaTypeName(null, model + " " + FirstText(disk, "MediaType")),
                    BusType = bus,
                    SizeBytes = Math.Max(0, ReadNullableLong(disk, "Size") ?? 0),
                    HealthStatus = healthStatus,
                    OperationalStatus = status,
                    IsVirtual = isVirtual,
                    SmartSupported = false,
                    Source = "Windows Win32_DiskDrive"
                });
                index++;
            }
        }
        return results;
    }

    /// <summary>
    /// Checks run in priority order: no disks, all virtual, any critical, any warning, any healthy,
    /// then unknown. For example, one virtual disk plus one physical disk at 65 °C gives "DİKKAT".
    /// </summary>
    private static string AggregateStatus(IReadOnlyCollection<PhysicalDiskHealthSnapshot> disks)
    {
        if (disks.Count == 0) return "SENSÖR_YOK";
        if (disks.All(x => x.IsVirtual)) return "SANAL_DISK";
        if (disks.Any(IsCritical)) return "KRİTİK";
        if (disks.Any(IsWarning)) return "DİKKAT";
        if (disks.Any(x => string.Equals(x.HealthStatus, "SAĞLIKLI", StringComparison.OrdinalIgnoreCase))) return "SAĞLIKLI";
        return "BİLİNMİYOR";
    }

    /// <summary>
    /// Virtual disks are never critical. A null metric fails its pattern, so missing counter data
    /// alone never marks a disk critical.
    /// </summary>
    private static bool IsCritical(PhysicalDiskHealthSnapshot disk)
    {
        if (disk.IsVirtual) return false;
        return string.Equals(disk.HealthStatus, "KRİTİK", StringComparison.OrdinalIgnoreCase)
               || string.Equals(disk.HealthStatus, "SAĞLIKSIZ", StringComparison.OrdinalIgnoreCase)
               || disk.RemainingLifePercent is <= 10
               || disk.TemperatureC is >= 70
               || disk.ReadErrorsUncorrected is > 0
               || disk.WriteErrorsUncorrected is > 0;
    }

    /// <summary>
    /// Same rules as IsCritical with lower limits: 25 percent remaining life or 60 °C, plus a
    /// reported "DİKKAT" status.
    /// </summary>
    private static bool IsWarning(PhysicalDiskHealthSnapshot disk)
    {
        if (disk.IsVirtual) return false;
        return string.Equals(disk.HealthStatus, "DİKKAT", StringComparison.OrdinalIgnoreCase)
               || disk.RemainingLifePercent is <= 25
               || disk.TemperatureC is >= 60;
    }

    /// <summary>
    /// Matches case-insensitively against model, bus and id joined together; for example, bus name
    /// "FILE BACKED VIRTUAL" from BusTypeName contains "virtual".
    /// </summary>
    private static bool IsVirtualDisk(string? model, string? bus, string? id)
    {
        var joined = $"{model} {bus} {id}";
        return ContainsAny(joined, "virtual", "vhd", "file backed", "filebacked", "microsoft storage space", "ccb", "diskless", "ram disk", "ramdisk", "qemu", "vmware", "hyper-v");
    }

    private static string HealthStatusName(int? value) => value switch
    {
        0 => "SAĞLIKLI",
        1 => "DİKKAT",
        2 => "KRİTİK",
        5 => "BİLİNMİYOR",
        _ => "BİLİNMİYOR"
    };

    /// <summary>
    /// Numeric media codes take priority; the text checks run only when the code is null or
    /// unrecognized.
    /// </summary>
    private static string MediaTypeName(int? value, string? model) => value switch
    {
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ when ContainsAny(model, "nvme") => "NVMe",
        _ when ContainsAny(model, "ssd", "solid state") => "SSD",
        _ when ContainsAny(model, "hdd", "hard disk") => "HDD",
        _ => "BİLİNMİYOR"
    };

    private static string BusTypeName(int? value) => value switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "IEEE 1394",
        6 => "FIBRE CHANNEL",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        15 => "FILE BACKED VIRTUAL",
        16 => "STORAGE SPACES",
        17 => "NVMe",
        18 => "SCM",
        19 => "UFS",
        _ => "BİLİNMİYOR"
    };

    /// <summary>
    /// WMI may return this property as an array; each convertible element is named, unconvertible
    /// ones are skipped, and duplicates are removed, so [2, 2, 5] gives "ÇALIŞIYOR, TAHMİNİ ARIZA".
    /// </summary>
    private static string OperationalStatusText(object? value)
    {
        if (value is Array array)
        {
            var items = new List<string>();
            foreach (var item in array)
            {
                if (item is null) continue;
                try { items.Add(OperationalStatusName(Convert.ToInt32(item))); }
                catch { }
            }
            return string.Join(", ", items.Distinct());
        }
        if (value is null) return "";
        try { return OperationalStatusName(Convert.ToInt32(value)); }
        catch { return Convert.ToString(value)?.Trim() ?? ""; }
    }

    private static string OperationalStatusName(int value) => value switch
    {
        2 => "ÇALIŞIYOR",
        3 => "DÜŞÜK",
        4 => "STRESLİ",
        5 => "TAHMİNİ ARIZA",
        6 => "HATA",
        7 => "DÜZELTİLEMEYEN HATA",
        8 => "BAŞLATILIYOR",
        9 => "DURDURULUYOR",
        10 => "DURDU",
        11 => "SERVİSTE",
        12 => "TEMAS YOK",
        15 => "UYKUDA",
        16 => "HATA DESTEKLİYOR",
        17 => "TAMAMLANDI",
        18 => "GÜÇ MODU",
        _ => value.ToString()
    };

    /// <summary>
    /// Collects every non-blank normalized identity property, plus the extra text, into a
    /// case-insensitive set; both disks and counters are keyed this way so the same values match.
    /// </summary>
    private static IReadOnlyCollection<string> CandidateKeys(ManagementBaseObject item, string? extra)
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "DeviceId", "DeviceID", "ObjectId", "InstanceId", "UniqueId", "PNPDeviceID", "SerialNumber", "FriendlyName" })
        {
            var value = NormalizeKey(FirstText(item, name));
            if (!string.IsNullOrWhiteSpace(value)) keys.Add(value);
        }
        var normalized = NormalizeKey(extra);
        if (!string.IsNullOrWhiteSpace(normalized)) keys.Add(normalized);
        return keys;
    }

    private static bool KeysMatch(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
        // Beyond exact equality, one key may contain the other when both have at least 8
        // characters; "ABC12345" matches "XABC12345Y", while shorter keys must match exactly to
        // avoid loose hits.
        return left.Length >= 8 && right.Length >= 8 && (left.Contains(right, StringComparison.OrdinalIgnoreCase) || right.Contains(left, StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Keeps only letters and digits after upper-casing, so " wd-123 abc " becomes "WD123ABC".
        return new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private static object? ReadValue(ManagementBaseObject item, string propertyName)
    {
        // A property missing from the WMI object makes the indexer throw, which is reported here
        // as null.
        try { return item.Properties[propertyName]?.Value; }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first property whose text is non-blank after trimming, or "" if none is.
    /// </summary>
    private static string FirstText(ManagementBaseObject item, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Convert.ToString(ReadValue(item, name))?.Trim();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return "";
    }

    private static int? ReadNullableInt(ManagementBaseObject item, string name)
    {
        var value = ReadValue(item, name);
        if (value is null) return null;
        try { return Convert.ToInt32(value); }
        catch { return null; }
    }

    private static long? ReadNullableLong(ManagementBaseObject item, string name)
    {
        var value = ReadValue(item, name);
        if (value is null) return null;
        try
        {
            // Converting through decimal lets unsigned and floating WMI values be range-checked;
            // negatives and values above long.MaxValue give null.
            var number = Convert.ToDecimal(value);
            if (number < 0 || number > long.MaxValue) return null;
            return decimal.ToInt64(number);
        }
        catch { return null; }
    }

    private static double? ReadNullableDouble(ManagementBaseObject item, string name)
    {
        var value = ReadValue(item, name);
        if (value is null) return null;
        try
        {
            var number = Convert.ToDouble(value);
            // NaN and infinities become null, so they never reach the range checks below.
            return double.IsFinite(number) ? number : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Temperatures outside -20 to 150 °C are treated as missing; accepted values are rounded to
    /// one decimal.
    /// </summary>
    private static double? ReasonableTemperature(double? value) => value is >= -20 and <= 150 ? Math.Round(value.Value, 1) : null;
    private static double? ReasonablePercent(double? value) => value is >= 0 and <= 100 ? Math.Round(value.Value, 1) : null;
    private static long? NonNegative(long? value) => value is null || value < 0 ? null : value;

    /// <summary>
    /// Blank input returns the fallback; other text is trimmed and cut to 160 characters.
    /// </summary>
    private static string Clean(string? value, string fallback)
    {
        var cleaned = value?.Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : Shorten(cleaned, 160);
    }
    private static bool ContainsAny(string? value, params string[] words) => words.Any(word => value?.Contains(word, StringComparison.OrdinalIgnoreCase) == true);
    private static string Shorten(string? value, int maxLength)
    {
        var text = value?.Trim() ?? "";
        // Text longer than maxLength keeps its first maxLength characters plus an ellipsis.
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    public void Dispose()
    {
        // Only sets the flag, under the lock; it neither cancels nor waits for a running scan.
        lock (_sync) _disposed = true;
    }

    /// <summary>
    /// One MSFT_StorageReliabilityCounter row with the identity keys used to match it to a physical
    /// disk; each metric is null when WMI did not supply it.
    /// </summary>
    private sealed class ReliabilityCounter
    {
        public IReadOnlyCollection<string> Keys { get; init; } = Array.Empty<string>();
        public double? TemperatureC { get; init; }
        public double? WearPercent { get; init; }
        public long? PowerOnHours { get; init; }
        public long? ReadErrorsTotal { get; init; }
        public long? ReadErrorsUncorrected { get; init; }
        public long? WriteErrorsTotal { get; init; }
        public long? WriteErrorsUncorrected { get; init; }
        public long? ReadLatencyMaxMs { get; init; }
        public long? WriteLatencyMaxMs { get; init; }
        public long? FlushLatencyMaxMs { get; init; }
    }
}
