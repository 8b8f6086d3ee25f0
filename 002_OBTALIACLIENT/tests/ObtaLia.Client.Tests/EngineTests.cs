/*
 * Drives the whole client end to end. Each test starts its own in-process server with ServerHost
 * and a temporary client through TestClient, lets ClientEngine run its background loops, and polls
 * with Wait.UntilAsync until the expected effect appears. Effects are observed three ways: engine
 * events collected in lists (locked because the engine raises them off the test thread), the
 * server's Device records, and files reloaded through a fresh ClientStorage. A few tests call
 * ClientLicenseState or CustomerDiagnosticsRunner directly without the engine. Several point the
 * client at port 1 on loopback to get a server that cannot be reached.
 */
using ObtaLia.Shared;

namespace ObtaLia.Client.Tests;

public sealed class EngineTests
{
    [Fact]
    public async Task FirstStartRegistersAndSavesTheDevice()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);

        await client.StartRegisteredAsync();

        // A new ClientStorage reads the config back from disk, so this checks what registration
        // persisted, not just the in-memory Config.
        var saved = new ClientStorage(client.Folder).LoadConfig();
        var device = server.Device(saved.DeviceId);
        Assert.Equal(device.Token, saved.DeviceToken);
        Assert.Equal(device.Settings.LicenseNumber, saved.LicenseNumber);
        // The licence number is expected to be exactly five digits.
        Assert.Matches("^[0-9]{5}$", saved.LicenseNumber);
    }

    [Fact]
    public async Task SamplesReachThePanelAndTheServerUntilItStops()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        TelemetryPacket? sample = null;
        var connection = new List<bool>();
        // Handlers are attached before Start so the first sample and the first connection change
        // are not missed.
        client.Engine.TelemetryUpdated += packet => sample = packet;
        client.Engine.ServerConnectionChanged += online => { lock (connection) connection.Add(online); };

        await client.StartRegisteredAsync();
        var device = server.Device(client.Config.DeviceId);
        // Waits for all three effects: a sample on the panel event, and both a status and at least
        // one telemetry packet on the server.
        await Wait.UntilAsync(() => sample is not null && device.LastStatus is not null && device.Telemetry.Count > 0);

        Assert.NotEmpty(sample!.Disks);
        Assert.True(sample.RamTotalBytes > 0);
        Assert.True(sample.DownloadMbps >= 0 && sample.UploadMbps >= 0);
        Assert.InRange(sample.HealthScore, 0, 100);
        Assert.Contains(sample.HealthLabel, new[] { "MÜKEMMEL", "İYİ", "DİKKAT", "BAKIM ÖNERİLİR", "KRİTİK" });
        Assert.Contains(sample.OverallStatus, new[] { "NORMAL", "DIKKAT", "KRITIK" });
        // Each packet carries the running build's version.
        Assert.Equal(BuildVersion.Current, device.Telemetry[0].AgentVersion);
        Assert.Equal(client.Config.DeviceId, device.LastStatus!.DeviceId);

        // Waiting for an online report first makes the later false a real transition rather than
        // the initial state.
        await Wait.UntilAsync(() => connection.Contains(true));
        await server.StopAsync();
        // After the server stops, the most recent connection event must be offline.
        await Wait.UntilAsync(() => { lock (connection) return connection[^1] == false; });
    }

    [Fact]
    public async Task SettingsFromTheServerReachConfigAndProfile()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        var profiles = new List<ClientProfileState>();
        client.Engine.ProfileChanged += profile => { lock (profiles) profiles.Add(profile); };
        await client.StartRegisteredAsync();

        // UploadIntervalMinutes 2 should become UploadSeconds 120 (2 × 60) on the client.
        // AboutCopyrightText is left unset in the request.
        await server.AdminAsync<DeviceSettingsResponse>(HttpMethod.Put, $"api/admin/devices/{client.Config.DeviceId}/settings",
            new UpdateDeviceSettingsRequest { UploadIntervalMinutes = 2, PumpSensorId = "/hwmon0/fan/2", AdvancedSensorsMode = "off" });

        // Polls the saved file, since the engine applies settings on its own settings loop
        // (SettingsSeconds is 1 here).
        await Wait.UntilAsync(() => new ClientStorage(client.Folder).LoadConfig().UploadSeconds == 120);
        var saved = new ClientStorage(client.Folder).LoadConfig();
        Assert.Equal("/hwmon0/fan/2", saved.PumpSensorId);
        Assert.Equal("off", client.Config.AdvancedSensorsMode);
        Assert.Equal(120, client.Config.UploadSeconds);
        lock (profiles) Assert.Contains(profiles, x => x.AboutCopyrightText == new DeviceSettingsResponse().AboutCopyrightText);
    }

    [Fact]
    public void TimedLicenceLocksOnlyOnceExpired()
    {
        // A fixed server time keeps the three cases independent of the machine clock.
        var serverNow = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

        // One minute past expiry is already locked.
        var expired = ClientLicenseState.FromConfig(new ClientConfig { LicenseEnabled = true, LicenseExpiresUtc = serverNow.AddMinutes(-1) }, serverNow);
        // Five days ahead is reported as approaching with RemainingDays 5, but it is not locked.
        var nearEnd = ClientLicenseState.FromConfig(new ClientConfig { LicenseEnabled = true, LicenseExpiresUtc = serverNow.AddDays(5) }, serverNow);
        // A default config has no licence enabled, so it is not locked.
        var none = ClientLicenseState.FromConfig(new ClientConfig(), serverNow);

        Assert.True(expired.IsLocked);
        Assert.Equal("SURESI_DOLDU", expired.Status);
        Assert.False(nearEnd.IsLocked);
        Assert.Equal("YAKLASIYOR", nearEnd.Status);
        Assert.Equal(5, nearEnd.RemainingDays);
        Assert.False(none.IsLocked);
        Assert.Equal("SURESIZ", none.Status);
    }

    [Fact]
    public async Task VisibilityCommandIsAppliedOnceAndAcked()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        await client.StartRegisteredAsync();
        var device = server.Device(client.Config.DeviceId);

        var command = await server.AdminAsync<ClientCommand>(HttpMethod.Post, $"api/admin/devices/{client.Config.DeviceId}/visibility", new VisibilityCommandRequest { Visible = false });
        // The ack shows the command was processed. The lock matches the test's other accesses to
        // the same device record.
        await Wait.UntilAsync(() => { lock (device) return device.Acks.ContainsKey(command.Id); });
        // With StatusSeconds at 1, this delay lets more status rounds pass, so a command applied
        // twice would show up as a second visibility call.
        await Task.Delay(2500);

        // Exactly one call is expected: hidden, attributed to "server", and carrying the command
        // id.
        Assert.Equal([(false, "server", command.Id)], client.Window.VisibilityCalls);
        Assert.True(device.Acks[command.Id].Success);

        // A command that the panel already applied (its id is the last command id) is acked without applying it again.
        client.Window.State = new UiRuntimeState { Visible = true, LastCommandId = "already-applied" };
        // The command is queued directly on the server's pending list, bypassing the admin API.
        lock (device) device.PendingCommands.Add(new ClientCommand { Id = "already-applied", Type = "visibility", Visibility = new VisibilityCommandRequest { Visible = false } });
        await Wait.UntilAsync(() => { lock (device) return device.Acks.ContainsKey("already-applied"); });
        // Still only one call, so the second command was acked without reaching
        // ApplyVisibilityAsync.
        Assert.Single(client.Window.VisibilityCalls);
    }

    [Fact]
    public async Task NotificationIsShownStoredAndReadBackToTheServer()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        var updates = 0;
        // Interlocked because the event can fire on an engine thread.
        client.Engine.NotificationsUpdated += () => Interlocked.Increment(ref updates);
        await client.StartRegisteredAsync();
        var device = server.Device(client.Config.DeviceId);

        var command = await server.AdminAsync<ClientCommand>(HttpMethod.Post, $"api/admin/devices/{client.Config.DeviceId}/notifications",
            new CustomerNotificationPayload { Title = "Bakım", Message = "Yarın bakım yapılacak.", Severity = "warning" });
        var id = command.Notification!.Id;
        // FakeWindow both records the call and stores the payload, so the local store is filled
        // once this passes.
        await Wait.UntilAsync(() => client.Window.NotificationCalls.Count > 0 && updates > 0);

        Assert.Equal(command.Id, client.Window.NotificationCalls[0].CommandId);
        var stored = Assert.Single(client.Storage.LoadNotifications());
        // The stored entry keeps its title and severity and starts unread.
        Assert.Equal(("Bakım", "warning", (DateTimeOffset?)null), (stored.Title, stored.Severity, stored.ReadUtc));

        // As MainWindow.MarkNotificationReadAsync does: locally first, then through the engine to the server.
        client.Storage.MarkNotificationRead(id);
        await client.Engine.MarkNotificationReadAsync(id);

        Assert.NotNull(client.Storage.LoadNotifications()[0].ReadUtc);
        // Both the local store and the server's record now hold a read time.
        Assert.NotNull(device.Notifications.Single(x => x.Id == id).ReadUtc);
    }

    [Fact]
    public async Task QuickPcTestIsScoredAndSent()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        await client.StartRegisteredAsync();

        // An empty Progress simply discards the progress text.
        var execution = await client.Engine.RunCustomerDiagnosticAsync("quick_pc", new Progress<string>(), CancellationToken.None);

        var result = execution.Result;
        Assert.Equal("quick_pc", result.TestType);
        Assert.InRange(result.Score, 0, 100);
        // The metric keys and their order are fixed for quick_pc.
        Assert.Equal(["cpu_temperature", "gpu_temperature", "ram_usage", "system_disk_free", "disk_health", "top_processes"], result.Metrics.Select(x => x.Key));
        Assert.Contains(server.Device(client.Config.DeviceId).Diagnostics, x => x.Id == result.Id);
        // An empty queue shows the result was sent directly rather than kept for a later retry.
        Assert.Empty(client.Storage.LoadQueuedDiagnostics());
    }

    [Fact]
    public async Task QuickPcTestFlagsADiskThatTheDiskDoctorCallsCriticalOrWarning()
    {
        // Port 1 is unreachable, so the runner works only from the packet it is given.
        using var client = new TestClient("http://127.0.0.1:1");
        // DiskHealthReader writes KRİTİK for an unhealthy disk and DİKKAT for a warning (or a Win32 "Pred Fail").
        foreach (var status in new[] { "KRİTİK", "DİKKAT" })
        {
            var packet = new TelemetryPacket { PhysicalDisks = [new PhysicalDiskHealthSnapshot { HealthStatus = status }] };
            // The last argument supplies the telemetry packet the runner scores; its only physical
            // disk has the status under test.
            var runner = new CustomerDiagnosticsRunner(client.Config, new HardwareReader(), new ServerClient(), client.Storage, client.Window.GetUiState, () => packet);

            var result = (await runner.RunAsync("quick_pc", new Progress<string>(), CancellationToken.None)).Result;

            var disk = result.Metrics.Single(x => x.Key == "disk_health");
            // Both disk statuses map to the same value, "DİKKAT GEREKİYOR", with status BAD.
            Assert.Equal(("DİKKAT GEREKİYOR", "BAD"), (disk.Value, disk.Status));
        }
    }

    [Fact]
    public async Task GameInternetTestPingsTheConfiguredTarget()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);

        var result = (await client.Engine.RunCustomerDiagnosticAsync("game_internet", new Progress<string>(), CancellationToken.None)).Result;

        var ping = result.Metrics.Single(x => x.Key == "ping");
        Assert.EndsWith(" ms", ping.Value);
        // No packet loss is expected against loopback.
        Assert.Equal("%0.0", result.Metrics.Single(x => x.Key == "packet_loss").Value);
    }

    [Fact]
    public async Task AudioTestWithoutWindowsAudioEndsInItsErrorPath()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);

        // Without Windows audio the test throws instead of producing a result.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(
            () => client.Engine.RunCustomerDiagnosticAsync("audio_microphone", new Progress<string>(), CancellationToken.None));
        // A test that fails this way leaves nothing in the retry queue.
        Assert.Empty(client.Storage.LoadQueuedDiagnostics());
    }

    [Fact]
    public async Task ResultIsQueuedWhileServerIsDownAndSentLater()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient("http://127.0.0.1:1");
        // A 60-second sample interval keeps later samples out while the first one is checked.
        client.Config.SampleSeconds = 60;
        TelemetryPacket? sample = null;
        client.Engine.TelemetryUpdated += packet => sample = packet;

        // Before the first registration the result and the first sample have no device id; they are sent with it.
        var early = (await client.Engine.RunCustomerDiagnosticAsync("game_internet", new Progress<string>(), CancellationToken.None)).Result;
        client.Engine.Start();
        await Wait.UntilAsync(() => sample is not null);
        // Config is the same object the engine holds, so switching ServerUrl takes effect on a
        // later loop without restarting.
        client.Config.ServerUrl = server.Url;
        // The queue empties only after registration succeeds and the queued result is sent.
        await Wait.UntilAsync(() => client.Storage.LoadQueuedDiagnostics().Count == 0);
        var device = server.Device(client.Config.DeviceId);
        // Both the early result and the first sample reach the server with the device id assigned
        // at registration.
        Assert.Equal(client.Config.DeviceId, device.Diagnostics.Single(x => x.Id == early.Id).DeviceId);
        Assert.Equal(client.Config.DeviceId, device.Telemetry[0].DeviceId);
        // Disposed by hand because NewEngine below replaces Engine, and TestClient disposes only
        // the current engine.
        client.Engine.Dispose();

        client.Config.ServerUrl = "http://127.0.0.1:1";
        var restarted = client.NewEngine();
        var result = (await restarted.RunCustomerDiagnosticAsync("game_internet", new Progress<string>(), CancellationToken.None)).Result;
        // With the server unreachable again, the new engine keeps exactly this result in the
        // queue.
        Assert.Equal(result.Id, Assert.Single(client.Storage.LoadQueuedDiagnostics()).Id);

        client.Config.ServerUrl = server.Url;
        // Starting this engine against the live server sends the queued result.
        restarted.Start();
        await Wait.UntilAsync(() => client.Storage.LoadQueuedDiagnostics().Count == 0);
        Assert.Contains(device.Diagnostics, x => x.Id == result.Id);
    }

    [Fact]
    public async Task UpdateIsDownloadedAndVerified()
    {
        await using var server = await ServerHost.StartAsync();
        using var client = new TestClient(server.Url);
        var statuses = new List<string>();
        client.Engine.UpdateStatusChanged += status => { lock (statuses) statuses.Add(status); };
        // These bytes are published as update version 99.1.0, newer than the running build.
        var bytes = "MZ yeni sürüm"u8.ToArray();
        using (var content = new ByteArrayContent(bytes))
        {
            (await server.Admin.PostAsync("api/admin/update?version=99.1.0", content)).EnsureSuccessStatusCode();
        }

        // Fetched with a separate ServerClient, so the test gets the same update info the server
        // publishes.
        var update = (await new ServerClient().GetUpdateInfoAsync(client.Config))!;
        var folder = Path.Combine(client.Folder, "update");
        var file = await client.Engine.DownloadUpdateAsync(update, folder, CancellationToken.None);
        // The downloaded file matches the published bytes, so the hash check accepted it.
        Assert.Equal(bytes, File.ReadAllBytes(file!));

        // A digest that does not match the bytes makes the download return null and leave no file
        // behind.
        update.Sha256 = new string('0', 64);
        File.Delete(file!);
        Assert.Null(await client.Engine.DownloadUpdateAsync(update, folder, CancellationToken.None));
        Assert.False(File.Exists(file));

        // AutoUpdateEnabled is false, so the engine only reports that the new version is ready.
        client.Engine.Start();
        await Wait.UntilAsync(() => { lock (statuses) return statuses.Contains($"V{BuildVersion.Current} • Yeni sürüm V99.1.0 hazır"); });
        using (var content = new ByteArrayContent(bytes))
        {
            (await server.Admin.PostAsync($"api/admin/update?version={BuildVersion.Current}", content)).EnsureSuccessStatusCode();
        }

        // After the current version is published, the last status must say the client is up to
        // date.
        await Wait.UntilAsync(() => { lock (statuses) return statuses[^1] == $"V{BuildVersion.Current} • Güncel"; });
    }
}
