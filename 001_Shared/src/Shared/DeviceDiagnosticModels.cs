/*
 * Records the result of one diagnostic test on a device: a score, status and summary for the whole
 * run, plus a list of metrics, each with its own value, status and message.
 */
namespace ObtaLia.Shared;

public sealed class CustomerDiagnosticResult
{
    /// <summary>
    /// A new instance gets a fresh GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string DeviceId { get; set; } = string.Empty;

    public string TestType { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset CompletedUtc { get; set; } = DateTimeOffset.UtcNow;

    public int Score { get; set; } = 100;

    public string Status { get; set; } = "IYI";

    public string Summary { get; set; } = string.Empty;

    public List<DiagnosticMetric> Metrics { get; set; } = [];
}

public sealed class DiagnosticMetric
{
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string Status { get; set; } = "INFO";

    public string Message { get; set; } = string.Empty;
}
