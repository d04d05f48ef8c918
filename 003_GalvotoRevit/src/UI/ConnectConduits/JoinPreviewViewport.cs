using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Galvoto.Compute.Conduit;
using Galvoto.Compute.Conduit.Join;

namespace Galvoto.Revit.UI.ConnectConduits
{
    /// <summary>
    /// The Join dialog's isometric preview.
    ///
    /// Two pipes on a flat floor grid, rotatable by dragging, with the
    /// junction filled from the same <see cref="JoinPlan"/> the engine reports. Nothing is
    /// re-derived here: the geometry on screen is what the engine proved, so a drawing that
    /// cannot be made is a drawing the user sees refused.
    /// </summary>
    internal sealed class JoinPreviewViewport : UserControl
    {
        public static readonly DependencyProperty SceneProperty =
            DependencyProperty.Register("Scene", typeof(PreviewScene), typeof(JoinPreviewViewport),
                new PropertyMetadata(null, OnSceneChanged));

        public static readonly DependencyProperty PlanProperty =
            DependencyProperty.Register("Plan", typeof(JoinPlan), typeof(JoinPreviewViewport),
                new PropertyMetadata(null, OnPlanChanged));

        public PreviewScene Scene
        {
            get { return (PreviewScene)GetValue(SceneProperty); }
            set { SetValue(SceneProperty, value); }
        }

        public JoinPlan Plan
        {
            get { return (JoinPlan)GetValue(PlanProperty); }
            set { SetValue(PlanProperty, value); }
        }

        private static readonly Color ExistingColour = PreviewPalette.Existing;
        private static readonly Color ConduitColour = PreviewPalette.Conduit;
        private static readonly Color ElbowColour = PreviewPalette.Elbow;
        private static readonly Color WarnColour = PreviewPalette.Warn;
        private static readonly Color NearbyColour = PreviewPalette.Nearby;
        private static readonly Color GridColour = PreviewPalette.Grid;

        /// <summary>
        /// The preview models in metres; the camera's near and far planes are set for
        /// metre-sized scenes.
        /// </summary>
        private const double MetresPerMm = 0.001;

        private const int TubeSides = 16;
        private const int ArcSamples = 24;

        private readonly Viewport3D _viewport;
        private readonly PerspectiveCamera _camera;
        private readonly ModelVisual3D _sceneVisual;
        private readonly ModelVisual3D _joinVisual;
        private readonly ModelVisual3D _nearbyVisual;
        private readonly Canvas _labels;
        private readonly PreviewViewCube _cube;

        private Galvoto.Compute.Conduit.MillimetrePoint _origin;
        private Point3D _target;
        private double _yaw;
        private double _pitch;
        private double _distance;

        private Point _lastMouse;
        private MouseButton? _dragButton;

        /// <summary>
        /// Frozen, so this one static material can be shared by every model and instance.
        /// </summary>
        private static readonly DiffuseMaterial NearbyMaterial = Frozen(new DiffuseMaterial(new SolidColorBrush(NearbyColour)));

        /// <summary>
        /// Where the camera is heading. <see cref="_target"/> follows it a step at a time.
        /// </summary>
        private Point3D _goalTarget;
        private double _goalYaw;
        private double _goalPitch;
        private double _goalDistance;
        private bool _easing;
        private TimeSpan? _lastEaseFrame;

        private readonly List<(FrameworkElement Label, Point3D Position)> _labelPoints =
            new List<(FrameworkElement, Point3D)>();
        private List<(long, int, int)> _shownNearby = new List<(long, int, int)>();

        private readonly Dictionary<(long, int, int), GeometryModel3D> _nearbyModels =
            new Dictionary<(long, int, int), GeometryModel3D>();

        private JoinPlan _drawnPlan;
        private bool _joinPending;

