// Stand-in for the ObtaLia server: device API, admin calls for tries and tests, in memory only.
// It never assigns a timed licence: the licence fields of the settings keep their defaults.
using System.Security.Cryptography;
using ObtaLia.Shared;

namespace ObtaLia.Server;

public sealed class Device
{
    public string Token { get; init; } = Guid.NewGuid().ToString("N");
    public DeviceSettingsResponse Settings { get; init; } = new();
    public StatusPacket? LastStatus { get; set; }
    public List<TelemetryPacket> Telemetry { get; } = [];
    public List<ClientCommand> PendingCommands { get; } = [];
    public Dictionary<string, CommandAckRequest> Acks { get; } = [];
    public List<CustomerNotificationHistoryItem> Notifications { get; } = [];
    public List<CustomerDiagnosticResult> Diagnostics { get; } = [];
}

public sealed class ServerState
{
    public Dictionary<string, Device> Devices { get; } = [];
    public ClientUpdateInfo? Update { get; set; }
    public byte[] UpdateBytes { get; set; } = [];

    public Device? Find(string id, HttpRequest request)
    {
        lock (Devices)
        {
            return Devices.TryGetValue(id, out var device) && request.Headers["X-Device-Token"] == device.Token ? device : null;
        }
    }

    public Device? Find(string id)
    {
        lock (Devices)
        {
            return Devices.GetValueOrDefault(id);
        }
    }
}

