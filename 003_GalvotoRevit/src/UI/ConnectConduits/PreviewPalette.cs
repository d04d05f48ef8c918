/*
 * Fixed colours for the conduit-connection preview, with ready-made brushes for five of them.
 * Nearby and Grid carry partial alpha.
 */
using System.Windows.Media;

namespace Galvoto.Revit.UI.ConnectConduits
{
    public static class PreviewPalette
    {
        /// <summary>
        /// A frozen brush cannot change, so one instance can be shared across threads and views.
        /// </summary>
        private static Brush Frozen(Color colour)
        {
            var brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }

        public static readonly Color Existing = Color.FromRgb(138, 151, 163);
        public static readonly Color Conduit = Color.FromRgb(31, 110, 140);
        public static readonly Color Elbow = Color.FromRgb(217, 130, 11);
        public static readonly Color Warn = Color.FromRgb(194, 59, 42);
        public static readonly Color Nearby = Color.FromArgb(90, 154, 164, 162);
        public static readonly Color Grid = Color.FromArgb(80, 138, 151, 163);

        /// <summary>
        /// These initialisers run after the colour fields above because static fields initialise in
        /// textual order. Placed earlier, they would read default colours.
        /// </summary>
        public static Brush ExistingBrush { get; } = Frozen(Existing);
        public static Brush ConduitBrush { get; } = Frozen(Conduit);
        public static Brush ElbowBrush { get; } = Frozen(Elbow);
        public static Brush WarnBrush { get; } = Frozen(Warn);
        public static Brush NearbyBrush { get; } = Frozen(Nearby);
    }
}
