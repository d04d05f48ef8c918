/*
 * Draws a clickable orientation cube next to the conduit preview and reports which face the user
 * picks. Six CubeFace quads, each textured with its label, sit in a WPF3D viewport with an
 * orthographic camera that Sync moves from a yaw and pitch. The mouse handlers hit-test the
 * viewport and repaint the face under the pointer. On release over a face they raise ViewRequested
 * with that face's yaw and pitch, and each handler runs inside Guard.
 */
using Galvoto.Revit.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Galvoto.Revit.UI.ConnectConduits
{
    // The preview's orientation cube: a small cube drawn with WPF3D whose faces can be clicked to snap the
    // preview to that direction. The cube paints its faces itself and highlights the one under the pointer.
    internal sealed class PreviewViewCube : UserControl
    {
        public PreviewViewCube()
        {
            _viewport = new Viewport3D { ClipToBounds = false };
            // The cube spans -1 to 1 on each axis, so its widest extent is about 3.46, and a
            // 3.9-unit view holds it at any angle. Z is up, matching Sync.
            _camera = new OrthographicCamera { Width = 3.9, UpDirection = new Vector3D(0, 0, 1) };
            _faces = new List<CubeFace>();
            _viewport.Camera = _camera;
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(216, 216, 216)));
            lights.Children.Add(new DirectionalLight(Color.FromRgb(48, 48, 48), new Vector3D(-0.3, 0.5, -0.8)));
            // Each face is painted before it joins the group, so it has a material on first
            // render. Faces share one visual with the lights, and hit tests tell them apart by
            // their GeometryModel3D.
            foreach (var face in CubeFace.All())
            {
                face.Paint(false);
                lights.Children.Add(face.Model);
                _faces.Add(face);
            }
            _viewport.Children.Add(new ModelVisual3D { Content = lights });
            // A transparent background, unlike a null one, receives mouse input. Moves over the
            // empty corners therefore still reach OnMouseMove and clear the highlight.
            var host = new Grid { Width = 96, Height = 96, Background = Brushes.Transparent };
            host.Children.Add(_viewport);
            Content = host;
            MouseMove += OnMouseMove;
            MouseLeave += OnMouseLeave;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
        }

        public event EventHandler<CubeViewRequest> ViewRequested;

        // Track the shared view direction.
        public void Sync(double yaw, double pitch)
        {
            // Yaw turns about Z from +X, and pitch lifts toward +Z. Example: yaw 0, pitch 0 gives
            // (1,0,0), which places the camera at (6,0,0) looking along -X at the RIGHT face. A
            // distance of 6 keeps the camera outside the cube, and the orthographic view does not
            // scale with distance.
            var toEye = new Vector3D(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));
            _camera.Position = new Point3D(toEye.X * 6, toEye.Y * 6, toEye.Z * 6);
            _camera.LookDirection = -toEye;
        }

        // ----- The cube's faces -----

        // One cube face: its label, its view direction, its outward normal and in-plane axes, and the model it
        // paints.
        private sealed class CubeFace
        {
            public GeometryModel3D Model { get; }
            public double Yaw { get; }
            public double Pitch { get; }

            public static IEnumerable<CubeFace> All()
            {
                var x = new Vector3D(1, 0, 0);
                var y = new Vector3D(0, 1, 0);
                var z = new Vector3D(0, 0, 1);
                // Each face's right × up equals its normal (for FRONT, X × Z = -Y), so the quad
                // winds counter-clockwise when seen from outside. Its yaw and pitch are the angles
                // Sync needs to face it.
                yield return new CubeFace("FRONT", -y, x, z, -Math.PI / 2, 0);
                yield return new CubeFace("RIGHT", x, y, z, 0, 0);
                yield return new CubeFace("BACK", y, -x, z, Math.PI / 2, 0);
                yield return new CubeFace("LEFT", -x, -y, z, Math.PI, 0);
                yield return new CubeFace("TOP", z, x, y, -Math.PI / 2, Math.PI / 2);
                yield return new CubeFace("BOTTOM", -z, x, -y, -Math.PI / 2, -Math.PI / 2);
            }

            private CubeFace(string label, Vector3D normal, Vector3D right, Vector3D up, double yaw, double pitch)
            {
                _label = label;
                Yaw = yaw;
                Pitch = pitch;
                var center = (Point3D)(normal * Half);
                // Texture Y runs downward, so the first vertex (low right, low up) takes (0,1) and
                // the label reads upright.
                var corners = new[]
                {
                    new System.Windows.Point(0, 1),
                    new System.Windows.Point(1, 1),
                    new System.Windows.Point(1, 0),
                    new System.Windows.Point(0, 0),
                };
                var mesh = new MeshGeometry3D();
                mesh.Positions.Add(center - right * Half - up * Half);
                mesh.Positions.Add(center + right * Half - up * Half);
                mesh.Positions.Add(center + right * Half + up * Half);
                mesh.Positions.Add(center - right * Half + up * Half);
                foreach (var corner in corners)
                    mesh.TextureCoordinates.Add(corner);
                foreach (var index in new[] { 0, 1, 2, 0, 2, 3 })
                    mesh.TriangleIndices.Add(index);
                // Only the mesh is frozen; the model stays mutable because Paint replaces its
                // material.
                mesh.Freeze();
                Model = new GeometryModel3D { Geometry = mesh };
            }

            public void Paint(bool hovered)
            {
                // Only BOTTOM, with six letters, gets size 17 instead of 20 so it fits the
                // 100-unit tile.
                var text = new FormattedText(
                    _label,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal),
                    _label.Length > 5 ? 17 : 20,
                    Brushes.Black,
                    1);
                // Centres the text in the tile: for a 60-wide label, x = (100 - 60) / 2 = 20.
                var origin = new System.Windows.Point((100 - text.Width) / 2, (100 - text.Height) / 2);
                var textGeometry = text.BuildGeometry(origin);
                var drawing = new DrawingGroup();
                drawing.Children.Add(new GeometryDrawing(
                    new SolidColorBrush(hovered ? HoverColour : FaceColour),
                    new Pen(new SolidColorBrush(EdgeColour), 3),
                    new RectangleGeometry(new System.Windows.Rect(0, 0, 100, 100))));
                drawing.Children.Add(new GeometryDrawing(
                    new SolidColorBrush(hovered ? HoverTextColour : TextColour),
                    null,
                    textGeometry));
                // The absolute 0 to 100 viewbox fixes the mapping to the tile square. The edge pen
                // reaches 1.5 units past the square, and this keeps it from shifting the layout.
                var tile = new DrawingBrush(drawing) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new System.Windows.Rect(0, 0, 100, 100) };
                tile.Freeze();
                Model.Material = new DiffuseMaterial(tile);
            }

            private readonly string _label;
        }

        // ----- Input -----

        private void OnMouseMove(object sender, MouseEventArgs e) =>
            Guard("ConnectConduits.ViewCube.MouseMove", () => Hover(FaceAt(e.GetPosition(_viewport))));

        private void OnMouseLeave(object sender, MouseEventArgs e) =>
            Guard("ConnectConduits.ViewCube.MouseLeave", () => Hover(null));

        /// <summary>
        /// A press is marked handled only over a face, so presses elsewhere still reach the parent.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            Guard("ConnectConduits.ViewCube.Press", () => { e.Handled = FaceAt(e.GetPosition(_viewport)) is not null; });

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
            Guard("ConnectConduits.ViewCube.Click", () =>
            {
                var face = FaceAt(e.GetPosition(_viewport));
                if (face is null) return;
                ViewRequested?.Invoke(this, new CubeViewRequest(face.Yaw, face.Pitch));
                e.Handled = true;
            });

        // Highlight the face under the pointer, restoring the one it left.
        private void Hover(CubeFace face)
        {
            // Skipping an unchanged face avoids building new brushes on every mouse move.
            if (ReferenceEquals(face, _hovered)) return;
            _hovered?.Paint(false);
            face?.Paint(true);
            _hovered = face;
            // A null cursor falls back to the inherited one.
            Cursor = face is null ? null : Cursors.Hand;
        }

        // The cube face whose panel lies under the point, if any.
        private CubeFace FaceAt(System.Windows.Point point)
        {
            CubeFace hit = null;
            VisualTreeHelper.HitTest(_viewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult mesh)
                    hit = _faces.FirstOrDefault(face => ReferenceEquals(face.Model, mesh.ModelHit));
                // Stopping at the first result keeps the nearest hit. If that result is not a mesh
                // hit, no face is returned.
                return HitTestResultBehavior.Stop;
            }, new PointHitTestParameters(point));
            return hit;
        }

        // Contain a failing input handler without showing a dialog.
        private static void Guard(string source, Action action)
        {
            try { action(); }
            catch (Exception ex) { SafeCallback.ContainWithoutDialog(source, ex); }
        }

        private readonly Viewport3D _viewport;
        private readonly OrthographicCamera _camera;
        private readonly List<CubeFace> _faces;
        private CubeFace _hovered;
        /// <summary>
        /// This is half the cube's edge, so each face sits one unit from the origin.
        /// </summary>
        private const double Half = 1;

        private static readonly Color FaceColour = Color.FromRgb(247, 249, 249);
        private static readonly Color HoverColour = Color.FromRgb(211, 231, 240);
        private static readonly Color EdgeColour = Color.FromRgb(169, 180, 184);
        private static readonly Color TextColour = Color.FromRgb(74, 85, 90);
        /// <summary>
        /// This has the same RGB as PreviewPalette.Conduit.
        /// </summary>
        private static readonly Color HoverTextColour = Color.FromRgb(31, 110, 140);
    }

    // A request from the preview's view cube to snap to a face direction.
    internal sealed class CubeViewRequest : EventArgs
    {
        /// <summary>
        /// The angles are radians in the same convention as Sync, so a handler can pass them
        /// straight back to it.
        /// </summary>
        public CubeViewRequest(double yaw, double pitch) { Yaw = yaw; Pitch = pitch; }

        public double Yaw { get; }
        public double Pitch { get; }
    }
}
