using System.Text;

namespace Priderel.Core;

/// <summary>One track of an ISO-BMFF file, its timing held as the on-disk 64-bit ticks.</summary>
/// <remarks>
/// Every duration here is kept in timescale ticks first and converted to seconds only on
/// demand, so durations can be compared without rounding.
/// </remarks>
public sealed record Mp4Track(
    uint Id,
    string Handler,
    string Codec,
    uint Timescale,
    long SampleCount,
    long SampleBytes,
    long FirstDecodeTicks,
    long EndDecodeTicks,
    long DurationTicks,
    long HeaderDurationTicks)
{
    /// <summary><c>vide</c>.</summary>
    public bool IsVideo => Handler == "vide";

    /// <summary><c>soun</c>.</summary>
    public bool IsAudio => Handler == "soun";

    /// <summary>The track's duration, in seconds.</summary>
    public double DurationSeconds => Seconds(DurationTicks);

    /// <summary>The first sample's decode time, in seconds.</summary>
    public double StartSeconds => Seconds(FirstDecodeTicks);

    /// <summary>The end of the last sample's decode time, in seconds.</summary>
    public double EndSeconds => Seconds(EndDecodeTicks);

    /// <summary>The duration written in the track's header, in seconds.</summary>
    public double HeaderDurationSeconds => Seconds(HeaderDurationTicks);

    /// <summary>
    /// A zero timescale yields 0 seconds instead of Infinity or NaN from the double division. With
    /// a timescale of 90000, 180000 ticks is 2.0 seconds.
    /// </summary>
    private double Seconds(long ticks) => Timescale == 0 ? 0 : (double)ticks / Timescale;
}

/// <summary>One fragment: a <c>moof</c> and the mdat behind it.</summary>
public sealed record Mp4Fragment(
    long MoofOffset,
    uint TrackId,
    long DecodeTicks,
    long DurationTicks,
    int Samples,
    long Bytes,
    bool Complete);

/// <summary>
/// What a walk over the boxes of an ISO-BMFF file found.
/// </summary>
/// <remarks>
/// The tracks are described one by one rather than as a single stream.
/// </remarks>
public sealed record Mp4Info(
    long FileBytes,
    IReadOnlyList<string> TopLevel,
    bool HasMoov,
    bool Fragmented,
    int MoofCount,
    long TornTailBytes,
    int OrphanTrackFragments,
    IReadOnlyList<Mp4Track> Tracks,
    IReadOnlyList<Mp4Fragment> Fragments,
    IReadOnlyList<string> Problems)
{
    /// <summary>The first video track, if there is one.</summary>
    public Mp4Track? Video => Tracks.FirstOrDefault(t => t.IsVideo);

    /// <summary>The first audio track, if there is one.</summary>
    public Mp4Track? Audio => Tracks.FirstOrDefault(t => t.IsAudio);

    /// <summary>
    /// Top-level boxes in file order, with each run of <c>moof</c>+<c>mdat</c> pairs
    /// printed once and labelled with the pair count.
    /// </summary>
    public string TopLevelSummary
    {
        get
        {
            var sb = new StringBuilder();
            var i = 0;
            while (i < TopLevel.Count)
            {
                // Spaces go only between entries, so an empty list gives an empty string.
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }

                // The i + 1 bound keeps a moof with no mdat after it, such as a torn last
                // fragment, out of the run, so it is printed alone by name. For ftyp moov moof
                // mdat moof mdat moof the result is "ftyp moov (moof mdat)×2 moof".
                if (i + 1 < TopLevel.Count && TopLevel[i] == "moof" && TopLevel[i + 1] == "mdat")
                {
                    var n = 0;
                    while (i + 1 < TopLevel.Count && TopLevel[i] == "moof" && TopLevel[i + 1] == "mdat")
                    {
                        n++;
                        i += 2;
                    }

                    // n is at least 1, since the check above already matched one pair.
                    sb.Append("(moof mdat)×").Append(n);
                }
                else
                {
                    // Any other box, including a lone mdat, advances by one, so the loop always
                    // ends.
                    sb.Append(TopLevel[i++]);
                }
            }

            return sb.ToString();
        }
    }

    /// <summary>The duration of each of one track's complete fragments, in seconds.</summary>
    public IReadOnlyList<double> FragmentSeconds(Mp4Track track) =>
        Fragments
            .Where(f => f.TrackId == track.Id && f.Complete)
            .Select(f => track.Timescale == 0 ? 0 : (double)f.DurationTicks / track.Timescale)
            .ToList();
}
