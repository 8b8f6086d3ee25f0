using ObtaLia.Shared;

namespace ObtaLia.Client;

public sealed class DiagnosticExecutionResult
{
    public CustomerDiagnosticResult Result { get; init; } = new();
}
