using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ObtaLia.Shared;

namespace ObtaLia.Client;

/// <summary>
/// Arka plan motoru: cihaz kaydı, ölçüm, Server eşitleme, uzak komutlar, müşteri testleri ve otomatik güncelleme.
/// </summary>
public sealed class ClientEngine : IDisposable
{
    private readonly ClientConfig _config;
    private readonly ClientStorage _storage;
    private readonly Func<UiRuntimeState> _getUiState;
    private readonly Func<bool, string, string?, Task<bool>> _applyVisibility;
    private readonly Func<CustomerNotificationPayload, string?, Task<bool>> _showNotification;
    private readonly HardwareReader _hardware = new();
    private readonly ServerClient _server = new();
    private readonly CustomerDiagnosticsRunner _diagnostics;
    private readonly CancellationTokenSource _stop = new();
    private TelemetryPacket? _latest;
    private bool? _online;
    private string _profileFingerprint;
    private string _licenseFingerprint;

    public ClientEngine(
        ClientConfig config,
        ClientStorage storage,
        Func<UiRuntimeState> getUiState,
        Func<bool, string, string?, Task<bool>> applyVisibility,
        Func<CustomerNotificationPayload, string?, Task<bool>> showNotification)
    {
        _config = config;
        _storage = storage;
        _getUiState = getUiState;
        _applyVisibility = applyVisibility;
        _showNotification = showNotification;
        // Diagnostics gets a getter rather than a value, so it always sees the newest sample.
        _diagnostics = new CustomerDiagnosticsRunner(config, _hardware, _server, storage, getUiState, () => _latest);
        // Baselines come from the loaded config, so later syncs raise events only on real changes.
        _profileFingerprint = JsonSerializer.Serialize(Profile());
        _licenseFingerprint = ClientLicenseState.FromConfig(config).Fingerprint;
    }

    public event Action<TelemetryPacket>? TelemetryUpdated;
    public event Action<bool>? ServerConnectionChanged;
    public event Action<string>? UpdateStatusChanged;
    public event Action? NotificationsUpdated;
    public event Action<ClientLicenseState>? LicenseStateChanged;
    public event Action<ClientProfileState>? ProfileChanged;

    /// <summary>
    /// Sampling starts at once. The server loops start only after registration succeeds, and none
    /// start if the engine stops during registration.
    /// </summary>
    public void Start()
    {
        _ = Task.Run(() => RunLoopAsync("Ölçüm", () => _config.SampleSeconds, SampleAsync));
        _ = Task.Run(async () =>
        {
            if (!await EnsureRegisteredAsync()) return;
            _ = RunLoopAsync("Durum", () => _config.StatusSeconds, SyncStatusAsync);
            _ = RunLoopAsync("Ayar", () => _config.SettingsSeconds, SyncSettingsAsync);
            _ = RunLoopAsync("Veri gönderimi", () => _config.UploadSeconds, UploadAsync);
            _ = RunLoopAsync("Güncelleme", () => _config.UpdateCheckSeconds, CheckUpdateAsync);
        });
    }

    public Task<DiagnosticExecutionResult> RunCustomerDiagnosticAsync(string testType, IProgress<string> progress, CancellationToken cancellationToken)
        => _diagnostics.RunAsync(testType, progress, cancellationToken);

    public async Task MarkNotificationReadAsync(string notificationId)
    {
        if (!await _server.MarkNotificationReadAsync(_config, notificationId))
        {
            _storage.Log("Bildirim okundu bilgisi gönderilemedi: " + _server.LastError);
        }
    }

