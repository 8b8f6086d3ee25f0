/*
 * Runs one of three customer self-checks, chosen by a text key: a quick PC check, a game and
 * internet test, or an audio and microphone test. Each check collects DiagnosticMetric entries and
 * keeps a score that loses fixed penalties for each WARN or BAD finding. The score is clamped to
 * 0–100 and mapped to a status band by ScoreStatus. RunAsync dispatches to the chosen check,
 * stamps the device id on the result, and tries to send it to the server. If the send is skipped
 * or fails, it queues the result in local storage instead. The shared helpers AddTemperatureMetric
 * and AddPercentMetric change the caller's score through a ref parameter.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ObtaLia.Shared;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ObtaLia.Client;

/// <summary>
/// Holds only collaborators injected at construction; all scoring state lives in locals of each
/// run, so separate runs do not share counters.
/// </summary>
public sealed class CustomerDiagnosticsRunner
{
    private readonly ClientConfig _config;
    private readonly HardwareReader _hardware;
    private readonly ServerClient _server;
    private readonly ClientStorage _storage;
    /// <summary>
    /// Delegates rather than snapshots, so every run reads the UI state and latest telemetry packet
    /// current at that moment.
    /// </summary>
    private readonly Func<UiRuntimeState> _getUiState;
    private readonly Func<TelemetryPacket?> _getLatestPacket;

    public CustomerDiagnosticsRunner(
        ClientConfig config,
        HardwareReader hardware,
        ServerClient server,
        ClientStorage storage,
        Func<UiRuntimeState> getUiState,
        Func<TelemetryPacket?> getLatestPacket)
    {
        _config = config;
        _hardware = hardware;
        _server = server;
        _storage = storage;
        _getUiState = getUiState;
        _getLatestPacket = getLatestPacket;
    }

    /// <summary>
    /// Returns after the result has been either sent or queued, so by the time it returns the
    /// result has been handed to one of the two paths.
    /// </summary>
    public async Task<DiagnosticExecutionResult> RunAsync(
        string testType,
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        // The key is trimmed and lower-cased, so " Quick_PC " still selects the quick check; an
        // unknown key throws before anything is sent or queued.
        var result = testType.Trim().ToLowerInvariant() switch
        {
            "quick_pc" => await RunQuickComputerCheckAsync(progress, cancellationToken),
            "game_internet" => await RunGameInternetTestAsync(progress, cancellationToken),
            "audio_microphone" => await RunAudioMicrophoneTestAsync(progress, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(testType), "Bilinmeyen müşteri test türü.")
        };

        // Stamped even when DeviceId is empty; in that case the send below is skipped and the
        // result goes straight to the queue.
        result.DeviceId = _config.DeviceId;
        var sentToServer = false;
        if (!string.IsNullOrWhiteSpace(_config.DeviceId) && !string.IsNullOrWhiteSpace(_config.DeviceToken))
        {
            sentToServer = await _server.SendDiagnosticAsync(_config, result, cancellationToken);
        }

        // A missing id or token, or a send that reports false, both fall through to the local
        // queue.
        if (!sentToServer)
        {
            await _storage.QueueDiagnosticAsync(result, cancellationToken);
        }

        return new DiagnosticExecutionResult
        {
            Result = result
        };
    }

    private async Task<CustomerDiagnosticResult> RunQuickComputerCheckAsync(
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow;
        progress?.Report("Donanım ve sıcaklık değerleri okunuyor…");
        // Reuses the most recent telemetry packet when one exists; otherwise it does a synchronous
        // hardware read on the thread pool, and the token only prevents that read from starting.
        var packet = _getLatestPacket() ?? await Task.Run(
            () => _hardware.Read(_config.DeviceId, _config, _getUiState(), false),
            cancellationToken);

        progress?.Report("Bilgisayarı yoran işlemler ölçülüyor…");
        var processSnapshots = await MeasureTopProcessesAsync(cancellationToken);

        var metrics = new List<DiagnosticMetric>();
        // The run starts from the packet's own health score rather than 100, so penalties stack on
        // it: HealthScore 90 with a CPU at 85°C (WARN, −9) gives 81.
        var score = Math.Clamp(packet.HealthScore, 0, 100);

        // Thresholds are inclusive: the CPU warns from 80°C and is critical from 90°C; the GPU
        // uses 82/92.
        AddTemperatureMetric(metrics, "cpu_temperature", "İşlemci sıcaklığı", packet.CpuTemperatureC, 80, 90, ref score);
        AddTemperatureMetric(metrics, "gpu_temperature", "Ekran kartı sıcaklığı", packet.GpuTemperatureC, 82, 92, ref score);

        // A zero total yields null, which becomes an INFO metric with no penalty. For 14 of 16 GB
        // used, 87.5% is ≥85, so the result is WARN (−7).
        var ramUsage = packet.RamTotalBytes == 0 ? (double?)null : packet.RamUsedBytes * 100.0 / packet.RamTotalBytes;
        AddPercentMetric(metrics, "ram_usage", "RAM kullanımı", ramUsage, 85, 95, ref score,
            "RAM kullanımı normal.", "RAM kullanımı yükselmiş.", "RAM kullanımı kritik seviyede.");

        // Prefers the first disk whose name starts with C (case-insensitive) and otherwise takes
        // the first listed disk; with no disks the else branch below runs.
        var systemDisk = packet.Disks.FirstOrDefault(d => d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                         ?? packet.Disks.FirstOrDefault();
        if (systemDisk is not null)
        {
            var freeGb = systemDisk.FreeBytes / 1024d / 1024d / 1024d;
            var freePercent = systemDisk.TotalBytes <= 0 ? 0 : systemDisk.FreeBytes * 100.0 / systemDisk.TotalBytes;
            // Either limit alone can trigger: a 500 GB disk with 20 GB free is 4%, which is below
            // 5%, so it is BAD even though more than 10 GB is free. A zero total makes the percent
            // 0 and so BAD.
            var diskStatus = freeGb < 10 || freePercent < 5 ? "BAD" : freeGb < 25 || freePercent < 10 ? "WARN" : "GOOD";
            if (diskStatus == "BAD") score -= 20;
            else if (diskStatus == "WARN") score -= 8;
            metrics.Add(new DiagnosticMetric
            {
                Key = "system_disk_free",
                Label = "C diski boş alanı",
                Value = $"{freeGb:0.0} GB • %{freePercent:0}",
                Status = diskStatus,
                Message = diskStatus switch
                {
                    "BAD" => "C diskinde kritik derecede az boş alan var.",
                    "WARN" => "C diski boş alanı azalmış.",
                    _ => "C diski boş alanı yeterli."
                }
            });
        }
        else
        {
            metrics.Add(new DiagnosticMetric
            {
                Key = "system_disk_free",
                Label = "C diski boş alanı",
                Value = "Okunamadı",
                Status = "WARN",
                Message = "Disk kapasite bilgisi alınamadı."
            });
            // An unreadable capacity costs only 5 points, less than a real WARN (8).
            score -= 5;
        }

        // Virtual disks are ignored. One physical disk whose health text contains either marker,
        // or whose uncorrected read or write error count is above zero, flags the whole metric;
        // null counters count as zero.
        var diskRisk = packet.PhysicalDisks.Any(d => !d.IsVirtual &&
            (d.HealthStatus.Contains("KRİT", StringComparison.OrdinalIgnoreCase)
             || d.HealthStatus.Contains("DİKKAT", StringComparison.OrdinalIgnoreCase)
             || (d.ReadErrorsUncorrected ?? 0) > 0
             || (d.WriteErrorsUncorrected ?? 0) > 0));
        // With no physical disks, Any is false, so the metric shows the packet's summary text as
        // INFO and costs nothing.
        metrics.Add(new DiagnosticMetric
        {
            Key = "disk_health",
            Label = "Disk sağlık durumu",
            Value = packet.PhysicalDisks.Count == 0 ? packet.DiskHealthStatus : diskRisk ? "DİKKAT GEREKİYOR" : "NORMAL",
            Status = diskRisk ? "BAD" : packet.PhysicalDisks.Count == 0 ? "INFO" : "GOOD",
            Message = diskRisk
                ? "Disk Doktoru en az bir fiziksel diskte risk bildirdi."
                : packet.PhysicalDisks.Count == 0 ? "Disk Doktoru sonucu henüz oluşmadı." : "Fiziksel disklerde kritik SMART riski görülmedi."
        });
        if (diskRisk) score -= 25;

        // Shows up to five processes, busiest first, joined into one line.
        var processText = processSnapshots.Count == 0
            ? "Ölçülemedi"
            : string.Join(" • ", processSnapshots.Select(p => $"{p.Name}: %{p.CpuPercent:0.0} CPU / {p.RamMb:0} MB"));
        // Only informational: a process at 70% CPU or more turns the metric WARN but does not
        // change the score.
        metrics.Add(new DiagnosticMetric
        {
            Key = "top_processes",
            Label = "Bilgisayarı yoran işlemler",
            Value = processText,
            Status = processSnapshots.Any(p => p.CpuPercent >= 70) ? "WARN" : "INFO",
            Message = "Yalnız işlem adı, CPU ve RAM miktarı ölçülür; pencere başlığı veya kişisel içerik kaydedilmez."
        });

        // Clamped before mapping, because the penalties can push a low starting score below zero.
        score = Math.Clamp(score, 0, 100);
        var status = ScoreStatus(score);
        return new CustomerDiagnosticResult
        {
            TestType = "quick_pc",
            Title = "Hızlı Bilgisayar Kontrolü",
            StartedUtc = started,
            CompletedUtc = DateTimeOffset.UtcNow,
            Score = score,
            Status = status,
            Summary = status switch
            {
                "MUKEMMEL" => "Bilgisayarın anlık değerleri mükemmel görünüyor.",
                "IYI" => "Bilgisayarın genel durumu iyi görünüyor.",
                "DIKKAT" => "Bazı değerler dikkat gerektiriyor.",
                _ => "Bakım veya ayrıntılı teknik kontrol önerilir."
            },
            Metrics = metrics
        };
    }

    /// <summary>
    /// Unlike the quick check, this test starts at 100. Only the ping status and the DNS result
    /// change the score, so the lowest reachable score is 100 − 45 − 20 = 35.
    /// </summary>
    private async Task<CustomerDiagnosticResult> RunGameInternetTestAsync(
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow;
        var metrics = new List<DiagnosticMetric>();
        var score = 100;

        progress?.Report("Ping, jitter ve paket kaybı ölçülüyor…");
        var targets = _config.PingTargets;
        var pingValues = new List<double>();
        var totalAttempts = 0;
        var successfulAttempts = 0;

        // Each configured target gets four attempts with a 1500 ms timeout and a 120 ms gap, so
        // two targets give eight samples. An empty target list leaves totalAttempts at 0, which is
        // treated as 100% loss.
        foreach (var target in targets)
        {
            // One Ping instance is reused for the four attempts to the same target and disposed
            // when the loop moves on.
            using var ping = new Ping();
            for (var i = 0; i < 4; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                totalAttempts++;
                try
                {
                    // WaitAsync lets cancellation abandon a ping that is still pending. The catch
                    // below swallows that cancellation, but the following Task.Delay or the next
                    // ThrowIfCancellationRequested raises it again.
                    var reply = await ping.SendPingAsync(target, 1500).WaitAsync(cancellationToken);
                    if (reply.Status == IPStatus.Success)
                    {
                        successfulAttempts++;
                        // Only successful replies add a round-trip time, so timeouts affect loss
                        // but never the average or jitter.
                        pingValues.Add(reply.RoundtripTime);
                    }
                }
                catch
                {
                    // Timeout veya ağ erişimi yoksa başarısız örnek olarak sayılır.
                }

                await Task.Delay(120, cancellationToken);
            }
        }

        // For example, six replies out of eight attempts give (8 − 6) × 100 / 8 = 25% loss.
        var lossPercent = totalAttempts == 0 ? 100 : (totalAttempts - successfulAttempts) * 100.0 / totalAttempts;
        var averagePing = pingValues.Count == 0 ? (double?)null : pingValues.Average();
        var jitter = CalculateJitter(pingValues);
        // GOOD needs zero loss, an average of at most 80 ms and jitter of at most 30 ms (no jitter
        // counts as 0). No replies at all, or loss of 20% or more, is BAD. Anything else, such as
        // a 60 ms average with 12.5% loss, is WARN (−18).
        var pingStatus = lossPercent < 20 && averagePing is <= 80 && lossPercent <= 0 && (jitter ?? 0) <= 30
            ? "GOOD"
            : averagePing is null || lossPercent >= 20 ? "BAD" : "WARN";
        if (pingStatus == "BAD") score -= 45;
        else if (pingStatus == "WARN") score -= 18;

        metrics.Add(new DiagnosticMetric
        {
            Key = "ping",
            Label = "Oyun ping değeri",
            Value = averagePing is null ? "Cevap yok" : $"{averagePing.Value:0} ms",
            Status = pingStatus,
            Message = averagePing switch
            {
                null => "Ping hedeflerinden cevap alınamadı.",
                <= 35 => "Oyun için çok iyi ping değeri.",
                <= 70 => "Oyun için kullanılabilir ping değeri.",
                _ => "Oyunlarda gecikme hissedilebilir."
            }
        });
        // Jitter and loss have their own statuses here but no separate penalty; they affect the
        // score only through the ping status above.
        metrics.Add(new DiagnosticMetric
        {
            Key = "jitter",
            Label = "Jitter",
            Value = jitter is null ? "Ölçülemedi" : $"{jitter.Value:0.0} ms",
            Status = jitter is null ? "WARN" : jitter is <= 10 ? "GOOD" : jitter is <= 30 ? "WARN" : "BAD",
            Message = "Jitter, ping değerlerinin ne kadar dalgalandığını gösterir."
        });
        metrics.Add(new DiagnosticMetric
        {
            Key = "packet_loss",
            Label = "Paket kaybı",
            Value = $"%{lossPercent:0.0}",
            Status = lossPercent <= 0 ? "GOOD" : lossPercent < 5 ? "WARN" : "BAD",
            Message = lossPercent <= 0
                ? "Paket kaybı görülmedi."
                : "Paket kaybı oyunlarda takılma ve ses kesilmesine neden olabilir."
        });

        progress?.Report("DNS cevap süresi ölçülüyor…");
        // The stopwatch covers failed lookups too, but a failure is scored by dnsOk, not by its
        // duration.
        var dnsWatch = Stopwatch.StartNew();
        var dnsOk = false;
        try
        {
            // Any exception, including cancellation of the lookup, is recorded as a DNS failure
            // and costs 20 points.
            var addresses = await Dns.GetHostAddressesAsync("www.google.com", cancellationToken);
            dnsOk = addresses.Length > 0;
        }
        catch
        {
            dnsOk = false;
        }
        dnsWatch.Stop();

        var dnsMs = dnsWatch.Elapsed.TotalMilliseconds;
        // A lookup of 150–400 ms shows WARN without losing points; only more than 400 ms costs 6.
        if (!dnsOk) score -= 20;
        else if (dnsMs > 400) score -= 6;
        metrics.Add(new DiagnosticMetric
        {
            Key = "dns",
            Label = "DNS cevap süresi",
            Value = dnsOk ? $"{dnsMs:0} ms" : "Başarısız",
            Status = !dnsOk ? "BAD" : dnsMs <= 150 ? "GOOD" : "WARN",
            Message = dnsOk ? "Alan adı çözümleme tamamlandı." : "DNS sunucusu alan adını çözemedi."
        });

        // Among adapters that are up, excluding loopback and tunnel, the one with the highest
        // reported Speed wins. Speed is in bits per second, so 1_000_000_000 is shown as 1000
        // Mbps.
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Where(n => n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
            .OrderByDescending(n => n.Speed)
            .FirstOrDefault();
        var adapterText = adapter is null
            ? "Aktif adaptör bulunamadı"
            : $"{adapter.Name} • {adapter.NetworkInterfaceType} • {adapter.Speed / 1_000_000d:0} Mbps";
        metrics.Add(new DiagnosticMetric
        {
            Key = "network_adapter",
            Label = "Aktif ağ bağlantısı",
            Value = adapterText,
            Status = adapter is null ? "BAD" : adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "WARN" : "GOOD",
            Message = adapter is null
                ? "Aktif internet adaptörü bulunamadı."
                : adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                    ? "Oyun için mümkünse Ethernet kablosu kullanılması önerilir."
                    : "Kablolu ağ bağlantısı aktif görünüyor."
        });

        score = Math.Clamp(score, 0, 100);
        var status = ScoreStatus(score);
        return new CustomerDiagnosticResult
        {
            TestType = "game_internet",
            Title = "Oyun ve İnternet Testi",
            StartedUtc = started,
            CompletedUtc = DateTimeOffset.UtcNow,
            Score = score,
            Status = status,
            Summary = status is "MUKEMMEL" or "IYI"
                ? "Bağlantı oyun kullanımı için uygun görünüyor."
                : status is "DIKKAT"
                    ? "Bağlantıda oyunu etkileyebilecek dalgalanma var."
                    : "İnternet bağlantısı oyun kullanımı için sorunlu görünüyor.",
            Metrics = metrics
        };
    }

    private async Task<CustomerDiagnosticResult> RunAudioMicrophoneTestAsync(
        IProgress<string> progress,
        CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.UtcNow;
        var metrics = new List<DiagnosticMetric>();
        var score = 100;

        progress?.Report("Ses aygıtları kontrol ediliyor…");
        // The enumerator and every MMDevice taken from it are disposed before the method returns;
        // the disposal block sits below the tone test.
        using var enumerator = new MMDeviceEnumerator();
        // Materialized into lists so the counts appear in messages and each device can be disposed
        // later.
        var renderDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        var captureDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();

        MMDevice? defaultRender = null;
        MMDevice? defaultCapture = null;
        // A missing default output is caught and left null, which costs 35 points and skips the
        // tone test.
        try { defaultRender = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); } catch { }
        // Prefers the default communications microphone and falls back to the multimedia default;
        // if both lookups fail, the capture device stays null.
        try { defaultCapture = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); } catch
        {
            try { defaultCapture = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); } catch { }
        }

        if (defaultRender is null) score -= 35;
        if (defaultCapture is null) score -= 35;
        metrics.Add(new DiagnosticMetric
        {
            Key = "playback_device",
            Label = "Varsayılan kulaklık / hoparlör",
            Value = defaultRender?.FriendlyName ?? "Bulunamadı",
            Status = defaultRender is null ? "BAD" : "GOOD",
            Message = $"Aktif ses çıkışı sayısı: {renderDevices.Count}"
        });
        metrics.Add(new DiagnosticMetric
        {
            Key = "microphone_device",
            Label = "Varsayılan mikrofon",
            Value = defaultCapture?.FriendlyName ?? "Bulunamadı",
            Status = defaultCapture is null ? "BAD" : "GOOD",
            Message = $"Aktif mikrofon girişi sayısı: {captureDevices.Count}"
        });

        var audioServiceRunning = ReadWindowsAudioService();
        if (!audioServiceRunning) score -= 25;
        metrics.Add(new DiagnosticMetric
        {
            Key = "windows_audio_service",
            Label = "Windows ses hizmeti",
            Value = audioServiceRunning ? "Çalışıyor" : "Çalışmıyor",
            Status = audioServiceRunning ? "GOOD" : "BAD",
            Message = audioServiceRunning ? "Windows Audio hizmeti aktif." : "Windows Audio hizmeti çalışmadığı için ses alınamayabilir."
        });

        // Fifty samples 100 ms apart give about five seconds of listening. MasterPeakValue runs
        // from 0 to 1, and only the loudest sample is kept.
        double maximumPeak = 0;
        if (defaultCapture is not null)
        {
            progress?.Report("5 saniye konuşun; mikrofon seviyesi ölçülüyor…");
            for (var i = 0; i < 50; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    maximumPeak = Math.Max(maximumPeak, defaultCapture.AudioMeterInformation.MasterPeakValue);
                }
                catch
                {
                    // Bazı sanal ses sürücülerinde peak meter alınmayabilir.
                }
                await Task.Delay(100, cancellationToken);
            }
        }

        // The peak is converted to a percent and compared with a 2% threshold: a peak of 0.015
        // gives 1.5%, so the result is WARN (−12). Without a microphone, no level penalty is added
        // on top of the earlier 35.
        var peakPercent = maximumPeak * 100.0;
        var micStatus = defaultCapture is null ? "BAD" : peakPercent >= 2 ? "GOOD" : "WARN";
        if (defaultCapture is not null && peakPercent < 2) score -= 12;
        metrics.Add(new DiagnosticMetric
        {
            Key = "microphone_level",
            Label = "Mikrofon algılama seviyesi",
            Value = defaultCapture is null ? "Mikrofon yok" : $"En yüksek %{peakPercent:0.0}",
            Status = micStatus,
            Message = defaultCapture is null
                ? "Aktif mikrofon bulunamadı."
                : peakPercent >= 2
                    ? "Mikrofondan ses seviyesi algılandı."
                    : "Mikrofon bulundu ancak konuşma seviyesi algılanmadı; susturma ve giriş seviyesi kontrol edilmelidir."
        });

        // The left tone plays first, then a 250 ms pause, then the right tone; if either fails,
        // the metric is WARN and 10 points are lost.
        if (defaultRender is not null)
        {
            progress?.Report("Sol kulaklık test sesi çalınıyor…");
            var leftOk = await PlayChannelToneAsync(left: true, cancellationToken);
            await Task.Delay(250, cancellationToken);
            progress?.Report("Sağ kulaklık test sesi çalınıyor…");
            var rightOk = await PlayChannelToneAsync(left: false, cancellationToken);
            metrics.Add(new DiagnosticMetric
            {
                Key = "left_right_playback",
                Label = "Sol / sağ kulaklık test sesi",
                Value = leftOk && rightOk ? "İki kanal da çalındı" : "Test sesi oynatılamadı",
                Status = leftOk && rightOk ? "GOOD" : "WARN",
                Message = leftOk && rightOk
                    ? "Önce sol, ardından sağ kanalda kısa test sesi çalındı."
                    : "Varsayılan ses çıkışına test tonu gönderilemedi."
            });
            if (!leftOk || !rightOk) score -= 10;
        }

        // The default endpoints and the enumerated list entries are separate objects, so each set
        // is disposed on its own.
        defaultRender?.Dispose();
        defaultCapture?.Dispose();
        foreach (var d in renderDevices) d.Dispose();
        foreach (var d in captureDevices) d.Dispose();

        // The deductions add up to at most 95 in one run, because a missing output device also
        // skips the tone test; the clamp keeps the 0–100 contract regardless.
        score = Math.Clamp(score, 0, 100);
        var status = ScoreStatus(score);
        return new CustomerDiagnosticResult
        {
            TestType = "audio_microphone",
            Title = "Ses ve Mikrofon Testi",
            StartedUtc = started,
            CompletedUtc = DateTimeOffset.UtcNow,
            Score = score,
            Status = status,
            Summary = status is "MUKEMMEL" or "IYI"
                ? "Ses çıkışı ve mikrofon aygıtları çalışıyor görünüyor."
                : status is "DIKKAT"
                    ? "Ses veya mikrofon ayarlarından biri kontrol edilmelidir."
                    : "Ses sistemi veya mikrofon için teknik kontrol gerekiyor.",
            Metrics = metrics
        };
    }

    /// <summary>
    /// A missing sensor reading produces an INFO metric and no penalty. Otherwise a reading at or
    /// above the critical limit costs 22 and one at or above the warning limit costs 9: a CPU at
    /// 91°C with limits 80/90 is BAD.
    /// </summary>
    private static void AddTemperatureMetric(
        ICollection<DiagnosticMetric> metrics,
        string key,
        string label,
        double? value,
        double warning,
        double critical,
        ref int score)
    {
        if (value is null)
        {
            metrics.Add(new DiagnosticMetric
            {
                Key = key,
                Label = label,
                Value = "Sensör verisi yok",
                Status = "INFO",
                Message = "Sıcaklık sensörü bu sistemde okunamadı."
            });
            return;
        }

        var status = value.Value >= critical ? "BAD" : value.Value >= warning ? "WARN" : "GOOD";
        if (status == "BAD") score -= 22;
        else if (status == "WARN") score -= 9;
        metrics.Add(new DiagnosticMetric
        {
            Key = key,
            Label = label,
            Value = $"{value.Value:0.0}°C",
            Status = status,
            Message = status switch
            {
                "BAD" => "Sıcaklık kritik seviyede; bakım ve soğutma kontrolü önerilir.",
                "WARN" => "Sıcaklık yükselmiş; sistem yükü ve soğutma kontrol edilmelidir.",
                _ => "Sıcaklık normal aralıkta."
            }
        });
    }

    /// <summary>
    /// Same shape as the temperature helper with smaller penalties (−18 / −7) and caller-supplied
    /// messages; the value is expected as a 0–100 percent.
    /// </summary>
    private static void AddPercentMetric(
        ICollection<DiagnosticMetric> metrics,
        string key,
        string label,
        double? value,
        double warning,
        double critical,
        ref int score,
        string goodMessage,
        string warningMessage,
        string criticalMessage)
    {
        if (value is null)
        {
            metrics.Add(new DiagnosticMetric
            {
                Key = key,
                Label = label,
                Value = "Okunamadı",
                Status = "INFO",
                Message = "Değer alınamadı."
            });
            return;
        }

        var status = value.Value >= critical ? "BAD" : value.Value >= warning ? "WARN" : "GOOD";
        if (status == "BAD") score -= 18;
        else if (status == "WARN") score -= 7;
        metrics.Add(new DiagnosticMetric
        {
            Key = key,
            Label = label,
            Value = $"%{value.Value:0.0}",
            Status = status,
            Message = status switch
            {
                "BAD" => criticalMessage,
                "WARN" => warningMessage,
                _ => goodMessage
            }
        });
    }

    /// <summary>
    /// Bands have inclusive lower bounds: 95 is MUKEMMEL, 85–94 IYI, 70–84 DIKKAT, and anything
    /// lower, such as 69, is KRITIK.
    /// </summary>
    private static string ScoreStatus(int score) => score switch
    {
        >= 95 => "MUKEMMEL",
        >= 85 => "IYI",
        >= 70 => "DIKKAT",
        _ => "KRITIK"
    };

    /// <summary>
    /// Jitter is the mean absolute difference between consecutive successful samples in arrival
    /// order: [20, 30, 25] gives deltas 10 and 5, so 7.5 ms. Samples from different targets are
    /// concatenated, so one delta can span two targets.
    /// </summary>
    private static double? CalculateJitter(IReadOnlyList<double> values)
    {
        if (values.Count < 2)
        {
            return null;
        }

        var deltas = new List<double>();
        for (var i = 1; i < values.Count; i++)
        {
            deltas.Add(Math.Abs(values[i] - values[i - 1]));
        }
        return deltas.Average();
    }

    /// <summary>
    /// Queries WMI for the service state and returns on the first row. No row, or any exception,
    /// returns false, which the caller treats as a stopped service and penalizes by 25.
    /// </summary>
    private static bool ReadWindowsAudioService()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT State FROM Win32_Service WHERE Name='Audiosrv'");
            foreach (ManagementObject service in searcher.Get())
            {
                return string.Equals(Convert.ToString(service["State"]), "Running", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // Windows servis bilgisi sınırlı erişimde okunamayabilir.
        }
        return false;
    }

    /// <summary>
    /// Plays a 650 ms tone on one channel and polls every 40 ms until playback stops or 3 seconds
    /// pass. Reaching the cap still counts as success. Any exception, including cancellation during
    /// the wait, returns false instead of propagating.
    /// </summary>
    private static async Task<bool> PlayChannelToneAsync(bool left, CancellationToken cancellationToken)
    {
        try
        {
            using var output = new WaveOutEvent();
            var provider = new StereoToneWaveProvider(left, TimeSpan.FromMilliseconds(650));
            output.Init(provider);
            output.Play();

            var deadline = DateTimeOffset.UtcNow.AddSeconds(3);
            while (output.PlaybackState == PlaybackState.Playing && DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(40, cancellationToken);
            }

            output.Stop();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes two snapshots of cumulative processor time 1400 ms apart. Processes that start between
    /// the snapshots, or that cannot be read, are left out. Every Process object is disposed
    /// whether or not it was readable.
    /// </summary>
    private static async Task<List<ProcessLoadSnapshot>> MeasureTopProcessesAsync(CancellationToken cancellationToken)
    {
        var first = new Dictionary<int, TimeSpan>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // The client's own processes are excluded so the measurement does not report
                // itself as a busy program.
                if (IsMelnelinTrackingClientProcess(process.ProcessName))
                {
                    continue;
                }

                first[process.Id] = process.TotalProcessorTime;
            }
            catch
            {
                // Sistem veya korumalı işlemlerde erişim reddedilebilir.
            }
            finally
            {
                process.Dispose();
            }
        }

        var interval = TimeSpan.FromMilliseconds(1400);
        await Task.Delay(interval, cancellationToken);

        var results = new List<ProcessLoadSnapshot>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (IsMelnelinTrackingClientProcess(process.ProcessName))
                {
                    continue;
                }

                if (!first.TryGetValue(process.Id, out var firstCpu))
                {
                    continue;
                }

                var delta = process.TotalProcessorTime - firstCpu;
                // The time spent per elapsed millisecond is spread across logical processors: 2800
                // ms of CPU in 1400 ms on 8 processors gives 2800 / 1400 / 8 × 100 = 25%.
                var cpuPercent = delta.TotalMilliseconds / interval.TotalMilliseconds / Math.Max(1, Environment.ProcessorCount) * 100;
                results.Add(new ProcessLoadSnapshot(
                    process.ProcessName,
                    Math.Clamp(cpuPercent, 0, 100),
                    process.WorkingSet64 / 1024d / 1024d));
            }
            catch
            {
                // Sistem veya korumalı işlemlerde erişim reddedilebilir.
            }
            finally
            {
                process.Dispose();
            }
        }

        // Ties on CPU are broken by working-set size in MB, and at most five entries are returned.
        return results
            .OrderByDescending(x => x.CpuPercent)
            .ThenByDescending(x => x.RamMb)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Hyphens are turned into underscores before a case-insensitive substring check against two
    /// name fragments, so "ObtaLia-Client" becomes "ObtaLia_Client" and matches.
    /// </summary>
    private static bool IsMelnelinTrackingClientProcess(string processName)
    {
        var normalized = Path.GetFileNameWithoutExtension(processName)
            .Replace("-", "_", StringComparison.Ordinal)
            .Trim();
        return normalized.Contains("OBTALIA_CLIENT", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("OBTALIA_CLENT", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record ProcessLoadSnapshot(string Name, double CpuPercent, double RamMb);

    /// <summary>
    /// Produces a 16-bit stereo, 44.1 kHz PCM stream with a 660 Hz sine at 18% of full scale on one
    /// channel and silence on the other. _frame persists across Read calls, so the tone continues
    /// where the previous buffer ended.
    /// </summary>
    private sealed class StereoToneWaveProvider : IWaveProvider
    {
        private readonly bool _left;
        private readonly int _totalFrames;
        private int _frame;
        private const int SampleRate = 44100;
        private const double Frequency = 660;
        private const double Gain = 0.18;

        public StereoToneWaveProvider(bool left, TimeSpan duration)
        {
            _left = left;
            // 650 ms gives 44100 × 0.65 = 28665 frames; the lower bound of 1 keeps the length
            // positive for very short durations.
            _totalFrames = Math.Max(1, (int)(SampleRate * duration.TotalSeconds));
            WaveFormat = new WaveFormat(SampleRate, 16, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            var bytesPerFrame = WaveFormat.BlockAlign;
            // BlockAlign is 4 bytes per frame here (2 channels × 2 bytes), and any trailing bytes
            // that do not fill a whole frame are left unwritten.
            var framesRequested = count / bytesPerFrame;
            var framesWritten = 0;

            while (framesWritten < framesRequested && _frame < _totalFrames)
            {
                // The envelope is a 20 ms fade-in (882 frames) and a 40 ms fade-out (1764 frames)
                // to avoid clicks: at frame 441 the fade-in factor is 441 / 882 = 0.5.
                var envelope = Math.Min(1.0, Math.Min(_frame / (SampleRate * 0.02), (_totalFrames - _frame) / (SampleRate * 0.04)));
                // The peak sample is about 32767 × 0.18 ≈ 5898, scaled down further by the
                // envelope near the start and end.
                var amplitude = (short)(Math.Sin(2 * Math.PI * Frequency * _frame / SampleRate) * short.MaxValue * Gain * Math.Clamp(envelope, 0, 1));
                var left = _left ? amplitude : (short)0;
                var right = _left ? (short)0 : amplitude;

                // Each frame is written as little-endian 16-bit samples, interleaved left then
                // right, which matches the declared 16-bit stereo format.
                buffer[offset++] = (byte)(left & 0xff);
                buffer[offset++] = (byte)((left >> 8) & 0xff);
                buffer[offset++] = (byte)(right & 0xff);
                buffer[offset++] = (byte)((right >> 8) & 0xff);
                _frame++;
                framesWritten++;
            }

            // Once all frames have been produced, Read returns 0, which ends the stream so the
            // player stops and the polling loop in PlayChannelToneAsync exits.
            return framesWritten * bytesPerFrame;
        }
    }
}
