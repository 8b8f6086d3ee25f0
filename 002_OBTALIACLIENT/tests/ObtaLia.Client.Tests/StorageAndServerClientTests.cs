/*
 * Checks ClientStorage and ServerClient on their own, without the engine. Storage tests write
 * through one ClientStorage and read through a new one on the same temporary folder, so they test
 * what reaches disk. xUnit disposes the class after each test, which deletes the folder.
 * ServerClient tests use an in-process server from ServerHost for both failing and working round
 * trips, including a health summary the server computes from uploaded telemetry.
 */
using ObtaLia.Shared;

namespace ObtaLia.Client.Tests;

public sealed class ClientStorageTests : IDisposable
{
    /// <summary>
    /// A field initializer, so each test instance gets its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obtalia-storage-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void PanelStateSurvivesANewStorage()
    {
        // Written and read through separate instances, so the state must survive on disk.
        new ClientStorage(_folder).SaveUiState(new UiRuntimeState { Visible = false, ChangedBy = "customer", WindowTop = 212.5, LastCommandId = "c1" });

        var loaded = new ClientStorage(_folder).LoadUiState();

        Assert.Equal((false, "customer", (double?)212.5, "c1"), (loaded.Visible, loaded.ChangedBy, loaded.WindowTop, loaded.LastCommandId));
    }

    [Fact]
    public void NotificationsComeNewestFirstAndKeepTheirReadMark()
    {
        var storage = new ClientStorage(_folder);
        storage.UpsertNotification(new CustomerNotificationPayload { Id = "old", Title = "Eski" }, null);
        // "new" is created a minute in the future, so it sorts ahead of "old".
        storage.MergeNotifications([new CustomerNotificationHistoryItem { Id = "new", Title = "Yeni", CreatedUtc = DateTimeOffset.UtcNow.AddMinutes(1) }]);
        storage.MarkNotificationRead("old");

        // Updating "old" from a command and then from server history replaces its content but
        // keeps the read mark set earlier.
        storage.UpsertNotification(new CustomerNotificationPayload { Id = "old", Title = "Eski (güncel)" }, "cmd");
        storage.MergeNotifications([new CustomerNotificationHistoryItem { Id = "old", Title = "Eski (server)" }]);

        var items = storage.LoadNotifications();
        Assert.Equal(["new", "old"], items.Select(x => x.Id));
        // The last write, from the server merge, decides the title.
        Assert.Equal("Eski (server)", items[1].Title);
        Assert.NotNull(items[1].ReadUtc);
        Assert.Null(items[0].ReadUtc);
    }
}

public sealed class ServerClientTests
{
    [Fact]
    public async Task FailuresReturnNothingAndSayWhy()
    {
        await using var server = await ServerHost.StartAsync();
        var client = new ServerClient();
        // Port 1 on loopback is not reachable, which gives a connection error instead of an HTTP
        // status.
        var unreachable = new ClientConfig { ServerUrl = "http://127.0.0.1:1", DeviceId = "pc", DeviceToken = "t" };
        // "pc" is not registered on this server, so token "t" is rejected.
        var wrongToken = new ClientConfig { ServerUrl = server.Url, DeviceId = "pc", DeviceToken = "t" };

        Assert.Null(await client.RegisterAsync(unreachable));
        Assert.False(await client.SendTelemetryAsync(unreachable, new TelemetryPacket()));
        // LastError describes only the latest failure, here the telemetry call.
        Assert.StartsWith("Server bağlantı hatası", client.LastError);

        Assert.Null(await client.GetHealthSummaryAsync(wrongToken, 168));
        // A rejected token shows up as a 401 status in the message.
        Assert.Contains("401", client.LastError);
    }

    [Fact]
    public async Task HealthSummaryIsComputedFromUploadedTelemetry()
    {
        await using var server = await ServerHost.StartAsync();
        var client = new ServerClient();
        // There is no device id yet. RegisterAsync supplies the id and token, which are copied
        // into the config.
        var config = new ClientConfig { ServerUrl = server.Url };
        var registered = (await client.RegisterAsync(config))!;
        config.DeviceId = registered.DeviceId;
        config.DeviceToken = registered.DeviceToken;

        // RAM sizes are shifted from GiB to bytes: 16 GiB in total, so 4 GiB is 25 % and 8 GiB is
        // 50 %.
        TelemetryPacket Packet(double cpuTemperature, ulong ramUsedGb, double hoursAgo, params ApplicationUsageAggregate[] usage) => new()
        {
            ObservedUtc = DateTimeOffset.UtcNow.AddHours(-hoursAgo),
            CpuTemperatureC = cpuTemperature,
            RamTotalBytes = 16UL << 30,
            RamUsedBytes = ramUsedGb << 30,
            HealthScore = 90,
            ApplicationUsage = [.. usage]
        };
        // The maximum is set to the sample average plus 5; for example, 700 / 10 + 5 = 75.
        ApplicationUsageAggregate Usage(string name, double seconds, double cpuTemperatureTotal, int samples) => new()
        {
            ProcessName = name, DisplayName = name.ToUpperInvariant(), ActiveSeconds = seconds, SessionCount = 1,
            CpuTemperatureTotal = cpuTemperatureTotal, CpuTemperatureSampleCount = samples, CpuTemperatureMaximum = cpuTemperatureTotal / samples + 5
        };

        Assert.True(await client.SendTelemetryAsync(config, Packet(60, 4, 2, Usage("valorant", 300, 700, 10), Usage("chrome", 500, 500, 10))));
        Assert.True(await client.SendTelemetryAsync(config, Packet(70, 8, 1, Usage("valorant", 600, 1400, 20))));
        // Taken 200 hours ago, this packet falls outside the 168-hour window and must not count.
        Assert.True(await client.SendTelemetryAsync(config, Packet(99, 16, 200, Usage("old_game", 9000, 990, 10))));

        var summary = (await client.GetHealthSummaryAsync(config, 168))!;

        // From the two recent packets: CPU (60 + 70) / 2 = 65 with a maximum of 70, and RAM (25 +
        // 50) / 2 = 37.5 % with a maximum of 50 %.
        Assert.Equal((65d, 70d, 37.5d, 50d), (summary.AverageCpuTemperatureC, summary.MaximumCpuTemperatureC, summary.AverageRamPercent, summary.MaximumRamPercent));
        Assert.Equal((90, "İYİ"), (summary.HealthScore, summary.HealthLabel));
        // valorant (300 + 600 = 900 s) ranks before chrome (500 s), and old_game is left out.
        Assert.Equal(["valorant", "chrome"], summary.TopApplications.Select(x => x.ProcessName));
        var valorant = summary.TopApplications[0];
        // valorant's temperatures combine to (700 + 1400) / (10 + 20) = 70 on average, with 75 as
        // the maximum from both entries, over 2 sessions.
        Assert.Equal((900d, 2, 70d, 75d), (valorant.ActiveSeconds, valorant.SessionCount, valorant.AverageCpuTemperatureC, valorant.MaximumCpuTemperatureC));
    }
}
