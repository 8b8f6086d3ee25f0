/*
 * Provides the harness for the engine tests. ServerHost runs the real server app in the test
 * process on a port chosen by the system. It exposes the server's ServerState for direct checks
 * and an HttpClient for admin calls. TestClient builds a client in a temporary folder with
 * one-second loops and wires a ClientEngine to FakeWindow, which records the visibility and
 * notification requests the engine makes. Wait polls a condition every 100 ms and throws a
 * TimeoutException after 20 seconds by default.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ObtaLia.Server;
using ObtaLia.Shared;

namespace ObtaLia.Client.Tests;

/// <summary>The server stand-in, started in-process on a free 127.0.0.1 port.</summary>
internal sealed class ServerHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ServerHost(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        // The ServerState taken from the app's services is what tests inspect devices through,
        // without going over HTTP.
        State = app.Services.GetRequiredService<ServerState>();
        Admin = new HttpClient { BaseAddress = new Uri(url) };
    }

    public string Url { get; }
    public ServerState State { get; }
    public HttpClient Admin { get; }

    public static async Task<ServerHost> StartAsync()
    {
        // Port 0 lets the system pick a free port.
        var app = ServerApp.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        // The bound address is known only after StartAsync, so it is read from the server's
        // features here.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new ServerHost(app, url);
    }

    /// <summary>
    /// Throws instead of returning null, so a missing registration fails the test at once.
    /// </summary>
    public Device Device(string id) => State.Find(id) ?? throw new InvalidOperationException("Cihaz kayıtlı değil: " + id);

    public async Task<T> AdminAsync<T>(HttpMethod method, string path, object body)
    {
        // The admin client sends no device token, and a non-2xx reply throws through
        // EnsureSuccessStatusCode.
        using var response = await Admin.SendAsync(new HttpRequestMessage(method, path) { Content = JsonContent.Create(body, body.GetType()) });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        Admin.Dispose();
        await _app.DisposeAsync();
    }
}

/// <summary>Takes MainWindow's place in the engine: the same delegates, recording what the server asked for.</summary>
internal sealed class FakeWindow(ClientStorage storage)
{
    public UiRuntimeState State { get; set; } = new();
    public List<(bool Visible, string ChangedBy, string? CommandId)> VisibilityCalls { get; } = [];
    public List<(CustomerNotificationPayload Payload, string? CommandId)> NotificationCalls { get; } = [];

    public UiRuntimeState GetUiState() => State;

    public Task<bool> ApplyVisibilityAsync(bool visible, string changedBy, string? commandId)
    {
        // Locked because the engine calls in from its own threads while tests read the list.
        lock (VisibilityCalls) VisibilityCalls.Add((visible, changedBy, commandId));
        // Replacing the state records the command id as the last one applied, which is what the
        // already-applied check in the visibility test relies on.
        State = new UiRuntimeState { Visible = visible, ChangedBy = changedBy, LastCommandId = commandId };
        return Task.FromResult(true);
    }

    public Task<bool> ShowNotificationAsync(CustomerNotificationPayload payload, string? commandId)
    {
        lock (NotificationCalls) NotificationCalls.Add((payload, commandId));
        // Also stores the notification, so LoadNotifications sees what was shown.
        storage.UpsertNotification(payload, commandId);
        return Task.FromResult(true);
    }
}

/// <summary>A temporary client: storage folder, config with short intervals, and the engine as App joins it.</summary>
internal sealed class TestClient : IDisposable
{
    public TestClient(string serverUrl)
    {
        Storage = new ClientStorage(Folder);
        // A new folder has no saved config, so this starts from the defaults.
        Config = Storage.LoadConfig();
        Config.ServerUrl = serverUrl;
        Config.SampleSeconds = 1;
        Config.StatusSeconds = 1;
        Config.SettingsSeconds = 1;
        Config.UpdateCheckSeconds = 1;
        // Keeps the engine from installing updates during tests.
        Config.AutoUpdateEnabled = false;
        Config.PingTargets = ["127.0.0.1"];
        Window = new FakeWindow(Storage);
        Engine = NewEngine();
    }

    /// <summary>
    /// A property initializer, so the folder exists before the constructor creates Storage in it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("obtalia-test-").FullName;
    public ClientStorage Storage { get; }
    public ClientConfig Config { get; }
    public FakeWindow Window { get; }
    public ClientEngine Engine { get; private set; }

    /// <summary>
    /// Replaces Engine without disposing the previous one; callers dispose it themselves.
    /// </summary>
    public ClientEngine NewEngine()
        => Engine = new ClientEngine(Config, Storage, Window.GetUiState, Window.ApplyVisibilityAsync, Window.ShowNotificationAsync);

    public async Task StartRegisteredAsync()
    {
        Engine.Start();
        // A device token in Config means registration has finished.
        await Wait.UntilAsync(() => !string.IsNullOrEmpty(Config.DeviceToken));
    }

    public void Dispose()
    {
        Engine.Dispose();
        // IOException is ignored so a file still held open does not fail the test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

internal static class Wait
{
    public static async Task UntilAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Checked only after the condition fails, so a condition that is already true returns
            // at once without any delay.
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Beklenen durum oluşmadı.");
            await Task.Delay(100);
        }
    }
}
