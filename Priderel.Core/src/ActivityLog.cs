using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>
/// A session's `activity.jsonl`: one header line, then one line per event.
///
/// The line the helper was writing when it stopped is left exactly where it stopped. Every path
/// below treats that as normal — a recording that did not end cleanly is still a recording.
/// </summary>
public static class ActivityLog
{
	/// <summary>
	/// RemoveActivity deletes exactly these names, and RemoveAll probes for them.
	/// </summary>
	public static readonly string[] ActivityFiles = ["activity.jsonl", "zoom-edits.json", "delivered.json"];

	public const string FileName = "activity.jsonl";
	public const int Version = 1;
	public const string Kind = "priderel-activity";

	/// USHRT_MAX. Encode through `RoundAwayFromZero` — see `Geometry.Normalize`.
	public const double Scale = 65535.0;

	public enum KeyClass { Char, Ret, Tab, Back, Arrow, Esc, Shortcut }

	[Flags]
	public enum Modifiers { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

	public static string Code(KeyClass k) => k switch
	{
		KeyClass.Char => "c",
		KeyClass.Ret => "r",
		KeyClass.Tab => "t",
		KeyClass.Back => "b",
		KeyClass.Arrow => "a",
		KeyClass.Esc => "e",
		_ => "s",
	};

	/// <summary>
	/// The inverse of Code. An unknown code gives null, so the line falls through to the unknown or
	/// garbage counts.
	/// </summary>
	public static KeyClass? ParseCode(string? s) => s switch
	{
		"c" => KeyClass.Char,
		"r" => KeyClass.Ret,
		"t" => KeyClass.Tab,
		"b" => KeyClass.Back,
		"a" => KeyClass.Arrow,
		"e" => KeyClass.Esc,
		"s" => KeyClass.Shortcut,
		_ => null,
	};

	public static bool CarriesModifiers(KeyClass k) => k is KeyClass.Arrow or KeyClass.Shortcut;

	/// Which `key` a press belongs to. Text that arrived through Ctrl+Alt for an AltGr layout is
	/// still text, not a shortcut.
	/// Null for the presses that are nothing a person chose to do: holding a modifier down,
	/// lock keys, and keys that make nothing or type nothing.
	public static (KeyClass Class, Modifiers? Mods)? Classify(int vk, Modifiers m)
	{
		// Ctrl and Alt together count as no modifier, so AltGr text stays Char. Win always counts.
		// Ctrl+C gives Shortcut; Ctrl+Alt+E gives Char; Win+E gives Shortcut.
		var any = (!(m.HasFlag(Modifiers.Ctrl) && m.HasFlag(Modifiers.Alt)) &&
			(m.HasFlag(Modifiers.Ctrl) || m.HasFlag(Modifiers.Alt))) || m.HasFlag(Modifiers.Win);

		(KeyClass, Modifiers?)? shortcut = (KeyClass.Shortcut, m);

		return vk switch
		{
			// modifiers, caps|num|scroll|kana, and the keys that make nothing or type nothing
			0 or 0x10 or 0x11 or 0x12 or 0x14 or 0x15 or 0x17 or 0x18 or 0x19 or 0x1C or 0x1D or
				0x1E or 0x1F or 0x5B or 0x5C or 0x90 or 0x91 or (>= 0xA0 and <= 0xB7) or 0xE5 or 0xFF => null,
			0x09 => any ? shortcut : (KeyClass.Tab, null),                  // Tab
			0x0D => any ? shortcut : (KeyClass.Ret, null),                  // Return
			0x08 or 0x2E => any ? shortcut : (KeyClass.Back, null),         // Back / Del
			>= 0x25 and <= 0x28 => (KeyClass.Arrow, m),                     // arrows
			0x1B => (KeyClass.Esc, null),                                   // Esc
			0x03 or 0x13 or (>= 0x21 and <= 0x24) or 0x2C or 0x2D or 0x2F or 0x5D or
				(>= 0x70 and <= 0x87) => shortcut,                          // PgUp/PgDn/End/Home, F-keys and the like
			_ => any ? shortcut : (KeyClass.Char, null),
		};
	}