        public JoinPreviewViewport()
        {
            // The viewport and labels let the mouse through to the grid.
            _viewport = new Viewport3D { ClipToBounds = true, IsHitTestVisible = false };
            _camera = new PerspectiveCamera { FieldOfView = 40 };
            _camera.UpDirection = new Vector3D(0, 0, 1);
            _camera.NearPlaneDistance = .01;
            // A project scene reaching the far plane would clip whole pipes away. Looser here
            // costs depth buffer precision.
            _camera.FarPlaneDistance = 500;
            _sceneVisual = new ModelVisual3D();
            _joinVisual = new ModelVisual3D();
            _nearbyVisual = new ModelVisual3D();
            _labels = new Canvas { IsHitTestVisible = false };
            _cube = new PreviewViewCube { Margin = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top };
            // Current and goal values start equal, so nothing eases when the dialog opens.
            _yaw = Math.PI / 4;
            _pitch = .6;
            _distance = 6;
            _goalYaw = Math.PI / 4;
            _goalPitch = .6;
            _goalDistance = 6;

            _viewport.Camera = _camera;
            _viewport.Children.Add(new ModelVisual3D
            {
                Content = new Model3DGroup
                {
                    Children =
                    {
                        new AmbientLight(Color.FromRgb(112, 116, 116)),
                        new DirectionalLight(Color.FromRgb(176, 176, 176), new Vector3D(-.4, -.8, -.5)),
                        new DirectionalLight(Color.FromRgb(64, 64, 64), new Vector3D(.5, .6, .3)),
                    },
                }
            });
            _viewport.Children.Add(_sceneVisual);
            _viewport.Children.Add(_joinVisual);
            _viewport.Children.Add(_nearbyVisual);

            // WPF does not hit-test a null background, so the Transparent one lets empty areas
            // take mouse input. The cube sits on top and keeps its own input.
            var stack = new Grid { Background = Brushes.Transparent, ClipToBounds = true };
            stack.Children.Add(_viewport);
            stack.Children.Add(_labels);
            stack.Children.Add(_cube);
            Content = stack;
            Focusable = true;

            stack.MouseDown += OnMouseDown;
            stack.MouseMove += OnMouseMove;
            stack.MouseUp += OnMouseUp;
            stack.MouseWheel += OnMouseWheel;
            stack.SizeChanged += OnSizeChanged;
            _cube.ViewRequested += OnCubeViewRequested;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Fits the figure into view. Bound to double-click, and run once on open.
        /// </summary>
        public void FitView()
        {
            Fit(glide: true);
        }

        private void Fit(bool glide)
        {
            var points = FocusPoints().ToList();
            if (points.Count == 0) return;
            var min = new Point3D(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
            var max = new Point3D(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));

            _goalTarget = new Point3D((min.X + max.X) / 2, (min.Y + max.Y) / 2, (min.Z + max.Z) / 2);
            // Fit to a sphere around the figure.
            _goalDistance = (max - min).Length * 1.05 + 1.5;
            // Adding the wrapped difference, rather than assigning the angle, makes the ease turn
            // the short way. With _yaw at 6.0 and a target of atan2(.62, .55) ≈ 0.845, the
            // remainder is 1.128 and the goal is 7.128: the same heading, one turn on.
            _goalYaw = _yaw + Math.IEEERemainder(Math.Atan2(.62, .55) - _yaw, 2 * Math.PI);
            // This is the pitch of the direction (.55, .62, .78): asin(.78 / 1.138) ≈ 0.755 rad,
            // about 43° above the floor. The yaw above is about 48°.
            _goalPitch = Math.Asin(.78 / Math.Sqrt(.55 * .55 + .62 * .62 + .78 * .78));

            if (glide)
            {
                Ease();
                return;
            }
            _target = _goalTarget;
            _distance = _goalDistance;
            _yaw = _goalYaw;
            _pitch = _goalPitch;
            UpdateCamera();
        }

        private void RebuildScene()
        {
            _sceneVisual.Content = null;
            _nearbyVisual.Content = null;
            // Cached nearby models hold positions relative to the old origin, so they are dropped
            // along with it.
            _nearbyModels.Clear();
            // Forgetting the drawn plan makes the RebuildJoin at the end redraw in the new frame.
            // Otherwise the equality check could keep a join drawn against the old origin.
            _drawnPlan = null;
            var scene = Scene;
            if (scene == null) return;

            // The origin comes from Plan whenever there is one, derived exactly as RebuildJoin
            // derives it. The RebuildScene that RebuildJoin starts on a moved origin therefore
            // ends with the two equal, and it does not call back round again.
            _origin = Plan != null ? Midpoint(Plan.Detection.A.Point, Plan.Detection.B.Point) : Midpoint(Middle(scene.First), Middle(scene.Second));
            var pipes = new MeshGeometry3D();
            foreach (var pipe in new[] { scene.First, scene.Second })
                AddTube(pipes, new[] { ToPoint(pipe.Start), ToPoint(pipe.End) }, Radius(pipe.DiameterMm) * 1.25);

            var group = new Model3DGroup();
            group.Children.Add(Solid(pipes, ExistingColour));
            group.Children.Add(FloorGrid());
            group.Freeze();
            _sceneVisual.Content = group;

            // The nearby visual was emptied above, so the remembered signature has to go too.
            // Otherwise RebuildNearby would find it unchanged and leave nothing drawn.
            _shownNearby = new List<(long, int, int)>();
            // This snaps rather than glides. It runs before RebuildJoin so the labels are placed
            // against the final camera.
            Fit(glide: false);
            RebuildJoin();
        }

        private void RebuildJoin()
        {
            var plan = Plan;
            if (plan == null)
            {
                _joinVisual.Content = null;
                _labels.Children.Clear();
                _labelPoints.Clear();
                _drawnPlan = null;
                return;
            }

            // The junction can move away from the scene's origin — `Plan` can arrive before
            // `Scene` on a re-pick. Without this the figure keeps the frame it was first built
            // in while `Plan` draws in the new one.
            var origin = Midpoint(plan.Detection.A.Point, plan.Detection.B.Point);
            // Every metre coordinate hangs off _origin, so a moved junction rebuilds the pipes,
            // grid and nearby meshes as well as the join.
            if (Scene != null && origin != _origin)
            {
                RebuildScene();
                return;
            }
            // An unchanged plan is not redrawn. Corners and Centerline are compared element by
            // element.
            if (_drawnPlan != null && _drawnPlan.Detection == plan.Detection
                && _drawnPlan.CanBuild == plan.CanBuild
                && _drawnPlan.Corners.SequenceEqual(plan.Corners)
                && _drawnPlan.Centerline.SequenceEqual(plan.Centerline))
                return;

            // Every piece uses the first pipe's diameter. With no scene, 25 mm gives a 12.5 mm
            // radius.
            var radius = Radius(Scene?.First.DiameterMm ?? 25);
            var ribbon = new MeshGeometry3D();
            var elbows = new MeshGeometry3D();
            // All labels, A and B included, are rebuilt from scratch for each drawn plan.
            _labels.Children.Clear();
            _labelPoints.Clear();

            int number = 0;
            foreach (var piece in plan.Centerline)
            {
                // Two leaves, so an arc is an arc by type, not by what its reference frame
                // happens to look like. Sampling is done here: this is display, not the
                // engine, so it does not have to be deterministic.
                switch (piece)
                {
                    case CenterlineLine line:
                        AddTube(ribbon, new[] { ToPoint(line.Start), ToPoint(line.End) }, radius);
                        break;
                    case CenterlineArc arc:
                        var path = ArcPoints(arc).Select(ToPoint).ToList();
                        AddTube(elbows, path, radius * 1.1);
                        // Only arcs are numbered, in centerline order. With ArcSamples at 24 the
                        // path has 25 points, and index 12 is the mid-sweep point.
                        AddLabel((++number).ToString(), path[path.Count / 2], ElbowColour);
                        break;
                }
            }

            // A corner without a bend is a coupling: it draws as a short sleeve.
            foreach (var corner in plan.Corners.Where(corner => corner.BendDegrees == 0))
            {
                var at = ToPoint(corner.Point);
                // The sleeve lines up toward detection point A. A corner sitting on A falls back
                // to the X axis.
                var d = ToPoint(plan.Detection.A.Point) - at;
                var direction = d.Length > 1e-6 ? d : new Vector3D(1, 0, 0);
                direction.Normalize();
                // The sleeve runs 0.08 m each side of the corner, 160 mm in all, at 1.6 times the
                // run radius so it stands proud of the tube.
                AddTube(elbows, new[] { at - direction * .08, at + direction * .08 }, radius * 1.6);
                AddLabel("coupling", at + new Vector3D(0, 0, .18), ElbowColour);
            }

            var group = new Model3DGroup();
            group.Children.Add(Solid(ribbon, plan.CanBuild ? ConduitColour : WarnColour));
            group.Children.Add(Solid(elbows, plan.CanBuild ? ElbowColour : WarnColour));
            group.Freeze();
            _joinVisual.Content = group;

            RebuildNearby(plan);

            var scene = Scene;
            if (scene != null)
            {
                AddLabel("A", ToPoint(Middle(scene.First)), ExistingColour);
                AddLabel("B", ToPoint(Middle(scene.Second)), ExistingColour);
            }
            PlaceLabels();
            _drawnPlan = plan;
        }

        private void RebuildNearby(JoinPlan plan)
        {
            var scene = Scene;
            if (scene == null) return;
            var near = NearbyFilter.Near(scene, plan, 1000);
            var signature = near.Select(piece => (piece.Mesh.ElementId, piece.FromStep, piece.ToStep)).ToList();
            // If the same pieces arrive in the same order, the current drawing is kept.
            if (signature.SequenceEqual(_shownNearby)) return;

            var group = new Model3DGroup();
            foreach (var piece in near)
            {
                var key = (piece.Mesh.ElementId, piece.FromStep, piece.ToStep);
                // Models are built once per piece key and reused while the origin stands;
                // RebuildScene clears the cache.
                if (!_nearbyModels.TryGetValue(key, out var model))
                {
                    var triangles = NearbyFilter.Triangles(piece);
                    var points = new Point3DCollection(triangles.Count);
                    foreach (var point in triangles) points.Add(ToPoint(point));
                    // With no TriangleIndices, WPF takes the positions three at a time as
                    // triangles and generates the normals. BackMaterial shows each face from
                    // either side, whatever its winding.
                    model = Frozen(new GeometryModel3D(
                        new MeshGeometry3D { Positions = points },
                        NearbyMaterial)
                    { BackMaterial = NearbyMaterial });
                    _nearbyModels.Add(key, model);
                }
                group.Children.Add(model);
            }
            group.Freeze();
            _nearbyVisual.Content = group;
            _shownNearby = signature;
        }

        private static Galvoto.Compute.Conduit.MillimetrePoint Middle(PreviewConduit conduit)
        {
            return Midpoint(conduit.Start, conduit.End);
        }

        private IEnumerable<Point3D> FocusPoints()
        {
            var plan = Plan;
            // With a plan, only the junction is framed, not the full pipes.
            if (plan != null)
            {
                yield return ToPoint(plan.Detection.A.Point);
                yield return ToPoint(plan.Detection.B.Point);
                foreach (var corner in plan.Corners) yield return ToPoint(corner.Point);
                yield break;
            }
            var scene = Scene;
            if (scene == null) yield break;
            yield return ToPoint(scene.First.Start);
            yield return ToPoint(scene.First.End);
            yield return ToPoint(scene.Second.Start);
            yield return ToPoint(scene.Second.End);
        }

        private static IEnumerable<Galvoto.Compute.Conduit.MillimetrePoint> ArcPoints(CenterlineArc arc)
        {
            // Centre + radial·cos + tangent·sin lies on the arc only when radial has length
            // RadiusMm and is perpendicular to StartDirection. The ArcSamples + 1 points include
            // both ends, so a 90° bend is sampled every 3.75°.
            var radial = arc.Start - arc.Centre;
            var tangent = arc.StartDirection.Normalize() * arc.RadiusMm;
            var sweep = arc.SweepDegrees * Math.PI / 180;
            for (int i = 0; i <= ArcSamples; i++)
            {
                var angle = sweep * i / ArcSamples;
                yield return arc.Centre + radial * Math.Cos(angle) + tangent * Math.Sin(angle);
            }
        }

        /// <summary>
        /// A tube round a polyline, built as quads around a parallel-transported frame.
        /// Sweeping with one frame down the whole path keeps a flat bend flat instead of
        /// twisting the section between vertices — which is the difference between an
        /// elbow and a screw.
        /// </summary>
        private static void AddTube(MeshGeometry3D mesh, IReadOnlyList<Point3D> path, double radius)
        {
            // Fewer than two points add nothing. A first segment of zero length adds nothing
            // either, since it gives no starting direction.
            if (path.Count < 2) return;
            var tangent = path[1] - path[0];
            if (tangent.Length < 1e-9) return;
            tangent.Normalize();
            // The first normal crosses the tangent with Z. Within about 26° of vertical the cross
            // with Z nears zero, so X is used instead.
            var normal = Vector3D.CrossProduct(tangent, Math.Abs(tangent.Z) < .9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0));
            normal.Normalize();

            // Several tubes share one mesh, so indices are offset by the vertices already in it.
            int first = mesh.Positions.Count;
            for (int k = 0; k < path.Count; k++)
            {
                // The last point has no next segment and reuses the one before it.
                var next = k + 1 < path.Count ? path[k + 1] - path[k] : path[k] - path[k - 1];
                // A zero-length segment borrows the first tangent rather than normalising a zero
                // vector.
                if (next.Length < 1e-9) next = tangent;
                next.Normalize();
                // Removing the component along the new direction carries the previous normal
                // forward without twisting it about the path.
                normal -= next * Vector3D.DotProduct(normal, next);
                normal.Normalize();
                var binormal = Vector3D.CrossProduct(next, normal);
                // Each path point gets one ring of TubeSides vertices. The normals point straight
                // out, so shading is smooth round the tube.
                for (int i = 0; i < TubeSides; i++)
                {
                    var angle = 2 * Math.PI * i / TubeSides;
                    var offset = normal * Math.Cos(angle) + binormal * Math.Sin(angle);
                    mesh.Positions.Add(path[k] + offset * radius);
                    mesh.Normals.Add(offset);
                }
            }
            for (int k = 0; k + 1 < path.Count; k++)
            {
                for (int i = 0; i < TubeSides; i++)
                {
                    // Ring k starts at first + k·TubeSides, and the modulo joins the last side
                    // back to the first. The ends are left open.
                    var a = first + k * TubeSides + i;
                    var b = first + k * TubeSides + (i + 1) % TubeSides;
                    var a2 = a + TubeSides;
                    var b2 = b + TubeSides;
                    mesh.TriangleIndices.Add(a);
                    mesh.TriangleIndices.Add(b);
                    mesh.TriangleIndices.Add(b2);
                    mesh.TriangleIndices.Add(a);
                    mesh.TriangleIndices.Add(b2);
                    mesh.TriangleIndices.Add(a2);
                }
            }
        }

