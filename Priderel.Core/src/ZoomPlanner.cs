using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Priderel.Core;

/// <summary>Plans the lead-in, the ramp and the hold of every automatic zoom
/// from the activity log and the recording's seam timeline.</summary>
/// <remarks>A zoom glides in before a click, stays while its result is
/// readable and glides back. Clicks close in time join one zoom, unless a seam
/// lies between them; a zoom that would begin before a seam it follows starts
/// at that seam and ends at the first seam after its last click. Typing after
/// a click is part of that click: its hold lasts until the typing stops. Every
/// decision is a pure function of the log, so the same input and the same
/// density give the same blocks every time.</remarks>
public static class ZoomPlanner {
	/// <summary>Seconds between clicks that share one zoom.</summary>
	public const double ClusterGap = 3.0;

	/// <summary>A key this soon after a click's last press starts the typing
	/// that belongs to it.</summary>
	public const double TypingAfterClick = 1.5;

	/// <summary>Keys after a click count as its typing while the gap between
	/// neighbours is at most this and the run is at least
	/// <see cref="BurstMinKeys"/> long: a stray press never extends a zoom.</summary>
	public const double BurstGap = 1.5;
	public const int BurstMinKeys = 3;

	/// <summary>Lead-in before the first click of a zoom.</summary>
	public const double LeadBeforeClick = 0.2;

	/// <summary>Attention after a click: enough to read what the click did.</summary>
	public const double HoldAfterClick = 2.0;

	/// <summary>What follows typing, since what is typed is what gets read.</summary>
	public const double HoldAfterTyping = 1.0;

	/// <summary>Shortest hold, so nothing flashes by.</summary>
	public const double MinHold = 1.0;

	/// <summary>Holds this close together become one zoom held throughout,
	/// when all their clicks fit one shot.</summary>
	public const double MergeGap = 2.5;

	/// <summary>A click this close to the recording's end gets no zoom.</summary>
	public const double IgnoreTail = 1.0;

	/// <summary>Zooms closer together than this pan from one to the next
	/// instead of zooming out between them; with <see cref="Density.Some"/> a
	/// lone click at least this far from every other zoom gets one of its own.</summary>
	public const double LoneDistance = 4.0;

	/// <summary>A scroll run longer than this that starts during a hold ends
	/// the hold this long after the run starts, so the zoom does not stay on a
	/// page that scrolled away.</summary>
	public const double ScrollLongest = 2.0;

	/// <summary>A scroll that shortly follows the last one continues its run:
	/// wheel clicks arrive milliseconds apart, and the run, not each click, is
	/// what decides whether it is long.</summary>
	public const double ScrollRunGap = 0.3;

	/// <summary>Margin kept around the clicks of a shot, as a part of the
	/// visible width and height on each side.</summary>
	public const double Padding = 0.08;

	/// <summary>Shortest zoom block, in seconds.</summary>
	public const double MinBlock = 0.5;

	/// <summary>How readily clicks are zoomed on: <c>few</c> only on groups of
	/// clicks, double clicks and clicks followed by typing; <c>some</c> also on
	/// a lone click far from every other zoom; <c>many</c> on every click.</summary>
	public enum Density { Few, Some, Many }

	public static string Raw(Density d) => d switch {
		Density.Some => "some",
		Density.Many => "many",
		_ => "few"
	};

	/// <summary>
	/// Parses what Raw writes. Any other string gives null.
	/// </summary>
	public static Density? ParseDensity(string s) => s switch {
		"few" => Density.Few,
		"some" => Density.Some,
		"many" => Density.Many,
		_ => null
	};

	public static string LabelKey(Density d) => d switch {
		Density.Some => "Keskmine",
		Density.Many => "Palju",
		_ => "Vähe"
	};

	/// <summary>Why a log could not be read.</summary>
	public sealed class InputException(string reason, string? mode = null) : Exception(reason) {
		public string Reason { get; } = reason;

		public string? Mode { get; } = mode;
	}

	/// <summary>A click at its place in the recording, with its position as a
	/// part of the captured area and how many presses it was.</summary>
	public readonly record struct Click(double T, double X, double Y, int Count = 1);

	/// <summary>The log's events read into the shape the planner reads.</summary>
	public sealed class Input {
		public double Duration { get; init; }

		public int SkippedClicks { get; set; }

		public int ResizedClicks { get; set; }

		public List<Click> Clicks { get; init; } = [];

		public List<double> Keys { get; init; } = [];

		public List<double> Scrolls { get; init; } = [];

		public List<double> Seams { get; init; } = [];
	}

