namespace Galvoto.Revit.Infrastructure.Commands;

/// <summary>Schedules Revit command work; registered in the container, no caller resolves it yet.</summary>
public interface IRevitCommandScheduler
{
}

/// <summary>Runs command work inline, on the calling Revit thread.</summary>
public sealed class InlineRevitCommandScheduler : IRevitCommandScheduler
{
}