        private Model3D FloorGrid()
        {
            var points = FocusPoints().ToList();
            double z = points.Count > 0 ? points.Min(p => p.Z) - .3 : 0;
            var center = points.Count > 0
                ? new Point(points.Average(p => p.X), points.Average(p => p.Y))
                : new Point();
            var mesh = new MeshGeometry3D();
            // Lines run every 0.5 m from −6 to +6, 25 each way, each a 12 mm strip. The grid is
            // centred on the figure's XY average and sits 0.3 m under its lowest point.
            for (double i = -6; i <= 6.000000001; i += .5)
            {
                AddQuad(mesh, center.X + i - .006, center.Y - 6, center.X + i + .006, center.Y + 6, z);
                AddQuad(mesh, center.X - 6, center.Y + i - .006, center.X + 6, center.Y + i + .006, z);
            }
            var material = new DiffuseMaterial(new SolidColorBrush(GridColour));
            // BackMaterial keeps the grid visible from underneath.
            return new GeometryModel3D(mesh, material) { BackMaterial = material };
        }

        private static void AddQuad(MeshGeometry3D mesh, double x0, double y0, double x1, double y1, double z)
        {
            int first = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(x0, y0, z));
            mesh.Positions.Add(new Point3D(x1, y0, z));
            mesh.Positions.Add(new Point3D(x1, y1, z));
            mesh.Positions.Add(new Point3D(x0, y1, z));
            foreach (var i in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(first + i);
        }