	private sealed class Proto {
		public List<Click> Clicks = [];
		public double? TypingEnd;
		public double Start;
		public double HoldEnd;
		public double End;
		public double Level = ZoomPolicy.DefaultLevel;
		public ZPoint Centre = new(0.5, 0.5);
		public bool Pan;

		public double First => Clicks.Count > 0 ? Clicks[0].T : 0.0;

		public double Last => Clicks.Count > 0 ? Clicks[^1].T : 0.0;

		public Proto Copy() => new() {
			Clicks = [.. Clicks],
			TypingEnd = TypingEnd,
			Start = Start,
			HoldEnd = HoldEnd,
			End = End,
			Level = Level,
			Centre = Centre,
			Pan = Pan
		};
	}

	/// <summary>The log's events read into the shape the planner reads: every
	/// left click that landed on the captured area, every key worth zooming
	/// on, and every scroll, each at its place in the recording, since a
	/// gesture inside a removed part has no place in the output.</summary>
	public static Input FromLog(ActivityLog.ReadResult log, ActivityTimeline timeline, double duration) {
		if (!log.Usable || log.Header is not ActivityLog.Header header) {
			throw new InputException("unreadableLog");
		}
		if (header.Geometry.Mode is not ("display" or "area" or "window")) {
			throw new InputException("unsupportedMode", header.Geometry.Mode);
		}

		// Null means the moment lies in a removed part, so the gesture is left out.
		double? File(int t) => timeline.RecordingSeconds(t, header);

		var input = new Input { Duration = duration, Seams = timeline.Seams() };
		// Whether the captured area is still the one the recording started
		// with, and whether a captured window has changed its size since.
		bool sameGeometry = true;
		bool resized = false;
		ActivityRect rect = header.Geometry.Rect;
		foreach (var e in log.Events) {
			switch (e) {
				case ActivityLog.GeometryChange change: {
					var g = change.G;
					if (header.Geometry.Mode == "window") {
						// Window size is compared with the size at the start, with 1 unit of
						// tolerance each way.
						resized = Math.Abs(g.Rect.W - rect.W) > 1.0 || Math.Abs(g.Rect.H - rect.H) > 1.0;
						sameGeometry = g.Mode == header.Geometry.Mode && g.Window == header.Geometry.Window && !resized;
					} else {
						sameGeometry = g.Mode == header.Geometry.Mode && g.Rect == header.Geometry.Rect && g.Display == header.Geometry.Display;
					}
					break;
				}
				case ActivityLog.Down down: {
					// Only button 0 clicks that are not flagged Own are kept.
					bool leftOwn = down.B == 0 && !down.Own;
					if (leftOwn && sameGeometry && File(down.T) is { } t) {
						input.Clicks.Add(new Click(
							t,
							Math.Min(1.0, Math.Max(0.0, down.X / 65535.0)),
							Math.Min(1.0, Math.Max(0.0, down.Y / 65535.0)),
							Math.Max(1, down.N)));
					} else {
						input.SkippedClicks++;
						// Resized clicks are also counted among the skipped ones.
						if (leftOwn && resized) input.ResizedClicks++;
					}
					break;
				}
				case ActivityLog.Key key: {
					if (key.Class is ActivityLog.KeyClass.Char or ActivityLog.KeyClass.Ret or ActivityLog.KeyClass.Back
						&& File(key.T) is { } t) {
						input.Keys.Add(t);
					}
					break;
				}
				case ActivityLog.Scroll scroll: {
					if (File(scroll.T) is { } t) {
						input.Scrolls.Add(t);
					}
					break;
				}
			}
		}
		return input;
	}

