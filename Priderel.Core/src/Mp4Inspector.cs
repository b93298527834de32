/*
 * Summarises an MP4 (ISO base media) file from its box headers: a top-level scan records each
 * whole box and where the intact boxes end, then each moov and moof body is loaded and walked
 * child by child. Track declarations from moov, with their trex defaults and sample-table totals,
 * go into a dictionary keyed by track ID. Each moof's track fragments are then measured against
 * those tracks and against the intact end of the file. Every moov is parsed before any moof,
 * because fragments read their defaults and running decode time from the declared tracks.
 * Structural faults become entries in a problem list instead of exceptions.
 */
using System.Buffers.Binary;
using System.Text;

namespace Priderel.Core;

public static class Mp4Inspector
{
	/// <summary>
	/// Largest moov or moof that Load will pull into memory (256 MiB); a larger box becomes a
	/// problem entry instead of being read.
	/// </summary>
	const long MaxHeaderBox = 256 * 1024 * 1024;

	/// <summary>
	/// Running totals for one track, filled first from its trak and then added to by each complete
	/// fragment; times are in Timescale ticks.
	/// </summary>
	sealed class TrackState
	{
		public uint Id;
		public string Handler = "";
		public string Codec = "";
		public uint Timescale;
		public uint DefaultDuration;
		public uint DefaultSize;
		public long Samples;
		public long Bytes;
		public long DurationTicks;
		// from the media header; does not add into End
		public long HeaderDuration;
		/// <summary>
		/// Decode time just past the last counted sample.
		/// </summary>
		public long End;
		/// <summary>
		/// Decode time of the first counted sample; it stays null until samples are counted and is
		/// reported as 0.
		/// </summary>
		public long? First;
	}

	/// <summary>
	/// Reads only the headers of the file behind <paramref name="path"/>. The media
	/// data is never loaded: it is measured, not read.
	/// </summary>
	public static Mp4Info Inspect(string path)
	{
		try
		{
			// The sharing flags let the file be opened while another process still writes, renames
			// or deletes it.
			using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

			return Inspect(s);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// An open failure yields an empty result whose only problem names the error.
			return new Mp4Info(0, [], false, false, 0, 0, 0, [], [], ["cannot open: " + ex.Message]);
		}
	}

	// a top-level box: its type, where it starts, its header length and its size
	readonly record struct Box(string Type, long Offset, int HeaderLength, long Size)
	{
		public long End => Offset + Size;
	}

	/// <summary>
	/// Thrown by the bounds and size checks during box parsing; Guarded turns it into a problem
	/// entry.
	/// </summary>
	sealed class Malformed(string what) : Exception(what);

	public static Mp4Info Inspect(Stream s)
	{
		var problems = new List<string>();
		var length = s.Length;
		// validEnd is the offset just past the last whole top-level box; fragment data beyond it
		// counts as missing, and length - validEnd is reported as the unaccounted tail.
		var boxes = TopLevel(s, length, problems, out var validEnd);
		var tracks = new Dictionary<uint, TrackState>();
		var order = new List<uint>();
		var fragments = new List<Mp4Fragment>();
		var mdats = boxes.Where(b => b.Type == "mdat").ToList();
		var hasMvex = false;
		var orphans = 0;

		// a moov whose parse fails is named as such, and everything else in the file
		// is still measured from its own bounded body.
		foreach (var moov in boxes.Where(b => b.Type == "moov"))
			Guarded(problems, "moov", () => ParseMoov(Load(s, moov), moov.HeaderLength, tracks, order, mdats, validEnd, problems, ref hasMvex));

		// orphans counts track fragments that name no declared track.
		foreach (var moof in boxes.Where(b => b.Type == "moof"))
			Guarded(problems, "moof at " + moof.Offset, () => orphans += ParseMoof(Load(s, moof), moof, tracks, fragments, validEnd, problems));

		var declared = order.Select(id => tracks[id]).Select(t => new Mp4Track(
			t.Id, t.Handler, t.Codec, t.Timescale, t.Samples, t.Bytes,
			t.First ?? 0, t.End, t.DurationTicks, t.HeaderDuration)).ToList();

		// The file counts as fragmented if a moov carried an mvex or any top-level moof exists.
		return new Mp4Info(length, [.. boxes.Select(b => b.Type)], boxes.Any(b => b.Type == "moov"),
			hasMvex || boxes.Count(b => b.Type == "moof") > 0, boxes.Count(b => b.Type == "moof"),
			length - validEnd, orphans, declared, fragments, problems);
	}