	public static string SafeRole(string? r) =>
		r != null && r.StartsWith("AX", StringComparison.Ordinal) && r.Length <= 42 && r[2..].All(char.IsAsciiLetter)
			? r
			: "AXOther";

	/// Maps a UI Automation control type's programmatic name to an `AX` role.
	public static string RoleFromControlType(string? programmaticName)
	{
		if (string.IsNullOrEmpty(programmaticName)) return "AXOther";
		var id = programmaticName.StartsWith("ControlType.", StringComparison.Ordinal) ? programmaticName["ControlType.".Length..] : programmaticName;
		var mapped = id switch
		{
			"Button" or "SplitButton" => "AXButton",
			"Edit" => "AXTextField",      "Document" => "AXTextArea",
			"CheckBox" => "AXCheckBox",   "RadioButton" => "AXRadioButton",
			"ComboBox" => "AXComboBox",   "Hyperlink" => "AXLink",
			"MenuItem" => "AXMenuItem",   "Menu" => "AXMenu",        "MenuBar" => "AXMenuBar",
			"ListItem" or "DataItem" or "TreeItem" => "AXRow",  "List" or "Tree" or "DataGrid" => "AXList",
			"Tab" => "AXTabGroup",        "TabItem" => "AXTab",
			"Slider" => "AXSlider",       "ScrollBar" => "AXScrollBar",
			"Image" => "AXImage",
			"Text" => "AXStaticText",     "Window" => "AXWindow",
			"Custom" or "Pane" or "Group" => "AXGroup",
			"ToolBar" => "AXToolbar",     "Table" => "AXTable",
			"Spinner" => "AXIncrementor",
			_ => $"AX{id}",
		};
		return SafeRole(mapped);
	}

