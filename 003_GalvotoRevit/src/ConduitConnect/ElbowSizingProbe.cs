/*
 * Measures the elbow fitting Revit would place on conduit like the sample, inside a probe
 * transaction that is rolled back. Two perpendicular legs are created meeting at the sample's
 * start point, and the sample's settings are copied onto them. An elbow is placed between their
 * corner connectors and read back through ConduitConnectWork.Measure. From the reading it derives
 * the straight stub left beyond the bend's tangent length, and whether the radius parameter can be
 * edited. The result is either an ElbowSizing or a refusal message.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.ConduitConnect
{
    /// <summary>
    /// Measures the loaded elbow fitting family from inside a throwaway
    /// transaction that is always rolled back - perpendicular conduits are
    /// joined at a probe corner, read, and discarded. Nothing about the elbow
    /// is hard-coded, so it works whichever family is loaded.
    /// </summary>
    internal static class ElbowSizingProbe
    {
        /// <summary>
        /// Each probe leg runs this many feet, Revit's internal length unit, from the corner: along
        /// X into it and along Y out of it.
        /// </summary>
        private const double LegFeet = 20.0;

        /// <summary>
        /// On true, sizing is set and refusal is empty; on false, sizing stays null and refusal
        /// holds a message for the user. The caller must not have a transaction open, because Revit
        /// cannot start this one while another is active.
        /// </summary>
        internal static bool TryMeasure(
            Document document,
            Conduit sample,
            out ElbowSizing? sizing,
            out string refusal)
        {
            sizing = null;

            using (Transaction probe = new Transaction(document, "Galvoto measure conduit elbow"))
            {
                // SetFailuresPreprocessor only takes effect once the transaction
                // is started; must be set before the API calls below that can
                // raise dialog-capable failures.
                ConduitConnectWork.FailureLog probeLog = new ConduitConnectWork.FailureLog();
                probe.Start();
                FailureHandlingOptions failureOptions = probe.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(probeLog);
                // Failures raised by the probe are cleared after the rollback, so the throwaway
                // geometry leaves nothing behind.
                failureOptions.SetClearAfterRollback(true);
                probe.SetFailureHandlingOptions(failureOptions);
                try
                {
                    // Uses the model origin when the sample has no location curve.
                    XYZ corner = ((sample.Location as LocationCurve)?.Curve)?.GetEndPoint(0) ?? XYZ.Zero;
                    // Falls back to an invalid id when the sample has no reference level.
                    ElementId levelId = sample.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
                    ElementId conduitTypeId = sample.GetTypeId();
                    Conduit alongX = Conduit.Create(
                        document,
                        conduitTypeId,
                        corner - (XYZ.BasisX * LegFeet),
                        corner,
                        levelId);
                    Conduit alongY = Conduit.Create(
                        document,
                        conduitTypeId,
                        corner,
                        corner + (XYZ.BasisY * LegFeet),
                        levelId);
                    // Runs before regeneration and elbow placement, so the elbow is created
                    // between legs that already carry what CopyFrom applies.
                    ConduitConnectWork.CopyFrom(sample, alongX);
                    ConduitConnectWork.CopyFrom(sample, alongY);
                    // Regenerates so the new legs' connectors exist at their final positions
                    // before ConnectorNear looks them up at the corner.
                    document.Regenerate();

                    FamilyInstance elbow = document.Create.NewElbowFitting(
                        ConduitConnectWork.ConnectorNear(alongX, corner),
                        ConduitConnectWork.ConnectorNear(alongY, corner));
                    // Regenerates again so the elbow's parameters and connectors are current
                    // before they are read.
                    document.Regenerate();

                    ConduitConnectWork.ElbowReadback measured = ConduitConnectWork.Measure(elbow);
                    // Looked up by name first, then by the built-in parameter; it only decides
                    // whether the radius is settable.
                    Parameter radius = elbow.LookupParameter("Bend Radius")
                        ?? elbow.get_Parameter(BuiltInParameter.RBS_CONDUIT_BEND_RADIUS_PARAM);
                    // Refuses if any of radius, angle or centre-to-end is missing. The message
                    // blames a missing Bend Radius first, otherwise the connectors.
                    if (measured?.RadiusMm == null || measured.AngleDegrees == null || measured.CentreToEndMm == null)
                    {
                        refusal = "Could not measure the elbow family "
                            + (measured?.Family ?? "?")
                            + ": "
                            + (measured?.RadiusMm == null
                                ? "it has no Bend Radius parameter."
                                : "its two end connectors could not be read.");
                        return false;
                    }

                    double radiusMm = measured.RadiusMm.Value;
                    // Degrees to radians, halved: 90° gives π/4.
                    double halfAngleRad = measured.AngleDegrees.Value * Math.PI / 360.0;
                    double fullTangentMm = measured.CentreToEndMm.Value;
                    // Example: radius 100 mm at 90° gives tan(π/4) = 1, a tangent of 100 mm; a
                    // centre-to-end of 150 mm leaves a 50 mm stub.
                    sizing = new ElbowSizing
                    {
                        // A bend's tangent length is radius * tan(angle/2);
                        // anything above that is the stub each leg retains.
                        StubMm = fullTangentMm - (radiusMm * Math.Tan(halfAngleRad)),
                        RadiusIsSettable = radius != null && !radius.IsReadOnly,
                        MeasuredRadiusMm = radiusMm,
                    };
                    Logger.Info(FormattableString.Invariant(
                        $"Connect Conduits elbow probe: {measured.Family}, radius {radiusMm:0.#} mm, ")
                        + FormattableString.Invariant($"angle {measured.AngleDegrees.Value:0.##}, centre to end {fullTangentMm:0.#} mm, ")
                        + FormattableString.Invariant($"stub {sizing.StubMm:0.#} mm, settable {sizing.RadiusIsSettable}."));
                    refusal = string.Empty;
                    return true;
                }
                catch (Exception exception)
                {
                    // The full exception goes to the log; only its message reaches the user.
                    Logger.Error($"Connect Conduits elbow probe: {exception}");
                    refusal = "Could not place a test elbow to measure the elbow family: "
                              + exception.Message;
                    return false;
                }
                finally
                {
                    // Every return and the catch pass through here, so the probe conduits and
                    // elbow are rolled back rather than committed.
                    if (probe.GetStatus() == TransactionStatus.Started)
                    {
                        probe.RollBack();
                    }
                }
            }
        }
    }
}
