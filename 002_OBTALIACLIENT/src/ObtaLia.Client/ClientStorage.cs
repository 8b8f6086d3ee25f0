/*
 * Keeps the client's state as files in one folder, by default ObtaLia under the common application
 * data folder: the config, the panel state and the notification list as JSON, one JSON file per
 * queued diagnostic result in diagnostic-queue, and an appended text log. Read and Write take a
 * shared lock and turn any exception into a log line, so a missing or unreadable file reads as
 * default and a failed write is only logged. Queued results are written and deleted directly, and
 * their exceptions reach the caller.
 */
using System.IO;
using System.Text.Json;
using ObtaLia.Shared;

namespace ObtaLia.Client;

/// <summary>
/// İstemcinin yerel JSON dosyaları: ayarlar, panel durumu, bildirimler, gönderilemeyen test sonuçları ve günlük.
/// </summary>
public sealed class ClientStorage
{
    private const string ConfigFile = "config.json";
    private const string UiStateFile = "ui-state.json";
    private const string NotificationsFile = "notifications.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Guards the files and the log within this instance only. Monitor locks are reentrant, so the
    /// notification methods can hold the lock across their own Read and Write calls.
    /// </summary>
    private readonly object _sync = new();

    public ClientStorage()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObtaLia"))
    {
    }

    public ClientStorage(string folder)
    {
        Folder = folder;
        // CreateDirectory also creates Folder and any missing parents; a failure here throws from
        // the constructor, because it is outside any catch.
        Directory.CreateDirectory(QueueFolder);
    }

    public string Folder { get; }

    private string QueueFolder => Path.Combine(Folder, "diagnostic-queue");

    public ClientConfig LoadConfig()
    {
        var config = Read<ClientConfig>(ConfigFile) ?? new ClientConfig();
        // Defaults are written back only when no file exists, so an existing but unreadable config
        // is left on disk untouched.
        if (!File.Exists(Path.Combine(Folder, ConfigFile)))
        {
            SaveConfig(config);
        }

        return config;
    }

    public void SaveConfig(ClientConfig config) => Write(ConfigFile, config);

    public UiRuntimeState LoadUiState() => Read<UiRuntimeState>(UiStateFile) ?? new UiRuntimeState();

    public void SaveUiState(UiRuntimeState state) => Write(UiStateFile, state);

    /// <summary>
    /// Returns the list newest first by CreatedUtc; a missing or unreadable file gives an empty
    /// list.
    /// </summary>
    public IReadOnlyList<CustomerNotificationHistoryItem> LoadNotifications()
        => (Read<List<CustomerNotificationHistoryItem>>(NotificationsFile) ?? [])
            .OrderByDescending(x => x.CreatedUtc)
            .ToList();

    public void UpsertNotification(CustomerNotificationPayload payload, string? commandId)
        => MergeNotifications(
        [
            new CustomerNotificationHistoryItem
            {
                // A blank payload Id falls back to the command id, then to a new 32-hex-digit
                // GUID; in that last case a repeated payload cannot match an earlier entry and is
                // added again.
                Id = string.IsNullOrWhiteSpace(payload.Id) ? commandId ?? Guid.NewGuid().ToString("N") : payload.Id,
                Title = payload.Title,
                Message = payload.Message,
                Severity = payload.Severity
            }
        ]);

    /// <summary>Gelen bildirimleri ekler ya da günceller; yerelde okunmuş işareti korunur.</summary>
    public void MergeNotifications(IEnumerable<CustomerNotificationHistoryItem> incoming)
    {
        lock (_sync)
        {
            var items = Read<List<CustomerNotificationHistoryItem>>(NotificationsFile) ?? [];
            foreach (var item in incoming)
            {
                // Ids match ignoring case, so "A1" updates an entry stored as "a1". A duplicate id
                // later in incoming updates the entry that was just added.
                var existing = items.FirstOrDefault(x => string.Equals(x.Id, item.Id, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    items.Add(item);
                    continue;
                }

                existing.Title = item.Title;
                existing.Message = item.Message;
                existing.Severity = item.Severity;
                // CreatedUtc and a local read time are kept; an incoming read time only fills an
                // empty one, so an incoming unread copy never clears a read mark.
                existing.ReadUtc ??= item.ReadUtc;
            }

            Write(NotificationsFile, items);
        }
    }

    public void MarkNotificationRead(string notificationId)
    {
        lock (_sync)
        {
            var items = Read<List<CustomerNotificationHistoryItem>>(NotificationsFile) ?? [];
            foreach (var item in items.Where(x => string.Equals(x.Id, notificationId, StringComparison.OrdinalIgnoreCase)))
            {
                // Every entry with that id is marked, and an earlier read time is kept. An unknown
                // id still rewrites the file unchanged.
                item.ReadUtc ??= DateTimeOffset.UtcNow;
            }

            Write(NotificationsFile, items);
        }
    }

    public async Task QueueDiagnosticAsync(CustomerDiagnosticResult result, CancellationToken cancellationToken)
    {
        // File.Create replaces an earlier queued file with the same Id.
        await using var stream = File.Create(Path.Combine(QueueFolder, result.Id + ".json"));
        await JsonSerializer.SerializeAsync(stream, result, Json, cancellationToken);
    }

    public IReadOnlyList<CustomerDiagnosticResult> LoadQueuedDiagnostics()
        => Directory.EnumerateFiles(QueueFolder, "*.json")
            .Select(path => Read<CustomerDiagnosticResult>(Path.GetRelativePath(Folder, path)))
            .OfType<CustomerDiagnosticResult>()
            .ToList();

    /// <summary>
    /// File.Delete does nothing when the file is missing.
    /// </summary>
    public void RemoveQueuedDiagnostic(string resultId) => File.Delete(Path.Combine(QueueFolder, resultId + ".json"));

    public void Log(string message)
    {
        try
        {
            lock (_sync)
            {
                // The timestamp uses local time, unlike the UTC times in the notification list.
                File.AppendAllText(Path.Combine(Folder, "client.log"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Günlük yazılamaması ölçümü durdurmamalıdır.
        }
    }

    private T? Read<T>(string fileName)
    {
        var path = Path.Combine(Folder, fileName);
        try
        {
            lock (_sync)
            {
                // A missing file returns default without a log line; only read or parse errors are
                // logged.
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;
            }
        }
        catch (Exception ex)
        {
            Log($"{fileName} okunamadı: {ex.Message}");
            return default;
        }
    }

    private void Write<T>(string fileName, T value)
    {
        try
        {
            lock (_sync)
            {
                File.WriteAllText(Path.Combine(Folder, fileName), JsonSerializer.Serialize(value, Json));
            }
        }
        catch (Exception ex)
        {
            Log($"{fileName} yazılamadı: {ex.Message}");
        }
    }
}
