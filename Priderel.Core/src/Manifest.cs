using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Priderel.Core;

/// <summary>One part within a recording — a continuous stretch of capture. manifest.json is the
/// authority that holds the parts together, NOT the filenames.</summary>
public sealed class ManifestPart {
	public required string File { get; set; }     // e.g. "meeting 14:12.mp4"
	public double StartSeconds { get; set; }      // where the part starts, measured from the beginning of the first part
	// status: "writing" | "passed" | "failed" — the finalization walk's marker.
	// "writing" = encoding still in progress when a crash killed the process;
	// "failed" = salvage on record, with Error.
	public string Status { get; set; } = "writing";
	public string? Error { get; set; }
}

/// <summary>A pause: the host time of the pause → the host time of the resume, or null (paused
/// until the stop). Persisted in manifest.json.</summary>
public sealed record PauseRecord(HostTime Start, HostTime? End);

/// <summary>The recording's manifest.json (format v1).</summary>
public sealed class Manifest {
	public int Version { get; set; } = 1;
	public string State { get; set; } = "recording"; // "recording" | "finalizing" | "ready"
	public DateTimeOffset Created { get; set; } = TruncateToSeconds(DateTimeOffset.UtcNow);
	public string? FinalFile { get; set; }
	public List<ManifestPart> Parts { get; set; } = new();
	public List<TrackStats> Stats { get; set; } = new();   // [0] = microphone, [1] = system audio
	public List<string> Notes { get; set; } = new();       // e.g. "mic renamed on the fly"

	/// <summary>The frozen pairing offset from the handshake — binds mic↔system across the crash
	/// boundary. NULL for recordings WITHOUT a handshake. Key written only when set.</summary>
	public double? MicDelaySeconds { get; set; }

	/// <summary>The host clock's time-zero for the whole recording. NULL for recordings without a
	/// host-clock handshake. Key written only when set.</summary>
	public HostTime? HostOrigin { get; set; }

	/// <summary>Pauses, in order. Only written when set.</summary>
	public List<PauseRecord>? Pauses { get; set; }

	/// <summary>The recording's session id — identity through the handoff handshake. null for
	/// manifests without one. Key written only when set.</summary>
	public string? RecordingID { get; set; }

	/// <summary>The capture clock's host time at shutdown; a clean stop omits it. Key written only
	/// when set.</summary>
	public HostTime? HostEnd { get; set; }

	/// <summary>The meeting was restored from a durable progress log. Key written only when set.</summary>
	public bool? Reconstructed { get; set; }

	/// <summary>Truncates to whole seconds in UTC — the manifest's date format carries no fractional
	/// seconds, so a value read back equals the value written.</summary>
	public static DateTimeOffset TruncateToSeconds(DateTimeOffset t) {
		// 10:15:42.7 at +02:00 becomes 08:15:42 with offset zero. Sub-second ticks are dropped,
		// not rounded.
		var u = t.ToUniversalTime();
		return new DateTimeOffset(
			u.Ticks - (u.Ticks % TimeSpan.TicksPerSecond),
			TimeSpan.Zero);
	}
}

