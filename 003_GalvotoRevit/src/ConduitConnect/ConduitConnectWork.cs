/*
 * Connects two conduits in a Revit document by following a precomputed JoinPlan. TryValidate
 * checks the pair and gathers each conduit's free ends as rays for the solver. Run opens one
 * transaction in which Build moves the chosen ends onto the first and last planned corners,
 * creates straight runs between consecutive corners, places a coupling or elbow at each corner and
 * sets elbow radii. Each fitting is then measured from its connectors, Verify compares the result
 * with the plan, and the transaction is committed only when no problem was found; otherwise it is
 * rolled back. Plan values are in millimetres and are converted to and from Revit's internal feet
 * at every boundary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Galvoto.Compute.Conduit;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.ConduitConnect;

/// <summary>
/// Makes two conduits meet cleanly. Builds the runs and fittings a join plan
/// asks for, gives each elbow the radius you asked for, and checks that what it
/// made is what was planned. The maths lives in Galvoto.Compute; this class only
/// reads the model, writes it, and reads back what the elbow actually is.
/// </summary>
internal static partial class ConduitConnectWork
{
    /// <summary>
    /// Used both as the transaction name and as the prefix of logged errors.
    /// </summary>
    private const string Title = "Galvoto Connect Conduits";

    /// <summary>
    /// Revit's internal length unit is the foot, so every plan value in millimetres is divided by
    /// this and every model value is multiplied by it.
    /// </summary>
    internal const double MmPerFoot = 304.8;

    /// <summary>
    /// An elbow whose measured angle is more than this many degrees away from the planned bend
    /// makes Verify report a problem.
    /// </summary>
    private const double AngleToleranceDegrees = 1.0;

    /// <summary>
    /// Result is Succeeded when committed, Cancelled when Verify rolled back, and Failed on an
    /// exception or a refused commit; Kept is true only when the transaction committed.
    /// </summary>
    internal sealed record ConnectOutcome(Result Result, string Text, bool Kept);

    /// <summary>
    /// What two conduits that can be connected share: their type, diameter and
    /// whether the type has a coupling, plus the free ends of each.
    /// </summary>
    internal sealed record Pair(
        ElementId TypeId,
        double DiameterMm,
        string TypeName,
        bool HasCoupling,
        List<ConduitEndRay> FirstEnds,
        List<ConduitEndRay> SecondEnds);

    /// <summary>
    /// Checks run in order and stop at the first failure. When it returns false, pair is null and
    /// refusal holds the reason; when it returns true, refusal is empty.
    /// </summary>
    internal static bool TryValidate(
        Document document,
        Conduit first,
        Conduit second,
        out Pair? pair,
        out string refusal)
    {
        pair = null;
        if (first.GetTypeId() != second.GetTypeId()) { refusal = "Both conduits need the same type."; return false; }
        // The tolerance is 1 mm expressed in feet (1 / 304.8 ft), so diameters of 20.0 mm and 20.9
        // mm pass, while 20 mm and 21.5 mm are refused.
        if (Math.Abs(first.Diameter - second.Diameter) > 1.0 / MmPerFoot) { refusal = "Both conduits need the same diameter."; return false; }
        // An elbow must be assigned because any planned corner with a bend becomes an elbow; a
        // coupling is optional and is only reported through HasCoupling.
        if (document.GetElement(first.GetTypeId()) is not ConduitType type || type.Elbow == null)
        {
            refusal = "This conduit type has no elbow fitting assigned.";
            return false;
        }

        var firstEnds = FreeEnds(first);
        var secondEnds = FreeEnds(second);
        // A conduit that has no straight, bound centreline also yields no ends, so it is refused
        // here as well.
        if (firstEnds.Count == 0 || secondEnds.Count == 0)
        {
            refusal = "Each conduit needs a free end, one that is not connected to anything.";
            return false;
        }

        // The diameter is taken from the first conduit, since the check above already ensured both
        // match within 1 mm.
        pair = new Pair(
            TypeId: first.GetTypeId(),
            DiameterMm: first.Diameter * MmPerFoot,
            TypeName: type.FamilyName + ": " + type.Name,
            HasCoupling: type.Union != null,
            FirstEnds: firstEnds,
            SecondEnds: secondEnds);
        refusal = "";
        return true;
    }

    /// <summary>
    /// The free ends of a conduit, as the rays the solver reads.
    /// </summary>
    internal static List<ConduitEndRay> FreeEnds(Conduit conduit)
    {
        var ends = new List<ConduitEndRay>();
        // Arcs and unbound lines yield an empty list rather than an error, which leaves the
        // refusal to the caller.
        if (conduit.Location is not LocationCurve location
            || location.Curve is not Autodesk.Revit.DB.Line line
            || !line.IsBound) return ends;

        // Outward points away from the conduit body at that end, so the solver knows in which
        // direction an extension would grow.
        void AddIfFree(int index, XYZ point, XYZ outward)
        {
            if (EndIsConnected(conduit, point)) return;
            ends.Add(new ConduitEndRay
            {
                Id = RevitApiCompatibilityExtensions.GetIdValue(conduit.Id),
                EndName = index == 0 ? "start" : "end",
                ExistingLengthMm = line.Length * MmPerFoot,
                Point = new MillimetrePoint(point.X * MmPerFoot, point.Y * MmPerFoot, point.Z * MmPerFoot),
                Outward = new MillimetreVector(
                    outward.X,
                    outward.Y,
                    outward.Z)
            });
        }

        // The start end faces against the start-to-end direction and the end faces along it, so
        // both rays point out of the conduit.
        var along = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
        AddIfFree(0, line.GetEndPoint(0), along.Negate());
        AddIfFree(1, line.GetEndPoint(1), along);
        return ends;
    }

    internal static ConnectOutcome Run(
        Document document,
        JoinPlan plan,
        ElementId typeId)
    {
        // Everything Build changes lives inside this single transaction, so a rollback removes the
        // moved ends, new runs and fittings together.
        using var transaction = new Transaction(document, Title);
        var failures = new FailureLog();
        transaction.Start();
        var options = transaction.GetFailureHandlingOptions();
        // The preprocessor collects Revit's failure messages; together with clear-after-rollback,
        // this means an error during commit rolls back without prompting the user, while its text
        // is still reported.
        options.SetFailuresPreprocessor(failures);
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        try
        {
            var built = Build(document, plan, typeId);
            var problems = Verify(plan, built);
            bool keep = problems.Count == 0;
            if (keep)
            {
                // The commit can still fail after Verify passes, for example when FailureLog
                // returns ProceedWithRollBack for an error; in that case the collected messages
                // are reported.
                if (transaction.Commit() != TransactionStatus.Committed)
                    return new ConnectOutcome(Result.Failed, FailureText(failures, "Revit did not keep the connection."), false);
            }
            else
            {
                // Rolled back deliberately: the outcome is Cancelled, and its text lists the
                // problems and what was built before the rollback.
                transaction.RollBack();
            }

            return new ConnectOutcome(
                keep ? Result.Succeeded : Result.Cancelled,
                Describe(plan, built, problems, keep),
                keep);
        }
        catch (Exception exception)
        {
            // Build may throw after the transaction started, for instance from ConnectorNear or
            // Extend; the status check avoids rolling back a transaction that is no longer open.
            if (transaction.GetStatus() == TransactionStatus.Started) transaction.RollBack();
            Galvoto.Compute.Logging.Logger.Error($"{Title}: {exception}");
            return new ConnectOutcome(Result.Failed, FailureText(failures, exception.Message), false);
        }
    }

    /// <summary>
    /// Writes the text of the last run, with a time stamp, into the app data
    /// folder, so a failure can be read afterwards.
    /// </summary>
    internal static void WriteLastRun(string text)
    {
        string folder = TrailPaths.AppDataDirectory;
        // CreateDirectory does nothing when the folder exists; each call overwrites the same file,
        // so only the most recent run is kept.
        System.IO.Directory.CreateDirectory(folder);
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "conduit-connect-last-run.txt"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + Environment.NewLine + text);
    }

    private static Built Build(Document document, JoinPlan plan, ElementId typeId)
    {
        // A cast is used rather than a type test, so an id that no longer resolves to a conduit
        // throws here and Run turns that into a Failed outcome.
        var firstConduit = (Conduit)document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(plan.Detection.A.Id));
        var secondConduit = (Conduit)document.GetElement(RevitApiCompatibilityExtensions.CreateElementId(plan.Detection.B.Id));
        var points = plan.Corners.Select(corner => ToFeet(corner.Point)).ToList();

        // Move the planned end of each conduit onto the first and last corner,
        // so the new runs and fittings meet where the plan says.
        Extend(firstConduit, plan.Detection.A.EndName == "start" ? 0 : 1, points[0]);
        // An EndName other than "start" selects the end (index 1).
        Extend(secondConduit, plan.Detection.B.EndName == "start" ? 0 : 1, points[points.Count - 1]);

        var levelId = firstConduit.ReferenceLevel?.Id ?? secondConduit.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
        var chain = new List<Conduit> { firstConduit };
        var middle = new List<Conduit>();
        // The number of corners determines the chain. For example, 3 corners give 2 new runs and a
        // chain of 4 conduits, and corner i joins chain[i] to chain[i + 1].
        for (int segment = 0; segment + 1 < points.Count; segment++)
        {
            var run = Conduit.Create(document, typeId, points[segment], points[segment + 1], levelId);
            // Parameters are copied from the first conduit so that the new runs match the conduits
            // they connect.
            CopyFrom(firstConduit, run);
            middle.Add(run);
            chain.Add(run);
        }
        chain.Add(secondConduit);

        // Regenerate before looking up connectors, so that the moved ends and new runs have
        // connectors at their updated positions.
        document.Regenerate();

        var fittings = new List<FamilyInstance>();
        for (int corner = 0; corner < points.Count; corner++)
        {
            // Both connectors are found near the same corner point: the incoming conduit ends
            // there and the outgoing one starts there.
            var incomingConnector = ConnectorNear(chain[corner], points[corner]);
            var outgoingConnector = ConnectorNear(chain[corner + 1], points[corner]);
            fittings.Add(
                plan.Corners[corner].BendDegrees == 0
                    ? document.Create.NewUnionFitting(incomingConnector, outgoingConnector)
                    : document.Create.NewElbowFitting(incomingConnector, outgoingConnector));
            // Regenerating after each fitting lets the next corner's lookup see the model
            // including the fitting just placed.
            document.Regenerate();
        }

        // Only an elbow has a radius. A coupling's shape is fixed by its type, so
        // a non-zero radius there is asking for something no coupling can be.
        var radiusNotes = new List<string>();
        // fittings and plan.Corners share an index, which Verify and Describe also depend on.
        for (int corner = 0; corner < fittings.Count; corner++)
        {
            if (plan.Corners[corner].BendDegrees > 0)
                radiusNotes.Add(SetRadius(fittings[corner], plan.Corners[corner].RadiusMm));
        }

        document.Regenerate();

        // Each fitting is measured only after the final Regenerate, so the readback reflects any
        // radius change.
        return new Built(
            Fittings: fittings.Select(Measure).ToList(),
            MiddleLengthsMm: middle.Select(LengthMm).ToList(),
            RadiusNotes: radiusNotes);
    }

    private static List<string> Verify(JoinPlan plan, Built built)
    {
        var problems = new List<string>();
        for (int i = 0; i < plan.Corners.Count; i++)
        {
            // Couplings are skipped, and so are elbows whose angle could not be read, so an
            // unreadable elbow never fails the check.
            if (plan.Corners[i].BendDegrees > 0 && built.Fittings[i].AngleDegrees is { } angle)
            {
                if (Math.Abs(angle - plan.Corners[i].BendDegrees) > AngleToleranceDegrees)
                    problems.Add($"Elbow {i + 1} angle is {angle:0.##} degrees, plan was {plan.Corners[i].BendDegrees:0.##}.");
            }
        }
        for (int i = 0; i < built.MiddleLengthsMm.Count; i++)
        {
            // LengthMm returns 0 for a run with no curve, and that case is also reported here.
            if (built.MiddleLengthsMm[i] <= 0)
                problems.Add($"New conduit {i + 1} ended up {built.MiddleLengthsMm[i]:0.#} mm long.");
        }
        // Only SetRadius failures count as problems; they are recognised by the "Could not"
        // prefix, so that wording must match SetRadius.
        problems.AddRange(built.RadiusNotes.Where(note => note.StartsWith("Could not", StringComparison.Ordinal)));
        return problems;
    }

    private static string Describe(JoinPlan plan, Built built, List<string> problems, bool kept)
    {
        var text = new StringBuilder();
        // kept is false both when Verify found problems and, in that case only, this text is
        // produced; commit failures and exceptions use FailureText instead.
        text.AppendLine(kept ? "Connected. Undo removes it." : "NOT CONNECTED. Rolled back because of the problems below.");
        text.AppendLine($"{plan.Detection.Case}: {plan.Detection.Description}.");
        text.AppendLine($"Conduit {plan.Detection.A.Id} {plan.Detection.A.EndName} to conduit {plan.Detection.B.Id} {plan.Detection.B.EndName}. Options: {plan.Options}.");
        text.AppendLine($"A {Move(plan.AChangeMm)}. B {Move(plan.BChangeMm)}.");
        for (int i = 0; i < plan.Corners.Count; i++)
        {
            var corner = plan.Corners[i];
            text.AppendLine(
                corner.BendDegrees == 0
                    ? $"Coupling: {Show(built.Fittings[i])}"
                    : $"Elbow {i + 1}: planned {corner.BendDegrees:0.##}° {corner.Plane}, radius {corner.RadiusMm:0.#} mm; built {Show(built.Fittings[i])}");
        }
        for (int i = 0; i < built.MiddleLengthsMm.Count; i++) text.AppendLine($"New conduit {i + 1}: built {built.MiddleLengthsMm[i]:0.#} mm.");
        // Repeated notes such as the same "Radius is 150 mm." for several elbows are printed once.
        foreach (var note in built.RadiusNotes.Distinct()) text.AppendLine(note);
        foreach (var problem in problems) text.AppendLine($"PROBLEM: {problem}");
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Zero or positive means lengthened, so 12.34 gives "extended 12.3 mm" and -5 gives "trimmed 5
    /// mm".
    /// </summary>
    private static string Move(double mm) =>
        mm >= 0 ? $"extended {mm:0.#} mm" : $"trimmed {-mm:0.#} mm";

    private static string Show(ElbowReadback elbow) =>
        $"angle {Format(elbow.AngleDegrees, "°")}, radius {Format(elbow.RadiusMm, " mm")}, tangent {Format(elbow.CentreToEndMm, " mm")}, {elbow.Family}";

    /// <summary>
    /// Null becomes "not readable", so a missing readback is visible in the text instead of showing
    /// as zero.
    /// </summary>
    private static string Format(double? value, string unit) =>
        value is { } number ? number.ToString("0.##", CultureInfo.InvariantCulture) + unit : "not readable";

    internal sealed record Built(
        List<ElbowReadback> Fittings,
        List<double> MiddleLengthsMm,
        List<string> RadiusNotes);

    /// <summary>
    /// What the elbow actually is, read back from Revit rather than from the
    /// request. AngleDegrees is 180 minus the angle between the two free
    /// directions, so 90 here means a 90 degree bend.
    /// </summary>
    internal sealed record ElbowReadback(
        string? Family,
        double? AngleDegrees,
        double? RadiusMm,
        double? CentreToEndMm);

    /// <summary>
    /// Reads the family name, the bend radius parameter and the connector geometry of a fitting;
    /// anything it cannot read is returned as null.
    /// </summary>
    internal static ElbowReadback Measure(FamilyInstance fitting)
    {
        string? family = fitting.Symbol is null ? fitting.Name : fitting.Symbol.FamilyName + ": " + fitting.Symbol.Name;
        var radius = fitting.LookupParameter("Bend Radius") ?? fitting.get_Parameter(BuiltInParameter.RBS_CONDUIT_BENDDIAMETER_PARAM);
        double? radiusMm = radius is { StorageType: StorageType.Double, HasValue: true } ? radius.AsDouble() * MmPerFoot : null;

        // A fitting without exactly two end connectors gets no angle or tangent, which Verify then
        // skips.
        var connectors = fitting.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>()
            .Where(connector => connector.ConnectorType == ConnectorType.End).ToList() ?? new List<Connector>();
        if (connectors.Count != 2) return new ElbowReadback(family, null, radiusMm, null);
        var a = connectors[0].Origin;
        var directionA = connectors[0].CoordinateSystem.BasisZ.Normalize();
        var b = connectors[1].Origin;
        var directionB = connectors[1].CoordinateSystem.BasisZ.Normalize();

        // Connector BasisZ points out of the fitting. For a 90° elbow the two directions are
        // perpendicular, so AngleTo is π/2 and the angle is 90; for a straight coupling they are
        // opposite, so AngleTo is π and the angle is 0.
        double angle = 180.0 - directionA.AngleTo(directionB) * 180.0 / Math.PI;
        // A near-straight fitting returns here, which also avoids the zero denominator below when
        // the directions are opposite (dot = -1).
        if (angle < 0.01) return new ElbowReadback(family, 0.0, radiusMm, null);

        // Finds where connector A's axis, a + t·directionA, comes closest to connector B's axis.
        // For an elbow, |t| is the distance from connector A to where the two axes meet, which is
        // reported as the centre-to-end length.
        var between = a - b;
        double dot = directionA.DotProduct(directionB);
        double denominator = 1.0 - dot * dot;
        double t = (dot * directionB.DotProduct(between) - directionA.DotProduct(between)) / denominator;
        return new ElbowReadback(family, angle, radiusMm, Math.Abs(t) * MmPerFoot);
    }

    /// <summary>
    /// Sets Revit's Bend Radius on an elbow. Does nothing the type cannot take:
    /// the parameter is read and written exactly as Revit reports it.
    /// </summary>
    private static string SetRadius(FamilyInstance fitting, double radiusMm)
    {
        // The same lookup order as Measure, so the value written here is the value read back
        // later.
        var radius = fitting.LookupParameter("Bend Radius") ?? fitting.get_Parameter(BuiltInParameter.RBS_CONDUIT_BENDDIAMETER_PARAM);
        if (radius is null) return "Could not set the radius: the elbow has no Bend Radius parameter.";
        // A value already within 0.5 mm is left as it is: a request for 150 mm against a stored
        // 149.8 mm writes nothing and returns a note without the "Could not" prefix.
        if (radius is { StorageType: StorageType.Double, HasValue: true }
            && Math.Abs(radius.AsDouble() * MmPerFoot - radiusMm) < 0.5)
        {
            return $"Radius is {radiusMm:0.#} mm.";
        }
        if (radius.IsReadOnly) return "Could not set the radius: the elbow's Bend Radius is read-only.";
        // The millimetre value is converted to feet before writing. A false return from Set is
        // reported as a failure rather than thrown.
        if (!radius.Set(radiusMm / MmPerFoot)) return "Could not set the radius: Revit refused the value.";
        return $"Radius set to {radiusMm:0.#} mm.";
    }

    /// <summary>
    /// Moves whichever end of a conduit is named to the joint, keeping the far
    /// end exactly where it is. The conduit stays straight.
    /// </summary>
    private static void Extend(Conduit conduit, int endIndex, XYZ joint)
    {
        // Unlike FreeEnds, a conduit without a straight centreline throws here, which aborts the
        // whole run.
        if (conduit.Location is not LocationCurve location || location.Curve is not Autodesk.Revit.DB.Line line)
            throw new InvalidOperationException($"Conduit {RevitApiCompatibilityExtensions.GetIdValue(conduit.Id)} has no straight centerline.");
        var start = endIndex == 0 ? joint : line.GetEndPoint(0);
        var end = endIndex == 1 ? joint : line.GetEndPoint(1);
        // Assigning a new curve replaces the centreline; the end that was not named keeps its
        // original point.
        location.Curve = Autodesk.Revit.DB.Line.CreateBound(start, end);
    }

    private static double LengthMm(Conduit conduit) =>
        conduit.Location is LocationCurve location && location.Curve is { } curve ? curve.Length * MmPerFoot : 0;

    /// <summary>
    /// The end connector closest to the corner, which must lie within about
    /// 24 mm of it.
    /// </summary>
    internal static Connector ConnectorNear(Element element, XYZ point)
    {
        // Scans only End-type connectors and keeps the nearest one.
        Connector? best = null;
        double bestDistance = double.MaxValue;
        var manager = (element as Conduit)?.ConnectorManager
            ?? (element as FamilyInstance)?.MEPModel?.ConnectorManager;
        if (manager == null) throw new InvalidOperationException($"Element {RevitApiCompatibilityExtensions.GetIdValue(element.Id)} has no connectors.");
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.ConnectorType != ConnectorType.End) continue;
            double distance = connector.Origin.DistanceTo(point);
            if (distance < bestDistance) { best = connector; bestDistance = distance; }
        }
        // The limit is 0.08 ft, about 24.4 mm. A nearest end farther away throws, and Run turns
        // that into a Failed outcome.
        if (best == null || bestDistance > 0.08)
            throw new InvalidOperationException($"Element {RevitApiCompatibilityExtensions.GetIdValue(element.Id)} has no end within 24 mm of the corner. Closest was {bestDistance * MmPerFoot:0.#} mm.");
        return best;
    }

    /// <summary>
    /// A connector counts for a point only when it lies within 0.02 ft (about 6.1 mm) of it and is
    /// connected.
    /// </summary>
    private static bool EndIsConnected(Conduit conduit, XYZ point)
    {
        foreach (Connector connector in conduit.ConnectorManager.Connectors)
        {
            if (connector.ConnectorType == ConnectorType.End
                && connector.Origin.DistanceTo(point) < 0.02
                && connector.IsConnected) return true;
        }
        return false;
    }

    private static XYZ ToFeet(MillimetrePoint point) =>
        new(point.X / MmPerFoot, point.Y / MmPerFoot, point.Z / MmPerFoot);

    private static string FailureText(FailureLog failures, string fallback)
    {
        // With no collected messages the fallback alone is returned; otherwise the messages follow
        // it after a blank line.
        return failures.Messages.Count == 0
            ? fallback
            : fallback + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures.Messages);
    }

    /// <summary>
    /// Installed on Run's transaction. Messages accumulate for the transaction's lifetime, so
    /// FailureText can report them after a failed commit.
    /// </summary>
    internal sealed class FailureLog : IFailuresPreprocessor
    {
        public List<string> Messages { get; } = new();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            bool remainingErrors = false;
            foreach (var failure in failuresAccessor.GetFailureMessages())
            {
                Messages.Add($"{failure.GetSeverity()}: {failure.GetDescriptionText()}");
                // Warnings are deleted so they do not block the commit, but they are still
                // recorded. Any other severity marks the transaction for rollback.
                if (failure.GetSeverity() == FailureSeverity.Warning) failuresAccessor.DeleteWarning(failure);
                else remainingErrors = true;
            }

            return remainingErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
