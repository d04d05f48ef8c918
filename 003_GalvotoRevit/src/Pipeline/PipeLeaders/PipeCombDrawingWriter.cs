/*
 * Turns a computed comb drawing, given in millimetres, into Revit detail elements on one view,
 * after checking that its oval and leader numbers are finite and in range. Positions are converted
 * to feet on a single plane height taken from the view. The oval becomes two half-ellipse curves,
 * and the leader becomes one line per pair of consecutive points. There is an optional underlined
 * text note, whose style is chosen or created to match a tag's text size. Only elements Revit
 * actually returned are collected. The same ownership record is stamped on each of them, and the
 * list is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;

namespace Galvoto.Revit.Pipeline.PipeLeaders
{
    /// <summary>
    /// Creates a comb drawing's oval, leader and reading note as detail
    /// elements in a view and marks each one with ownership data.
    /// </summary>
    internal static class PipeCombDrawingWriter
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so every millimetre value is divided by this.
        /// </summary>
        private const double MmPerFoot = 304.8;
        /// <summary>
        /// This is a relative tolerance: for a wanted 2.5 mm, styles from 2.25 to 2.75 mm count as
        /// a match.
        /// </summary>
        private const double TextSizeMatchTolerance = 0.10;
        /// <summary>
        /// 1e7 mm is 10 km, the largest coordinate or radius accepted by IsPlausible.
        /// </summary>
        private const double FurthestPlausibleMm = 1e7;
        /// <summary>
        /// About 0.3 mm. Leader segments shorter than this are skipped, and anchor offsets smaller
        /// than this along the note axis are ignored.
        /// </summary>
        private const double ShortestDrawableFeet = 1e-3;

        public static IReadOnlyList<Element> Draw(
            Document doc,
            View view,
            PipeCombDrawing drawing,
            IReadOnlyList<ElementKey> hostElementIds,
            ElementId tagTypeId,
            ReadingNoteMeasurement readingNotes)
        {
            // Ignore non-finite command data before mutating the project.
            if (!IsDrawable(drawing, hostElementIds))
            {
                return Array.Empty<Element>();
            }
            // Plan views draw at their level's elevation; any other view, or a plan without a
            // level, uses the view origin's Z.
            double planeZFeet = (view as ViewPlan)?.GenLevel?.Elevation
                ?? view.Origin.Z;
            // The deletion service compares this same id value with the stored ViewId to find
            // drawings to remove.
            long viewId = view.Id.GetIdValue();
            List<Element> created = new();
            foreach (Curve half in OvalHalves(drawing, planeZFeet))
            {
                DetailCurve curve = doc.Create.NewDetailCurve(view, half);
                if (curve != null)
                {
                    created.Add(curve);
                }
            }
            // Each pair of consecutive points makes one segment, so n points give n−1 segments and
            // fewer than two points give none.
            for (int i = 0;
                i + 1 < drawing.LeaderPoints.Count;
                i++)
            {
                XYZ from = ToXyz(drawing.LeaderPoints[i], planeZFeet);
                XYZ to = ToXyz(drawing.LeaderPoints[i + 1], planeZFeet);
                // Duplicate anchors would otherwise fail the API's minimum
                // curve length.
                if (from.DistanceTo(to) < ShortestDrawableFeet)
                {
                    continue;
                }
                DetailCurve segment = doc.Create.NewDetailCurve(
                    view,
                    Line.CreateBound(from, to));
                if (segment != null)
                {
                    created.Add(segment);
                }
            }

            // A note is made only when both its text and its centre are present.
            string noteText = drawing.NoteText;
            if (noteText != null
                && drawing.NoteCentreMm.HasValue)
            {
                Point2D centre = drawing.NoteCentreMm.Value;
                Element note = CreateReadingNote(
                    doc,
                    view,
                    noteText,
                    centre,
                    drawing,
                    tagTypeId,
                    planeZFeet,
                    readingNotes);
                if (note != null)
                {
                    created.Add(note);
                }
            }
            // Ownership is written once every element exists.
            foreach (Element element in created)
            {
                PipeCombDrawingOwnershipStore.Write(
                    element,
                    viewId,
                    drawing.CombId,
                    hostElementIds);
            }
            return created;
        }

        private static IEnumerable<Curve> OvalHalves(
            PipeCombDrawing drawing,
            double zFeet)
        {
            // The across direction is flattened to the XY plane and normalized.
            XYZ centre = ToXyz(drawing.OvalCentreMm, zFeet);
            XYZ across = new XYZ(
                drawing.OvalAcrossDirection.X,
                drawing.OvalAcrossDirection.Y,
                0).Normalize();
            // BasisZ × across turns across 90° counter-clockwise, so across (1,0,0) gives along
            // (0,1,0).
            XYZ along = XYZ.BasisZ.CrossProduct(across);
            double acrossFeet = MmToFeet(drawing.OvalAcrossRadiusMm);
            double alongFeet = MmToFeet(drawing.OvalAlongRadiusMm);
            // The oval is drawn as two half ellipses.
            yield return Ellipse.CreateCurve(
                centre,
                acrossFeet,
                alongFeet,
                across,
                along,
                0,
                Math.PI);
            yield return Ellipse.CreateCurve(
                centre,
                acrossFeet,
                alongFeet,
                across,
                along,
                Math.PI,
                2 * Math.PI);
        }

        /// <summary>
        /// Places a note centred on centreMm along the drawing's reading axis. If an anchor is
        /// given, the note is instead slid so its near end sits on the anchor. It returns null when
        /// no text style exists or creation fails.
        /// </summary>
        private static Element CreateReadingNote(
            Document doc,
            View view,
            string text,
            Point2D centreMm,
            PipeCombDrawing drawing,
            ElementId tagTypeId,
            double zFeet,
            ReadingNoteMeasurement readingNotes)
        {
            // Match the picked tag's text size when possible, otherwise fall
            // back to the smallest available text style.
            ElementId textTypeId = ReadingNoteTypeId(doc, tagTypeId);
            if (textTypeId == ElementId.InvalidElementId)
            {
                return null;
            }
            XYZ viewRight = new XYZ(
                view.RightDirection.X,
                view.RightDirection.Y,
                0).Normalize();
            XYZ viewUp = new XYZ(
                view.UpDirection.X,
                view.UpDirection.Y,
                0).Normalize();
            XYZ viewNormal = view.ViewDirection.Normalize();
            // The note runs along the drawing's direction when one with positive length is given,
            // and otherwise along the view's right direction.
            XYZ noteAxis = drawing.NoteDirectionMm is { } route
                && route.Length > 0
                    ? new XYZ(route.X, route.Y, 0).Normalize()
                    : viewRight;
            // Express the reading axis in view terms to get the note's up
            // direction and its rotation about the view direction.
            double noteAxisRight = noteAxis.DotProduct(viewRight);
            double noteAxisUp = noteAxis.DotProduct(viewUp);
            // This turns the note axis 90° within the view: an axis equal to viewRight gives
            // noteUp = viewUp, and an axis equal to viewUp gives noteUp = −viewRight.
            XYZ noteUp = (viewUp * noteAxisRight
                - viewRight * noteAxisUp).Normalize();
            // This is the signed angle from viewRight to the note axis about the view normal. For
            // example, it is +π/2 when the axis equals viewUp and viewRight × viewUp points along
            // the view direction.
            double rotation = Math.Atan2(
                viewNormal.DotProduct(viewRight.CrossProduct(noteAxis)),
                viewRight.DotProduct(noteAxis));
            XYZ origin = ToXyz(centreMm, zFeet);
            // The measured bounds give the text width and the offset of its visual centre from the
            // insertion point, both in feet.
            ReadingNoteMeasurement.Bounds bounds = readingNotes.Get(
                textTypeId,
                text);
            XYZ placedCentre = origin;
            if (drawing.NoteAnchorMm.HasValue)
            {
                XYZ anchor = ToXyz(
                    drawing.NoteAnchorMm.Value,
                    zFeet);
                // The sign says which side of the centre the anchor lies on along the note axis.
                double readingSense = (anchor - origin).DotProduct(
                    noteAxis);
                // Put the end of the note that faces the anchor on the anchor.
                if (Math.Abs(readingSense) > ShortestDrawableFeet)
                {
                    // For example, with a width of 0.2 ft and the anchor 0.5 ft behind the origin,
                    // the centre lands 0.1 ft ahead of the anchor, so the note's start touches it.
                    placedCentre = anchor + noteAxis * (
                        readingSense < 0
                            ? bounds.WidthFeet / 2
                            : -bounds.WidthFeet / 2);
                }
            }
            // KeepRotatedTextReadable is off so Revit does not flip text whose computed rotation
            // would read upside down.
            TextNoteOptions options = new(textTypeId)
            {
                HorizontalAlignment = HorizontalTextAlignment.Center,
                KeepRotatedTextReadable = false,
                Rotation = rotation
            };
            // Subtracting the measured centre offsets moves the insertion point so that the text's
            // visual centre falls on placedCentre.
            XYZ insertionPoint = placedCentre
                - noteAxis * bounds.CentreRightFeet
                - noteUp * bounds.CentreUpFeet;
            TextNote note = TextNote.Create(
                doc,
                view.Id,
                insertionPoint,
                text,
                options);
            if (note == null)
            {
                return null;
            }
            Underline(note);
            return note;
        }

        /// <summary>
        /// Underlines the whole text of the given note.
        /// </summary>
        internal static void Underline(TextNote note)
        {
            try
            {
                FormattedText formatted = note.GetFormattedText();
                formatted.SetUnderlineStatus(true);
                note.SetFormattedText(formatted);
            }
            catch (Exception)
            {
                // Underlining is decorative; a failure leaves the note as placed.
            }
        }

        internal static ElementId ReadingNoteTypeId(
            Document doc,
            ElementId tagTypeId)
        {
            // Only text types with a category are candidates. An empty list yields
            // InvalidElementId, which makes CreateReadingNote skip the note.
            List<TextNoteType> types = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .Where(type => type.Category != null)
                .ToList();
            if (types.Count == 0)
            {
                return ElementId.InvalidElementId;
            }
            // Prefer a style close to the picked tag's text size; without a
            // usable size, take the smallest style.
            double? wantedSize = TagLabelTextSize.ForTagType(
                doc,
                tagTypeId);
            if (wantedSize is not { } wantedFeet || wantedFeet <= 0)
            {
                return types.OrderBy(type => TextSizeFeet(type).Value)
                    .First().Id;
            }
            TextNoteType nearest = types
                .OrderBy(type => Math.Abs(
                    TextSizeFeet(type).Value - wantedFeet))
                .First();
            double? nearestFeet = TextSizeFeet(nearest);
            // For example, a wanted 2.5 mm with a nearest style of 2.4 mm is within 0.25 mm, so
            // that existing style is used.
            if (Math.Abs(
                nearestFeet!.Value - wantedFeet)
                <= wantedFeet * TextSizeMatchTolerance)
            {
                return nearest.Id;
            }
            // When no existing style is close enough, a style named after the wanted size is found
            // or created.
            return MatchingTextNoteTypeId(types, nearest, wantedFeet);
        }

        private static ElementId MatchingTextNoteTypeId(
            IReadOnlyList<TextNoteType> types,
            TextNoteType nearest,
            double wantedFeet)
        {
            // The wanted size to two decimals goes into the name, so 2.5 mm gives "Galvoto 2.5
            // mm" and sizes equal to two decimals share a style.
            string name = $"Galvoto {wantedFeet * MmPerFoot:0.##} mm";
            TextNoteType created = types.FirstOrDefault(
                type => type.Name == name);
            // Reuse a style created by an earlier run.
            if (created != null)
            {
                return created.Id;
            }
            try
            {
                // If duplication does not yield a text type, the nearest existing style is used
                // instead.
                if (nearest.Duplicate(name) is
                    not TextNoteType duplicate)
                {
                    return nearest.Id;
                }
                // When the copy has no size parameter, it keeps the nearest style's size.
                duplicate.get_Parameter(
                    BuiltInParameter.TEXT_SIZE)?.Set(wantedFeet);
                return duplicate.Id;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                // Fall back to the nearest existing style.
                return nearest.Id;
            }
        }

        private static double? TextSizeFeet(Element element)
        {
            Parameter size = element?.get_Parameter(
                BuiltInParameter.TEXT_SIZE);
            // The result is null when the parameter is missing or holds no value.
            return size is { HasValue: true } ? size.AsDouble() : null;
        }

        private static bool IsDrawable(
            PipeCombDrawing drawing,
            IReadOnlyList<ElementKey> hostElementIds)
        {
            // Radii must be positive as well as finite and within range, since they become the
            // ellipse's radii.
            return IsPlausible(drawing.OvalCentreMm.X)
                   && IsPlausible(drawing.OvalCentreMm.Y)
                   && IsPlausible(drawing.OvalAcrossRadiusMm)
                   && IsPlausible(drawing.OvalAlongRadiusMm)
                   && drawing.OvalAcrossRadiusMm > 0
                   && drawing.OvalAlongRadiusMm > 0
                   && drawing.LeaderPoints.All(point =>
                       IsPlausible(point.X) && IsPlausible(point.Y));
        }

        // Revit rejects coordinates beyond its model bounds; rejecting
        // beforehand keeps an unrealistic command from aborting a batch.
        private static bool IsPlausible(double valueMm) =>
            !double.IsNaN(valueMm)
            && !double.IsInfinity(valueMm)
            && Math.Abs(valueMm) <= FurthestPlausibleMm;

        /// <summary>
        /// The conversion keeps the plane height given in feet, so (304.8, 609.6) mm becomes (1, 2,
        /// z) ft.
        /// </summary>
        private static XYZ ToXyz(Point2D pointMm, double zFeet) =>
            new(MmToFeet(pointMm.X), MmToFeet(pointMm.Y), zFeet);

        private static double MmToFeet(double mm) => mm / MmPerFoot;
    }
}
