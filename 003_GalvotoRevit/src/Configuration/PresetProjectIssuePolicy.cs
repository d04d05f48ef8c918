/*
 * Chooses whether preset application proceeds despite project issues or fails on blocking ones.
 */
namespace Galvoto.Revit.Configuration;

public enum PresetProjectIssuePolicy
{
    ApplyDespiteIssues,
    FailOnBlockingIssues
}
