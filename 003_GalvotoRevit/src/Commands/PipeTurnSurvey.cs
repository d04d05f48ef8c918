using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Revit.Commands;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Result of a read-only survey of pipe fittings: the surveyed view,
    /// the fittings found, and the surrounding pipes and neighbours.
    /// </summary>
    internal sealed record PipeTurnSurvey(
        int SchemaVersion,
        string CapturedAtUtc,
        PipeTurnSurveyView View,
        IReadOnlyList<PipeTurnFitting> Fittings,
        IReadOnlyList<PipeTurnPipe> Pipes,
        IReadOnlyList<PipeTurnNeighbor> Neighbors);

    /// <summary>
    /// Describes the view the survey was taken in. RightModel and UpModel give that view's right
    /// and up directions in model coordinates, which is the orientation needed to relate each
    /// fitting's view-space center and box back to its model-space points.
    /// </summary>
    internal sealed record PipeTurnSurveyView(
        long Id,
        string Name,
        string DocumentTitle,
        string RevitVersion,
        string DetailLevel,
        int Scale,
        PipeTurnVector3 RightModel,
        PipeTurnVector3 UpModel);

    /// <summary>
    /// Geometry for one pipe fitting: model location, estimated center in model
    /// and view coordinates, projected box, and connectors.
    /// </summary>
    internal sealed record PipeTurnFitting(
        long Id,
        string FamilyName,
        string TypeName,
        PipeTurnPoint3 LocationModelMm,
        PipeTurnPoint3 CenterModelMm,
        PipeTurnPoint2 CenterViewMm,
        string CenterSource,
        PipeTurnBounds2 BoxViewMm,
        string BoxSource,
        IReadOnlyList<PipeTurnConnector> Connectors,
        string ReadIssue);
}
