/*
 * Declares whether debug geometry lines come from solid or symbol geometry.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands;

public enum DebugGeometryLineSource
{
    Solid,
    Symbol
}