public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ServerState>();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<ServerState>();

        app.MapPost("/api/devices/register", (string deviceName) =>
        {
            var id = Guid.NewGuid().ToString("N");
            var device = new Device
            {
                Settings = new DeviceSettingsResponse
                {
                    CustomerName = "MELNELIN COMPUTER",
                    DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "PC" : deviceName,
                    LicenseNumber = Random.Shared.Next(10000, 100000).ToString()
                }
            };
            lock (state.Devices) state.Devices[id] = device;
            return new RegisterResponse(id, device.Token, device.Settings.CustomerName, device.Settings.DeviceName, device.Settings.LicenseNumber);
        });

        var devices = app.MapGroup("/api/devices/{id}");
        devices.MapPost("/status", (string id, StatusPacket status, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            device.LastStatus = status;
            return Results.Ok(device.PendingCommands.ToList());
        }));
        devices.MapPost("/telemetry", (string id, TelemetryPacket packet, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            device.Telemetry.Add(packet);
            return Results.Ok();
        }));
        devices.MapGet("/settings", (string id, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            device.Settings.ServerUtc = DateTimeOffset.UtcNow;
            return Results.Ok(device.Settings);
        }));
        devices.MapPost("/commands/{commandId}/ack", (string id, string commandId, CommandAckRequest ack, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            device.PendingCommands.RemoveAll(x => x.Id == commandId);
            device.Acks[commandId] = ack;
            return Results.Ok();
        }));
        devices.MapGet("/notifications", (string id, HttpRequest request) => WithDevice(state, id, request, device =>
            Results.Ok(device.Notifications.OrderByDescending(x => x.CreatedUtc).ToList())));
        devices.MapPost("/notifications/{notificationId}/read", (string id, string notificationId, NotificationReadRequest read, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            var item = device.Notifications.FirstOrDefault(x => x.Id == notificationId);
            if (item is null) return Results.NotFound();
            item.ReadUtc ??= read.ReadUtc;
            return Results.Ok();
        }));
        devices.MapPost("/diagnostics", (string id, CustomerDiagnosticResult result, HttpRequest request) => WithDevice(state, id, request, device =>
        {
            device.Diagnostics.Add(result);
            return Results.Ok();
        }));
        devices.MapGet("/health-summary", (string id, int? hours, HttpRequest request) => WithDevice(state, id, request, device =>
            Results.Ok(Summarize(device, hours ?? 168))));

        app.MapGet("/api/client/update", () => state.Update ?? new ClientUpdateInfo { Version = string.Empty });
        app.MapGet("/download/OBTALIA_CLIENT.exe", () => state.Update is null ? Results.NotFound() : Results.File(state.UpdateBytes, "application/octet-stream", "OBTALIA_CLIENT.exe"));

        var admin = app.MapGroup("/api/admin");
        admin.MapPut("/devices/{id}/settings", (string id, UpdateDeviceSettingsRequest update) => WithDevice(state, id, null, device =>
        {
            var settings = device.Settings;
            settings.CpuTemperatureOffsetC = update.CpuTemperatureOffsetC;
            settings.GpuTemperatureOffsetC = update.GpuTemperatureOffsetC;
            settings.MaintenanceActions = update.MaintenanceActions;
            settings.MaintenanceNote = update.MaintenanceNote;
            settings.HealthMessage = update.HealthMessage;
            settings.AdvancedSensorsMode = update.AdvancedSensorsMode;
            settings.PumpSensorId = update.PumpSensorId;
            settings.RadiatorFanSensorId = update.RadiatorFanSensorId;
            settings.CoolantSensorId = update.CoolantSensorId;
            settings.GpuHotSpotSensorId = update.GpuHotSpotSensorId;
            settings.LastMaintenanceDate = update.LastMaintenanceDate;
            settings.NextMaintenanceDate = update.NextMaintenanceDate;
            settings.HealthScoreOverride = update.HealthScoreOverride;
            settings.UploadIntervalSeconds = update.UploadIntervalMinutes * 60;
            settings.UpdatedUtc = DateTimeOffset.UtcNow;
            return Results.Ok(settings);
        }));
        admin.MapPost("/devices/{id}/visibility", (string id, VisibilityCommandRequest visibility) => WithDevice(state, id, null, device =>
            Queue(device, new ClientCommand { Type = "visibility", Visibility = visibility })));
        admin.MapPost("/devices/{id}/notifications", (string id, CustomerNotificationPayload notification) => WithDevice(state, id, null, device =>
        {
            var command = new ClientCommand { Type = "notification", Notification = notification };
            notification.Id = string.IsNullOrWhiteSpace(notification.Id) ? command.Id : notification.Id;
            device.Notifications.Add(new CustomerNotificationHistoryItem
            {
                Id = notification.Id,
                Title = notification.Title,
                Message = notification.Message,
                Severity = notification.Severity
            });
            return Queue(device, command);
        }));
        admin.MapPost("/update", async (string version, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            state.UpdateBytes = body.ToArray();
            state.Update = new ClientUpdateInfo
            {
                Version = version,
                SizeBytes = state.UpdateBytes.LongLength,
                Sha256 = Convert.ToHexString(SHA256.HashData(state.UpdateBytes))
            };
            return state.Update;
        });

        return app;
    }

    private static IResult WithDevice(ServerState state, string id, HttpRequest? request, Func<Device, IResult> action)
    {
        var device = request is null ? state.Find(id) : state.Find(id, request);
        if (device is null) return request is null ? Results.NotFound() : Results.Unauthorized();
        lock (device) return action(device);
    }

    private static IResult Queue(Device device, ClientCommand command)
    {
        device.PendingCommands.Add(command);
        return Results.Ok(command);
    }

    /// <summary>Sağlık özeti: son "hours" saat içinde gelen telemetri ve cihaz ayarlarından hesaplanır.</summary>
    public static CustomerHealthSummaryResponse Summarize(Device device, int hours)
    {
        var now = DateTimeOffset.UtcNow;
        var packets = device.Telemetry.Where(x => x.ObservedUtc >= now.AddHours(-hours)).OrderBy(x => x.ObservedUtc).ToList();
        var latest = packets.LastOrDefault();
        var settings = device.Settings;
        var cpu = packets.Select(x => x.CpuTemperatureC).OfType<double>().ToList();
        var ram = packets.Where(x => x.RamTotalBytes > 0).Select(x => x.RamUsedBytes * 100.0 / x.RamTotalBytes).ToList();
        var boots = packets.Select(x => x.LastBootDurationSeconds).OfType<double>().ToList();
        var score = settings.HealthScoreOverride ?? (packets.Count == 0 ? 100 : (int)Math.Round(packets.Average(x => x.HealthScore)));

        return new CustomerHealthSummaryResponse
        {
            Hours = hours,
            GeneratedUtc = now,
            HealthScore = score,
            HealthLabel = score switch
            {
                >= 95 => "MÜKEMMEL",
                >= 85 => "İYİ",
                >= 75 => "DİKKAT",
                >= 61 => "BAKIM ÖNERİLİR",
                _ => "KRİTİK"
            },
            HealthMessage = settings.HealthMessage,
            MaintenanceActions = settings.MaintenanceActions,
            MaintenanceNote = settings.MaintenanceNote,
            AverageCpuTemperatureC = cpu.Count == 0 ? null : Math.Round(cpu.Average(), 1),
            MaximumCpuTemperatureC = cpu.Count == 0 ? null : cpu.Max(),
            AverageRamPercent = ram.Count == 0 ? null : Math.Round(ram.Average(), 1),
            MaximumRamPercent = ram.Count == 0 ? null : Math.Round(ram.Max(), 1),
            CurrentUptimeHours = Math.Round((latest?.SystemUptimeSeconds ?? 0) / 3600.0, 1),
            UnexpectedShutdowns7Days = latest?.UnexpectedShutdowns7Days ?? 0,
            LastBootDurationSeconds = latest?.LastBootDurationSeconds,
            AverageBootDurationSeconds = boots.Count == 0 ? null : Math.Round(boots.Average(), 1),
            BlueScreens7Days = latest?.BlueScreens7Days ?? 0,
            LastBlueScreenUtc = latest?.LastBlueScreenUtc,
            DiskFreeChangeGb = packets.Count < 2 ? null : Math.Round((latest!.Disks.Sum(x => x.FreeBytes) - packets[0].Disks.Sum(x => x.FreeBytes)) / 1024d / 1024 / 1024, 1),
            LastMaintenanceDate = settings.LastMaintenanceDate,
            NextMaintenanceDate = settings.NextMaintenanceDate,
            DaysUntilMaintenance = settings.NextMaintenanceDate is { } next ? (int)(next.UtcDateTime.Date - now.UtcDateTime.Date).TotalDays : null,
            LatestTelemetryUtc = latest?.ObservedUtc,
            TopApplications = packets
                .SelectMany(x => x.ApplicationUsage)
                .GroupBy(x => x.ProcessName, StringComparer.OrdinalIgnoreCase)
                .Select(g => new ApplicationPerformanceSummary
                {
                    ProcessName = g.Key,
                    DisplayName = g.Last().DisplayName,
                    ActiveSeconds = g.Sum(x => x.ActiveSeconds),
                    SessionCount = g.Sum(x => x.SessionCount),
                    SampleCount = g.Sum(x => x.SampleCount),
                    AverageProcessCpuPercent = Average(g.Sum(x => x.ProcessCpuTotal), g.Sum(x => x.ProcessCpuSampleCount)),
                    MaximumProcessCpuPercent = g.Max(x => x.ProcessCpuMaximum),
                    AverageProcessRamMb = Average(g.Sum(x => x.ProcessRamMbTotal), g.Sum(x => x.ProcessRamSampleCount)),
                    MaximumProcessRamMb = g.Max(x => x.ProcessRamMbMaximum),
                    AverageSystemCpuPercent = Average(g.Sum(x => x.SystemCpuTotal), g.Sum(x => x.SystemCpuSampleCount)),
                    MaximumSystemCpuPercent = g.Max(x => x.SystemCpuMaximum),
                    AverageSystemGpuPercent = Average(g.Sum(x => x.SystemGpuTotal), g.Sum(x => x.SystemGpuSampleCount)),
                    MaximumSystemGpuPercent = g.Max(x => x.SystemGpuMaximum),
                    AverageCpuTemperatureC = Average(g.Sum(x => x.CpuTemperatureTotal), g.Sum(x => x.CpuTemperatureSampleCount)),
                    MaximumCpuTemperatureC = g.Max(x => x.CpuTemperatureMaximum),
                    AverageGpuTemperatureC = Average(g.Sum(x => x.GpuTemperatureTotal), g.Sum(x => x.GpuTemperatureSampleCount)),
                    MaximumGpuTemperatureC = g.Max(x => x.GpuTemperatureMaximum),
                    FirstSeenUtc = g.Min(x => x.PeriodStartUtc),
                    LastSeenUtc = g.Max(x => x.PeriodEndUtc)
                })
                .OrderByDescending(x => x.ActiveSeconds)
                .Take(10)
                .ToList()
        };
    }

    private static double? Average(double total, int count) => count == 0 ? null : Math.Round(total / count, 1);
}
