/*
 * Names four update stages, declared in download, verify, extract, install order.
 */
namespace Galvoto.Revit.Host.Update;

public enum UpdatePhase
{
    Downloading,
    Verifying,
    Extracting,
    Installing,
}
