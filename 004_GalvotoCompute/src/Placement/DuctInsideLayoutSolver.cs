using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Places tags inside a duct: grouped by their rules, kept clear of the shapes crossing it, and spread over the stretches between cuts.
/// </summary>
internal static class DuctInsideLayoutSolver {
	private const double Eps = 1e-6;

	/// <summary>Places as many tags as fit, stretch by stretch, and returns the ids of those left over. The tags are ranked strongest first.</summary>
	internal static DuctInsideSolverResult Solve(DuctInsideLayoutProfile profile, IReadOnlyList<DuctInsideSolverTag> tags, DuctInsideSolverInput input) {
		// With no tags: no boxes, nothing left over, not drawn, no stretches, no probes.
		if (tags.Count == 0) return new(System.Array.Empty<DuctInsideSolverBox>(), System.Array.Empty<int>(), false, 0, 0);
		var ranked = BuildItems(tags, profile.Rules, input.Pad).Select(item => item.Tag).ToList();
		var priority = ranked.Select((tag, index) => (tag.Id, index)).ToDictionary(p => p.Id, p => p.index);
		// The shortest and narrowest tags set which shapes count as cuts and which stretches are
		// too small. This needs at least one tag, which the check above ensures.
		var spaces = StretchesOf(input.Shapes.Select(shape => new Shape(shape.Points.Select(p => new Pt(p.Item1, p.Item2)).ToArray(), shape.Clearance)).ToList(), input.Length, input.Width, ranked.Min(t => t.Height), ranked.Min(t => t.Width));
		var inside = new List<DuctInsideSolverBox>();
		var leftover = ranked;
		var drawn = true;
		var spaceCount = 0;
		var tried = 0;
		foreach (var stretch in spaces) {
			if (leftover.Count == 0) break;
			var space = new Space(stretch.X1 - stretch.X0, input.Width, input.Inset, input.Pad, stretch.Shapes);
			var result = space.Solve(leftover, profile.Rules);
			inside.AddRange(result.Inside.Select(p => new DuctInsideSolverBox(p.Item1.Tag.Id, p.Item2.X + stretch.X0, p.Item2.Y, p.Item2.W, p.Item2.H)));
			// A stretch ranks its tags again from its own rules, so leftovers are put back in the
			// overall order before the next stretch.
			leftover = result.Outside.Select(item => item.Tag).OrderBy(tag => priority[tag.Id]).ToList();
			drawn &= result.Drawn;
			tried += space.Tried;
			spaceCount++;
		}
		// Counts as drawn only when at least one stretch was used and every used stretch drew its
		// tags by the rules.
		return new(inside.OrderBy(box => priority[box.Id]).ToList(), leftover.Select(tag => tag.Id).ToList(), spaceCount > 0 && drawn, spaceCount, tried);
	}

	/// <summary>Turns the tags into items: the first tag of each ruled role joins its group and is ranked by its rule, the others come after in their own order.</summary>
	private static List<Item> BuildItems(IReadOnlyList<DuctInsideSolverTag> tags, IReadOnlyList<DuctInsideRule> rules, double pad, double? across = null) {
		var present = rules.Select(rule => rule.Role).ToHashSet();
		var seated = new Dictionary<DuctInsideLayoutRole, int>();
		// Only the first tag of each ruled role joins a group. Later tags with the same role are
		// placed on their own.
		for (var i = 0; i < tags.Count; i++) if (present.Contains(tags[i].Role) && !seated.ContainsKey(tags[i].Role)) seated[tags[i].Role] = i;
		var resolved = ResolveRules(rules, seated.Keys.ToHashSet());
		var sizes = seated.ToDictionary(p => p.Key, p => (W: tags[p.Value].Width, H: tags[p.Value].Height));
		var groupOfRole = LayoutGroups(resolved, sizes, pad, across ?? pad).SelectMany(group => group.Members.Select(member => (member, group))).ToDictionary(p => p.member, p => p.group);
		return tags.Select((tag, index) => {
			var ordered = seated.TryGetValue(tag.Role, out var s) && s == index;
			// A seated tag ranks by its rule's index. Every other tag ranks after all rules and
			// keeps its input order. Example: 3 resolved rules and an unseated tag at index 5
			// gives rank 8.
			return new Item(tag, ordered ? groupOfRole[tag.Role] : null, ordered ? resolved.FindIndex(rule => rule.Role == tag.Role) : resolved.Count + index);
		}).OrderBy(item => item.Rank).ToList();
	}

	/// <summary>Drops the rules of roles without a tag, handing their place to the first rule that hung off them and hanging the others off that one.</summary>
	private static List<DuctInsideRule> ResolveRules(IReadOnlyList<DuctInsideRule> rules, ISet<DuctInsideLayoutRole> present) {
		var resolved = rules.ToList();
		while (true) {
			var absent = resolved.FirstOrDefault(rule => !present.Contains(rule.Role));
			if (absent is null) break;
			var attach = resolved.OfType<DuctInsideRule.Beside>().Where(rule => rule.Other == absent.Role).ToList();
			if (attach.Count > 0) {
				// The first rule that hung off the dropped role takes over its rule, At or Beside,
				// so the chain stays anchored. Each pass removes one rule, so the loop ends.
				var the = attach[0];
				resolved[resolved.IndexOf(the)] = absent switch {
					DuctInsideRule.At at => new DuctInsideRule.At(the.Role, at.Spot),
					DuctInsideRule.Beside beside => new DuctInsideRule.Beside(the.Role, beside.Relation, beside.Other),
					_ => throw new System.InvalidOperationException($"Unknown rule {absent}."),
				};
				// The remaining rules that hung off the dropped role now hang off the one that
				// took its place.
				foreach (var rest in attach.Skip(1)) resolved[resolved.IndexOf(rest)] = rest with { Other = the.Role };
			}
			resolved.Remove(absent);
		}
		return resolved;
	}

	/// <summary>The role and every role joined to it above or below, directly or through others.</summary>
	private static HashSet<DuctInsideLayoutRole> ColumnOf(DuctInsideLayoutRole role, IReadOnlyList<DuctInsideRule> rules) {
		var column = new HashSet<DuctInsideLayoutRole> { role };
		var grew = true;
		while (grew) {
			grew = false;
			foreach (var rule in rules.OfType<DuctInsideRule.Beside>()) {
				// A pair is added only when exactly one end is already in the column, so the loop
				// stops once no Above/Below link crosses the column's edge. Sideways links never
				// widen a column.
				if (rule.Relation is DuctInsideRelation.Above or DuctInsideRelation.Below && column.Contains(rule.Other) != column.Contains(rule.Role)) {
					column.Add(rule.Role);
					column.Add(rule.Other);
					grew = true;
				}
			}
		}
		return column;
	}

