/*
 * Separates building a duct-run debug visualization model from a request and writing that model
 * into a view, and adds a standard-or-fabrication scope enum.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands;

public interface IDuctRunDebugVisualizationModelBuilder
{
    DuctRunDebugVisualizationModel Build(DuctRunDebugVisualizationRequest request);
}

public interface IDuctRunDebugVisualizationWriter
{
    void Write(Document document, View view, DuctRunDebugVisualizationModel model);
}

public enum DuctRunDebugScope
{
    Standard,
    Fabrication
}