	static void Guarded(List<string> problems, string what, Action parse)
	{
		// Only Malformed is caught; any other exception reaches the caller.
		try { parse(); }
		catch (Malformed m) { problems.Add(what + ": " + m.Message); }
	}

	// only the top level, and each box one 16-byte memory; mdat is not read
	static List<Box> TopLevel(Stream s, long length, List<string> problems, out long validEnd)
	{
		var boxes = new List<Box>();
		var pos = 0L;
		// Holds the 8-byte size and type, plus the 8-byte extended size used when the 32-bit size
		// is 1.
		Span<byte> header = stackalloc byte[16];
		while (pos + 8 <= length)
		{
			s.Seek(pos, SeekOrigin.Begin);
			s.ReadExactly(header[..8]);
			var size = (long)BinaryPrimitives.ReadUInt32BigEndian(header);
			var headerLength = 8;
			var type = Encoding.Latin1.GetString(header.Slice(4, 4));

			// The type must be four printable ASCII characters; anything else stops the scan,
			// leaving validEnd at this box's start.
			if (!type.All(c => c is >= ' ' and <= '~'))
			{
				problems.Add($"not a box at {pos}: the file is torn or foreign from here");
				break;
			}

			// Size 1 means a 64-bit size follows the type, making the header 16 bytes; size 0
			// means the box runs to the end of the file.
			if (size == 1)
			{
				if (pos + 16 > length) { problems.Add($"{type} at {pos}: torn (64-bit size cut off)"); break; }
				s.ReadExactly(header.Slice(8, 8));
				var large = BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
				if (large > long.MaxValue) { problems.Add($"{type} at {pos}: impossible size"); break; }
				size = (long)large;
				headerLength = 16;
			}
			else if (size == 0) size = length - pos;

			// A box smaller than its own header, or reaching past the file, ends the scan: at pos
			// 900 in a 1000-byte file, a box claiming 200 bytes is torn.
			if (size < headerLength || pos + size > length)
			{
				problems.Add($"{type} at {pos}: torn (claims {size} bytes, {length - pos} are in the file)");
				break;
			}

			boxes.Add(new Box(type, pos, headerLength, size));
			pos += size;
		}
		validEnd = pos;
		// Only a remainder under 8 bytes is reported here, because every break above leaves at
		// least 8 bytes and has already added its own problem.
		if (pos < length && pos + 8 > length)
			problems.Add($"{length - pos} stray bytes at the end");
		return boxes;
	}

	static byte[] Load(Stream s, Box box)
	{
		if (box.Size > MaxHeaderBox)
			throw new Malformed($"{box.Type} is {box.Size} bytes, too large to read");
		// The buffer holds the whole box including its header, so parsers start its children at
		// HeaderLength.
		var body = new byte[box.Size];
		s.Seek(box.Offset, SeekOrigin.Begin);
		s.ReadExactly(body);
		return body;
	}

	// type, start of body and end of each child box
	static IEnumerable<(string Type, int Start, int End)> Children(byte[] b, int start, int end)
	{
		// Children follow the same size rules as the top-level scan, but a torn child throws.
		// Callers apply ToList, so a torn child aborts the parse before any sibling is processed.
		var off = start;
		while (off + 8 <= end)
		{
			long size = U32(b, off);
			var header = 8;
			var type = Encoding.Latin1.GetString(b, off + 4, 4);
			if (size == 1) { size = (long)U64(b, off + 8); header = 16; }
			else if (size == 0) size = end - off;
			if (size < header || off + size > end) throw new Malformed(type + " inside is torn");
			yield return (type, off + header, (int)(off + size));
			off += (int)size;
		}
	}