	public static string SafeBundle(string s)
	{
		var b = new StringBuilder();
		foreach (var c in s)
		{
			// Disallowed characters are dropped, not replaced, and the result is capped at 120
			// characters. An all-disallowed name yields an empty string.
			if (char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') b.Append(c);
			if (b.Length == 120) break;
		}
		return b.ToString();
	}

	/// <summary>
	/// "R" with the invariant culture keeps the number round-trippable and the decimal separator a
	/// dot in every locale.
	/// </summary>
	private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

	private static string Nums(double[] a) => "[" + string.Join(",", a.Select(Num)) + "]";

	private static string Ints(int[] a) => "[" + string.Join(",", a.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "]";

	private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

	internal static string Quoted(string s)
	{
		var b = new StringBuilder("\"");
		foreach (var c in s)
		{
			if (c == '"') b.Append("\\\"");
			else if (c == '\\') b.Append("\\\\");
			else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
			else b.Append(c);
		}
		return b.Append('"').ToString();
	}

	/// <summary>
	/// One compact object with no trailing newline; the caller adds the separator. `o` is written
	/// only when Own is set, and `w` only when the frame is not null.
	/// </summary>
	public static string Line(Event e) => e switch
	{
		Move m => $"{{\"t\":{I(m.T)},\"m\":[{I(m.X)},{I(m.Y)}]}}",
		MoveOut m => "{\"t\":" + I(m.T) + ",\"m\":null}",
		Down d => d.Own ? $"{{\"t\":{I(d.T)},\"d\":[{I(d.X)},{I(d.Y)},{I(d.B)},{I(d.N)}],\"o\":1}}" : $"{{\"t\":{I(d.T)},\"d\":[{I(d.X)},{I(d.Y)},{I(d.B)},{I(d.N)}]}}",
		Up u => u.Own ? $"{{\"t\":{I(u.T)},\"u\":[{I(u.X)},{I(u.Y)},{I(u.B)}],\"o\":1}}" : $"{{\"t\":{I(u.T)},\"u\":[{I(u.X)},{I(u.Y)},{I(u.B)}]}}",
		Key { Class: var k, Mods: { } f } kk when CarriesModifiers(k) => $"{{\"t\":{I(kk.T)},\"k\":\"{Code(kk.Class)}\",\"f\":{I(f)}}}",
		Key kk => $"{{\"t\":{I(kk.T)},\"k\":\"{Code(kk.Class)}\"}}",
		Scroll s => $"{{\"t\":{I(s.T)},\"s\":[{I(s.Dx)},{I(s.Dy)}]}}",
		App a => $"{{\"t\":{I(a.T)},\"a\":{Quoted(SafeBundle(a.Bundle))}{(a.Frame is { } f ? ",\"w\":" + Ints(f) : "")}}}",
		GeometryChange g => $"{{\"t\":{I(g.T)},\"g\":{g.G.Json()}}}",
		Pause p => $"{{\"t\":{I(p.T)},\"p\":{(p.On ? 1 : 0)}}}",
		Rec r => "{\"t\":" + I(r.T) + ",\"rec\":1}",
		Element el => $"{{\"t\":{I(el.T)},\"e\":{{\"r\":{Quoted(SafeRole(el.Role))},\"f\":{Ints(el.Frame)}}}}}",
		Focus x => $"{{\"t\":{I(x.T)},\"x\":{{\"r\":{Quoted(SafeRole(x.Role))},\"f\":{Ints(x.Frame)}}}}}",
		End en => "{\"t\":" + I(en.T) + ",\"end\":1}",
		_ => throw new ArgumentOutOfRangeException(nameof(e)),
	};

	public static string HeaderLine(Header h)
	{
		var g = h.Geometry;
		var b = new StringBuilder("{");
		// keys in sorted order
		b.Append("\"app\":").Append(Quoted(h.App));
		b.Append(",\"clicksBaked\":").Append(h.ClicksBaked ? "true" : "false");
		b.Append(",\"created\":").Append(Quoted(h.Created));
		b.Append(",\"cursorBaked\":").Append(h.CursorBaked ? "true" : "false");
		b.Append(",\"display\":").Append(g.Display.ToString(CultureInfo.InvariantCulture));
		b.Append(",\"displayBounds\":").Append(Nums(g.DisplayBounds.ToArray()));
		b.Append(",\"hostT0\":").Append(Num(h.HostT0));
		b.Append(",\"id\":").Append(Quoted(h.Id));
		b.Append(",\"kind\":").Append(Quoted(h.KindValue));
		b.Append(",\"mode\":").Append(Quoted(g.Mode));
		b.Append(",\"rect\":").Append(Nums(g.Rect.ToArray()));
		b.Append(",\"scale\":").Append(Num(g.PixelScale));
		b.Append(",\"signals\":{\"ax\":").Append(h.Signals.Ax ? "true" : "false").Append(",\"cursorShape\":").Append(h.Signals.CursorShape ? "true" : "false").Append(",\"keys\":").Append(h.Signals.Keys ? "true" : "false").Append('}');
		b.Append(",\"uptimeMinusHost\":").Append(Num(h.UptimeMinusHost));
		b.Append(",\"v\":").Append(I(h.V));
		if (g.Window is { } w) b.Append(",\"window\":").Append(w.ToString(CultureInfo.InvariantCulture));
		return b.Append('}').ToString();
	}

	/// Second precision only — `yyyy-MM-dd'T'HH:mm:ss'Z'`.
	public static string Created(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

	public sealed record Geometry(string Mode, uint Display, ActivityRect DisplayBounds, double PixelScale, ActivityRect Rect, uint? Window)
	{
		/// The rect the camera captures for a mode: the clipped area, the window frame, or the whole
		/// display. Zero where the mode needs a rect that was not given.
		public static ActivityRect CaptureRect(
			string mode,
			ActivityRect displayBounds,
			ActivityRect? area,
			ActivityRect? windowFrame)
		{
			if (mode == "area")
			{
				if (area is not { } a) return ActivityRect.Zero;
				// Integers, near edges floored and far edges ceilinged; anything outside the display
				// is clipped to it.
				var x0 = Math.Max(0, Math.Floor(a.X));
				var y0 = Math.Max(0, Math.Floor(a.Y));
				var x1 = Math.Min(displayBounds.W, Math.Ceiling(a.X + a.W));
				var y1 = Math.Min(displayBounds.H, Math.Ceiling(a.Y + a.H));
				// `area` is relative to the display; the origin is added back only after clipping.
				// With area (10.4, 5.6, 100.2, 50) on a display at (1920, 0, 2560, 1440): x0=10,
				// y0=5, x1=111, y1=56, giving (1930, 5, 101, 51). Zero when clipping leaves
				// nothing.
				return x1 <= x0 || y1 <= y0 ? ActivityRect.Zero : new(x0 + displayBounds.X, y0 + displayBounds.Y, x1 - x0, y1 - y0);
			}
			if (mode == "window") return windowFrame ?? ActivityRect.Zero;
			return displayBounds;
		}

		/// `null` outside the capture and for a degenerate rect. Rounding is half-away from zero.
		public static (int X, int Y)? Normalize(double px, double py, ActivityRect rect)
		{
			// Half-open: the right and bottom edges are outside. With rect (100, 0, 200, 100) and
			// px 150: 50/200*65535 = 16383.75, which becomes 16384.
			if (rect.W <= 0 || rect.H <= 0 || px < rect.X || py < rect.Y || px >= rect.X + rect.W || py >= rect.Y + rect.H) return null;
			return ((int)Math.Round((px - rect.X) / rect.W * Scale, MidpointRounding.AwayFromZero), (int)Math.Round((py - rect.Y) / rect.H * Scale, MidpointRounding.AwayFromZero));
		}

		/// The same scale, for a frame relative to the rect. Zero for a degenerate rect, since
		/// nothing can be located in it at all.
		public static int[] Normalize(ActivityRect f, ActivityRect rect)
		{
			int R(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
			if (rect.W <= 0 || rect.H <= 0) return [0, 0, 0, 0];
			var sx = Scale / rect.W;
			var sy = Scale / rect.H;
			// The frame is not clipped, so values can be negative or above 65535 for a frame
			// reaching past the rect.
			return [R((f.X - rect.X) * sx), R((f.Y - rect.Y) * sy), R(f.W * sx), R(f.H * sy)];
		}

		internal string Json()
		{
			var b = new StringBuilder("{");
			// sorted, as in `HeaderLine`
			b.Append("\"display\":").Append(Display.ToString(CultureInfo.InvariantCulture));
			b.Append(",\"displayBounds\":").Append(Nums(DisplayBounds.ToArray()));
			b.Append(",\"mode\":").Append(Quoted(Mode));
			b.Append(",\"rect\":").Append(Nums(Rect.ToArray()));
			b.Append(",\"scale\":").Append(Num(PixelScale));
			if (Window is { } w) b.Append(",\"window\":").Append(w.ToString(CultureInfo.InvariantCulture));
			return b.Append('}').ToString();
		}

		internal static Geometry? FromJson(JsonElement g)
		{
			try
			{
				// This also reads a header line, whose geometry keys sit at the top level. A null
				// `mode` reads as "display", and a non-numeric `window` reads as absent. A missing
				// key or a negative display ends in null, not an exception.
				return new(
					g.GetProperty("mode").GetString() ?? "display",
					g.GetProperty("display").GetUInt32(),
					ActivityRect.From(Doubles(g.GetProperty("displayBounds"))),
					g.GetProperty("scale").GetDouble(),
					ActivityRect.From(Doubles(g.GetProperty("rect"))),
					g.TryGetProperty("window", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetUInt32() : null);
			}
			catch (Exception x) when (x is KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
		}
	}

	public sealed record Signals(bool Keys, bool Ax, bool CursorShape = false);

	public sealed record Header(string Id, string App, string Created, double HostT0, double UptimeMinusHost, Geometry Geometry, bool CursorBaked, bool ClicksBaked, Signals Signals)
	{
		public int V { get; init; } = Version;
		public string KindValue { get; init; } = Kind;
	}

	public abstract record Event(int T)
	{
		public abstract string Type { get; }
	}

	public sealed record Move(int T, int X, int Y) : Event(T)
	{
		public override string Type => "m";
	}

	public sealed record MoveOut(int T) : Event(T)
	{
		public override string Type => "m";
	}

	public sealed record Down(int T, int X, int Y, int B, int N, bool Own) : Event(T)
	{
		public override string Type => "d";
	}

	public sealed record Up(int T, int X, int Y, int B, bool Own) : Event(T)
	{
		public override string Type => "u";
	}

	public sealed record Key(int T, KeyClass Class, int? Mods) : Event(T)
	{
		public override string Type => "k";
	}

	public sealed record Scroll(int T, int Dx, int Dy) : Event(T)
	{
		public override string Type => "s";
	}

	public sealed record App(int T, string Bundle, int[]? Frame) : Event(T)
	{
		public override string Type => "a";
	}

	public sealed record GeometryChange(int T, Geometry G) : Event(T)
	{
		public override string Type => "g";
	}

	public sealed record Pause(int T, bool On) : Event(T)
	{
		public override string Type => "p";
	}

	public sealed record Rec(int T) : Event(T)
	{
		public override string Type => "rec";
	}

	public sealed record Element(int T, string Role, int[] Frame) : Event(T)
	{
		public override string Type => "e";
	}

	public sealed record Focus(int T, string Role, int[] Frame) : Event(T)
	{
		public override string Type => "x";
	}

	public sealed record End(int T) : Event(T)
	{
		public override string Type => "end";
	}

	/// What `Read` could recover. A log that never learned its own ending is still a log.
	public sealed class ReadResult
	{
		public Header? Header { get; set; }
		public List<Event> Events { get; } = [];
		public int GarbageLines { get; set; }
		public bool TruncatedTail { get; set; }
		public int UnknownLines { get; set; }
		/// <summary>
		/// True only when End is the last event read. Usable does not depend on this.
		/// </summary>
		public bool Ended => Events.Count > 0 && Events[^1] is End;
		public int? UnsupportedVersion { get; set; }
		public int Bytes { get; set; }

		/// Worth getting the file ingested at all, whichever way it ended.
		public bool Usable => Header != null && UnsupportedVersion == null;
	}

	/// No file means nothing was recorded, which is not an error.
	public static ReadResult? Read(string path)
	{
		// A missing file is a FileNotFoundException, an IOException, so it also gives null.
		try { return Parse(File.ReadAllBytes(path)); }
		catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return null; }
	}

	public static ReadResult Parse(byte[] data)
	{
		var r = new ReadResult { Bytes = data.Length };
		var lines = new List<byte[]>();
		var start = 0;
		for (var i = 0; i < data.Length; i++)
		{
			// Splits on LF alone. A CR left before it is JSON whitespace, so CRLF lines still
			// parse.
			if (data[i] != 10) continue;
			lines.Add(data[start..i]);
			start = i + 1;
		}
		if (start < data.Length) lines.Add(data[start..]); // truncated — left where it stopped

		for (var n = 0; n < lines.Count; n++)
		{
			var last = n == lines.Count - 1;
			var raw = lines[n];
			JsonDocument? doc = null;
			try { doc = JsonDocument.Parse(raw); } catch (JsonException) { }
			using (doc)
			{
				if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object)
				{
					if (raw.Length == 0 && !last) continue;      // a blank line between lines
					// The last line counts as cut off, not as garbage, whether or not a newline
					// followed it. A complete but broken final line therefore also sets
					// TruncatedTail.
					if (last) { r.TruncatedTail = true; continue; }
					r.GarbageLines++;
					continue;
				}

				var o = doc.RootElement;
				if (r.Header == null)
				{
					if (o.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == Kind)
					{
						// A newer header stops reading at once: nothing after it is parsed, and
						// Usable turns false.
						if (o.TryGetProperty("v", out var v) && v.TryGetInt32(out var ver) && ver > Version) { r.UnsupportedVersion = ver; return r; }
						r.Header = ParseHeader(o);
						// A header that fails to parse leaves Header null, so a later line with
						// the right `kind` can still become the header.
						if (r.Header == null) r.GarbageLines++;
						continue;
					}
					// no header on the first line
					if (n == 0) { r.GarbageLines++; continue; }
				}
				var e = ParseEvent(o);
				if (e != null) { r.Events.Add(e); continue; }
				// an event shape this reader does not know, not damage — so it must NOT raise
				// TruncatedTail
				if (o.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.Number) { r.UnknownLines++; continue; }
				if (last) { r.TruncatedTail = true; continue; }
				r.GarbageLines++;
			}
		}
		return r;
	}

	private static double[]? Doubles(JsonElement e) => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetDouble()).ToArray() : null;

	private static int[]? IntArray(JsonElement o, string name)
	{
		if (!o.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Array) return null;
		// Math.Round here defaults to half-to-even, unlike the encoder's half-away rounding: 2.5
		// reads back as 2. Non-numeric entries are dropped, which shifts later positions.
		return e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => (int)Math.Round(x.GetDouble())).ToArray();
	}

	private static Header? ParseHeader(JsonElement o)
	{
		try
		{
			var g = Geometry.FromJson(o);
			if (g == null) return null;
			var signals = o.GetProperty("signals");
			return new Header(
				o.GetProperty("id").GetString() ?? "",
				o.GetProperty("app").GetString() ?? "",
				o.GetProperty("created").GetString() ?? "",
				o.GetProperty("hostT0").GetDouble(),
				o.GetProperty("uptimeMinusHost").GetDouble(),
				g,
				o.GetProperty("cursorBaked").GetBoolean(),
				o.GetProperty("clicksBaked").GetBoolean(),
				new(signals.GetProperty("keys").GetBoolean(), signals.GetProperty("ax").GetBoolean(), signals.TryGetProperty("cursorShape", out var cs) && cs.ValueKind == JsonValueKind.True))
			{
				// `v` is required on read even though the record defaults it to 1; a header
				// without it fails as a whole.
				V = o.GetProperty("v").GetInt32(),
			};
		}
		catch (Exception x) when (x is KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
	}

	private static Event? ParseEvent(JsonElement o)
	{
		if (!o.TryGetProperty("t", out var tv) || tv.ValueKind != JsonValueKind.Number) return null;
		var t = (int)Math.Round(tv.GetDouble());

		// `"o":1` on a Down/Up — exactly 1
		var own = o.TryGetProperty("o", out var ov) && ov.ValueKind == JsonValueKind.Number && ov.GetDouble() == 1;

		// `"m":null` rather than an absent `m`
		if (o.TryGetProperty("m", out var m))
			return m.ValueKind == JsonValueKind.Null ? new MoveOut(t) : IntArray(o, "m") is { Length: >= 2 } mp ? new Move(t, mp[0], mp[1]) : null;
		if (IntArray(o, "d") is { Length: >= 4 } d) return new Down(t, d[0], d[1], d[2], d[3], own) ;
		if (IntArray(o, "u") is { Length: >= 3 } u) return new Up(t, u[0], u[1], u[2], own) ;
		if (o.TryGetProperty("k", out var k) && k.ValueKind == JsonValueKind.String && ParseCode(k.GetString()) is { } cls)
			return new Key(t, cls, CarriesModifiers(cls) && o.TryGetProperty("f", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : null) ;
		if (IntArray(o, "s") is { Length: >= 2 } s) return new Scroll(t, s[0], s[1]) ;
		// a member that is not a string never named anything
		if (o.TryGetProperty("a", out var a) && a.ValueKind == JsonValueKind.String)
			return new App(t, a.GetString() ?? "", IntArray(o, "w")) ;
		if (o.TryGetProperty("g", out var g) && g.ValueKind == JsonValueKind.Object && Geometry.FromJson(g) is { } geom) return new GeometryChange(t, geom) ;

		// Any numeric `p` is a Pause; only exactly 1 means on, so 0 or 2 both mean off.
		if (o.TryGetProperty("p", out var p) && p.ValueKind == JsonValueKind.Number) return new Pause(t, p.GetDouble() == 1) ;
		if (o.TryGetProperty("rec", out var rc) && rc.ValueKind == JsonValueKind.Number && rc.GetDouble() == 1) return new Rec(t) ;
		// `f` must hold exactly four numbers. A missing `r` becomes AXOther.
		if (o.TryGetProperty("e", out var ev) && ev.ValueKind == JsonValueKind.Object && IntArray(ev, "f") is { Length: 4 } ef) return new Element(t, SafeRole(ev.TryGetProperty("r", out var er) ? er.GetString() : null), ef) ;
		if (o.TryGetProperty("x", out var fv) && fv.ValueKind == JsonValueKind.Object && IntArray(fv, "f") is { Length: 4 } ff) return new Focus(t, SafeRole(fv.TryGetProperty("r", out var frr) ? frr.GetString() : null), ff) ;
		if (o.TryGetProperty("end", out var en) && en.ValueKind == JsonValueKind.Number && en.GetDouble() == 1) return new End(t) ;

		return null;
	}

	/// Removes exactly the files the recorder itself writes. A directory the user pointed at is not
	/// ours to empty.
	public static void RemoveActivity(string sessionDir)
	{
		foreach (var name in ActivityFiles)
			try { File.Delete(Path.Combine(sessionDir, name)); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
	}

	/// Every session's activity files EXCEPT those of the session in `except`, and `index.json`.
	/// Returns how many sessions had activity files.
	public static int RemoveAll(string sessionsRoot, string? except = null)
	{
		if (!Directory.Exists(sessionsRoot)) return 0;
		var keep = except == null ? null : Path.GetFullPath(except).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		var n = 0;
		foreach (var dir in Directory.EnumerateDirectories(sessionsRoot))
		{
			// Full paths with trailing separators trimmed, compared case-insensitively. A relative
			// `except` resolves against the current directory.
			if (keep != null && string.Equals(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), keep, StringComparison.OrdinalIgnoreCase)) continue;
			if (ActivityFiles.Any(f => File.Exists(Path.Combine(dir, f))))
			{
				RemoveActivity(dir);
				// Counts sessions that had a file before deletion, even if a delete then failed.
				n++;
			}
		}
		// `index.json` is removed even when no session had activity files.
		try { File.Delete(Path.Combine(sessionsRoot, "index.json")); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
		return n;
	}

	/// <summary>
	/// Any other mode is false, even when enabled.
	/// </summary>
	public static bool Wanted(bool enabled, string mode) => enabled && mode is "display" or "area" or "window";
}

/// <summary>A rectangle in global desktop pixels.</summary>
public readonly record struct ActivityRect(double X, double Y, double W, double H)
{
	public static readonly ActivityRect Zero = new(0, 0, 0, 0);

	/// <summary>True for a rect that holds no pixel.</summary>
	public bool IsEmpty => W <= 0 || H <= 0;

	/// <summary>[X, Y, W, H], as the log writes it.</summary>
	public double[] ToArray() => [X, Y, W, H];

	/// <summary>The inverse of ToArray; anything but four numbers is a FormatException.</summary>
	public static ActivityRect From(double[]? a) =>
		a is [var x, var y, var w, var h] ? new(x, y, w, h) : throw new FormatException("a rect is four numbers");
}
