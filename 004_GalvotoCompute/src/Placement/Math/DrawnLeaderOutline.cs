using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement.Math
{
    /// <summary>
    /// Resolves the extents of a leader's drawn outline in its reading frame, spanned by the
    /// reading axis and the axis perpendicular to it.
    /// </summary>
    public static class DrawnLeaderOutline
    {
        /// <returns>null when the contour has no points to draw.</returns>
        public static Rect2D? Resolve(
            IReadOnlyList<Point2D> outlinePointsInView,
            Point2D centerInView,
            Vector2D readingAxisInView)
        {
            if (outlinePointsInView.Count == 0)
            {
                return null;
            }

            // Extents are measured relative to the given center, not to the view origin.
            var centered = outlinePointsInView
                .Select(point => new Point2D(point.X - centerInView.X, point.Y - centerInView.Y))
                .ToList();
            return LeaderOutlineInsets.Extents(centered, readingAxisInView, readingAxisInView.Rotate90CCW());
        }

        /// <summary>
        /// Maps the center of an outline given in the reading frame back into view coordinates.
        /// </summary>
        public static Vector2D CenterInView(Rect2D outlineInReadingFrame, Vector2D readingAxisInView)
        {
            // The result is an offset from that center. With axis (0,1) and center (3,2), it is
            // (0,1)*3 + (-1,0)*2 = (-2,3).
            return readingAxisInView * outlineInReadingFrame.Center.X
                 + readingAxisInView.Rotate90CCW() * outlineInReadingFrame.Center.Y;
        }
    }
}