	static void ParseMoov(byte[] b, int headerLength, Dictionary<uint, TrackState> tracks,
		List<uint> order, List<Box> mdats, long validEnd, List<string> problems, ref bool hasMvex)
	{
		// trex holds track_ID at offset 4, default duration at 12 and default size at 16.
		foreach (var (type, at, stop) in Children(b, headerLength, b.Length).ToList())
		{
			if (type == "trak")
				ParseTrak(b, at, stop, tracks, order, mdats, validEnd, problems);
			else if (type == "mvex")
			{
				hasMvex = true;
				foreach (var (t, s, e) in Children(b, at, stop).ToList())
					if (t == "trex" && tracks.TryGetValue(U32(b, s + 4), out var track))
					{
						track.DefaultDuration = U32(b, s + 12);
						track.DefaultSize = U32(b, s + 16);
					}
			}
		}
		// an mvex may come before the traks it describes: apply its defaults again
		foreach (var (type, at, stop) in Children(b, headerLength, b.Length).ToList())
			if (type == "mvex")
				foreach (var (t, s, _) in Children(b, at, stop).ToList())
					if (t == "trex" && tracks.TryGetValue(U32(b, s + 4), out var track))
					{
						track.DefaultDuration = U32(b, s + 12);
						track.DefaultSize = U32(b, s + 16);
					}
	}

	static void ParseTrak(byte[] b, int start, int stop, Dictionary<uint, TrackState> tracks,
		List<uint> order, List<Box> mdats, long validEnd, List<string> problems)
	{
		var track = new TrackState();
		foreach (var (type, at, stop2) in Children(b, start, stop).ToList())
		{
			switch (type)
			{
				case "tkhd":
					// track_ID follows version/flags and two times that are 4 bytes each in
					// version 0 and 8 in version 1, so it sits at 12 or 20.
					track.Id = U32(b, at + (U8(b, at) == 1 ? 20 : 12)); break;
				case "mdia":
					foreach (var (t, s, e) in Children(b, at, stop2).ToList())
						switch (t)
						{
							case "mdhd":
								var v1 = U8(b, s) == 1;
								// Version 1 puts timescale at 20 and a 64-bit duration at 24;
								// version 0 puts them at 12 and 16.
								track.Timescale = U32(b, s + (v1 ? 20 : 12));
								track.HeaderDuration = v1 ? (long)U64(b, s + 24) : U32(b, s + 16);
								// An all-ones 32-bit duration means unknown and is stored as 0.
								if (!v1 && track.HeaderDuration == uint.MaxValue) track.HeaderDuration = 0;
								break;
							case "hdlr":
								Need(s + 8, 1, 4, b.Length); track.Handler = Encoding.Latin1.GetString(b, s + 8, 4); break;
							case "minf":
								foreach (var (x, s2, e2) in Children(b, s, e).ToList())
									if (x == "stbl") ParseSampleTable(b, s2, e2, track, mdats, validEnd, problems);
								break;
						}
					break;
			}
		}
		// A track ID of 0, from a missing tkhd or a zero field, aborts the rest of this moov.
		if (track.Id == 0) throw new Malformed("a track without tkhd");
		// On a duplicate ID the first declaration is kept.
		if (!tracks.TryAdd(track.Id, track))
			problems.Add($"track {track.Id} is declared twice");
		else
			order.Add(track.Id);
	}

