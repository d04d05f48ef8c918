/*
 * Reports whether a fabrication identity was named, rejected, or not registered.
 */
namespace Galvoto.Revit.Fabrication;

internal enum FabricationIdentityNameOutcome
{
    Named,
    Rejected,
    NotRegistered
}