	/// <summary>Works out where every tag in a group is: its row, its offset in the group, its alignment, and its place in the order.</summary>
	private static List<Group> LayoutGroups(IReadOnlyList<DuctInsideRule> rules, IReadOnlyDictionary<DuctInsideLayoutRole, (double W, double H)> sizes, double pad, double across) {
		// Each role may have at most one rule. ToDictionary throws on a repeated role.
		var ruleIndex = rules.Select((rule, i) => (rule.Role, i)).ToDictionary(p => p.Role, p => p.i);
		var box = new Dictionary<DuctInsideLayoutRole, Box>();
		var rootOf = new Dictionary<DuctInsideLayoutRole, DuctInsideRule.At>();
		var line = new Dictionary<DuctInsideLayoutRole, int>();
		var beside = new Dictionary<DuctInsideLayoutRole, DuctInsideLayoutRole>();
		var placedNext = new Dictionary<DuctInsideLayoutRole, DuctInsideRule.Beside>();
		var open = rules.ToList();
		while (open.Count > 0) {
			var deferred = new List<DuctInsideRule>();
			foreach (var rule in open) {
				var (w, h) = sizes[rule.Role];
				if (rule is DuctInsideRule.At root) {
					box[rule.Role] = new(0, 0, w, h);
					rootOf[rule.Role] = root;
					line[rule.Role] = 0;
					continue;
				}
				var at = (DuctInsideRule.Beside)rule;
				var sideways = at.Relation is DuctInsideRelation.RightOf or DuctInsideRelation.LeftOf;
				// A sideways tag must clear everything stacked above or below its target, so it is
				// measured against the whole column, not just the target.
				var column = sideways ? ColumnOf(at.Other, rules) : new HashSet<DuctInsideLayoutRole> { at.Other };
				// Wait until every tag in that column has a box. Otherwise the widest edge of the
				// column is not known yet.
				if (!column.All(box.ContainsKey)) {
					deferred.Add(rule);
					continue;
				}
				var among = box[at.Other];
				var boxes = column.Select(role => box[role]).ToList();
				var (hAlign, vAlign) = AlignOf(rootOf[at.Other].Spot);
				// A sideways tag is centred on the tag it was placed by, unless it is taller; then
				// its edge follows the group's level. Example: target Y 0, H 10, new tag h 14
				// gives wall -2; Top keeps it at 0 (tops line up), Bottom moves it to -4 (bottoms
				// line up), Middle leaves -2.
				var wall = among.Y + (among.H - h) / 2;
				var across_ = vAlign is Level.Bottom ? System.Math.Min(wall, among.Y + among.H - h) : vAlign is Level.Top ? System.Math.Max(wall, among.Y) : wall;
				var along_ = hAlign is Side.Right ? among.X + among.W - w : hAlign is Side.Left ? among.X : among.X + (among.W - w) / 2;
				box[rule.Role] = at.Relation switch {
					DuctInsideRelation.RightOf => new Box(boxes.Max(b => b.X + b.W) + pad, across_, w, h),
					DuctInsideRelation.LeftOf => new Box(boxes.Min(b => b.X) - pad - w, across_, w, h),
					DuctInsideRelation.Below => new Box(along_, among.Y + among.H + across, w, h),
					_ => new Box(along_, among.Y - across - h, w, h),
				};
				rootOf[rule.Role] = rootOf[at.Other];
				line[rule.Role] = line[at.Other] + at.Relation switch { DuctInsideRelation.Above => -1, DuctInsideRelation.Below => 1, _ => 0 };
				if (sideways) beside[rule.Role] = at.Other;
				placedNext[rule.Role] = at;
			}
			// A full pass that places nothing means the rules wait on each other. A Beside rule
			// naming a role that has no rule ends up here too.
			if (deferred.Count == open.Count) throw new System.InvalidOperationException("Duct-inside layout rules go in a circle: " + string.Join(", ", deferred.Select(rule => rule.Role)));
			open = deferred;
		}
		return rules.OfType<DuctInsideRule.At>().Select(root => {
			var members = rules.Where(rule => rootOf[rule.Role] == root).Select(rule => rule.Role).ToList();
			// Boxes built LeftOf or Above have negative coordinates. The group's corner is moved
			// to the smallest X and Y so every offset is zero or more.
			var x0 = members.Min(m => box[m].X);
			var y0 = members.Min(m => box[m].Y);
			var width = members.Max(m => box[m].X + box[m].W) - x0;
			var height = members.Max(m => box[m].Y + box[m].H) - y0;
			var (hAlign, vAlign) = AlignOf(root.Spot);
			var offsets = members.ToDictionary(m => m, m => new Offset(box[m].X - x0, box[m].Y - y0, line[m], beside.TryGetValue(m, out var o) ? o : null, placedNext.TryGetValue(m, out var n) ? n.Other : null, placedNext.TryGetValue(m, out n) ? n.Relation : null));
			// A group ranks by the lowest rule index among its members. Groups are returned in
			// that order.
			return new Group(root.Role, members, width, height, hAlign, vAlign, offsets, members.Min(m => ruleIndex[m]));
		}).OrderBy(group => group.Rank).ToList();
	}

	private static (Side, Level) AlignOf(DuctInsideSpot spot) => spot switch {
		DuctInsideSpot.TopLeft => (Side.Left, Level.Top),
		DuctInsideSpot.TopCenter => (Side.Center, Level.Top),
		DuctInsideSpot.TopRight => (Side.Right, Level.Top),
		DuctInsideSpot.MiddleLeft => (Side.Left, Level.Middle),
		DuctInsideSpot.Center => (Side.Center, Level.Middle),
		DuctInsideSpot.MiddleRight => (Side.Right, Level.Middle),
		DuctInsideSpot.BottomLeft => (Side.Left, Level.Bottom),
		DuctInsideSpot.BottomCenter => (Side.Center, Level.Bottom),
		DuctInsideSpot.BottomRight => (Side.Right, Level.Bottom),
		_ => throw new System.InvalidOperationException($"Unknown spot {spot}."),
	};

	/// <summary>Where something of the given size starts within a span: against its edge, or centred.</summary>
	private static double Anchor(Side side, double lo, double hi, double size) => side switch { Side.Right => hi - size, Side.Left => lo, _ => (lo + hi - size) / 2 };
	private static double Anchor(Level level, double lo, double hi, double size) => level switch { Level.Bottom => hi - size, Level.Top => lo, _ => (lo + hi - size) / 2 };
	private static Side SideOf(Item item) => item.Group?.HAlign ?? Side.Left;
	private static Level LevelOf(Item item) => item.Group?.VAlign ?? Level.Top;