	/// <summary>Turns the input into zoom blocks at the given density, never
	/// deeper than <paramref name="maxLevel"/>.</summary>
	public static List<ZoomBlock> Plan(Input input, Density density = Density.Few, double level = ZoomPolicy.DefaultLevel, double maxLevel = ZoomPolicy.MaxLevel, double ramp = ZoomCamera.DefaultRamp) {
		double dur = input.Duration;
		if (!double.IsFinite(dur) || dur <= 0.0) {
			return [];
		}
		// Seams at zero, at the end or outside the recording are ignored.
		var seams = input.Seams.Where(s => s > 0.0 && s < dur).OrderBy(s => s).ToList();
		double target = Math.Min(Math.Max(1.0, level), maxLevel);
		// Levels run deepest first, so the first one that fits is the deepest. The 1e-9 keeps a
		// level equal to the target despite rounding.
		var steps = ZoomPolicy.Levels.Where(l => l <= target + 1e-9).OrderByDescending(l => l).ToList();
		// Clicks within IgnoreTail of the end are dropped here.
		var clicks = input.Clicks
			.Where(c => double.IsFinite(c.T) && c.T >= 0.0 && c.T < dur - IgnoreTail)
			.OrderBy(c => c.T)
			.ToList();

		// A seam exactly at b counts as crossed.
		bool crosses(double a, double b) => seams.Any(s => s > a && s <= b);
		// Unlike crosses, a seam within 1e-9 of either end does not count, so a zoom that starts
		// or ends at a seam can still merge.
		bool splits(double a, double b) => seams.Any(s => s > a + 1e-9 && s < b - 1e-9);

		// The deepest level at which all the clicks fit the shot with their
		// margin, and the centre of that shot.
		(double Level, ZPoint Centre)? fit(IReadOnlyList<Click> cs) {
			if (cs.Count == 0) return null;
			double minX = cs.Min(c => c.X);
			double maxX = cs.Max(c => c.X);
			double minY = cs.Min(c => c.Y);
			double maxY = cs.Max(c => c.Y);
			foreach (double l in steps) {
				// At level l the shot shows 1/l of the width. Example: at level 2, clicks spread
				// over 0.3 plus 0.16 of padding take 0.46, which is within 0.5, so they fit.
				if (maxX - minX + 2 * Padding <= 1.0 / l + 1e-9 && maxY - minY + 2 * Padding <= 1.0 / l + 1e-9) {
					return (l, ZoomCamera.ClampCentre(new ZPoint((minX + maxX) / 2.0, (minY + maxY) / 2.0), l));
				}
			}
			return null;
		}

		var clusters = new List<List<Click>>();
		foreach (var c in clicks) {
			if (clusters.Count > 0) {
				var prev = clusters[^1][^1];
				if (c.T - prev.T <= ClusterGap && !crosses(prev.T, c.T)) {
					clusters[^1].Add(c);
					continue;
				}
			}
			clusters.Add([c]);
		}

		var keys = input.Keys.Where(double.IsFinite).OrderBy(k => k).ToList();
		var runs = new List<(double Start, double End)>();
		foreach (double t in input.Scrolls.Where(double.IsFinite).OrderBy(s => s)) {
			// A run grows while each scroll comes within ScrollRunGap of the run's last one.
			if (runs.Count > 0 && t - runs[^1].End <= ScrollRunGap) {
				runs[^1] = (runs[^1].Start, t);
				continue;
			}
			runs.Add((t, t));
		}

		// Where the typing that follows a click ends, if a long enough burst
		// starts soon after it.
		double? typingEnd(double t) {
			int first = keys.FindIndex(k => k > t);
			// The first key must come strictly after the click, within TypingAfterClick, and with
			// no seam in between.
			if (first < 0 || keys[first] - t > TypingAfterClick || crosses(t, keys[first])) return null;
			int last = first;
			while (last + 1 < keys.Count && keys[last + 1] - keys[last] <= BurstGap && !crosses(keys[last], keys[last + 1])) {
				last++;
			}
			// Example: after a click at 10, keys at 10.4, 11.0 and 12.2 make a run of three, so
			// typing ends at 12.2. Two keys give null.
			return last - first + 1 < BurstMinKeys ? null : keys[last];
		}

		// A cluster whose clicks do not fit one shot is split at its widest
		// gap in time until every part does.
		List<List<Click>> split(List<Click> cs) {
			if (cs.Count <= 1 || fit(cs) is not null) return [cs];
			int at = 1;
			double widest = -1.0;
			// The strict comparison makes the earliest of equally wide gaps the split point.
			for (int i = 1; i < cs.Count; i++) {
				double gap = cs[i].T - cs[i - 1].T;
				if (gap > widest) {
					widest = gap;
					at = i;
				}
			}
			return [.. split(cs.Take(at).ToList()), .. split(cs.Skip(at).ToList())];
		}

		Proto? build(List<Click> cs, double? typing) {
			if (fit(cs) is not { } shot) return null;
			var p = new Proto { Clicks = cs, TypingEnd = typing, Level = shot.Level, Centre = shot.Centre };
			double lead = p.First - LeadBeforeClick;
			p.Start = Math.Max(0.0, lead - ramp);
			var inside = seams.Where(s => s > p.Start && s <= p.First).ToList();
			// Seams are sorted, so this is the latest seam in the ramp. Example: a click at 5.0
			// with a ramp of 0.6 leads at 4.8 and starts at 4.2. A seam at 4.5 moves the start to
			// 4.5.
			if (inside.Count > 0) p.Start = inside[^1];
			// Without typing the negative infinity loses, so the click's own hold decides.
			double hold = Math.Max(p.Last + HoldAfterClick, (typing ?? double.NegativeInfinity) + HoldAfterTyping);
			foreach (var (start, end) in runs) {
				// Example: the hold runs to 16 and a scroll run goes from 11 to 14. The run lasts
				// 3 s, more than ScrollLongest, so the hold ends at 13.
				if (start >= lead && start <= hold && end - start > ScrollLongest) {
					hold = Math.Min(hold, start + ScrollLongest);
				}
			}
			// However short a scroll makes it, the hold lasts at least MinHold past the lead-in.
			hold = Math.Max(hold, lead + MinHold);
			p.HoldEnd = hold;
			p.End = Math.Min(dur, hold + ramp);
			// Only the earliest seam after the last click cuts the end.
			foreach (double s in seams) {
				if (s > p.Last && s < p.End) {
					p.End = s;
					break;
				}
			}
			return p.End - p.Start >= MinBlock ? p : null;
		}

		var kept = new List<Proto>();
		var lone = new List<Proto>();
		foreach (var cluster in clusters) {
			double? typing = typingEnd(cluster[^1].T);
			// Strength is judged on the whole cluster before splitting, so every part of a strong
			// cluster stays strong.
			bool strong = cluster.Count >= 2 || cluster.Any(c => c.Count >= 2) || typing is not null;
			foreach (var part in split(cluster)) {
				// Typing was found after the cluster's last click, so only the part holding that
				// click gets it.
				var p = build(part, part[^1] == cluster[^1] ? typing : null);
				if (p is null) continue;
				if (strong || density == Density.Many) {
					kept.Add(p);
				} else {
					lone.Add(p);
				}
			}
		}
		if (density == Density.Some) {
			foreach (var p in lone.OrderBy(x => x.Start)) {
				// Lone zooms are taken in start order, so one accepted here also keeps later lone
				// zooms away.
				if (kept.All(k => Math.Max(k.Start - p.End, p.Start - k.End) >= LoneDistance)) {
					kept.Add(p);
				}
			}
		}
		kept = kept.OrderBy(x => x.Start).ThenBy(x => x.First).ToList();

		var merged = new List<Proto>();
		foreach (var original in kept) {
			// Working on copies leaves the entries in kept unchanged.
			var next = original.Copy();
			if (merged.Count > 0) {
				var prev = merged[^1];
				// Merging and panning only happen when no seam lies strictly inside the span from
				// the earlier start to the later end.
				if (!splits(prev.Start, next.End)) {
					var cur = prev.Copy();
					double gap = next.Start - cur.End;
					// Merging needs all the clicks to fit one shot, so the merged level can be
					// shallower than either level alone.
					if (gap < MergeGap && fit([.. cur.Clicks, .. next.Clicks]) is { } both) {
						cur.Clicks = cur.Clicks.Concat(next.Clicks).OrderBy(c => c.T).ToList();
						var typed = new[] { cur.TypingEnd, next.TypingEnd }.Where(x => x.HasValue).Select(x => x!.Value).ToList();
						cur.TypingEnd = typed.Count > 0 ? typed.Max() : null;
						cur.HoldEnd = Math.Max(cur.HoldEnd, next.HoldEnd);
						cur.End = Math.Max(cur.End, next.End);
						cur.Level = both.Level;
						cur.Centre = both.Centre;
						merged[^1] = cur;
						continue;
					}
					if (gap < LoneDistance) {
						next.Pan = true;
						if (next.Start < cur.End) {
							// The two zooms overlap, so the earlier one ends where the later
							// begins, but it keeps at least MinBlock. If that pushes the later
							// start past its own end, the empty block is dropped when the blocks
							// are written.
							merged[^1].End = Math.Max(cur.Start + MinBlock, next.Start);
							next.Start = merged[^1].End;
						}
					}
				}
			}
			merged.Add(next);
		}

		var ids = new HashSet<string>();
		var blocks = new List<ZoomBlock>();
		foreach (var p in merged) {
			if (p.End > p.Start) {
				// The id is the start in whole milliseconds. Example: a start of 12.3456 gives
				// "a12346". Starts that round alike get an extra "x" each.
				string id = "a" + ((long)Math.Round(p.Start * 1000.0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
				while (ids.Contains(id)) id += "x";
				ids.Add(id);
				blocks.Add(new ZoomBlock(p.Start, p.End, p.Centre, p.Level, id, true, ZoomBlock.Kind.Auto, p.Pan));
			}
		}
		return blocks;
	}
}
