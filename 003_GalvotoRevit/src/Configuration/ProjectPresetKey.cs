/*
 * Record holding one project key string; two instances are equal when their strings match.
 */
namespace Galvoto.Revit.Configuration;

public sealed record ProjectPresetKey(string ProjectKey);