	static void ParseSampleTable(byte[] b, int start, int stop, TrackState t,
		List<Box> mdats, long validEnd, List<string> problems)
	{
		long bytes = 0, samples = 0;
		var chunks = new List<long>();
		foreach (var (type, at, stop2) in Children(b, start, stop).ToList())
		{
			switch (type)
			{
				case "stsd":
					// first sample entry
					if (U32(b, at + 4) > 0) { Need(at + 12, 1, 4, b.Length); t.Codec = Encoding.Latin1.GetString(b, at + 12, 4); }
					break;
				case "stts":
					{
						var n = (int)U32(b, at + 4);
						Need(at + 8, n, 8, stop2);
						// Each entry is a sample count times a per-sample delta: entries (10,
						// 1024) and (2, 512) give 11264 ticks.
						for (var i = 0; i < n; i++) t.DurationTicks += (long)U32(b, at + 8 + i * 8) * U32(b, at + 12 + i * 8);
						break;
					}
				case "stsz":
					{
						var size = U32(b, at + 4);
						samples = U32(b, at + 8);
						// A nonzero size applies to every sample: 1000 × 50 samples gives 50000
						// bytes. Size 0 means a per-sample table follows.
						if (size != 0) bytes = (long)size * samples;
						else
						{
							Need(at + 12, (int)samples, 4, stop2);
							for (var i = 0; i < samples; i++) bytes += U32(b, at + 12 + i * 4);
						}
						break;
					}
				case "stco":
					{
						var n = (int)U32(b, at + 4);
						Need(at + 8, n, 4, stop2);
						for (var i = 0; i < n; i++) chunks.Add(U32(b, at + 8 + i * 4));
						break;
					}
				case "co64":
					{
						var n = (int)U32(b, at + 4);
						Need(at + 8, n, 8, stop2);
						for (var i = 0; i < n; i++) chunks.Add((long)U64(b, at + 8 + i * 8));
						break;
					}
			}
		}
		t.Samples = samples;
		t.Bytes = bytes;
		// Sample-table tracks start at decode time 0 and end at their stts total; fragments add to
		// these values later.
		if (samples > 0)
		{
			t.First = 0;
			t.End = t.DurationTicks;
		}

		// A chunk offset is inside the media data only if it falls in some mdat's body, past its
		// header and before its end.
		var outside = chunks.Count(c => !mdats.Any(m => c >= m.Offset + m.HeaderLength && c < m.End));
		if (outside > 0)
			problems.Add($"track {t.Id}: {outside} of {chunks.Count} chunks point outside the media data");

		var mediaBytes = mdats.Sum(m => m.Size - m.HeaderLength);
		if (bytes > mediaBytes)
			problems.Add($"track {t.Id}: sample tables claim {bytes} bytes, the file holds {mediaBytes}");
	}

