/*
 * Summarizes one device's health over a window of hours: a score, label and message, maintenance
 * advice and dates, temperature, memory, uptime, boot, crash and disk figures, and the top
 * applications. Nullable figures let a summary show missing data instead of zero.
 */
namespace ObtaLia.Shared;

public sealed class CustomerHealthSummaryResponse
{
    /// <summary>
    /// The default of 168 hours spans seven days.
    /// </summary>
    public int Hours { get; set; } = 168;

    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Starts at 100 with the default label until a producer sets both.
    /// </summary>
    public int HealthScore { get; set; } = 100;

    public string HealthLabel { get; set; } = "MÜKEMMEL";

    public string HealthMessage { get; set; } = string.Empty;

    public string MaintenanceActions { get; set; } = string.Empty;

    public string MaintenanceNote { get; set; } = string.Empty;

    public double? AverageCpuTemperatureC { get; set; }

    public double? MaximumCpuTemperatureC { get; set; }

    public double? AverageRamPercent { get; set; }

    public double? MaximumRamPercent { get; set; }

    public double CurrentUptimeHours { get; set; }

    public int UnexpectedShutdowns7Days { get; set; }

    public double? LastBootDurationSeconds { get; set; }

    public double? AverageBootDurationSeconds { get; set; }

    public int BlueScreens7Days { get; set; }

    public DateTimeOffset? LastBlueScreenUtc { get; set; }

    public double? DiskFreeChangeGb { get; set; }

    public DateTimeOffset? LastMaintenanceDate { get; set; }

    public DateTimeOffset? NextMaintenanceDate { get; set; }

    public int? DaysUntilMaintenance { get; set; }

    public DateTimeOffset? LatestTelemetryUtc { get; set; }

    public List<ApplicationPerformanceSummary> TopApplications { get; set; } = [];
}
