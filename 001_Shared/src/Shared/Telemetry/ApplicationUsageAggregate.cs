/*
 * Describes per-application usage for one reporting period in two shapes.
 * ApplicationUsageAggregate keeps raw running sums, per-metric sample counts and maxima, so sums
 * and counts from several periods can be added together and the larger maximum kept.
 * ApplicationPerformanceSummary holds ready-to-show averages and maxima, plus the first and last
 * times the application was seen.
 */
namespace ObtaLia.Shared;

/// <summary>
/// Bir uygulamanın belirli bir dönemdeki toplanmış kullanım ve performans verisi.
/// </summary>
public sealed class ApplicationUsageAggregate
{
    public string BatchId { get; set; } = string.Empty;
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Both period bounds default to creation time, so an untouched instance covers a zero-length
    /// period.
    /// </summary>
    public DateTimeOffset PeriodStartUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset PeriodEndUtc { get; set; } = DateTimeOffset.UtcNow;
    public double ActiveSeconds { get; set; }
    public int SessionCount { get; set; }
    public int SampleCount { get; set; }

    /// <summary>
    /// Each metric keeps its own sample count apart from SampleCount, so an average is that
    /// metric's total over its own count; a CPU total of 150 over 3 samples gives 50.
    /// </summary>
    public double ProcessCpuTotal { get; set; }
    public int ProcessCpuSampleCount { get; set; }
    /// <summary>
    /// Nullable maxima stay null until a sample exists, which keeps "no data" apart from a real 0.
    /// </summary>
    public double? ProcessCpuMaximum { get; set; }
    public double ProcessRamMbTotal { get; set; }
    public int ProcessRamSampleCount { get; set; }
    public double? ProcessRamMbMaximum { get; set; }

    public double SystemCpuTotal { get; set; }
    public int SystemCpuSampleCount { get; set; }
    public double? SystemCpuMaximum { get; set; }
    public double SystemGpuTotal { get; set; }
    public int SystemGpuSampleCount { get; set; }
    public double? SystemGpuMaximum { get; set; }

    public double CpuTemperatureTotal { get; set; }
    public int CpuTemperatureSampleCount { get; set; }
    public double? CpuTemperatureMaximum { get; set; }
    public double GpuTemperatureTotal { get; set; }
    public int GpuTemperatureSampleCount { get; set; }
    public double? GpuTemperatureMaximum { get; set; }
}

/// <summary>
/// Uygulama Kullanım Süresi panelindeki toplanmış satırlar için özet.
/// </summary>
public sealed class ApplicationPerformanceSummary
{
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public double ActiveSeconds { get; set; }
    public int SessionCount { get; set; }
    public int SampleCount { get; set; }

    /// <summary>
    /// Averages and maxima are nullable, so a metric with no samples can be shown as empty rather
    /// than as zero.
    /// </summary>
    public double? AverageProcessCpuPercent { get; set; }
    public double? MaximumProcessCpuPercent { get; set; }
    public double? AverageProcessRamMb { get; set; }
    public double? MaximumProcessRamMb { get; set; }

    public double? AverageSystemCpuPercent { get; set; }
    public double? MaximumSystemCpuPercent { get; set; }
    public double? AverageSystemGpuPercent { get; set; }
    public double? MaximumSystemGpuPercent { get; set; }

    public double? AverageCpuTemperatureC { get; set; }
    public double? MaximumCpuTemperatureC { get; set; }
    public double? AverageGpuTemperatureC { get; set; }
    public double? MaximumGpuTemperatureC { get; set; }
    public DateTimeOffset? FirstSeenUtc { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
}