    /// <summary>
    /// Runs work, then waits for the interval, which is read again every cycle so config changes
    /// apply to the next wait. Errors are logged and the loop continues. After Cancel, the delay
    /// throws and ends the loop.
    /// </summary>
    private async Task RunLoopAsync(string name, Func<int> seconds, Func<CancellationToken, Task> work)
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await work(_stop.Token);
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                _storage.Log($"{name} hatası: {ex.Message}");
            }

            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds())), _stop.Token);
        }
    }

    /// <summary>
    /// Retries until a DeviceId exists, waiting StatusSeconds between tries. Returns false only on
    /// cancellation.
    /// </summary>
    private async Task<bool> EnsureRegisteredAsync()
    {
        try
        {
            while (string.IsNullOrWhiteSpace(_config.DeviceId))
            {
                var registered = await _server.RegisterAsync(_config, _stop.Token);
                if (registered is not null)
                {
                    _config.DeviceId = registered.DeviceId;
                    _config.DeviceToken = registered.DeviceToken;
                    _config.CustomerName = registered.CustomerName;
                    _config.DeviceName = registered.DeviceName;
                    _config.LicenseNumber = registered.LicenseNumber;
                    _storage.SaveConfig(_config);
                    _storage.Log("Cihaz Server'a kaydedildi: " + registered.DeviceId);
                    RaiseProfileIfChanged();
                    break;
                }

                SetOnline(false);
                _storage.Log("Cihaz kaydı yapılamadı: " + _server.LastError);
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _config.StatusSeconds)), _stop.Token);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private Task SampleAsync(CancellationToken cancellationToken)
    {
        var packet = _hardware.Read(_config.DeviceId, _config, _getUiState(), false);
        _latest = packet;
        TelemetryUpdated?.Invoke(packet);
        return Task.CompletedTask;
    }

    private async Task SyncStatusAsync(CancellationToken cancellationToken)
    {
        var uiState = _getUiState();
        var commands = await _server.SendStatusAsync(_config, new StatusPacket
        {
            DeviceId = _config.DeviceId,
            PanelVisible = uiState.Visible,
            PanelChangeSource = uiState.ChangedBy,
            AgentVersion = BuildVersion.Current
        }, cancellationToken);
        // Null means the server was not reached. An empty command list still counts as online.
        SetOnline(commands is not null);

        foreach (var command in commands ?? [])
        {
            // A command matching the last one the UI applied is acknowledged as success without
            // running again, for example after a lost acknowledgement.
            var alreadyApplied = command.Id == uiState.LastCommandId;
            var success = alreadyApplied || await ExecuteAsync(command);
            await _server.AckCommandAsync(_config, command.Id, new CommandAckRequest
            {
                Success = success,
                Message = alreadyApplied ? "Komut daha önce uygulanmıştı." : success ? "Komut uygulandı." : "Komut uygulanamadı."
            }, cancellationToken);
        }
    }

    /// <summary>
    /// An unknown type or missing payload yields false and is acknowledged as failed.
    /// </summary>
    private Task<bool> ExecuteAsync(ClientCommand command) => command.Type switch
    {
        "visibility" when command.Visibility is not null => _applyVisibility(command.Visibility.Visible, "server", command.Id),
        "notification" when command.Notification is not null => _showNotification(command.Notification, command.Id),
        _ => Task.FromResult(false)
    };

    private async Task SyncSettingsAsync(CancellationToken cancellationToken)
    {
        var settings = await _server.GetSettingsAsync(_config, cancellationToken);
        if (settings is null)
        {
            _storage.Log("Ayarlar alınamadı: " + _server.LastError);
        }
        else
        {
            // Server values replace local ones, including the upload interval, sensor mode and
            // license, and are saved before the events are raised.
            _config.CustomerName = settings.CustomerName;
            _config.DeviceName = settings.DeviceName;
            _config.Location = settings.Location;
            _config.LicenseNumber = settings.LicenseNumber;
            _config.ContactPhone = settings.ContactPhone;
            _config.AboutCopyrightText = settings.AboutCopyrightText;
            _config.UploadSeconds = settings.UploadIntervalSeconds;
            _config.AdvancedSensorsMode = settings.AdvancedSensorsMode;
            _config.PumpSensorId = settings.PumpSensorId;
            _config.RadiatorFanSensorId = settings.RadiatorFanSensorId;
            _config.CoolantSensorId = settings.CoolantSensorId;
            _config.GpuHotSpotSensorId = settings.GpuHotSpotSensorId;
            _config.LicenseEnabled = settings.LicenseEnabled;
            _config.LicenseExpiresUtc = settings.LicenseExpiresUtc;
            _config.LicenseMessage = settings.LicenseMessage;
            _storage.SaveConfig(_config);
            RaiseProfileIfChanged();

            var license = ClientLicenseState.FromConfig(_config, settings.ServerUtc);
            if (license.Fingerprint != _licenseFingerprint)
            {
                _licenseFingerprint = license.Fingerprint;
                LicenseStateChanged?.Invoke(license);
            }
        }

        // Notification history is fetched even when settings could not be read.
        var history = await _server.GetNotificationsAsync(_config, cancellationToken);
        if (history is { Count: > 0 })
        {
            _storage.MergeNotifications(history);
            NotificationsUpdated?.Invoke();
        }
    }

    private async Task UploadAsync(CancellationToken cancellationToken)
    {
        // Falls back to a fresh read when no sample exists yet.
        var packet = _latest ?? _hardware.Read(_config.DeviceId, _config, _getUiState(), false);
        packet.DeviceId = _config.DeviceId;
        if (!await _server.SendTelemetryAsync(_config, packet, cancellationToken))
        {
            _storage.Log("Telemetri gönderilemedi: " + _server.LastError);
            return;
        }

        // The usage period restarts only after telemetry was accepted, so a failed upload keeps
        // the current period.
        _hardware.StartNewUsagePeriod();
        // Queued results are sent in order. The first failure stops the batch, and only sent
        // results are removed.
        foreach (var result in _storage.LoadQueuedDiagnostics())
        {
            result.DeviceId = _config.DeviceId;
            if (!await _server.SendDiagnosticAsync(_config, result, cancellationToken))
            {
                _storage.Log("Bekleyen test sonucu gönderilemedi: " + _server.LastError);
                break;
            }

            _storage.RemoveQueuedDiagnostic(result.Id);
        }
    }

    private async Task CheckUpdateAsync(CancellationToken cancellationToken)
    {
        var current = "V" + BuildVersion.Current;
        var update = await _server.GetUpdateInfoAsync(_config, cancellationToken);
        if (update is null)
        {
            UpdateStatusChanged?.Invoke(current + " • Güncelleme kontrol edilemedi");
            return;
        }

        // An unparsable version, or one not newer than the current build, counts as up to date.
        if (!Version.TryParse(update.Version, out var offered) || offered <= Version.Parse(BuildVersion.Current))
        {
            UpdateStatusChanged?.Invoke(current + " • Güncel");
            return;
        }

        if (!_config.AutoUpdateEnabled)
        {
            UpdateStatusChanged?.Invoke($"{current} • Yeni sürüm V{update.Version} hazır");
            return;
        }

        UpdateStatusChanged?.Invoke($"{current} • V{update.Version} indiriliyor");
        var file = await DownloadUpdateAsync(update, Path.Combine(_storage.Folder, "update"), cancellationToken);
        if (file is not null)
        {
            InstallUpdate(file, update.Version);
        }
    }

    /// <summary>Güncellemeyi indirir, boyut ve SHA-256 ile doğrular; doğrulanan dosyanın yolunu döner.</summary>
    internal async Task<string?> DownloadUpdateAsync(ClientUpdateInfo update, string folder, CancellationToken cancellationToken)
    {
        var bytes = await _server.DownloadUpdateAsync(_config, update, cancellationToken);
        // Rejected when the download failed, the length differs from SizeBytes, or the hex SHA-256
        // differs (compared case-insensitively).
        if (bytes is null || bytes.LongLength != update.SizeBytes
            || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            var reason = bytes is null ? "indirilemedi: " + _server.LastError : "boyut veya SHA-256 doğrulaması başarısız.";
            _storage.Log($"Güncelleme V{update.Version} {reason}");
            UpdateStatusChanged?.Invoke($"V{BuildVersion.Current} • V{update.Version} doğrulanamadı");
            return null;
        }

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"OBTALIA_CLIENT_{update.Version}.exe");
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }

    /// <summary>
    /// Moves the current executable aside to ".old", copies the new file into its path, then starts
    /// it. If copying fails and only the backup exists, the backup is restored and the exception
    /// rethrown for the loop to log.
    /// </summary>
    private void InstallUpdate(string file, string version)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe)) return;

        var previous = exe + ".old";
        try
        {
            // Clears any earlier backup so that the move to ".old" does not hit an existing file.
            File.Delete(previous);
            File.Move(exe, previous);
            File.Copy(file, exe);
        }
        catch
        {
            if (!File.Exists(exe) && File.Exists(previous)) File.Move(previous, exe);
            throw;
        }

        _storage.Log($"Güncelleme V{version} kuruldu, yeni sürüm başlatılıyor.");
        UpdateStatusChanged?.Invoke($"V{version} • Yeni sürüm başlatılıyor");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
    }

    /// <summary>
    /// Raises the event only on a change. The first call always raises it, because _online starts
    /// null.
    /// </summary>
    private void SetOnline(bool online)
    {
        if (_online == online) return;
        _online = online;
        ServerConnectionChanged?.Invoke(online);
    }

    private void RaiseProfileIfChanged()
    {
        var profile = Profile();
        var fingerprint = JsonSerializer.Serialize(profile);
        if (fingerprint == _profileFingerprint) return;
        _profileFingerprint = fingerprint;
        ProfileChanged?.Invoke(profile);
    }

    private ClientProfileState Profile() => new()
    {
        CustomerName = _config.CustomerName,
        DeviceName = _config.DeviceName,
        Location = _config.Location,
        LicenseNumber = _config.LicenseNumber,
        ContactPhone = _config.ContactPhone,
        AboutCopyrightText = _config.AboutCopyrightText
    };

    /// <summary>
    /// Cancelling stops all loops at their next wait. The hardware reader is released afterwards.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _hardware.Dispose();
    }
}