	/// <summary>The span a shape covers within a band: with <paramref name="across" /> the band runs between heights and the span is along the length, otherwise the band runs along the length and the span is across it.</summary>
	private static (double Lo, double Hi)? SpanIn(Pt[] shape, double a, double b, bool across = false) {
		double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
		for (var i = 0; i < shape.Length; i++) {
			var (x1, y1) = shape[i];
			var (x2, y2) = shape[(i + 1) % shape.Length];
			var (v1, s1, v2, s2) = across ? (y1, x1, y2, x2) : (x1, y1, x2, y2);
			// A vertex inside the band counts. Edges crossing a band edge add the crossing point.
			if (v1 >= a && v1 <= b) (lo, hi) = (System.Math.Min(lo, s1), System.Math.Max(hi, s1));
			foreach (var v in new[] { a, b })
				if ((v1 - v) * (v2 - v) < 0) {
					// The product being negative means v1 and v2 differ, so the division is
					// defined.
					var s = s1 + (s2 - s1) * (v - v1) / (v2 - v1);
					(lo, hi) = (System.Math.Min(lo, s), System.Math.Max(hi, s));
				}
		}
		return lo <= hi ? (lo, hi) : null;
	}

	/// <summary>The span a shape covers along the length at one height.</summary>
	private static (double Lo, double Hi)? SpanAt(Shape cut, double y) => SpanIn(cut.Points, y - Eps, y + Eps, true);

