using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Диагностика о топологии воздуховодов: код, сообщение, опциональный ID
/// элемента и стадия пайплайна.
/// </summary>
public sealed record DuctTopologyDiagnostic
{
    public required string Code { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// Null when the diagnostic concerns no single element.
    /// </summary>
    public ElementKey? ElementId { get; init; }

    /// <summary>
    /// Имя стадии пайплайна, в рамках которой обнаружено диагностическое сообщение.
    /// </summary>
    public string Stage { get; init; }
}
