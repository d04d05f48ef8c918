namespace Galvoto.Revit.Runtime;

/// <summary>Reads the Revit command context of the current scope (see <see cref="RevitContextAccessor"/>).</summary>
public interface IRevitContextAccessor
{
    RevitCommandContext GetRequiredContext();

    bool TryGetCurrentContext(out RevitCommandContext? context);
}

/// <summary>Opens a scope in which adapter services see the given command context.</summary>
public interface IRevitContextScopeFactory
{
    IDisposable BeginScope(RevitCommandContext context);
}

public interface IActiveProjectPresetContextReader
{
    ActiveProjectPresetContext ReadCurrent();

    ActiveProjectPresetContext ReadCurrentWithoutWriting();
}

/// <summary>
/// Queue lanes of <see cref="RevitWorkQueue"/>, drained in this order.
/// </summary>
public enum RevitWorkLane
{
    Interactive,
    Visible,
    Background
}