/// <summary>Read/write of manifest.json — DATA COMPATIBILITY: the field names, the date format
/// (ISO 8601, whole seconds + Z) and the indented/sorted-keys style are part of the wire contract.</summary>
public static class ManifestJson {
	/// <summary>null if the data is unreadable: unparsable JSON, a missing required key, an unreadable
	/// date. No partial recovery — the caller decides what an unreadable file is worth.</summary>
	public static Manifest? Parse(string text) {
		try {
			using var doc = JsonDocument.Parse(text);
			return FromElement(doc.RootElement);
		} catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException or KeyNotFoundException or OverflowException) {
			return null;
		}
	}

	static Manifest? FromElement(JsonElement r) {
		if (r.ValueKind != JsonValueKind.Object) return null;
		// The six keys the write path always emits are required: a manifest missing any of them is
		// unreadable. Every other key is optional.
		foreach (var k in new[] { "version", "state", "created", "parts", "stats", "notes" }) if (!r.TryGetProperty(k, out _)) return null;
		var m = new Manifest {
			Version = r.GetProperty("version").GetInt32(),
			State = r.GetProperty("state").GetString() ?? throw new FormatException("state"),
			Created = ParseDate(r.GetProperty("created").GetString()),
			Parts = r.GetProperty("parts").EnumerateArray().Select(ReadPart).ToList(),
			Stats = r.GetProperty("stats").EnumerateArray().Select(ReadStats).ToList(),
			Notes = r.GetProperty("notes").EnumerateArray().Select(n => n.GetString() ?? "").ToList(),
			FinalFile = OptString(r, "finalFile"),
			RecordingID = OptString(r, "recordingID"),
			MicDelaySeconds = OptNumber(r, "micDelaySeconds"),
			HostOrigin = OptHostTime(r, "hostOrigin"),
			HostEnd = OptHostTime(r, "hostEnd"),
			Reconstructed = r.TryGetProperty("reconstructed", out var rc)
				&& rc.ValueKind is JsonValueKind.True or JsonValueKind.False
				? rc.GetBoolean() : null,
		};
		// A pauses value that is not an array is ignored. Each entry needs "start", and one
		// without it makes the whole manifest unreadable. An empty array stays an empty list, not
		// null.
		if (r.TryGetProperty("pauses", out var p) && p.ValueKind == JsonValueKind.Array)
			m.Pauses = p.EnumerateArray().Select(p => new PauseRecord(ReadHostTime(p.GetProperty("start")), OptHostTime(p, "end"))).ToList();
		return m;
	}

	static DateTimeOffset ParseDate(string? s) {
		if (s is null) throw new FormatException("created");
		// AssumeUniversal reads a string without an offset as UTC. Truncating makes a fractional
		// input equal to what Serialize writes back.
		return Manifest.TruncateToSeconds(DateTimeOffset.Parse(s, CultureInfo.InvariantCulture,
			DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal));
	}

	/// <summary>
	/// Each part needs file, startSeconds and status. A null file or status string is unreadable,
	/// like a missing key.
	/// </summary>
	static ManifestPart ReadPart(JsonElement p) => new() {
		File = p.GetProperty("file").GetString() ?? throw new FormatException("file"),
		StartSeconds = p.GetProperty("startSeconds").GetDouble(),
		Status = p.GetProperty("status").GetString() ?? throw new FormatException("status"),
		Error = OptString(p, "error"),
	};

	static TrackStats ReadStats(JsonElement s) {
		// A missing or non-numeric counter reads as 0. A number with a fraction or outside Int32
		// throws FormatException, and the manifest is unreadable.
		int I(string k) => s.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
		return new TrackStats {
			Written = I("written"), DroppedPaused = I("droppedPaused"), DroppedLate = I("droppedLate"),
			TrimmedSamples = I("trimmedSamples"), Bumped = I("bumped"), QueueDropped = I("queueDropped"),
			DroppedOverCeiling = I("droppedOverCeiling"), GapFilledSamples = I("gapFilledSamples"),
			MissingInFile = I("missingInFile")
		};
	}

	/// <summary>
	/// A host time missing either field makes the whole manifest unreadable, even under an optional
	/// key.
	/// </summary>
	static HostTime ReadHostTime(JsonElement e) =>
		new(e.GetProperty("value").GetInt64(), e.GetProperty("timescale").GetInt32());

	/// <summary>
	/// Unlike the required keys, an optional key of the wrong kind reads as null rather than
	/// failing.
	/// </summary>
	static HostTime? OptHostTime(JsonElement o, string k) =>
		o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Object ? ReadHostTime(e) : null;

	static string? OptString(JsonElement o, string k) =>
		o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

	static double? OptNumber(JsonElement o, string k) =>
		o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : null;

	public static string Serialize(Manifest m) {
		using var ms = new MemoryStream();
		// Keys are written in alphabetical order at every level, and that order is the sorted-keys
		// contract. A new key goes in its sorted place.
		using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true })) {
			w.WriteStartObject();
			// This converts to UTC first so the literal Z holds. The format drops fractional
			// seconds.
			w.WriteString("created", m.Created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
			if (m.FinalFile is not null) w.WriteString("finalFile", m.FinalFile);
			if (m.HostEnd is { } he) WriteHostTime(w, "hostEnd", he);
			if (m.HostOrigin is { } ho) WriteHostTime(w, "hostOrigin", ho);
			if (m.MicDelaySeconds is { } d) w.WriteNumber("micDelaySeconds", d);
			w.WriteStartArray("notes");
			foreach (var n in m.Notes) w.WriteStringValue(n);
			w.WriteEndArray();
			w.WriteStartArray("parts");
			foreach (var p in m.Parts) {
				w.WriteStartObject();
				if (p.Error is not null) w.WriteString("error", p.Error);
				w.WriteString("file", p.File);
				w.WriteNumber("startSeconds", p.StartSeconds);
				w.WriteString("status", p.Status);
				w.WriteEndObject();
			}
			w.WriteEndArray();
			if (m.Pauses is { } pauses) {
				w.WriteStartArray("pauses");
				foreach (var p in pauses) {
					w.WriteStartObject();
					// "end" sorts before "start". A null end is omitted, meaning paused until the
					// stop.
					if (p.End is { } endHt) WriteHostTime(w, "end", endHt);
					WriteHostTime(w, "start", p.Start);
					w.WriteEndObject();
				}
				w.WriteEndArray();
			}
			if (m.Reconstructed is { } rc) w.WriteBoolean("reconstructed", rc);
			if (m.RecordingID is not null) w.WriteString("recordingID", m.RecordingID);
			w.WriteString("state", m.State);
			w.WriteStartArray("stats");
			foreach (var s in m.Stats) WriteStats(w, s);
			w.WriteEndArray();
			w.WriteNumber("version", m.Version);
			w.WriteEndObject();
		}
		// Disposing the writer at the end of the using block flushes it, so the stream holds the
		// whole document here.
		return Encoding.UTF8.GetString(ms.ToArray());
	}

	/// <summary>Host-clock time serializes as an OBJECT ({value, timescale}) — value/timescale in
	/// the host clock's own units.</summary>
	static void WriteHostTime(Utf8JsonWriter w, string name, HostTime t) {
		w.WriteStartObject(name);
		w.WriteNumber("timescale", t.Timescale);
		w.WriteNumber("value", t.Value);
		w.WriteEndObject();
	}

	static void WriteStats(Utf8JsonWriter w, TrackStats s) {
		w.WriteStartObject();
		w.WriteNumber("bumped", s.Bumped);
		w.WriteNumber("droppedLate", s.DroppedLate);
		w.WriteNumber("droppedOverCeiling", s.DroppedOverCeiling);
		w.WriteNumber("droppedPaused", s.DroppedPaused);
		w.WriteNumber("gapFilledSamples", s.GapFilledSamples);
		w.WriteNumber("missingInFile", s.MissingInFile);
		w.WriteNumber("queueDropped", s.QueueDropped);
		w.WriteNumber("trimmedSamples", s.TrimmedSamples);
		w.WriteNumber("written", s.Written);
		w.WriteEndObject();
	}
}
