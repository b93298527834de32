using System;
using System.Collections.Generic;
using System.Linq;

namespace Priderel.Core;

/// <summary>
/// One MP4 sample: where it lives, how long it is, and when it plays.
/// Times are in the owning track's timescale ticks.
/// </summary>
public readonly record struct Mp4Sample(long Offset, int Size,
	long DecodeTicks, uint Duration, int CompositionOffset, bool Sync, int Description);

/// <summary>
/// The samples of one track, in decode order, plus what's needed to describe the track
/// if it ever gets rebuilt: the fragment's track defaults, each sample entry's own box
/// (codec configuration lives there — avcC, esds…), the raw mvhd/tkhd/language fields,
/// the hdlr and the original vmhd/smhd/dinf (+stbl extra) boxes, verbatim.
/// </summary>
public sealed class Mp4MediaTrack
{
	public uint Id { get; internal set; }
	public uint Timescale { get; internal set; }
	public string Handler { get; internal set; } = "";   // "vide" / "soun" (hdlr), else whatever the moov said
	/// <summary>
	/// Exact, case-sensitive match against the four-character hdlr type.
	/// </summary>
	public bool IsVideo => Handler == "vide";
	public bool IsAudio => Handler == "soun";
	/// <summary>
	/// Kept in decode order; FirstTicks and EndTicks read the ends of this list.
	/// </summary>
	public List<Mp4Sample> Samples { get; } = [ ];

	/// <summary>
	/// Where the holder clocks start: 0 for a natural recording when the backing file
	/// didn't wait for media (AAC's one-frame codec delay, H.264's first reorder-held
	/// frame), otherwise how much the source tracks already lead the clocks when the
	/// disk holds nothing — the synthetic stream absorbs that, and the reader reports
	/// the file duration from it and carries the rest as the file's start showtime
	/// for the holder to seek to.
	/// </summary>
	public long StartOffsetTicks { get; internal set; }

	/// <summary>First and past-the-end sample times in ticks — 0..0 when the track has no samples.</summary>
	public long FirstTicks => Samples.Count is 0 ? 0 : Samples[0].DecodeTicks;
	/// <summary>
	/// The end is the last sample's decode time plus its duration, so 3000 + 1024 gives 4024. This
	/// relies on Samples being in decode order.
	/// </summary>
	public long EndTicks => Samples.Count is 0 ? 0 : Samples[^1].DecodeTicks + Samples[^1].Duration;

	/// <summary>Seconds conversions of the boundaries; 0 when the track clock is unknown.</summary>
	public double StartSeconds => Timescale is 0 ? 0 : (double)FirstTicks / Timescale;
	public double EndSeconds => Timescale is 0 ? 0 : (double)EndTicks / Timescale;

	// Sample defaults carried from the file's first fragment (what the writer delivers them with).
	internal uint DefaultDuration, DefaultSize, DefaultFlags;
	/// <summary>
	/// The decode timeline as the file's own tfdt/trun chain sets it — the synthetic
	/// repackage must reproduce it timestamp for timestamp: drops, interleaving jitter
	/// and file-to-file quanta like the AAC recorder pad's stretch of the pipe clock
	/// (the pad digs passage at first demand while the media clock moves on) must not
	/// re-clock the file.
	/// </summary>
	internal long NextTicks;
	internal byte[] TkhdTail = [ ];                       // tkhd from flags onwards (alternate group intact)
	internal byte[] Language = [ 0x55, 0xC4 ];            // mdhd language (typically und)
	internal byte[] HdlrBox = [ ];
	internal byte[] MinfHeaderBoxes = [ ];                // vmhd/smhd (+ whatever else was in minf, minus dinf+stbl)
	internal List<byte[]> Descriptions = [ ];             // stsd sample entries as found
	/// <summary>
	/// stsd indices start at 1, so this names Descriptions[0].
	/// </summary>
	internal uint DefaultDescription = 1;                 // the stsd index the fragments default to
}

/// <summary>
/// The result of scanning an MP4 media file: tracks with their sample tables, plus a
/// report of fragments that were dropped when a whole-sample run went missing in the middle.
/// </summary>
public sealed record Mp4Media(string Path, long FileBytes, bool HasMoov,
	IReadOnlyList<Mp4MediaTrack> Tracks, int FragmentsRead, int FragmentsDropped,
	long TornTailBytes, IReadOnlyList<string> Problems)
{
	/// <summary>
	/// Only tracks with samples count, so an empty video or audio track shifts nothing in ByKey's
	/// numbering.
	/// </summary>
	public Mp4MediaTrack? Video => Tracks.FirstOrDefault(t => t.IsVideo && t.Samples.Count > 0);
	public IEnumerable<Mp4MediaTrack> Audio => Tracks.Where(t => t.IsAudio && t.Samples.Count > 0);

	/// <summary>
	/// A track by the harness key: 0 is the video, 1..n the audio tracks in file order — the
	/// same numbering a viewer shows. Null when there's no such track.
	/// </summary>
	public Mp4MediaTrack? ByKey(int key) => key is 0 ? Video : Audio.ElementAtOrDefault(key - 1);

	/// <summary>
	/// The length of the media as seen for seeking: the latest end among the tracks that
	/// hold samples, never below zero; null when no track holds any.
	/// </summary>
	public double? LengthSeconds
	{
		get
		{
			// Stays null only when no track passes the check below.
			double? len = null;
			foreach (var t in Tracks)
			{
				// Skipping a zero timescale avoids dividing by zero, and skipping empty tracks
				// keeps their 0..0 bounds from counting.
				if (t.Samples.Count > 0 && t.Timescale > 0)
				{
					// A track that opens the file (the holder's synthetic tracks) holds its content
					// at t + StartOffsetTicks — the seekable length is that content's end.
					var e = (t.StartOffsetTicks + t.EndTicks) / (double)t.Timescale;
					// Seeding with 0 rather than the first value keeps the result at or above
					// zero. For example, 0 offset with 90000 end ticks at timescale 90000 gives
					// 1.0 s, and a 45000-tick offset makes it 1.5 s.
					len = Math.Max(len ?? 0, e);
				}
			}

			return len;
		}
	}
}
