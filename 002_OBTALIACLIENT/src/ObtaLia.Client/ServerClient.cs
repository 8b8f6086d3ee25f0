/*
 * Wraps every ObtaLia server endpoint the client uses behind one private SendAsync. SendAsync
 * builds the URL from ClientConfig.ServerUrl, adds the device token header, serializes an optional
 * JSON body and maps the reply to the result type. The public methods differ only in HTTP method,
 * path and result type: device-scoped routes go through DevicePath, while the registration and
 * update routes do not. Failures never throw to callers, except for their own cancellation. They
 * come back as null or false with a message in LastError, which each successful call clears.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ObtaLia.Shared;

namespace ObtaLia.Client;

/// <summary>
/// ObtaLia Server API istemcisi. Hatalar pencerelere fırlatılmaz: null/false döner ve LastError doldurulur.
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// One HttpClient is shared by all instances so connections are pooled. Per-request data such
    /// as the token is set on each message, never on this client.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading, used both for
    /// request bodies and for replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds only the outcome of the most recent call on this instance, and is empty after a
    /// success.
    /// </summary>
    public string LastError { get; private set; } = string.Empty;

    public Task<RegisterResponse?> RegisterAsync(ClientConfig config, CancellationToken cancellationToken = default)
        => SendAsync<RegisterResponse>(config, HttpMethod.Post, "api/devices/register?deviceName=" + Uri.EscapeDataString(config.DeviceName), null, cancellationToken);

    public Task<List<ClientCommand>?> SendStatusAsync(ClientConfig config, StatusPacket status, CancellationToken cancellationToken = default)
        => SendAsync<List<ClientCommand>>(config, HttpMethod.Post, DevicePath(config, "status"), status, cancellationToken);

    /// <summary>
    /// The telemetry reply body is ignored; true only means a 2xx status.
    /// </summary>
    public Task<bool> SendTelemetryAsync(ClientConfig config, TelemetryPacket packet, CancellationToken cancellationToken = default)
        => SendAsync<bool>(config, HttpMethod.Post, DevicePath(config, "telemetry"), packet, cancellationToken);

    public Task<DeviceSettingsResponse?> GetSettingsAsync(ClientConfig config, CancellationToken cancellationToken = default)
        => SendAsync<DeviceSettingsResponse>(config, HttpMethod.Get, DevicePath(config, "settings"), null, cancellationToken);

    public Task<bool> AckCommandAsync(ClientConfig config, string commandId, CommandAckRequest ack, CancellationToken cancellationToken = default)
        => SendAsync<bool>(config, HttpMethod.Post, DevicePath(config, $"commands/{Uri.EscapeDataString(commandId)}/ack"), ack, cancellationToken);

    public Task<List<CustomerNotificationHistoryItem>?> GetNotificationsAsync(ClientConfig config, CancellationToken cancellationToken = default)
        => SendAsync<List<CustomerNotificationHistoryItem>>(config, HttpMethod.Get, DevicePath(config, "notifications"), null, cancellationToken);

    public Task<bool> MarkNotificationReadAsync(ClientConfig config, string notificationId, CancellationToken cancellationToken = default)
        => SendAsync<bool>(config, HttpMethod.Post, DevicePath(config, $"notifications/{Uri.EscapeDataString(notificationId)}/read"), new NotificationReadRequest(), cancellationToken);

    public Task<bool> SendDiagnosticAsync(ClientConfig config, CustomerDiagnosticResult result, CancellationToken cancellationToken = default)
        => SendAsync<bool>(config, HttpMethod.Post, DevicePath(config, "diagnostics"), result, cancellationToken);

    public Task<CustomerHealthSummaryResponse?> GetHealthSummaryAsync(ClientConfig config, int hours, CancellationToken cancellationToken = default)
        => SendAsync<CustomerHealthSummaryResponse>(config, HttpMethod.Get, DevicePath(config, $"health-summary?hours={hours}"), null, cancellationToken);

    public Task<ClientUpdateInfo?> GetUpdateInfoAsync(ClientConfig config, CancellationToken cancellationToken = default)
        => SendAsync<ClientUpdateInfo>(config, HttpMethod.Get, "api/client/update", null, cancellationToken);

    /// <summary>
    /// DownloadUrl is resolved against the server URL like any other path. A relative value stays
    /// on the server, while an absolute URL is used as given. The reply is returned as raw bytes.
    /// </summary>
    public Task<byte[]?> DownloadUpdateAsync(ClientConfig config, ClientUpdateInfo update, CancellationToken cancellationToken = default)
        => SendAsync<byte[]>(config, HttpMethod.Get, update.DownloadUrl, null, cancellationToken);

    /// <summary>
    /// Escapes the device id so an id containing '/' or '?' stays a single path segment.
    /// </summary>
    private static string DevicePath(ClientConfig config, string action) => $"api/devices/{Uri.EscapeDataString(config.DeviceId)}/{action}";

    private async Task<T?> SendAsync<T>(ClientConfig config, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, new Uri(new Uri(config.ServerUrl.TrimEnd('/') + "/"), path));
            request.Headers.Add("X-Device-Token", config.DeviceToken);
            if (body is not null)
            {
                // Serializing with the runtime type keeps the properties of the actual object even
                // though it is passed as object.
                request.Content = JsonContent.Create(body, body.GetType(), options: Json);
            }

            using var response = await Http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                LastError = $"Server {(int)response.StatusCode} ({response.ReasonPhrase}) cevabı verdi.";
                return default;
            }

            LastError = string.Empty;
            // For bool results the body is never read; the failure paths return default, which is
            // false.
            if (typeof(T) == typeof(bool)) return (T)(object)true;
            if (typeof(T) == typeof(byte[])) return (T)(object)await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // Other types are read as JSON. A body that cannot be read this way throws and is
            // reported by the general catch below.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes. A cancellation the token did not
            // request, such as HttpClient's timeout, falls to the general catch and ends up in
            // LastError.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure (unreachable host, bad URL, unreadable reply) becomes a message
            // here and a null or false result.
            LastError = "Server bağlantı hatası: " + ex.Message;
            return default;
        }
    }
}
