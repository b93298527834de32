namespace Priderel.Windows.Recording;

/// <summary>What to capture as audio for one take: the microphone, all audible apps,
/// specific apps only, or all apps except some — or nothing at all, in which case the
/// recording is video-only. Immutable, so a running recording holds the plan it started
/// with.</summary>
public sealed record AudioPlan(
	bool Microphone,
	bool All,
	IReadOnlyList<uint> IncludePids,
	uint ExcludePid = 0,
	string? MicDevice = null,
	/// <summary>How much later the microphone joins the recording.</summary>
	double MicDelaySeconds = 0,
	/// <summary>Applications kept out of the recording when the rest are picked.</summary>
	IReadOnlyList<string>? RestExcept = null,
	/// <summary>Also capture applications that play no sound.</summary>
	bool SilentApps = false)
{
	/// <summary>
	/// Decides whether the recording carries an audio track at all. A microphone device, an
	/// excluded process, a delay or a list of apps to leave out does not make it true on its own.
	/// </summary>
	public bool Any => Microphone || All || IncludePids.Count > 0 || SilentApps;

	/// <summary>
	/// A nonzero pid narrows app sound to that one process instead of all apps. For example,
	/// From(false, true, 1234) gives All false and IncludePids [1234]. Without system audio the pid
	/// is ignored.
	/// </summary>
	public static AudioPlan From(bool mic, bool systemAudio, uint onlyPid)
		=> new(mic, systemAudio && onlyPid == 0, systemAudio && onlyPid != 0 ? [onlyPid] : [],
			RestExcept: null);
}