        private static GeometryModel3D Solid(MeshGeometry3D mesh, Color colour)
        {
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(new SolidColorBrush(colour)));
            material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 30));
            return new GeometryModel3D(mesh, material);
        }

        private void AddLabel(string text, Point3D at, Color colour)
        {
            // Labels are overlaid after the draw, so they keep a constant size as the figure
            // turns and the camera distance changes.
            var mark = new Border
            {
                Background = new SolidColorBrush(colour), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 1, 6, 2),
                Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White },
            };
            _labels.Children.Add(mark);
            _labelPoints.Add((mark, at));
        }

        private void PlaceLabels()
        {
            // Before the first layout the viewport has no width. SizeChanged calls back once it
            // does.
            if (_labelPoints.Count == 0 || _viewport.ActualWidth <= 0) return;
            // The overlay canvas shares the viewport's grid cell, so viewport coordinates are also
            // overlay coordinates.
            var toOverlay = _joinVisual.TransformToAncestor(_viewport);
            foreach (var (mark, position) in _labelPoints)
            {
                // Behind the camera the point still projects, into the overlay, mirrored.
                var depth = Vector3D.DotProduct(position - _camera.Position, _camera.LookDirection);
                if (depth <= 0 || !toOverlay.TryTransform(position, out var p))
                {
                    mark.Visibility = Visibility.Collapsed;
                    continue;
                }
                mark.Visibility = Visibility.Visible;
                // A freshly added label has not been laid out yet, so it is measured here to
                // centre it on its point.
                mark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(mark, p.X - mark.DesiredSize.Width / 2);
                Canvas.SetTop(mark, p.Y - mark.DesiredSize.Height / 2);
            }
        }

        private void UpdateCamera()
        {
            // Yaw turns about Z from +X, and pitch rises from the floor plane. At the opening yaw
            // π/4, pitch 0.6 and distance 6, the camera sits about (3.50, 3.50, 3.39) m from the
            // target.
            var offset = new Vector3D(
                Math.Cos(_pitch) * Math.Cos(_yaw),
                Math.Cos(_pitch) * Math.Sin(_yaw),
                Math.Sin(_pitch)) * _distance;
            _camera.Position = _target + offset;
            // Left unnormalised, so its length equals the orbit distance.
            _camera.LookDirection = -offset;
            _cube.Sync(_yaw, _pitch);
            PlaceLabels();
        }

        /// <summary>
        /// The screen's two in-plane axes, in world coordinates: where right and up point.
        /// </summary>
        private (Vector3D Right, Vector3D Up) ScreenAxes()
        {
            // The look direction is as long as the orbit distance, not 1.
            var view = _camera.LookDirection;
            view.Normalize();
            var right = Vector3D.CrossProduct(view, new Vector3D(0, 0, 1));
            // If the view runs along Z the cross product vanishes, and the yaw supplies the
            // right-hand direction instead.
            if (right.Length < 1e-6) right = new Vector3D(-Math.Sin(_yaw), Math.Cos(_yaw), 0);
            right.Normalize();
            // Up is right × view, which is perpendicular to both and leans toward +Z.
            return (right, Vector3D.CrossProduct(right, view));
        }

        /// <summary>
        /// Metres across one pixel: a perspective camera's width at the orbit's distance.
        /// </summary>
        private double MetresPerPixel(double distance)
        {
            // WPF's FieldOfView is horizontal, so the span is divided by the width. At 40°, 6 m
            // and 600 px the span is 2·6·tan 20° ≈ 4.37 m, about 7.3 mm per pixel. Max(1, …)
            // avoids dividing by zero before layout.
            return 2 * distance * Math.Tan(_camera.FieldOfView * Math.PI / 360) / Math.Max(1, ActualWidth);
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        { Guard("ConnectConduits.Preview.MouseDown", () => Press(sender, e)); }

        private void Press(object sender, MouseButtonEventArgs e)
        {
            Focus();
            // Only a left or middle double-click fits the view. A right double-click starts a drag
            // like any other press.
            if (e.ChangedButton is MouseButton.Left or MouseButton.Middle && e.ClickCount == 2)
            {
                FitView();
                return;
            }
            _dragButton = e.ChangedButton;
            _lastMouse = e.GetPosition(this);
            ((UIElement)sender).CaptureMouse();
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        { Guard("ConnectConduits.Preview.MouseMove", () => Drag(sender, e)); }

        private void Drag(object sender, MouseEventArgs e)
        {
            if (_dragButton is not { } button) return;
            var point = e.GetPosition(this);
            var delta = point - _lastMouse;
            _lastMouse = point;

            // Left, or Shift with middle, orbits; middle or right otherwise pans. The rate is 0.01
            // rad per pixel, so 100 px turns about 0.57 rad. Pitch is clamped and yaw is not.
            if (button == MouseButton.Left || (button == MouseButton.Middle && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
            {
                // The goals move, not the camera; the ease follows them.
                _goalYaw -= delta.X * .01;
                _goalPitch = ClampPitch(_goalPitch + delta.Y * .01);
            }
            else
            {
                // Drag the figure directly, the way dragging a drawing does: whatever was under
                // the cursor stays under it, so the amount of world moved scales with the
                // distance and the direction with the current orientation.
                var (right, up) = ScreenAxes();
                _goalTarget += (-right * delta.X + up * delta.Y) * MetresPerPixel(_goalDistance);
            }
            Ease();
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        { Guard("ConnectConduits.Preview.MouseUp", () => Release(sender, e)); }

        private void Release(object sender, MouseButtonEventArgs e)
        {
            // Only the button that started the drag ends it.
            if (_dragButton != e.ChangedButton) return;
            _dragButton = null;
            ((UIElement)sender).ReleaseMouseCapture();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        { Guard("ConnectConduits.Preview.MouseWheel", () => Zoom(sender, e)); }

        private void Zoom(object sender, MouseWheelEventArgs e)
        {
            // Each 120-unit wheel notch scales the distance by 0.85, held between 0.2 m and 400 m,
            // inside the 500 m far plane. One notch in from 6 m gives 5.1 m.
            var distance = Math.Max(.2, Math.Min(400, _goalDistance * Math.Pow(.85, e.Delta / 120.0)));

            // Dollying in along the view axis keeps whatever is under the cursor there.
            var point = e.GetPosition(this);
            var (right, up) = ScreenAxes();
            // This is the cursor's offset from the view centre, measured in the plane through the
            // target at the goal distance.
            var fixedOnScreen = right * (point.X - ActualWidth / 2) * MetresPerPixel(_goalDistance)
                - up * (point.Y - ActualHeight / 2) * MetresPerPixel(_goalDistance);

            // The dolly step is a fraction of the distance, so sliding the target by the
            // same fraction keeps the offset aimed at the cursor as the distance changes.
            _goalTarget += fixedOnScreen * (1 - distance / _goalDistance);
            _goalDistance = distance;
            Ease();
        }

        /// <summary>
        /// Turns to the view the cube asks for.
        /// </summary>
        private void OnCubeViewRequested(object sender, CubeViewRequest e)
        { Guard("ConnectConduits.Preview.CubeView", () => StartTurn(e)); }

        private void StartTurn(CubeViewRequest view)
        {
            // Wrapped like Fit's yaw, so a cube view turns the short way, at most half a turn.
            _goalYaw += Math.IEEERemainder(view.Yaw - _goalYaw, 2 * Math.PI);
            _goalPitch = ClampPitch(view.Pitch);
            Ease();
        }

        private static double ClampPitch(double pitch)
        {
            // Stop one short of the pole, or the camera's view direction reaches
            // the up vector and the projection flips.
            return Math.Max(-1.5, Math.Min(1.5, pitch));
        }

        private const double EaseRate = 20;

        private void Ease()
        {
            // Ease subscribes at most once. Clearing _lastEaseFrame makes the first step use 1/60
            // s rather than the time since an earlier ease.
            if (_easing) return;
            _easing = true;
            _lastEaseFrame = null;
            CompositionTarget.Rendering += OnEaseFrame;
        }

        private void OnEaseFrame(object sender, EventArgs e)
        { Guard("ConnectConduits.Preview.Ease", () => StepEase(((RenderingEventArgs)e).RenderingTime)); }

        private void StepEase(TimeSpan frame)
        {
            // The event can fire more than once for the same frame time; a repeat is skipped.
            if (_lastEaseFrame is { } last && frame <= last) return;
            // The step is capped at 0.1 s, so after a stall the camera covers at most 1 − e^−2 ≈
            // 86% of the gap instead of jumping. The first frame after Ease assumes 1/60 s.
            double seconds = _lastEaseFrame is TimeSpan previous
                ? Math.Min((frame - previous).TotalSeconds, .1)
                : 1.0 / 60;
            _lastEaseFrame = frame;
            // Frame-rate independent: the same fraction gone per second at 30 and 144 fps.
            double fraction = 1 - Math.Exp(-EaseRate * seconds);
            // At 60 fps each frame closes 1 − e^(−1/3) ≈ 28% of the remaining gap.
            _yaw += (_goalYaw - _yaw) * fraction;
            _pitch += (_goalPitch - _pitch) * fraction;
            _distance += (_goalDistance - _distance) * fraction;
            _target += (_goalTarget - _target) * fraction;

            // Close enough is settled, or the timer never stops and the dialog idles at full rate.
            if (Math.Abs(_goalYaw - _yaw) < 1e-4
                && Math.Abs(_goalPitch - _pitch) < 1e-4
                && Math.Abs(_goalDistance - _distance) < _distance * 1e-4
                && (_goalTarget - _target).Length < _distance * 1e-4)
            {
                _yaw = _goalYaw;
                _pitch = _goalPitch;
                _distance = _goalDistance;
                _target = _goalTarget;
                StopEase();
            }
            // This also runs on the settling frame, so the snapped values reach the camera.
            UpdateCamera();
        }

        private void StopEase()
        {
            if (!_easing) return;
            _easing = false;
            CompositionTarget.Rendering -= OnEaseFrame;
        }

        /// <summary>
        /// Coalesces a burst of plan assignments into one rebuild on the next frame.
        /// </summary>
        private void RequestJoin()
        {
            if (_joinPending) return;
            _joinPending = true;
            // Scene changes rebuild at once, while Plan changes wait for this frame handler.
            // Several assignments within one frame cost a single RebuildJoin.
            CompositionTarget.Rendering += OnJoinFrame;
        }

        private void OnJoinFrame(object sender, EventArgs e)
        {
            Guard("ConnectConduits.Preview.Plan", () =>
            {
                // This unsubscribes before rebuilding. If RebuildJoin throws, Guard contains it,
                // and the next RequestJoin can still arm again.
                CancelJoin();
                RebuildJoin();
            });
        }

        private void CancelJoin()
        {
            if (!_joinPending) return;
            _joinPending = false;
            CompositionTarget.Rendering -= OnJoinFrame;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Guard("ConnectConduits.Preview.Unloaded", () =>
            {
                // CompositionTarget.Rendering is static and holds its handlers. Left attached,
                // they would keep this control alive and stepping after it leaves the tree.
                StopEase();
                CancelJoin();
            });
        }

        private static void OnSceneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { Guard("ConnectConduits.Preview.Scene", ((JoinPreviewViewport)d).RebuildScene); }

        private static void OnPlanChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        { Guard("ConnectConduits.Preview.Plan", ((JoinPreviewViewport)d).RequestJoin); }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        { Guard("ConnectConduits.Preview.Size", PlaceLabels); }

        /// <summary>
        /// Runs an input, render or property callback, containing any exception it throws
        /// without showing a dialog.
        /// </summary>
        private static void Guard(string source, Action action)
        {
            try { action(); }
            catch (Exception error) { Galvoto.Revit.Infrastructure.SafeCallback.ContainWithoutDialog(source, error); }
        }

        /// <summary>
        /// Radius of a pipe's swept section, floored at 10 mm so a thin pipe does not vanish.
        /// </summary>
        private static double Radius(double diameterMm)
        {
            // A 16 mm conduit draws at the 10 mm floor, and a 50 mm one at 0.025 m.
            return Math.Max(10, diameterMm / 2) * MetresPerMm;
        }

        private Point3D ToPoint(Galvoto.Compute.Conduit.MillimetrePoint point)
        {
            // Coordinates become metres relative to the junction, keeping values near zero and
            // within the 0.01–500 m camera planes. A point 2500 mm east of the origin lands at 2.5
            // m.
            return new Point3D(
                (point.X - _origin.X) * MetresPerMm,
                (point.Y - _origin.Y) * MetresPerMm,
                (point.Z - _origin.Z) * MetresPerMm);
        }

        private static Galvoto.Compute.Conduit.MillimetrePoint Midpoint(
            Galvoto.Compute.Conduit.MillimetrePoint a, Galvoto.Compute.Conduit.MillimetrePoint b)
        {
            return (a + b) * .5;
        }

        /// <summary>
        /// Freezes the freezable and hands it back, so it can be frozen where it is built.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
    }
}