	/// <summary>The convex hull of the points.</summary>
	private static Pt[] HullOf(IEnumerable<Pt> points) {
		var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
		double Cross(Pt o, Pt p, Pt q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
		List<Pt> Half(IEnumerable<Pt> list) {
			var chain = new List<Pt>();
			foreach (var p in list) {
				while (chain.Count > 1 && Cross(chain[^2], chain[^1], p) <= 0) chain.RemoveAt(chain.Count - 1);
				chain.Add(p);
			}
			return chain;
		}
		var lower = Half(sorted);
		var upper = Half(((IEnumerable<Pt>)sorted).Reverse());
		var hull = new List<Pt>();
		hull.AddRange(lower.Take(lower.Count - 1));
		hull.AddRange(upper.Take(upper.Count - 1));
		return hull.ToArray();
	}

	/// <summary>The stretches of the duct between the shapes that cut across it too far for a tag to pass, widest first, each with the shapes it holds moved to its own start.</summary>
	private static List<Stretch> StretchesOf(List<Shape> shapes, double length, double width, double shortest, double narrowest) {
		// A shape is a cut when it leaves less than the shortest tag height at both walls, so no
		// tag can pass above or below it. Shapes that do not reach the length are dropped.
		var cuts = shapes.Select(shape => (Shape: shape, Span: SpanIn(shape.Points, 0, length))).Where(c => c.Span is { } span && span.Lo < shortest && width - span.Hi < shortest)
		                 .OrderBy(c => c.Shape.Points.Min(p => p.X)).Select(c => (Shape: c.Shape, Span: c.Span!.Value)).ToList();
		// Fills the cut out to its full height on the given side, so no space is found in a notch
		// on the far side of the cut.
		Shape Beyond(Shape cut, double x) => new(HullOf([.. cut.Points, new(x, cut.Top), new(x, cut.Bottom)]), cut.Clearance);
		// The cut's span is clamped to the duct and stepped in by Eps, so both sampled heights
		// meet the shape.
		double[] Safe((double Lo, double Hi) span) => [System.Math.Max(0, span.Lo) + Eps, System.Math.Min(width, span.Hi) - Eps];
		var stretches = new List<Stretch>();
		for (var gap = 0; gap <= cuts.Count; gap++) {
			(Shape Shape, (double Lo, double Hi) Span)? before = gap > 0 ? cuts[gap - 1] : null;
			(Shape Shape, (double Lo, double Hi) Span)? after = gap < cuts.Count ? cuts[gap] : null;
			// The stretch starts at the smaller of the cut's right edges at the two sampled
			// heights. A height that misses the shape gives infinity and is ignored by Min.
			var x0 = before is null ? 0 : System.Math.Max(0, Safe(before.Value.Span).Min(y => SpanAt(before.Value.Shape, y)?.Hi ?? double.PositiveInfinity));
			var x1 = after is null ? length : System.Math.Min(length, Safe(after.Value.Span).Max(y => SpanAt(after.Value.Shape, y)?.Lo ?? double.NegativeInfinity));
			if (x1 <= x0) continue;
			// Room at mid-width between the cuts. Where a cut does not reach mid-width, the
			// stretch's own bound is used.
			var narrow = (after is null ? x1 : SpanAt(after.Value.Shape, width / 2)?.Lo ?? x1) - (before is null ? x0 : SpanAt(before.Value.Shape, width / 2)?.Hi ?? x0);
			if (narrow < narrowest) continue;
			var brakes = new List<Shape>();
			if (before is { } b) brakes.Add(Beyond(b.Shape, b.Shape.Left));
			if (after is { } a) brakes.Add(Beyond(a.Shape, a.Shape.Right));
			// Other shapes count when they have a point on each side of the stretch's inner edges.
			// Their points are shifted so the stretch starts at zero.
			brakes.AddRange(shapes.Where(shape => shape != before?.Shape && shape != after?.Shape && shape.Points.Any(p => p.X > x0) && shape.Points.Any(p => p.X < x1)));
			stretches.Add(new(x0, x1, narrow, brakes.Select(shape => new Shape(shape.Points.Select(p => new Pt(p.X - x0, p.Y)).ToArray(), shape.Clearance)).ToList()));
		}
		// Widest stretch first, so the strongest tags get the most room.
		return stretches.OrderByDescending(stretch => stretch.Size).ToList();
	}

	private readonly record struct Pt(double X, double Y);

	private readonly record struct Box(double X, double Y, double W, double H);

	/// <summary>Where a tag sits within its group: its offset from the group's corner, its line, the tag it sits beside, and the tag and relation it was placed by.</summary>
	private readonly record struct Offset(double Dx, double Dy, int Line, DuctInsideLayoutRole? Beside, DuctInsideLayoutRole? Next, DuctInsideRelation? Relation);

	/// <summary>The tags hanging off one root rule, with their size, alignment, offsets and rank.</summary>
	private sealed class Group(DuctInsideLayoutRole root, IReadOnlyList<DuctInsideLayoutRole> members, double w, double h, Side hAlign, Level vAlign, IReadOnlyDictionary<DuctInsideLayoutRole, Offset> offsets, int rank) {
		public DuctInsideLayoutRole Root { get; } = root;
		public IReadOnlyList<DuctInsideLayoutRole> Members { get; } = members;
		public double W { get; } = w;
		public double H { get; } = h;
		public Side HAlign { get; } = hAlign;
		public Level VAlign { get; } = vAlign;
		public IReadOnlyDictionary<DuctInsideLayoutRole, Offset> Offsets { get; } = offsets;
		public int Rank { get; } = rank;
	}

	/// <summary>An outline to keep clear of, with its clearance and bounds.</summary>
	private sealed class Shape(Pt[] points, double clearance) {
		public Pt[] Points { get; } = points;
		public double Clearance { get; } = clearance;
		public double Left { get; } = points.Min(p => p.X);
		public double Right { get; } = points.Max(p => p.X);
		public double Top { get; } = points.Min(p => p.Y);
		public double Bottom { get; } = points.Max(p => p.Y);
	}

	private sealed record Stretch(double X0, double X1, double Size, List<Shape> Shapes);

	/// <summary>A tag to place, its group or null when it stands alone.</summary>
	private sealed class Item(DuctInsideSolverTag tag, Group? group, int rank) {
		public DuctInsideSolverTag Tag { get; } = tag;
		public DuctInsideLayoutRole Role => Tag.Role;
		public double W => Tag.Width;
		public double H => Tag.Height;
		public Group? Group { get; } = group;
		public int Rank { get; } = rank;
		public Box Ideal { get; set; }
		/// <summary>The row key the tag wants when tags are laid out in rows.</summary>
		public double HomeRow { get; set; }
	}

	/// <summary>
	/// Compared by reference: row copies share entries, and Dy, xs and MakeRoom rely on that.
	/// </summary>
	private sealed class Entry(Item item, Side side) {
		public Item Item { get; } = item;
		public Side Side { get; } = side;
	}

	private sealed record Row(double Key, List<Entry> Entries);

	private sealed record Place(Side Side, double Key, int? I);

	/// <summary>Rows that fit, and whether the tag went to its first choice of place.</summary>
	private sealed record Fit(List<Row> Rows, bool Home);

	private sealed record Part(List<(Item Item, Box Box)> Inside, List<Item> Outside, bool Drawn);

	private enum Level { Top, Middle, Bottom }

	private enum Side { Left, Center, Right }

	private sealed record TagBox(Entry E, double X, double Y, double W, double H);

	private sealed record Placed(Block B, double Y, List<TagBox> Boxes);

	/// <summary>One row of tags, its scale and alignment, with each tag's drop within the row.</summary>
	private sealed class Block {
		public Block(List<Entry> row, double sh, Level align) {
			Row = row;
			Sh = sh;
			Align = align;
			Height = row.Max(e => e.Item.H);
			var owner = new Dictionary<DuctInsideLayoutRole, Item>();
			foreach (var entry in row) {
				var root = entry.Item.Group?.Root ?? entry.Item.Role;
				// Within a row, the strongest tag of each group sets the line the others centre
				// on.
				if (!owner.TryGetValue(root, out var kept) || entry.Item.Rank < kept.Rank) owner[root] = entry.Item;
			}
			foreach (var entry in row) {
				var tag = owner[entry.Item.Group?.Root ?? entry.Item.Role];
				var want = Anchor(align, 0, Height, tag.H) + tag.H / 2;
				// Centres each tag on that tag's centre, clamped into the row. Example: Height 10,
				// Bottom, owner H 6 gives centre 7; a tag with H 4 gets drop 5.
				Dy[entry] = System.Math.Min(System.Math.Max(want - entry.Item.H / 2, 0), Height - entry.Item.H);
			}
		}

		public List<Entry> Row { get; }
		public double Sh { get; }
		public Level Align { get; }
		public double Height { get; }
		public Dictionary<Entry, double> Dy { get; } = [];
		public Dictionary<Entry, double>? Free { get; set; }
		public bool FreeKnown { get; set; }
	}

	private sealed class Space(double length, double width, double inset, double pad, List<Shape> shapes) {
		public int Tried { get; private set; }

		/// <summary>Draws the tags as their rules place them; failing that, lays them out in rows.</summary>
		public Part Solve(IReadOnlyList<DuctInsideSolverTag> tags, IReadOnlyList<DuctInsideRule> rules) {
			if (NudgedDrawing(tags, rules) is { } drawing) return drawing;
			var items = BuildItems(tags, rules, pad);
			SetIdeals(items, inset, inset);
			return RowLayout(items);
		}

		/// <summary>Draws the tags with the gaps shrunk as far as needed: across first, then along as well.</summary>
		private Part? NudgedDrawing(IReadOnlyList<DuctInsideSolverTag> tags, IReadOnlyList<DuctInsideRule> rules) {
			bool Fits(double across, double along) => DrawnAt(tags, rules, across, along, shapes) is not null;
			var across = 1.0;
			var full = DrawnAt(tags, rules, 1, 1, []);
			// Shrink the gap across only if that lowers the number of displaced grouped tags. The
			// target is what a zero gap across achieves, measured without shapes.
			if (full is not { Overlaps: 0 } && DrawnAt(tags, rules, 0, 1, []) is { } tight) {
				if (full is null || full.Value.Overlaps > tight.Overlaps)
					across = Largest(t => DrawnAt(tags, rules, t, 1, []) is { } at && at.Overlaps <= tight.Overlaps, 1);
			}
			if (DrawnAt(tags, rules, across, 1, shapes) is { } whole) return whole.Part;
			// If the tags fit with no gap across, take the largest gap across up to the value
			// chosen above that still fits.
			if (Fits(0, 1)) return DrawnAt(tags, rules, Largest(t => Fits(t, 1), across), 1, shapes)?.Part;
			if (!Fits(0, 0)) return null;
			// As a last resort, shrink the gap along as little as needed with no gap across, then
			// grow the gap across again at that setting.
			var along = Largest(t => Fits(0, t), 1);
			return DrawnAt(tags, rules, Largest(t => Fits(t, along), across), along, shapes)?.Part;
		}

		/// <summary>The drawing with the gaps scaled across and along, and how many grouped tags had to leave their place; null where one did not fit at all.</summary>
		private (Part Part, int Overlaps)? DrawnAt(IReadOnlyList<DuctInsideSolverTag> tags, IReadOnlyList<DuctInsideRule> rules, double across, double along, List<Shape> blockers) {
			Tried++;
			// A fresh space is used for each probe, so probes run without shapes do not see them.
			// Tried still counts every probe here.
			var space = new Space(length, width, inset, pad, blockers);
			// The pad for LeftOf and RightOf scales with along; the gap for Above and Below scales
			// with across.
			var items = BuildItems(tags, rules, pad * along, pad * across);
			space.SetIdeals(items, inset * across, inset * along);
			return space.DrawnLayout(items, across, along);
		}

		/// <summary>The largest value up to <paramref name="hi" /> the test passes, found by halving ten times.</summary>
		private static double Largest(Func<double, bool> fits, double hi) {
			// Ten halvings step to hi/1024. Zero is returned without being tested, so callers
			// check fits(0) first.
			if (fits(hi)) return hi;
			double lo = 0;
			for (var i = 0; i < 10; i++) {
				var mid = (lo + hi) / 2;
				if (fits(mid)) lo = mid;
				else hi = mid;
			}
			return lo;
		}

		/// <summary>Where every tag wants to go, from its group.</summary>
		private void SetIdeals(List<Item> items, double wallGap, double endGap) {
			foreach (var item in items) {
				if (item.Group is not { } group) {
					item.Ideal = new(endGap, wallGap, item.W, item.H);
					continue;
				}
				var o = group.Offsets[item.Role];
				item.Ideal = new(Anchor(group.HAlign, endGap, length - endGap, group.W) + o.Dx, Anchor(group.VAlign, wallGap, width - wallGap, group.H) + o.Dy, item.W, item.H);
			}
		}

		/// <summary>Places every tag at the nearest free spot to where it wants to go, following the tag it was placed by; null when one does not fit.</summary>
		private (Part Part, int Overlaps)? DrawnLayout(List<Item> items, double across, double along) {
			var at = new Dictionary<Item, Box>();
			var overlaps = 0;
			var grouped = items.Where(item => item.Group != null).ToDictionary(item => item.Role);
			foreach (var item in items) {
				var ideal = item.Ideal;
				if (item.Group != null) {
					var offset = item.Group.Offsets[item.Role];
					// A grouped tag shifts by however far the tag it was placed by moved, so the
					// group stays together. This only applies when that tag was placed earlier.
					if (offset.Next is { } next && grouped.TryGetValue(next, out var after) && at.TryGetValue(after, out var within)) ideal = ideal with {
						X = ideal.X + within.X - after.Ideal.X,
						Y = ideal.Y + within.Y - after.Ideal.Y,
					};
				}
				Box? end = null;
				foreach (var costOf in SlidesOf(item, ideal)) {
					end = NearestFree(ideal, at.Values, costOf, across, along);
					if (end != null) break;
				}
				if (end is not { } placed) return null;
				// Counts grouped tags that left their shifted ideal. NudgedDrawing uses this count
				// to compare gap settings.
				if (item.Group != null && (System.Math.Abs(placed.X - ideal.X) > Eps || System.Math.Abs(placed.Y - ideal.Y) > Eps)) overlaps++;
				at[item] = placed;
			}
			return (new Part(items.Select(item => (item, at[item])).ToList(), [], true), overlaps);
		}

		/// <summary>The ways a tag may be moved off its spot, first choice first: a grouped tag first away from the tag it was placed by, then to the nearest spot.</summary>
		private static IEnumerable<Func<double, double, double[]?>> SlidesOf(Item item, Box start) {
			if (item.Group is not { } group) {
				// Loose tags take the highest free spot, then the leftmost.
				yield return (x, y) => [y, x];
				yield break;
			}
			// Cost is compared left to right: distance moved, then vertical move, then higher
			// first, then further left.
			Func<double, double, double[]?> nearest = (x, y) => [System.Math.Abs(x - start.X) + System.Math.Abs(y - start.Y), System.Math.Abs(y - start.Y), y, x];
			if (group.Offsets[item.Role].Relation is { } relation) {
				var sideways = relation is DuctInsideRelation.RightOf or DuctInsideRelation.LeftOf;
				var forward = relation is DuctInsideRelation.RightOf or DuctInsideRelation.Below ? 1 : -1;
				// Zero means the tag may move either way across, for middle-aligned groups.
				var open = sideways ? group.VAlign switch { Level.Top => 1, Level.Bottom => -1, _ => 0 } : group.HAlign switch { Side.Left => 1, Side.Right => -1, _ => 0 };
				yield return (x, y) => {
					var (along, across) = sideways ? (x - start.X, y - start.Y) : (y - start.Y, x - start.X);
					// A move back toward the tag it was placed by, or toward the group's aligned
					// edge, is not allowed (null).
					return along * forward < -Eps || across * open < -Eps ? null : new[] { System.Math.Abs(across), System.Math.Abs(along), y, x };
				};
			}
			yield return nearest;
		}

		/// <summary>The cheapest spot that keeps the gaps to the placed boxes and the clearances to the shapes, tried at every edge those set.</summary>
		private Box? NearestFree(Box start, IEnumerable<Box> boxes, Func<double, double, double[]?> costOf, double across, double along) {
			var (w, h) = (start.W, start.H);
			var (wallGap, endGap) = (pad * across, pad * along);
			var top = inset * across;
			var bottom = width - inset * across - h;
			var left = inset * along;
			var right = length - inset * along - w;
			// Only heights that touch a wall, a placed box or a shape vertex, each with its gap,
			// are tried. The search is finite and can miss spots between them.
			var ys = new List<double> { start.Y, top, bottom };
			foreach (var box in boxes) ys.AddRange([box.Y + box.H + wallGap, box.Y - wallGap - h]);
			foreach (var shape in shapes) foreach (var point in shape.Points) ys.AddRange([point.Y + shape.Clearance * across, point.Y - shape.Clearance * across - h]);
			Box? best = null;
			double[]? bestCost = null;
			foreach (var y in ys) {
				if (y < top - Eps || y > bottom + Eps) continue;
				var spans = new List<(double Lo, double Hi)>();
				foreach (var box in boxes) if (box.Y < y + h + wallGap - Eps && y < box.Y + box.H + wallGap - Eps) spans.Add((box.X - endGap - w, box.X + box.W + endGap));
				foreach (var shape in shapes) {
					var (rise, reach) = (shape.Clearance * across, shape.Clearance * along);
					if (SpanIn(shape.Points, y - rise + Eps, y + h + rise - Eps, true) is { } there) spans.Add((there.Lo - reach - w, there.Hi + reach));
				}
				var xs = new List<double> { System.Math.Min(System.Math.Max(start.X, left), right), left, right };
				foreach (var (lo, hi) in spans) xs.AddRange([lo, hi]);
				foreach (var x in xs) {
					// Ends of a blocked span are allowed. A candidate strictly inside any span is
					// not.
					if (x < left - Eps || x > right + Eps || spans.Any(s => x > s.Lo + Eps && x < s.Hi - Eps)) continue;
					var cost = costOf(x, y);
					if (cost == null) continue;
					if (bestCost is null || Before(cost, bestCost)) {
						bestCost = cost;
						best = new Box(x, y, w, h);
					}
				}
			}
			return best;
		}

		private static bool Before(double[] a, double[] b) {
			// Compares costs in order, treating values within Eps as equal. A tie returns false,
			// so the first spot found is kept.
			for (var i = 0; i < a.Length; i++) if (System.Math.Abs(a[i] - b[i]) > Eps) return a[i] < b[i];
			return false;
		}

		/// <summary>Lays the tags out in rows, making room where a tag does not fit, and keeps out those that cannot go in.</summary>
		private Part RowLayout(List<Item> items) {
			var homeRows = DrawnRows(items);
			foreach (var item in items) item.HomeRow = homeRows[item];
			var rows = new List<Row>();
			var outside = new List<Item>();
			foreach (var item in items) {
				var first = FirstFit(item, rows);
				// A fit away from the tag's first choice is traded for making room at home if
				// possible. Otherwise the first fit is used, and only after that does the tag make
				// room anywhere.
				var fit = (first is { Home: false } ? MakeRoom(item, rows, true) : null) ?? first ?? MakeRoom(item, rows, false);
				if (fit is not null) rows = fit.Rows;
				else outside.Add(item);
			}
			if (rows.Count == 0) return new([], outside, false);
			var lists = rows.Select(row => row.Entries).ToList();
			var boxes = StackRows(lists, RowScales(lists)!, false) ?? throw new InvalidOperationException("Duct-inside rows passed the fit check but could not be stacked.");
			return new(boxes.Select(t => (t.E.Item, new Box(t.X, t.Y, t.W, t.H))).ToList(), outside, false);
		}

		/// <summary>The row key each tag wants: its group's lines in order, in a band by the group's level; loose tags at zero.</summary>
		private static Dictionary<Item, double> DrawnRows(List<Item> items) {
			var rows = new Dictionary<Item, double>();
			foreach (var byGroup in items.GroupBy(item => item.Group)) {
				var group = byGroup.Key;
				if (group is null) {
					foreach (var item in byGroup) rows[item] = 0;
					continue;
				}
				var lines = byGroup.GroupBy(item => group.Offsets[item.Role].Line).OrderBy(line => line.Key).ToList();
				// Lines get consecutive keys: top groups start at the band, bottom groups end at
				// it, middle groups are centred on it. Example: 3 lines, bottom-aligned, give 198,
				// 199, 200.
				var first = group.VAlign switch { Level.Top => 0.0, Level.Bottom => 1 - lines.Count, _ => (1 - lines.Count) / 2.0 };
				var band = group.VAlign switch { Level.Top => 0, Level.Middle => 100, _ => 200 };
				for (var i = 0; i < lines.Count; i++)
					foreach (var item in lines[i]) rows[item] = band + first + i;
			}
			return rows;
		}

		/// <summary>The places a tag may go, nearest to its home row first, on its own side and then the other.</summary>
		private static List<Place> PlacesFor(Item item, List<Row> rows) {
			var side = SideOf(item);
			Side[] sides = side == Side.Center ? [side] : [side, side == Side.Left ? Side.Right : Side.Left];
			var beside = item.Group?.Offsets[item.Role].Beside;
			// A tag placed beside another follows that tag's row when it is already placed;
			// otherwise it uses its home row.
			var anchor = beside is { } other ? rows.FindIndex(row => row.Entries.Any(e => e.Item.Role == other && e.Item.Group == item.Group)) : -1;
			var key = anchor >= 0 ? rows[anchor].Key : item.HomeRow;
			var below = rows.Count(row => row.Key < key);
			// The index of the row with the key, or a half index between rows. Example: keys 0 and
			// 2 with key 1 give 0.5.
			double home = below < rows.Count && rows[below].Key == key ? below : below - 0.5;
			var options = rows.Select((row, i) => (I: (int?)i, row.Key, Order: (double)i)).ToList();
			if (home % 1 != 0) options.Add((null, key, home));
			for (var k = 0; k <= rows.Count; k++) {
				var lo = k > 0 ? rows[k - 1].Key : double.NegativeInfinity;
				var hi = k < rows.Count ? rows[k].Key : double.PositiveInfinity;
				// A new row goes in every gap that does not hold the key, at its midpoint, or one
				// step past the outer rows.
				if (!(lo < key) || !(key < hi)) options.Add((null, double.IsNegativeInfinity(lo) ? hi - 1 : double.IsPositiveInfinity(hi) ? lo + 1 : (lo + hi) / 2, k - 0.5));
			}
			// Nearest to home first. At equal distance existing rows come before new ones, then
			// the lower row.
			var sorted = options.OrderBy(o => System.Math.Abs(o.Order - home)).ThenBy(o => o.I is null).ThenByDescending(o => o.Order).ToList();
			return sides.SelectMany(s => sorted.Select(o => new Place(s, o.Key, o.I))).ToList();
		}

		private static List<Row> PutAt(Item item, List<Row> rows, Place place) {
			// Rows and their lists are copied so the caller's layout is unchanged. Entries are
			// shared.
			var copy = rows.Select(row => new Row(row.Key, row.Entries.ToList())).ToList();
			var entry = new Entry(item, place.Side);
			if (place.I is { } i) copy[i].Entries.Add(entry);
			else copy.Add(new Row(place.Key, [entry]));
			return copy.OrderBy(row => row.Key).ToList();
		}

		private Fit? FirstFit(Item item, List<Row> rows, Func<Place, int, bool>? skip = null) {
			var places = PlacesFor(item, rows);
			for (var i = 0; i < places.Count; i++) {
				if (skip != null && skip(places[i], i)) continue;
				var tried = PutAt(item, rows, places[i]);
				Tried++;
				// Home is true only when the very first place fits. A skipped first place means no
				// later fit counts as home.
				if (RowsFit(tried)) return new(tried, i == 0);
			}
			return null;
		}

		/// <summary>Takes out one weaker tag after another to fit the tag, then puts the taken one back elsewhere.</summary>
		private Fit? MakeRoom(Item item, List<Row> rows, bool home) {
			// Weakest tags are tried first. When aiming for home, tags of the item's own group are
			// never moved.
			var movable = rows.SelectMany(row => row.Entries).Where(e => !home || item.Group == null || e.Item.Group != item.Group).OrderByDescending(e => e.Item.Rank).ToList();
			var onlyHome = home ? new Func<Place, int, bool>((_, i) => i != 0) : null;
			foreach (var entry in movable) {
				bool OffSide(Place place) => home && place.Side != SideOf(entry.Item);
				var without = rows.Select(row => new Row(row.Key, row.Entries.Where(e => e != entry).ToList())).Where(row => row.Entries.Count > 0).ToList();
				if (FirstFit(item, without, onlyHome) is not { } placed) continue;
				// The displaced tag is first put back anywhere after the item. Failing that, it is
				// seated elsewhere first and the item tried again. When aiming for home it keeps
				// its own side.
				if (FirstFit(entry.Item, placed.Rows, (place, _) => OffSide(place)) is { } moved) return moved;
				var seat = rows.First(row => row.Entries.Contains(entry)).Key;
				if (FirstFit(entry.Item, without, (place, _) => OffSide(place) || (place.Side == entry.Side && place.Key == seat)) is { } reseated && FirstFit(item, reseated.Rows, onlyHome) is { } fit) return fit;
			}
			return null;
		}

		/// <summary>How far each row's gaps may be shrunk for its tags to fit the length; null when a row's tags are longer than it.</summary>
		private double[]? RowScales(List<List<Entry>> lists) {
			var scales = new double[lists.Count];
			for (var i = 0; i < lists.Count; i++) {
				var used = lists[i].Sum(e => e.Item.W);
				if (used > length + Eps) return null;
				var gaps = (lists[i].Count - 1) * pad + 2 * inset;
				// Gaps and insets shrink until the widths fit the length, never past their full
				// size. Example: length 100, widths 40 and 40, pad 10, inset 10 give (100-80)/30,
				// about 0.67.
				scales[i] = gaps > 0 ? System.Math.Min(1, (length - used) / gaps) : 1;
			}
			return scales;
		}

		private bool RowsFit(List<Row> rows) {
			var lists = rows.Select(row => row.Entries).ToList();
			var scales = RowScales(lists);
			return scales != null && StackRows(lists, scales, true) != null;
		}

		/// <summary>Where each tag of a row starts along the length: left ones from the start, right ones from the end, centred ones between, all stepping over the holes.</summary>
		private static Dictionary<Entry, double> PackRow(List<Entry> entries, double x0, double x1, double gap, List<(double Lo, double Hi)> holes, bool drawn) {
			double Forward(double x, double w) {
				foreach (var (lo, hi) in holes)
					if (lo < x + w && x < hi) x = hi;
				return x;
			}
			double Backward(double x, double w) {
				for (var i = holes.Count - 1; i >= 0; i--)
					if (holes[i].Lo < x && x - w < holes[i].Hi) x = holes[i].Lo;
				return x;
			}
			List<Entry> Along(Side side) => entries.Where(e => e.Side == side).OrderBy(e => BlockX(e.Item)).ThenBy(e => BlockRank(e.Item)).ThenBy(e => e.Item.Ideal.X).ThenBy(e => e.Item.Ideal.Y).ThenBy(e => e.Item.Rank).ToList();
			double DrawnGap(Entry a, Entry z) => !drawn || a.Item.Group == null || a.Item.Group != z.Item.Group ? double.NegativeInfinity : z.Item.Ideal.X - a.Item.Ideal.X - a.Item.W;
			var xs = new Dictionary<Entry, double>();
			var left = Along(Side.Left);
			var x = x0;
			for (var i = 0; i < left.Count; i++) {
				if (i > 0) x = System.Math.Max(x, xs[left[i - 1]] + left[i - 1].Item.W + DrawnGap(left[i - 1], left[i]));
				x = Forward(x, left[i].Item.W);
				xs[left[i]] = x;
				x += left[i].Item.W + gap;
			}
			var leftEnd = left.Count > 0 ? x : x0;
			var right = Along(Side.Right);
			// Starts one gap past x1, so the first right tag ends at x1.
			var end = x1 + gap;
			for (var i = right.Count - 1; i >= 0; i--) {
				var entry = right[i];
				// A missing drawn gap is negative infinity, so the subtraction gives positive
				// infinity and sets no limit.
				end = System.Math.Min(end - gap, i < right.Count - 1 ? xs[right[i + 1]] - DrawnGap(entry, right[i + 1]) : double.PositiveInfinity);
				end = Backward(end, entry.Item.W) - entry.Item.W;
				xs[entry] = end;
			}
			var rightEnd = right.Count > 0 ? end - gap : x1;
			var center = Along(Side.Center);
			var span = center.Sum(e => e.Item.W) + gap * System.Math.Max(0, center.Count - 1);
			// The centred run is kept between the left and right runs. Overlap left over is caught
			// by PackAlong.
			var at = System.Math.Min(System.Math.Max((x0 + x1 - span) / 2, leftEnd), rightEnd - span);
			foreach (var entry in center) {
				at = Forward(at, entry.Item.W);
				xs[entry] = at;
				at += entry.Item.W + gap;
			}
			return xs;
		}

		/// <summary>Stacks the rows across the width; with <paramref name="onlyFit" /> it only says whether they fit.</summary>
		private List<TagBox>? StackRows(List<List<Entry>> rows, double[] scales, bool onlyFit) {
			var k = rows.Count;
			var blocks = rows.Select((row, r) => new Block(row, scales[r], k == 1 ? LevelOf(row[0].Item) : r == 0 ? Level.Top : r == k - 1 ? Level.Bottom : Level.Middle)).ToList();
			// The rows must fit with no insets or gaps across, or stacking fails.
			if (FromTop(blocks, 0) == null) return null;
			if (onlyFit) return [];
			var sv = Largest(scale => FromTop(blocks, scale) != null, 1);
			var up = FromTop(blocks, sv)!;
			var down = new Placed[k];
			for (var r = k - 1; r >= 0; r--) {
				var block = blocks[r];
				// Each row starts as low as it can go, but not below the row under it. It then
				// moves up past shapes and lower boxes.
				var y = System.Math.Min(width - inset * sv - block.Height, r < k - 1 ? down[r + 1].Y : double.PositiveInfinity);
				List<TagBox>? boxes = null;
				for (var tries = 0; tries < 50 && y >= up[r].Y - Eps; tries++) {
					var at = y;
					boxes = PackAt(block, at, sv);
					if (boxes == null) {
						var tops = Crossing(block, at, sv).Select(c => c.Shape.Top - c.Shape.Clearance * sv - block.Height).Where(v => v < at - Eps).ToList();
						if (tops.Count == 0) break;
						var next = tops.Append(up[r].Y).Max();
						if (next >= at - Eps) break;
						y = Slide(block, at, next, sv);
					} else {
						var clear = at;
						foreach (var box in boxes)
							for (var lower = r + 1; lower < k; lower++)
								foreach (var other in down[lower].Boxes)
									if (Meet(other, box)) clear = System.Math.Min(clear, other.Y - pad * sv - box.H - block.Dy[box.E]);
						if (clear >= at - Eps) break;
						y = clear;
						boxes = null;
					}
				}
				// A row that could not find a lower spot, or would sit above its top-packed
				// height, keeps its top-packed place.
				down[r] = boxes != null && y >= up[r].Y - Eps ? new Placed(block, y, boxes) : up[r];
			}
			List<Placed>? Direct(bool mid) {
				var direct = new List<Placed>();
				for (var r = 0; r < k; r++) {
					var block = blocks[r];
					// Top rows take the top-packed height, bottom rows the bottom-packed one,
					// middle rows the midpoint or the top.
					var y = block.Align == Level.Top ? up[r].Y : block.Align == Level.Bottom ? down[r].Y : mid ? (up[r].Y + down[r].Y) / 2 : up[r].Y;
					if (y == up[r].Y) direct.Add(up[r]);
					else if (y == down[r].Y) direct.Add(down[r]);
					else if (PackAt(block, y, sv) is { } boxes) direct.Add(new(block, y, boxes));
					else return null;
				}
				for (var i = 0; i < k; i++)
					foreach (var a in direct[i].Boxes)
						for (var j = i + 1; j < k; j++)
							foreach (var b in direct[j].Boxes)
								if (Meet(b, a) && b.Y < a.Y + a.H + pad * sv - Eps && a.Y < b.Y + b.H + pad * sv - Eps) return null;
				return direct;
			}
			// Middle rows centred are preferred, then at the top, then the plain top-packed
			// layout.
			return (Direct(true) ?? Direct(false) ?? up).SelectMany(p => p.Boxes).ToList();
		}

		/// <summary>Places the rows from the top down, each as high as it fits; null when they do not fit the width.</summary>
		private List<Placed>? FromTop(List<Block> blocks, double scale) {
			var placed = new List<Placed>();
			foreach (var block in blocks) {
				// Starts at the previous row's top, not its bottom. Overlapping boxes then push
				// the row down.
				var y = System.Math.Max(inset * scale, placed.Count > 0 ? placed[^1].Y : double.NegativeInfinity);
				List<TagBox>? boxes = null;
				for (var tries = 0; tries < 50 && y + block.Height <= width + Eps; tries++) {
					var at = y;
					boxes = PackAt(block, at, scale);
					if (boxes == null) {
						// Blocked by shapes: jump to just below the nearest one, but no lower than
						// the lowest height that still fits.
						var bottoms = Crossing(block, at, scale).Select(c => c.Shape.Bottom + c.Shape.Clearance * scale).Where(v => v > at + Eps).ToList();
						if (bottoms.Count == 0) break;
						var next = bottoms.Append(width - inset * scale - block.Height).Min();
						if (next <= at + Eps) break;
						y = Slide(block, at, next, scale);
					} else {
						var clear = at;
						foreach (var box in boxes)
							foreach (var above in placed)
								foreach (var other in above.Boxes)
									if (Meet(other, box)) clear = System.Math.Max(clear, other.Y + other.H + pad * scale - block.Dy[box.E]);
						if (clear <= at + Eps) break;
						y = clear;
						boxes = null;
					}
				}
				if (boxes == null) return null;
				placed.Add(new(block, y, boxes));
			}
			// The lowest box plus the inset must fit the width. With no boxes the check uses zero.
			return placed.SelectMany(p => p.Boxes).Select(t => t.Y + t.H).DefaultIfEmpty(0).Max() + inset * scale <= width + Eps ? placed : null;
		}

		/// <summary>
		/// Overlap along the length only. Touching edges do not meet.
		/// </summary>
		private static bool Meet(TagBox a, TagBox b) => a.X < b.X + b.W - Eps && b.X < a.X + a.W - Eps;

		/// <summary>The shapes reaching into a row set at this height, with the span each covers along the length.</summary>
		private List<(Shape Shape, double Lo, double Hi)> Crossing(Block block, double y, double scale) {
			var crossing = new List<(Shape Shape, double Lo, double Hi)>();
			foreach (var shape in shapes) {
				var rise = shape.Clearance * scale;
				if (SpanIn(shape.Points, y - rise + Eps, y + block.Height + rise - Eps, true) is { } span && span.Hi > 0 && span.Lo < length) crossing.Add((shape, span.Lo, span.Hi));
			}
			return crossing;
		}

		/// <summary>The row's boxes at this height; null when its tags do not fit between the shapes there.</summary>
		private List<TagBox>? PackAt(Block block, double y, double scale) {
			// Holes widen by the clearance at the row's own scale along. The band across uses the
			// stacking scale.
			var holes = Crossing(block, y, scale).Select(c => (Lo: c.Lo - c.Shape.Clearance * block.Sh, Hi: c.Hi + c.Shape.Clearance * block.Sh)).OrderBy(h => h.Lo).ToList();
			Dictionary<Entry, double>? xs;
			if (holes.Count > 0) xs = PackAlong(block, holes);
			else {
				// A separate flag is needed because a cached null, meaning no fit, is a valid
				// answer.
				if (!block.FreeKnown) {
					block.Free = PackAlong(block, holes);
					block.FreeKnown = true;
				}
				xs = block.Free;
			}
			return xs?.Select(p => new TagBox(p.Key, p.Value, y + block.Dy[p.Key], p.Key.Item.W, p.Key.Item.H)).ToList();
		}

		/// <summary>Packs the row along the length, keeping group gaps if it can; null when the tags overlap or run out of the length.</summary>
		private Dictionary<Entry, double>? PackAlong(Block block, List<(double Lo, double Hi)> holes) {
			var x0 = inset * block.Sh;
			var x1 = length - inset * block.Sh;
			var gap = pad * block.Sh;
			// Drawn group gaps are tried first, then plain gaps.
			foreach (var drawn in new[] { true, false }) {
				var xs = PackRow(block.Row, x0, x1, gap, holes, drawn);
				var spans = block.Row.Select(e => (X: xs[e], W: e.Item.W)).OrderBy(t => t.X).ToList();
				var fits = true;
				for (var i = 0; i < spans.Count && fits; i++)
					fits = spans[i].X >= x0 - Eps && spans[i].X + spans[i].W <= x1 + Eps && (i == 0 || spans[i - 1].X + spans[i - 1].W + gap <= spans[i].X + Eps);
				if (fits) return xs;
			}
			return null;
		}

		/// <summary>The height nearest <paramref name="from" /> on the way to <paramref name="to" /> where the row fits.</summary>
		private double Slide(Block block, double from, double to, double scale) {
			if (PackAt(block, to, scale) == null) {
				var last = from;
				double? hit = null;
				// Scans 31 evenly spaced heights for the first one where the row fits. If none
				// does, it returns to.
				for (var i = 1; i < 32 && hit == null; i++) {
					var y = from + (to - from) * i / 32;
					if (PackAt(block, y, scale) != null) hit = y;
					else last = y;
				}
				if (hit is not { } found) return to;
				(from, to) = (last, found);
			}
			var back = to + System.Math.Sign(from - to) * 0.05;
			// Backs off 0.05 toward from and bisects 8 times for the fitting height nearest from.
			if (System.Math.Abs(to - from) <= 0.05 || PackAt(block, back, scale) == null) return to;
			to = back;
			for (var i = 0; i < 8; i++) {
				var mid = (from + to) / 2;
				if (PackAt(block, mid, scale) != null) to = mid;
				else from = mid;
			}
			return to;
		}

		/// <summary>
		/// Sorts a group's tags together by the group's left edge.
		/// </summary>
		private static double BlockX(Item item) => item.Group is not { } group ? item.Ideal.X : item.Ideal.X - group.Offsets[item.Role].Dx;

		private static int BlockRank(Item item) => item.Group?.Rank ?? item.Rank;
	}
}
