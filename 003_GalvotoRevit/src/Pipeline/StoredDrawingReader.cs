/*
 * Reads the graphics Revit has kept for one element in one view by calling exports of Revit's own
 * native modules and walking the node tree they return. TryOpen checks the Revit year and resolves
 * every native entry point through Natives.TryLoad. That happens once per process, and every
 * reader then shares the cached result. ReadDrawing gets the view's native pointer through a
 * non-public method and asks the view for the element's stored drawing. It then runs a
 * DrawingWalk, which recurses through child nodes, composes instance transforms with Transform3,
 * and sorts lines, sampled arcs, face edges and texts into lists. Native memory reads are gated by
 * VirtualQuery probes in Memory. Unreadable nodes, size limits or bad counts stop the walk, so
 * ReadDrawing returns null and leaves a reason in LastFailure.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

/// <summary>What is actually drawn on screen, read from Revit's retained view drawing.
/// The reader walks the native graphics tree of an element's stored drawing and returns its segments,
/// arcs, face edges and text exactly as Revit laid them out, in the view's own coordinate space.
/// Fail-closed: any mismatch makes the read return null and the caller keeps its other sources.</summary>
internal sealed class StoredDrawingReader
{
    /// <summary>
    /// Resolved native entry points and node-type values, shared by every reader opened in this
    /// process through the static cache.
    /// </summary>
    private readonly Natives _n;
    /// <summary>
    /// Native view pointers keyed by view id value; a zero pointer is cached too, so a view without
    /// one stays unresolved for this reader's lifetime.
    /// </summary>
    private readonly Dictionary<long, IntPtr> _views = new();

    /// <summary>
    /// Set by ReadDrawing whenever it returns null, taken from the walk's own Failure when the walk
    /// stops.
    /// </summary>
    public string LastFailure { get; private set; } = "";

    // The native entry points are only resolved for these Revit versions.
    private const int MinSupportedYear = 2022;
    /// <summary>
    /// TryOpen rejects a version number outside 2022 to 2027 inclusive, or one that does not parse
    /// as an integer, before touching native code.
    /// </summary>
    private const int MaxSupportedYear = 2027;

    /// <summary>
    /// Private so readers are only made by TryOpen after the natives have loaded.
    /// </summary>
    private StoredDrawingReader(Natives natives)
    {
        _n = natives;
    }

    // Per-process caches. The natives only depend on the loaded Revit modules, never on the
    // document, so resolving them is paid once per session.
    private const int MaxNodesPerDrawing = 20000;
    /// <summary>
    /// The depth limit counts the root as 0, so up to 25 nested levels are walked;
    /// MaxNodesPerDrawing above also bounds any single child count.
    /// </summary>
    private const int MaxDrawingDepth = 24;
    /// <summary>
    /// Each arc is sampled into this many chords, which gives ArcSegments + 1 points including both
    /// ends.
    /// </summary>
    private const int ArcSegments = 96;
    /// <summary>
    /// Set through DisableForSession; once true, TryOpen returns null with the stored reason for
    /// the rest of the process.
    /// </summary>
    private static bool _disabledForSession;
    private static string _disabledReason = "";
    private static Natives? _cachedNatives;
    private static string _cachedFailure = "";
    /// <summary>
    /// Marks that loading has been attempted, so a failed load is never retried; its outcome lives
    /// in _cachedNatives and _cachedFailure.
    /// </summary>
    private static bool _nativesLoaded;

    /// <summary>
    /// Returns a reader when the Revit year is in range and the natives resolve, otherwise null. On
    /// failure reason says why; on success it carries the version and build text.
    /// </summary>
    public static StoredDrawingReader? TryOpen(Document doc, out string reason)
    {
        if (_disabledForSession) { reason = _disabledReason; return null; }
        var app = doc.Application;
        // Example: VersionNumber "2024" parses to 2024 and passes, while "2021" or a non-numeric
        // string fails here on every call, because this check runs before the cache is consulted.
        if (!int.TryParse(app.VersionNumber, out var year) || year < MinSupportedYear || year > MaxSupportedYear)
        {
            reason = "unsupported Revit year " + app.VersionNumber;
            return null;
        }
        if (!_nativesLoaded)
        {
            // The flag is set before the attempt, so a loader failure below is remembered as well
            // and not tried again.
            _nativesLoaded = true;
            try
            {
                // On failure _cachedFailure holds TryLoad's reason, such as the list of missing
                // exports.
                if (!Natives.TryLoad(out _cachedNatives, out _cachedFailure))
                {
                    _cachedNatives = null;
                }
            }
            catch (DllNotFoundException exception)
            {
                // No Windows loader in this process (the Revit stand-in under Mono): nothing stored can be read.
                _cachedNatives = null;
                _cachedFailure = "native loader unavailable: " + exception.Message;
            }
        }
        // Covers both a load that failed on this call and one remembered from an earlier call.
        if (_cachedNatives == null)
        {
            reason = _cachedFailure;
            return null;
        }
        // All readers receive the same cached Natives instance; only the view-pointer cache
        // belongs to each reader.
        reason = "revit " + app.VersionNumber + "|" + app.VersionBuild;
        return new StoredDrawingReader(_cachedNatives);
    }

    /// <summary>
    /// Switches reading off for the rest of the process; the flag is never cleared in this class,
    /// and the cached natives are kept.
    /// </summary>
    public static void DisableForSession(string reason)
    {
        _disabledForSession = true;
        _disabledReason = reason;
    }
    /// <summary>Reads every segment/arc/curve/text Revit retained for the view. Null on any ABI or data
    /// anomaly — the caller then keeps its prior sources, so a failure degrades to the old output rather
    /// than to a broken one.</summary>
    public StoredDrawing? ReadDrawing(View view, ElementId elementId)
    {
        // The native view object is needed because getGRep is called as a member of it.
        var viewPtr = ViewPointer(view);
        if (viewPtr == IntPtr.Zero)
        {
            LastFailure = "no native view pointer";
            return null;
        }

        // Asks the native view for the element's stored drawing with flag 0 and no record pointer;
        // the element id goes in as its raw integer value.
        var toElem = _n.ViewGetGRep(viewPtr, elementId.GetIdValue(), 0, IntPtr.Zero);
        // A non-null result must also have 64 readable bytes before any native accessor is called
        // on it.
        if (toElem == IntPtr.Zero || !Memory.Readable(toElem, 64))
        {
            LastFailure = toElem == IntPtr.Zero ? "no stored drawing" : "unreadable stored drawing";
            return null;
        }

        // The stored drawing's geometry is the root of the tree; without one the drawing itself is walked.
        var realRep = _n.GRepGeometry(toElem);
        if (realRep == IntPtr.Zero) realRep = toElem;

        // A fresh walk per call, so node counts and collected lists never carry over between
        // elements.
        var walk = new DrawingWalk(this);
        // The walk starts at depth 0 with the identity transform, outside any instance and not
        // unseen; false means it stopped on a limit or a bad read.
        if (!walk.Visit(realRep, 0, Transform3.Identity, false, false))
        {
            LastFailure = walk.Failure;
            return null;
        }
        // Parts inside instances form the body list and parts directly under the drawing form the
        // outside list. Parts under invisible-line nodes go to Unseen.
        return new StoredDrawing(walk.Body, walk.Outside, walk.Texts, walk.PlainTexts)
        {
            ConditionalNodes = walk.ConditionalNodes,
            Unseen = walk.Unseen,
        };
    }

    /// <summary>
    /// Resolves the view's native pointer once per view id through the hidden accessor and caches
    /// it.
    /// </summary>
    private IntPtr ViewPointer(View view)
    {
        var key = view.Id.GetIdValue();
        if (!_views.TryGetValue(key, out var pointer))
        {
            _views[key] = pointer = HiddenPointer(view, "getElement");
        }

        return pointer;
    }

    /// <summary>
    /// Invokes a parameterless non-public instance method by name and unboxes the
    /// System.Reflection.Pointer it returns; a missing method or any other return type yields
    /// IntPtr.Zero.
    /// </summary>
    private static unsafe IntPtr HiddenPointer(object owner, string methodName)
    {
        var method = owner.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
        if (method == null)
        {
            return IntPtr.Zero;
        }

        if (method.Invoke(owner, null) is not Pointer pointer)
        {
            return IntPtr.Zero;
        }

        return (IntPtr)Pointer.Unbox(pointer);
    }

    /// <summary>
    /// Reads a native string object whose first pointer-sized field points at null-terminated
    /// UTF-16 text; any unreadable pointer yields an empty string instead of an exception.
    /// </summary>
    private static string ReadAString(IntPtr aString)
    {
        if (aString == IntPtr.Zero || !Memory.Readable(aString, 8))
        {
            return "";
        }

        // The first eight bytes of the string object hold the pointer to its character data.
        var data = Marshal.ReadIntPtr(aString);
        // Character data need not be 8-byte aligned, so only two bytes, one UTF-16 unit, are
        // probed with alignment off.
        if (data == IntPtr.Zero || !Memory.Readable(data, 2, aligned: false))
        {
            return "";
        }

        return Marshal.PtrToStringUni(data) ?? "";
    }

    /// <summary>Walks the drawing tree: highlight-only, reference-line and cut-line-middle nodes are
    /// skipped outright, invisible-line nodes are collected as unseen.</summary>
    private sealed class DrawingWalk
    {
        /// <summary>
        /// Gives the walk access to the reader's resolved natives.
        /// </summary>
        private readonly StoredDrawingReader _owner;
        /// <summary>
        /// Counts every node visited across the whole recursion, including nodes that are then
        /// skipped, so the node limit applies to the drawing as a whole.
        /// </summary>
        private int _nodes;
        /// <summary>
        /// Values compared with GetVisibleType: 1 makes a subtree collect as unseen, while 2, 7 and
        /// 8 drop the node together with its subtree.
        /// </summary>
        private const int InvisibleLines = 1;
        private const int HighlightOnly = 2;
        private const int ReferenceLines = 7;
        private const int CutLineMiddle = 8;

        /// <summary>
        /// Counts filter subtrees left out because they carry conditions.
        /// </summary>
        public int ConditionalNodes { get; private set; }
        public List<StoredDrawnPart> Body { get; } = new();
        public List<StoredDrawnPart> Outside { get; } = new();
        public List<StoredDrawnPart> Unseen { get; } = new();
        public List<StoredDrawnText> Texts { get; } = new();
        public List<StoredPlainText> PlainTexts { get; } = new();
        /// <summary>
        /// Reason for a false return from Visit, kept from the deepest failing call.
        /// </summary>
        public string Failure { get; private set; } = "";

        public DrawingWalk(StoredDrawingReader owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Records the reason and returns false, so callers can write return Fail(...) in one step.
        /// </summary>
        private bool Fail(string why)
        {
            Failure = why;
            return false;
        }

        /// <summary>
        /// Visits one node, then its children depth first, passing down the composed transform and
        /// the instance and unseen flags. Returns false on the first failure anywhere below, which
        /// unwinds the whole walk.
        /// </summary>
        public bool Visit(IntPtr node, int depth, Transform3 transform, bool inInstance, bool unseen)
        {
            // The counter rises before the checks, so node 20001 fails even when it would be the
            // last one.
            if (++_nodes > MaxNodesPerDrawing || depth > MaxDrawingDepth)
            {
                return Fail("drawing too large");
            }

            // The node is dereferenced for its vtable next, so its first 64 bytes must be
            // readable.
            if (!Memory.Readable(node, 64))
            {
                return Fail("unreadable node at depth " + depth);
            }

            // The node type comes from the node's own getGNodeType virtual slot.
            var vtable = Marshal.ReadIntPtr(node);
            // The vtable itself must be readable before any slot is taken from it.
            if (!Memory.Readable(vtable, ArcSegments))
            {
                return Fail("unreadable vtable at depth " + depth);
            }
            var natives = _owner._n;
            // Slot delegates are cached per vtable, so each node class pays for delegate creation
            // once.
            var kind = natives.NodeType(vtable)(node);
            // A filter with any condition set is shown conditionally, so its whole subtree is skipped.
            if (kind == natives.TypeFilter && (natives.HasAnyConditions(node) & 0xFF) != 0)
            {
                // Returning true lets the walk go on with the next sibling; the filter's children
                // are never visited.
                ++ConditionalNodes;
                return true;
            }

            // The visibility value is read for every node kind, including instances and filters
            // without conditions.
            var visible = natives.GetVisibleType(node);
            // Skipped nodes return before their children are read, so nothing beneath them is
            // collected.
            if (visible == HighlightOnly || visible == ReferenceLines || visible == CutLineMiddle)
            {
                return true;
            }

            // Invisible-line nodes are still read, but everything below them is collected as unseen.
            unseen |= visible == InvisibleLines;

            // Kinds matched by no case, including filters without conditions, add nothing
            // themselves, but their children are still walked below.
            switch (kind)
            {
                case var t when t == natives.TypeInstance:
                {
                    // The instance's local transform is read before composing; an unreadable
                    // pointer fails the whole drawing rather than placing geometry wrongly.
                    var trfPtr = natives.GetTrf(node);
                    if (!Memory.Readable(trfPtr, 8))
                    {
                        return Fail("unreadable instance transform");
                    }
                    // The enclosing transform is applied after the instance's own, so a point
                    // inside is mapped by this instance first and then by every enclosing one.
                    transform = transform.Then(Transform3.FromNative(natives, trfPtr));
                    // Everything under an instance, however deep, is collected into Body unless it
                    // is unseen.
                    inInstance = true;
                    break;
                }
                // Lines and generic curves are read by their two end points.
                case var t when t == natives.TypeLine || t == natives.TypeCurve:
                    AddEnds(node, transform, inInstance, unseen);
                    break;
                // Arcs whose center or axes cannot be read are dropped silently rather than
                // failing the drawing.
                case var t when t == natives.TypeArc:
                    AddArc(node, transform, inInstance, unseen);
                    break;
                case var t when t == natives.TypeFace:
                    // Faces below an invisible-line node are neither read nor recorded; only the
                    // face's loop or edge limit can fail here.
                    if (!unseen && !AddFace(node, transform, inInstance))
                    {
                        return Fail("face edges too many");
                    }
                    break;
                case var t when t == natives.TypeRichText:
                    AddText(node, transform, inInstance, unseen);
                    break;
                // Plain text is dispatched only when TryLoad accepted every GText accessor;
                // otherwise TypeText stays -1 and TextBox is null, so this case never matches.
                case var t when t == natives.TypeText && natives.TextBox != null:
                    AddPlainText(node, transform, unseen);
                    break;
            }

            // The child count comes from the node's own vtable slot, so it is read for leaf kinds
            // as well.
            var childCount = natives.NumSubNodes(vtable)(node);
            // A negative or oversized count fails the walk instead of looping over it.
            if (childCount < 0 || childCount > MaxNodesPerDrawing)
            {
                return Fail("bad child count " + childCount);
            }
            // The getter is resolved once per node and reused for all its children.
            var getSubNode = natives.GetSubNode(vtable);
            for (var i = 0; i < childCount; i++)
            {
                var child = getSubNode(node, i);
                // Null children are skipped and count against no limit.
                if (child == IntPtr.Zero)
                {
                    continue;
                }
                // Each child gets depth + 1 and this node's transform and flags; siblings never
                // see each other's changes, since these are passed by value.
                if (!Visit(child, depth + 1, transform, inInstance, unseen))
                {
                    // Passes the child's reason up unchanged.
                    return Fail(Failure);
                }
            }

            return true;
        }

        /// <summary>
        /// Puts a part in exactly one list: Unseen first, then Body for parts inside an instance,
        /// else Outside.
        /// </summary>
        private void Add(
            StoredDrawnPartKind kind,
            List<XYZ> points,
            bool inInstance,
            List<int>? edgeStarts = null,
            bool unseen = false)
        {
            var part = new StoredDrawnPart(kind, points, edgeStarts);
            if (unseen)
            {
                Unseen.Add(part);
            }
            else if (inInstance)
            {
                Body.Add(part);
            }
            else
            {
                Outside.Add(part);
            }
        }

        /// <summary>
        /// Reads a curve's start and end as six doubles, start x, y, z then end x, y, z, and
        /// records them as a two-point line after transforming each point.
        /// </summary>
        private void AddEnds(IntPtr curve, Transform3 transform, bool inInstance, bool unseen = false)
        {
            unsafe
            {
                // The buffer lives on the stack and is pinned only for the native call that fills
                // it.
                Span<double> ends = stackalloc double[6];
                fixed (double* e = ends)
                {
                    _owner._n.GetEnds(curve, e);
                }
                var points = new List<XYZ>
                {
                    transform.Apply(ends[0], ends[1], ends[2]),
                    transform.Apply(ends[3], ends[4], ends[5]),
                };
                Add(StoredDrawnPartKind.Line, points, inInstance, null, unseen);
            }
        }

        /// <summary>
        /// Samples an arc in its own plane from its center, two axes, radius and angle range, then
        /// transforms each sample into view space.
        /// </summary>
        private void AddArc(IntPtr arc, Transform3 transform, bool inInstance, bool unseen = false)
        {
            var n = _owner._n;
            var ctr = n.ArcCenter(arc);
            // A missing center or missing axes drops the arc without failing the walk.
            if (!Memory.Readable(ctr, 24) || !n.TryReadArcAxes(arc, out var xv, out var yv))
            {
                return;
            }
            var rad = n.ArcRadius(arc);
            unsafe
            {
                // getAngRange writes the start angle and then the end angle into a two-double
                // buffer.
                Span<double> rng = stackalloc double[2];
                fixed (double* r = rng)
                {
                    n.ArcAngles(arc, r);
                }
                var from = rng[0];
                var to = rng[1];
                // A reversed, empty or over-full range becomes a full circle. For example [1.0,
                // 0.5] fails to > from and turns into 0 to 2π, while a range of up to 2π plus 1e-6
                // is kept to allow for rounding.
                if (!(to > from) || to - from > (2.0 * Math.PI) + 1e-6)
                {
                    from = 0.0;
                    to = 2.0 * Math.PI;
                }

                // The center is read as three doubles at byte offsets 0, 8 and 16.
                var cx = Memory.Double(ctr, 0);
                var cy = Memory.Double(ctr, 8);
                var cz = Memory.Double(ctr, 16);
                // Axes are normalised so that the radius alone sets the arc's size.
                var ux = xv.Normalize();
                var vy = yv.Normalize();
                var points = new List<XYZ>(ArcSegments + 1);
                // The loop runs ArcSegments + 1 times so both end angles are emitted; with 0 to
                // π/2 the step is π/192 and the last point lies exactly at π/2.
                for (var i = 0; i <= ArcSegments; i++)
                {
                    // Each sample is center + r·cos(a)·u + r·sin(a)·v, computed in local
                    // coordinates before the instance transform is applied.
                    var a = from + ((to - from) * i / ArcSegments);
                    var p1 = Math.Cos(a) * rad;
                    var p2 = Math.Sin(a) * rad;
                    points.Add(transform.Apply(
                        cx + (p1 * ux.X) + (p2 * vy.X),
                        cy + (p1 * ux.Y) + (p2 * vy.Y),
                        cz + (p1 * ux.Z) + (p2 * vy.Z)));
                }

                Add(StoredDrawnPartKind.Arc, points, inInstance, null, unseen);
            }
        }

        /// <summary>Walks the face's loops and edges, converts each edge to a curve and collects its
        /// points; arcs are sampled, every other curve contributes its two end points.</summary>
        private bool AddFace(IntPtr face, Transform3 transform, bool inInstance)
        {
            unsafe
            {
                // All edges of all loops go into one part, and edgeStarts marks where each edge's
                // points begin. Example: a rectangle of four line edges gives eight points and
                // edgeStarts 0, 2, 4, 6.
                var n = _owner._n;
                var points = new List<XYZ>();
                var edgeStarts = new List<int>();
                var loops = 0;
                // Loops are chained until NextLoop returns null; more than 64 loops fails the face
                // and, through Visit, the drawing.
                for (var loop = n.FirstLoop(face); loop != IntPtr.Zero; loop = n.NextLoop(loop))
                {
                    if (++loops > 64)
                    {
                        return false;
                    }
                    // A loop's edges are walked until the chain returns to the first edge or ends
                    // in null; more than 4096 steps fails the face.
                    var first = n.FirstEdge(loop);
                    var edge = first;
                    var steps = 0;
                    while (edge != IntPtr.Zero)
                    {
                        if (steps > 4096)
                        {
                            return false;
                        }
                        // crv receives the converted curve through the hidden result pointer; all
                        // flags are zero and no error slot is passed.
                        IntPtr crv = IntPtr.Zero;
                        IntPtr error = IntPtr.Zero;
                        n.EdgeToCurve(edge, &crv, face, 0, 0, 0, 0, error);
                        if (crv != IntPtr.Zero)
                        {
                            // A throwaway walk reuses the curve readers. Passing inInstance true
                            // lands the points in its Body list for flattening, and the real
                            // instance state is applied later when the face is added.
                            var child = new DrawingWalk(_owner);
                            // The converted curve's own vtable decides whether it is sampled as an
                            // arc or read by its two ends.
                            var childVtable = Marshal.ReadIntPtr(crv);
                            var curveType = n.NodeType(childVtable)(crv);
                            if (curveType == n.TypeArc)
                            {
                                child.AddArc(crv, transform, true);
                            }
                            else
                            {
                                child.AddEnds(crv, transform, true);
                            }
                            var fragment = child.Body
                                .SelectMany(part => part.Points)
                                .ToList();
                            // Edges that yield fewer than two points add neither points nor a
                            // start index, which keeps edgeStarts aligned with real runs.
                            if (fragment.Count >= 2)
                            {
                                edgeStarts.Add(points.Count);
                                points.AddRange(fragment);
                            }
                            // convertToCrv hands over a heap copy of the curve, so it is destroyed here.
                            n.DestroyCurve(curveType, crv);
                        }
                        // The step to the next edge comes before the first-edge check, so the
                        // first edge is processed exactly once.
                        edge = n.NextEdge(edge, face);
                        if (edge == first)
                        {
                            break;
                        }
                        steps++;
                    }
                }
                // The face is recorded even when it produced no points; unseen is not passed
                // because unseen faces never reach this method.
                Add(StoredDrawnPartKind.FaceEdge, points, inInstance, edgeStarts);
                return true;
            }
        }

        /// <summary>
        /// Reads a GText node's string, box corners, height and model width; a node whose box call
        /// returns 0 is left out.
        /// </summary>
        private void AddPlainText(IntPtr text, Transform3 transform, bool unseen)
        {
            var n = _owner._n;
            // 16 bytes hold the native string object and 96 bytes hold four corners of three
            // doubles each; both are freed in finally on every path.
            var str = Marshal.AllocHGlobal(16);
            var box = Marshal.AllocHGlobal(24 * 4);
            try
            {
                // The string is constructed before getText writes into it, and it is destroyed
                // once its text has been copied out.
                n.AStringCreate(str, "");
                n.TextPlain(text, str, 0);
                var value = ReadAString(str);
                n.AStringDestroy(str);

                // The box is cleared so that corners left unwritten read as zeros.
                Memory.Zero(box, 24 * 4);
                if (n.TextBox!(text, box) == 0)
                {
                    return;
                }

                // Corner i sits at byte offset 24·i, with x, y and z 8 bytes apart.
                var quad = new List<XYZ>(4);
                for (var i = 0; i < 4; i++)
                {
                    quad.Add(transform.Apply(
                        Memory.Double(box, (24 * i) + 0),
                        Memory.Double(box, (24 * i) + 8),
                        Memory.Double(box, (24 * i) + 16)));
                }

                // Plain texts carry the unseen flag but not the instance flag, unlike rich texts.
                PlainTexts.Add(new StoredPlainText(
                    value,
                    unseen,
                    n.TextHeight!(text),
                    n.TextModelWidth!(text),
                    quad));
            }
            finally
            {
                Marshal.FreeHGlobal(str);
                Marshal.FreeHGlobal(box);
            }
        }

        /// <summary>
        /// Reads a GRichText node's plain string, origin, box corners and default font properties
        /// into one StoredDrawnText.
        /// </summary>
        private void AddText(IntPtr text, Transform3 transform, bool inInstance, bool unseen)
        {
            var n = _owner._n;
            var str = Marshal.AllocHGlobal(16);
            var box = Marshal.AllocHGlobal(24 * 4);
            try
            {
                // getPlainText fills the zeroed buffer as a hidden return, so no constructor is
                // called first; the destructor still runs once the text is copied.
                Memory.Zero(str, 16);
                n.RichPlain(text, str);
                var value = ReadAString(str);
                n.AStringDestroy(str);

                var origin = n.RichOrigin(text);
                // An unreadable origin falls back to XYZ.Zero without the transform, so such a
                // text sits at the view origin.
                var position = Memory.Readable(origin, 24)
                    ? transform.Apply(Memory.Double(origin, 0), Memory.Double(origin, 8), Memory.Double(origin, 16))
                    : XYZ.Zero;

                Memory.Zero(box, 24 * 4);
                // The accessor is given the buffer pointer and fills the buffer directly.
                // Vertices are then read as four x, y, z triples, 24 bytes apart.
                n.RichBox(text, box);
                var quad = new List<XYZ>(4);
                for (var i = 0; i < 4; i++)
                {
                    quad.Add(transform.Apply(
                        Memory.Double(box, (24 * i) + 0),
                        Memory.Double(box, (24 * i) + 8),
                        Memory.Double(box, (24 * i) + 16)));
                }

                // The font name is a reference owned by the node, so it is read but not destroyed.
                var nameRef = n.RichFontName(text);
                // The default font size is multiplied by 304.8 before storing; bold, italic and
                // underline count as true for any nonzero byte.
                Texts.Add(new StoredDrawnText(
                    value,
                    position,
                    unseen,
                    inInstance,
                    ReadAString(nameRef),
                    n.RichFontSize(text) * 304.8,
                    n.RichWidthScale(text),
                    n.RichBold(text) != 0,
                    n.RichItalic(text) != 0,
                    n.RichUnderline(text) != 0,
                    quad));
            }
            finally
            {
                Marshal.FreeHGlobal(str);
                Marshal.FreeHGlobal(box);
            }
        }
    }

    /// <summary>Affine transform built by mapping the origin and unit points through a native Trf;
    /// nested instances compose by affine application.</summary>
    private readonly struct Transform3
    {
        /// <summary>
        /// Images of the three unit axes and of the origin; a point p maps to origin + x·px + y·py
        /// + z·pz.
        /// </summary>
        private readonly XYZ _x;
        private readonly XYZ _y;
        private readonly XYZ _z;
        private readonly XYZ _origin;

        private Transform3(XYZ x, XYZ y, XYZ z, XYZ origin)
        {
            _x = x;
            _y = y;
            _z = z;
            _origin = origin;
        }

        /// <summary>
        /// Maps every point to itself and is the walk's starting transform.
        /// </summary>
        public static Transform3 Identity { get; } = new(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        /// <summary>
        /// Builds the affine map by pushing the origin and the three unit points through the native
        /// transform and subtracting the mapped origin. Example: a pure shift by (2, 3, 0) maps the
        /// origin to (2, 3, 0) and (1, 0, 0) to (3, 3, 0), so the x axis comes out as (1, 0, 0).
        /// </summary>
        public static unsafe Transform3 FromNative(Natives natives, IntPtr trf)
        {
            XYZ Map(double px, double py, double pz)
            {
                // Input and output are separate stack buffers, pinned together for the call.
                Span<double> input = stackalloc double[3] { px, py, pz };
                Span<double> output = stackalloc double[3];
                fixed (double* inPtr = input, outPtr = output)
                {
                    natives.TransformPoint(trf, inPtr, outPtr);
                }

                return new XYZ(output[0], output[1], output[2]);
            }

            var o = Map(0, 0, 0);
            return new Transform3(Map(1, 0, 0) - o, Map(0, 1, 0) - o, Map(0, 0, 1) - o, o);
        }

        /// <summary>
        /// Applies the map to a local point; the identity returns (px, py, pz) unchanged.
        /// </summary>
        public XYZ Apply(double px, double py, double pz) => _origin + (_x * px) + (_y * py) + (_z * pz);

        /// <summary>
        /// Returns this map applied after inner. The new axes are inner's axes under this map's
        /// linear part, and the new origin is inner's origin mapped through this map. Example: this
        /// shifts by (10, 0, 0) and inner shifts by (0, 5, 0), so the result keeps unit axes and
        /// has origin (10, 5, 0).
        /// </summary>
        public Transform3 Then(Transform3 inner) => new(
            (_x * inner._x.X) + (_y * inner._x.Y) + (_z * inner._x.Z),
            (_x * inner._y.X) + (_y * inner._y.Y) + (_z * inner._y.Z),
            (_x * inner._z.X) + (_y * inner._z.Y) + (_z * inner._z.Z),
            Apply(inner._origin.X, inner._origin.Y, inner._origin.Z));
    }

    /// <summary>VirtualQuery probes: every native read is gated on the address lying in committed,
    /// readable, non-guard memory.</summary>
    private static class Memory
    {
        /// <summary>
        /// Fills BasicInfo for the memory region containing the address; a zero return means the
        /// query failed.
        /// </summary>
        [DllImport("kernel32")]
        private static extern nuint VirtualQuery(IntPtr address, out BasicInfo info, nuint length);

        /// <summary>
        /// True when p is at least 0x10000, 8-byte aligned unless aligned is false, and p to p +
        /// bytes lies in one committed, readable region. Example: p 0x20000 with 64 bytes in a
        /// region at 0x20000 of size 0x1000 passes, since 0x20040 is within 0x21000.
        /// </summary>
        public static bool Readable(IntPtr p, int bytes, bool aligned = true)
        {
            var value = p.ToInt64();
            // Low and misaligned addresses are rejected without a system call.
            if (value < 0x10000 || (aligned && (value & 7) != 0))
            {
                return false;
            }

            if (VirtualQuery(p, out var info, (nuint)Marshal.SizeOf<BasicInfo>()) == UIntPtr.Zero)
            {
                return false;
            }

            const uint Committed = 0x1000;
            const uint Readable = 0x02 | 0x04 | 0x08 | 0x20 | 0x40 | 0x80;
            var end = value + bytes;
            // The range must end inside the region VirtualQuery reported, so a read that spills
            // into the next region is refused even if that region is readable.
            return info.State == Committed && (info.Protect & 0x100) == 0 &&
                (info.Protect & Readable) != 0 && end <= info.Base.ToInt64() + info.Size.ToInt64();
        }

        /// <summary>
        /// Reinterprets the eight bytes at p + offset as a double.
        /// </summary>
        public static double Double(IntPtr p, int offset) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, offset));

        public static XYZ Vector(IntPtr p) => new(Double(p, 0), Double(p, 8), Double(p, 16));

        /// <summary>
        /// Clears the buffer byte by byte through Marshal, before it is handed to native code.
        /// </summary>
        public static void Zero(IntPtr p, int bytes)
        {
            for (var i = 0; i < bytes; i++)
            {
                Marshal.WriteByte(p, i, 0);
            }
        }

        /// <summary>
        /// Fields follow the Windows memory information record; sequential layout pads AllocProtect
        /// so that Size falls on an eight-byte boundary.
        /// </summary>
        private struct BasicInfo
        {
            public IntPtr Base;
            public IntPtr AllocBase;
            public uint AllocProtect;
            public IntPtr Size;
            public uint State;
            public uint Protect;
            public uint Type;
        }
    }

    /// <summary>
    /// Holds delegates over exported native functions, plus the node-type values. TryLoad builds
    /// it, and readers share it through the static cache.
    /// </summary>
    private sealed class Natives
    {
        // --- AString (Utility.dll, mangled Microsoft C++) ---
        public NewAString AStringCreate = null!;
        public Destroy1 AStringDestroy = null!;
        /// <summary>
        /// Maps a point through a native transform: three input doubles in, three output doubles
        /// out.
        /// </summary>
        public PointMap TransformPoint = null!;

        /// <summary>
        /// Delegates that stay null when their export is missing make TryLoad fail, so a loaded
        /// instance has each required one set.
        /// </summary>
        public ViewGRep ViewGetGRep = null!;
        public PtrOf GRepGeometry = null!;
        public PtrOf GetTrf = null!;
        public IntOf GetVisibleType = null!;
        public IntOf HasAnyConditions = null!;
        public Ends GetEnds = null!;
        public PtrOf ArcCenter = null!;
        // --- GArc / GRichText accessors (Graphics.dll) ---
        private PtrOf _arcXVec = null!;
        /// <summary>
        /// The single-axis getters and _arcVecs are alternatives; TryLoad fills both single-axis
        /// getters when both exist, and otherwise only the combined getter.
        /// </summary>
        private PtrOf _arcYVec = null!;
        private ArcVecs _arcVecs = null!;
        public DoubleOf ArcRadius = null!;
        public Angles ArcAngles = null!;
        public Into RichPlain = null!;
        public PtrOf RichOrigin = null!;
        public FillFrom RichBox = null!;
        public PtrOf RichFontName = null!;
        public DoubleOf RichFontSize = null!;
        public DoubleOf RichWidthScale = null!;
        public BoolOf RichBold = null!;
        public BoolOf RichItalic = null!;
        public BoolOf RichUnderline = null!;
        // --- face loop/edge traversal (GeomUtil.dll) ---
        public PtrOf FirstLoop = null!;
        public PtrOf NextLoop = null!;
        public PtrOf FirstEdge = null!;
        public EdgeAfter NextEdge = null!;
        public EdgeCurve EdgeToCurve = null!;
        private Destroy1 _destroyLine = null!;
        private Destroy1 _destroyArc = null!;
        /// <summary>
        /// Node-type values read from each class's getGNodeType, compared during the walk with what
        /// a node's own slot returns.
        /// </summary>
        public int TypeArc;
        public int TypeCurve;
        public int TypeFace;
        public int TypeFilter;
        public int TypeInstance;
        public int TypeLine;
        public int TypeRichText;
        public TextInto TextPlain = null!;
        /// <summary>
        /// Non-null only when every GText accessor resolved; Visit checks it before dispatching
        /// plain text.
        /// </summary>
        public PointsInto? TextBox;
        public DoubleOf TextHeight = null!;
        public DoubleOf TextModelWidth = null!;

        // --- virtual slots of the drawing tree, located in GGroup's vtable ---
        private readonly Dictionary<IntPtr, (IntOf nodeType, IntOf numSubNodes, SubNode getSubNode)> _byVtable = new();
        /// <summary>
        /// Slot indices found by locating GGroup's own implementations in its vtable; -1 when an
        /// index was not found.
        /// </summary>
        private int _nodeTypeSlot;
        private int _numSubNodesSlot;
        private int _getSubNodeSlot;

        /// <summary>
        /// Stays -1 unless plain text support resolves.
        /// </summary>
        public int TypeText = -1;

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Prefers the single-axis getters, which return pointers to three doubles each, and
        /// otherwise uses the combined getter that fills a caller buffer. False leaves both axes
        /// zero.
        /// </summary>
        public unsafe bool TryReadArcAxes(IntPtr arc, out XYZ xAxis, out XYZ yAxis)
        {
            if (_arcXVec != null && _arcYVec != null)
            {
                var xPtr = _arcXVec(arc);
                var yPtr = _arcYVec(arc);
                // Each axis pointer must cover 24 bytes, three doubles.
                if (!Memory.Readable(xPtr, 24) || !Memory.Readable(yPtr, 24))
                {
                    xAxis = yAxis = XYZ.Zero;
                    return false;
                }

                xAxis = Memory.Vector(xPtr);
                yAxis = Memory.Vector(yPtr);
                return true;
            }

            if (_arcVecs != null)
            {
                // Six doubles receive the x axis and then the y axis; the last two outputs are
                // passed as null.
                Span<double> axes = stackalloc double[6];
                fixed (double* a = axes)
                {
                    _arcVecs(arc, (IntPtr)a, (IntPtr)(a + 3), IntPtr.Zero, IntPtr.Zero);
                }
                xAxis = new XYZ(axes[0], axes[1], axes[2]);
                yAxis = new XYZ(axes[3], axes[4], axes[5]);
                return true;
            }

            xAxis = yAxis = XYZ.Zero;
            return false;
        }

        /// <summary>
        /// The three slot lookups share one cache entry per vtable.
        /// </summary>
        public IntOf NodeType(IntPtr vtable) => Slots(vtable).nodeType;

        public IntOf NumSubNodes(IntPtr vtable) => Slots(vtable).numSubNodes;

        public SubNode GetSubNode(IntPtr vtable) => Slots(vtable).getSubNode;

        /// <summary>Destroys a curve converted from a face edge through the destroyObject of its own
        /// node type; curves of any other type are left alone.</summary>
        public void DestroyCurve(int curveType, IntPtr curve)
        {
            if (curveType == TypeLine) _destroyLine(curve);
            else if (curveType == TypeArc) _destroyArc(curve);
        }

        /// <summary>
        /// Builds delegates from the function pointers at the three slot indices, each entry 8
        /// bytes apart, and caches them by vtable address.
        /// </summary>
        private (IntOf nodeType, IntOf numSubNodes, SubNode getSubNode) Slots(IntPtr vtable)
        {
            if (!_byVtable.TryGetValue(vtable, out var slots))
            {
                slots = (
                    Marshal.GetDelegateForFunctionPointer<IntOf>(Marshal.ReadIntPtr(vtable, _nodeTypeSlot * 8)),
                    Marshal.GetDelegateForFunctionPointer<IntOf>(Marshal.ReadIntPtr(vtable, _numSubNodesSlot * 8)),
                    Marshal.GetDelegateForFunctionPointer<SubNode>(Marshal.ReadIntPtr(vtable, _getSubNodeSlot * 8)));
                _byVtable[vtable] = slots;
            }

            return slots;
        }

        /// <summary>
        /// Resolves every export from the Revit modules already loaded and gathers the names that
        /// are missing. It then checks the vtable slots, node-type values and string layout;
        /// natives is null whenever it returns false.
        /// </summary>
        public static unsafe bool TryLoad(out Natives natives, out string reason)
        {
            var n = new Natives();
            var missing = new List<string>();
            // Module handles are cached per name, ignoring case; GetModuleHandle only finds
            // modules already loaded and never loads one.
            var modules = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);

            // module-qualified resolver: each missing export is reported with its module
            IntPtr Resolve(string module, string name)
            {
                if (!modules.TryGetValue(module, out var handle))
                {
                    modules[module] = handle = GetModuleHandle(module);
                }
                return handle != IntPtr.Zero ? GetProcAddress(handle, name) : IntPtr.Zero;
            }

            // Works like Resolve, but records module:name when the export is absent.
            IntPtr Require(string module, string name)
            {
                var address = Resolve(module, name);
                if (address == IntPtr.Zero)
                {
                    missing.Add(module + ":" + name);
                }
                return address;
            }

            T RequireDelegate<T>(string module, string name) where T : Delegate
            {
                var address = Require(module, name);
                return address != IntPtr.Zero ? Marshal.GetDelegateForFunctionPointer<T>(address) : null!;
            }

            // Optional exports are resolved without being recorded as missing.
            T OptionalGraphics<T>(string name) where T : Delegate
            {
                var address = Resolve("Graphics.dll", name);
                return address != IntPtr.Zero ? Marshal.GetDelegateForFunctionPointer<T>(address) : null!;
            }

            // Accepts a class's node type only when its getGNodeType sits at the same vtable slot
            // as GGroup's, then reads the constant that function returns.
            bool TryNodeType(string cls, out int value)
            {
                value = -1;
                var getType = Resolve("Graphics.dll", "?getGNodeType@" + cls + "@@UEBA?AW4GNodeType@@XZ");
                var table = Resolve("Graphics.dll", "??_7" + cls + "@@6B@");
                if (getType == IntPtr.Zero || table == IntPtr.Zero)
                {
                    return false;
                }
                if (SlotOf(table, getType) != n._nodeTypeSlot)
                {
                    return false;
                }
                return TryReadReturnLiteral(getType, out value);
            }

            n.AStringCreate = RequireDelegate<NewAString>("Utility.dll", "??0AString@@QEAA@PEB_W@Z");
            n.AStringDestroy = RequireDelegate<Destroy1>("Utility.dll", "??1AString@@QEAA@XZ");
            // The void-returning overload is tried first; both forms write into the caller's
            // output buffer.
            var trfPoint = Resolve("Utility.dll", "?transformPoint@Trf@@QEBAXQEBNQEAN@Z");
            if (trfPoint != IntPtr.Zero)
            {
                n.TransformPoint = Marshal.GetDelegateForFunctionPointer<PointMap>(trfPoint);
            }
            else
            {
                // Some builds export the overload that returns the output pointer; the result is ignored.
                var trfPoint2024 = Resolve("Utility.dll", "?transformPoint@Trf@@QEBAPEANQEBNQEAN@Z");
                if (trfPoint2024 != IntPtr.Zero)
                {
                    var fn = Marshal.GetDelegateForFunctionPointer<PointMap2024>(trfPoint2024);
                    // The wrapper drops the returned pointer, so both overloads share the PointMap
                    // shape.
                    n.TransformPoint = (nint trf, double* input, double* output) => fn(trf, input, output);
                }
                else
                {
                    missing.Add("Utility.dll:Trf::transformPoint");
                }
            }
            // DBView::getGRep(ElementId, bool, ViewElemRec**)
            var getGRep = Resolve(
                "RevitDB.dll",
                "?getGRep@DBView@@QEBAPEBVGRep@@VElementId@@_NPEAPEBVViewElemRec@@@Z");
            if (getGRep == IntPtr.Zero)
            {
                // Some builds export only the overload returning a mutable GRep.
                getGRep = Resolve(
                    "RevitDB.dll",
                    "?getGRep@DBView@@QEBAPEAVGRep@@VElementId@@_NPEAPEBVViewElemRec@@@Z");
            }
            if (getGRep != IntPtr.Zero)
            {
                n.ViewGetGRep = Marshal.GetDelegateForFunctionPointer<ViewGRep>(getGRep);
            }
            else
            {
                missing.Add("RevitDB.dll:DBView::getGRep");
            }

            n.GRepGeometry = RequireDelegate<PtrOf>("Graphics.dll", "?getGeometry@GRep@@QEBAPEBVGNode@@XZ");
            n.GetTrf = RequireDelegate<PtrOf>("Graphics.dll", "?getTrf@GInstance@@QEBAAEBVTrf@@XZ");
            n.GetVisibleType = RequireDelegate<IntOf>("Graphics.dll", "?getVisibleType@GNode@@QEBA?AW4VisibleType@@XZ");
            n.HasAnyConditions = RequireDelegate<IntOf>(
                "Graphics.dll",
                "?hasAnyConditions@GFilter@@QEBA_NXZ");

            n.GetEnds = RequireDelegate<Ends>("Graphics.dll", "?getEnds@GCurve@@QEBAXQEAY02N@Z");
            n.ArcCenter = RequireDelegate<PtrOf>("Graphics.dll", "?getCenter@GArc@@QEBAAEBVXYZ@XYZUtils@@XZ");
            // The single-axis getters are used only when both resolve; one alone falls back to
            // getVecs.
            var xvec = Resolve("Graphics.dll", "?getXVec@GArc@@QEBAAEBVXYZ@XYZUtils@@XZ");
            var yvec = Resolve("Graphics.dll", "?getYVec@GArc@@QEBAAEBVXYZ@XYZUtils@@XZ");
            if (xvec != IntPtr.Zero && yvec != IntPtr.Zero)
            {
                n._arcXVec = Marshal.GetDelegateForFunctionPointer<PtrOf>(xvec);
                n._arcYVec = Marshal.GetDelegateForFunctionPointer<PtrOf>(yvec);
            }
            else
            {
                // Without the single-axis getters, getVecs writes x.xyz followed by y.xyz.
                var vecs = Resolve("Graphics.dll", "?getVecs@GArc@@QEBAXQEAN000@Z");
                if (vecs != IntPtr.Zero)
                {
                    n._arcVecs = Marshal.GetDelegateForFunctionPointer<ArcVecs>(vecs);
                }
                else
                {
                    missing.Add("Graphics.dll:GArc::getXVec/getVecs");
                }
            }
            n.ArcRadius = RequireDelegate<DoubleOf>("Graphics.dll", "?getRadius@GArc@@QEBANXZ");
            n.ArcAngles = RequireDelegate<Angles>("Graphics.dll", "?getAngRange@GArc@@QEBAXQEAN@Z");
            n.RichPlain = RequireDelegate<Into>("Graphics.dll", "?getPlainText@GRichText@@QEBA?AVAString@@XZ");
            n.RichOrigin = RequireDelegate<PtrOf>("Graphics.dll", "?getOrigin@GRichText@@QEBAAEBVXYZ@XYZUtils@@XZ");
            n.RichBox = RequireDelegate<FillFrom>(
                "Graphics.dll",
                "?getBBoxVertices@GRichText@@QEBAXPEAV?$FixedArr@VXYZ@XYZUtils@@$03@@@Z");
            n.RichFontName = RequireDelegate<PtrOf>("Graphics.dll", "?getDefaultFontName@GRichText@@QEBAAEBVAString@@XZ");
            n.RichFontSize = RequireDelegate<DoubleOf>("Graphics.dll", "?getDefaultFontSize@GRichText@@QEBANXZ");
            n.RichWidthScale = RequireDelegate<DoubleOf>("Graphics.dll", "?getWidthScale@GRichText@@QEBANXZ");
            n.RichBold = RequireDelegate<BoolOf>("Graphics.dll", "?isDefaultFontBold@GRichText@@QEBA_NXZ");
            n.RichItalic = RequireDelegate<BoolOf>("Graphics.dll", "?isDefaultFontItalic@GRichText@@QEBA_NXZ");
            n.RichUnderline = RequireDelegate<BoolOf>("Graphics.dll", "?isDefaultFontUnderlined@GRichText@@QEBA_NXZ");
            // Curves converted from face edges are freed through these, chosen by node type.
            n._destroyLine = RequireDelegate<Destroy1>("Graphics.dll", "?destroyObject@GLine@@CAXPEAX@Z");
            n._destroyArc = RequireDelegate<Destroy1>("Graphics.dll", "?destroyObject@GArc@@CAXPEAX@Z");

            n.FirstLoop = RequireDelegate<PtrOf>("GeomUtil.dll", "?getFirstLoop@Face@@QEBAPEBVEdgeLoop@@XZ");
            n.NextLoop = RequireDelegate<PtrOf>("GeomUtil.dll", "?nextLoop@EdgeLoop@@QEBAPEBV1@XZ");
            n.FirstEdge = RequireDelegate<PtrOf>("GeomUtil.dll", "?first@EdgeLoop@@QEBAPEBVEdge@@XZ");
            n.NextEdge = RequireDelegate<EdgeAfter>("GeomUtil.dll", "?next@Edge@@QEBAPEBV1@PEBVFace@@@Z");
            n.EdgeToCurve = RequireDelegate<EdgeCurve>(
                "GeomUtil.dll",
                "?convertToCrv@Edge@@QEBA?AV?$Owner@VGCurve@@@@PEBVFace@@_N111PEAH@Z");
            // GGroup's vtable anchors the three virtual slots used for every node: each slot is
            // the index where GGroup's own function appears in its table.
            var gGroupVtable = Require("Graphics.dll", "??_7GGroup@@6B@");
            n._nodeTypeSlot = SlotOf(gGroupVtable, Require("Graphics.dll", "?getGNodeType@GGroup@@UEBA?AW4GNodeType@@XZ"));
            n._numSubNodesSlot = SlotOf(gGroupVtable, Require("Graphics.dll", "?numSubNodes@GGroup@@UEBAHXZ"));
            n._getSubNodeSlot = SlotOf(gGroupVtable, Require("Graphics.dll", "?getSubNode@GGroup@@UEBAPEBVGNode@@H@Z"));
            if (missing.Count > 0)
            {
                natives = null!;
                // Lists the first three missing exports and a count of the rest; five missing give
                // "missing a, b, c (+2)".
                reason = "missing " + string.Join(", ", missing.Take(3)) + (missing.Count > 3 ? $" (+{missing.Count - 3})" : "");
                return false;
            }

            // Checked after the missing list, so an absent export is reported by name first.
            if (n._nodeTypeSlot < 0 || n._numSubNodesSlot < 0 || n._getSubNodeSlot < 0)
            {
                natives = null!;
                reason = "drawing tree virtual slots not found";
                return false;
            }

            // Every required class must pass, or the walk would compare node kinds against unknown
            // values.
            if (!TryNodeType("GArc", out n.TypeArc) || !TryNodeType("GCurve", out n.TypeCurve) ||
                !TryNodeType("GFace", out n.TypeFace) || !TryNodeType("GFilter", out n.TypeFilter) ||
                !TryNodeType("GInstance", out n.TypeInstance) || !TryNodeType("GLine", out n.TypeLine) ||
                !TryNodeType("GRichText", out n.TypeRichText))
            {
                natives = null!;
                reason = "GNodeType dispatch check failed";
                return false;
            }

            // Plain text nodes are optional: they are only read when every accessor resolves.
            if (TryNodeType("GText", out var typeText))
            {
                n.TextPlain = OptionalGraphics<TextInto>("?getText@GText@@QEBAXPEAVAString@@_N@Z");
                var textBox = OptionalGraphics<PointsInto>("?getTextBoxPoints@GText@@QEBA_NQEAY02N@Z");
                n.TextBox = textBox;
                n.TextHeight = OptionalGraphics<DoubleOf>("?getHeight@GText@@QEBANXZ");
                n.TextModelWidth = OptionalGraphics<DoubleOf>("?getModelWidth@GText@@QEBANXZ");
                // All four accessors must resolve; otherwise TypeText stays -1 and TextBox is
                // cleared, so Visit never reads plain text.
                if (n.TextPlain != null && textBox != null && n.TextHeight != null && n.TextModelWidth != null)
                {
                    n.TypeText = typeText;
                }
                else
                {
                    n.TextBox = null;
                }
            }

            // Runs last, after every delegate is in place, because it calls the string constructor
            // and destructor.
            if (!VerifyAStringRoundTrip(n))
            {
                natives = null!;
                reason = "AString self-check failed";
                return false;
            }

            natives = n;
            reason = "";
            return true;
        }

        /// <summary>Sanity-checks the AString ABI before a native read trusts it: build a 16-byte
        /// buffer, write one string in through the published constructor, and confirm the same
        /// buffer reads back through ReadAString.</summary>
        private static bool VerifyAStringRoundTrip(Natives n)
        {
            // 16 bytes are allocated for the native string object.
            var buffer = Marshal.AllocHGlobal(16);
            try
            {
                Memory.Zero(buffer, 16);
                n.AStringCreate(buffer, "GalvotoProbe");
                try
                {
                    // A match shows that the object's first field points at its UTF-16 text, which
                    // ReadAString relies on everywhere.
                    return ReadAString(buffer) == "GalvotoProbe";
                }
                finally
                {
                    // Through the nesting of the two finally blocks, the native string is
                    // destroyed before the buffer holding it is freed.
                    n.AStringDestroy(buffer);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>Reads the constant a getGNodeType accessor returns; the value stays -1 when it
        /// cannot be read.</summary>
        private static bool TryReadReturnLiteral(IntPtr function, out int value)
        {
            // Eight bytes are probed, then the first six bytes of the function are copied and
            // parsed by StoredDrawingValidation.
            value = -1;
            if (!Memory.Readable(function, 8, aligned: false))
            {
                return false;
            }
            var bytes = new byte[6];
            Marshal.Copy(function, bytes, 0, bytes.Length);
            return StoredDrawingValidation.TryParseReturnLiteral(bytes, out value);
        }
        /// <summary>
        /// Returns the index of function within the first 64 entries of a vtable, or -1 when the
        /// table is unreadable or the address is not found.
        /// </summary>
        private static int SlotOf(IntPtr table, IntPtr function)
        {
            if (table == IntPtr.Zero || function == IntPtr.Zero || !Memory.Readable(table, 64 * 8, aligned: true))
            {
                return -1;
            }
            // only the 64 slots checked readable above are scanned
            for (var i = 0; i < 64; i++)
            {
                // Entries are 8 bytes apart, the pointer size in a 64-bit process.
                if (Marshal.ReadIntPtr(table, i * 8) == function)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The string is marshalled as UTF-16 for the wide-character constructor.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate IntPtr NewAString(IntPtr self, string text);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TextInto(IntPtr self, IntPtr result, byte flag);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void Destroy1(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void PointMap(IntPtr trf, double* input, double* output);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate IntPtr PointMap2024(IntPtr trf, double* input, double* output);

        /// <summary>
        /// The element id is passed as its 64-bit value and the bool argument as a byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr ViewGRep(IntPtr view, long elementId, byte modelGRep, IntPtr record);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr PtrOf(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void Ends(IntPtr curve, double* ends);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ArcVecs(IntPtr arc, IntPtr x, IntPtr y, IntPtr z, IntPtr w);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double DoubleOf(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate void Angles(IntPtr arc, double* range);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr Into(IntPtr self, IntPtr result);

        /// <summary>
        /// Native bool results are read as a byte and treated as true when nonzero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate byte BoolOf(IntPtr self);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr SubNode(IntPtr node, int index);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FillFrom(IntPtr self, IntPtr result);

        /// <summary>
        /// Also used for the bool-returning HasAnyConditions; a bool comes back only in the low
        /// byte of the return register, which is why Visit masks that result with 0xFF.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IntOf(IntPtr self);

        // Edge::convertToCrv returns its Owner<GCurve> through the hidden result pointer.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public unsafe delegate IntPtr EdgeCurve(IntPtr edge, IntPtr* result, IntPtr face, byte a, byte b, byte c, byte d, IntPtr error);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr EdgeAfter(IntPtr edge, IntPtr face);

        /// <summary>
        /// AddPlainText treats a zero return as no box and skips the text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate byte PointsInto(IntPtr self, IntPtr points);
    }
}