	static int ParseMoof(byte[] b, Box moof, Dictionary<uint, TrackState> tracks,
		List<Mp4Fragment> fragments, long validEnd, List<string> problems)
	{
		var orphans = 0;
		// where the data of the previous track fragment of this moof ended
		var tail = moof.Offset;
		var first = true;
		foreach (var (type, at, stop) in Children(b, moof.HeaderLength, b.Length).ToList())
		{
			if (type != "traf") continue;
			uint id = 0, flags = 0, defaultDuration = 0, defaultSize = 0;
			long? baseOffset = null, tfdtAt = null;
			var runs = new List<(int At, int Stop)>();
			foreach (var (t, s, e) in Children(b, at, stop).ToList())
			{
				switch (t)
				{
					case "tfhd":
						flags = U32(b, s) & 0xFFFFFF;
						id = U32(b, s + 4);
						int p = s + 8;
						// Optional fields appear in flag order: base data offset (0x1), sample
						// description index (0x2, skipped), default duration (0x8), default size
						// (0x10).
						if ((flags & 0x000001) != 0) { baseOffset = (long)U64(b, p); p += 8; }
						if ((flags & 0x000002) != 0) p += 4;
						if ((flags & 0x000008) != 0) { defaultDuration = U32(b, p); p += 4; }
						if ((flags & 0x000010) != 0) { defaultSize = U32(b, p); p += 4; }
						break;
					case "tfdt":
						// Version 1 carries a 64-bit base decode time, version 0 a 32-bit one.
						tfdtAt = U8(b, s) == 1 ? (long)U64(b, s + 4) : U32(b, s + 4);
						break;
					case "trun":
						runs.Add((s, e));
						break;
				}
			}
			// the one part of a fragment that is not optional and not recoverable
			if (id == 0) throw new Malformed("a traf without tfhd");

			// A fragment of an undeclared track is still recorded, with zero defaults and a
			// starting decode time of 0.
			tracks.TryGetValue(id, out var track);
			if (track == null)
			{
				orphans++;
				problems.Add($"moof at {moof.Offset}: track fragment for undeclared track {id}");
			}

			if (defaultDuration == 0) defaultDuration = track?.DefaultDuration ?? 0;
			if (defaultSize == 0) defaultSize = track?.DefaultSize ?? 0;

			// Without an explicit base offset, the base is the moof start when flag 0x020000 is
			// set or for the first traf; otherwise it is where the previous traf's data ended.
			var start = baseOffset ?? ((flags & 0x020000) != 0 || first ? moof.Offset : tail);
			var firstData = start;
			long duration = 0, bytes = 0, min = long.MaxValue, max = 0;
			var count = 0;
			foreach (var (runAt, runStop) in runs)
			{
				var runFlags = U32(b, runAt) & 0xFFFFFF;
				int samples = (int)U32(b, runAt + 4);
				int p = runAt + 8;
				// The data offset is signed and relative to the base. A run without one continues
				// where the previous run's data ended.
				if ((runFlags & 0x1) != 0) { firstData = start + (int)U32(b, p); p += 4; }
				if ((runFlags & 0x4) != 0) p += 4;
				// Each per-sample record holds 4 bytes for each present field: duration (0x100),
				// size (0x200), flags (0x400) and composition offset (0x800).
				var record = ((runFlags & 0x100) != 0 ? 4 : 0) + ((runFlags & 0x200) != 0 ? 4 : 0) +
					((runFlags & 0x400) != 0 ? 4 : 0) + ((runFlags & 0x800) != 0 ? 4 : 0);
				Need(p, samples, record, runStop);
				long runBytes = 0;
				for (var i = 0; i < samples; i++)
				{
					duration += (runFlags & 0x100) != 0 ? U32(b, p) : defaultDuration;
					if ((runFlags & 0x100) != 0) p += 4;
					runBytes += (runFlags & 0x200) != 0 ? U32(b, p) : defaultSize;
					if ((runFlags & 0x200) != 0) p += 4;
					if ((runFlags & 0x400) != 0) p += 4;
					if ((runFlags & 0x800) != 0) p += 4;
				}
				// With a moof at 1000, the first traf, data offset 120 and sizes 100, 200 and 300,
				// the run spans 1120 to 1720, so min is 1120 and max is 1720.
				min = Math.Min(min, firstData);
				firstData += runBytes;
				max = Math.Max(max, firstData);
				bytes += runBytes;
				count += samples;
			}
			tail = firstData;
			first = false;

			// the run's samples count only when the bulk they stand on is in the file
			var complete = count == 0 || (min >= moof.Offset && max <= validEnd);
			// The traf is complete only if all its runs lie between the moof start and validEnd. A
			// traf with no samples is always complete.
			if (!complete)
				problems.Add($"moof at {moof.Offset}: track {id} needs bytes up to {max}, whole boxes end at {validEnd}");

			// Without tfdt, the fragment starts at the track's current End, right after what has
			// been counted so far.
			var decodeAt = tfdtAt ?? (track?.End ?? 0);
			fragments.Add(new Mp4Fragment(moof.Offset, id, decodeAt, duration, count, bytes, complete));

			// First takes the decode time of the first counted fragment, unless the sample tables
			// already set it to 0.
			if (track != null && complete && count > 0)
			{
				track.First ??= decodeAt;
				track.Samples += count;
				track.Bytes += bytes;
				track.DurationTicks += duration;
				track.End = Math.Max(track.End, decodeAt + duration);
			}
		}
		return orphans;
	}

	/// <summary>
	/// Bounds are checked against the whole loaded box; an out-of-range offset throws Malformed,
	/// which Guarded records as a problem.
	/// </summary>
	static uint U32(byte[] b, int at)
	{
		if (at < 0 || at + 4 > b.Length) throw new Malformed("a field lies outside its box");
		return BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));
	}

	static ulong U64(byte[] b, int at)
	{
		if (at < 0 || at + 8 > b.Length) throw new Malformed("a field lies outside its box");
		return BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at));
	}

	static byte U8(byte[] b, int at)
	{
		if (at < 0 || at >= b.Length) throw new Malformed("a field lies outside its box");
		return b[at];
	}

	/// <summary>
	/// A negative count, which is what the int cast gives for a count of 2^31 or more, also fails.
	/// </summary>
	static void Need(int at, int count, long size, int end)
	{
		if (count < 0 || at + count * size > end) throw new Malformed("a table is longer than its box");
	}
}
