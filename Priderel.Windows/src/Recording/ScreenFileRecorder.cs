using System.IO;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Windows.Encoding;
using Priderel.Core;
using Priderel.Windows.Native;

namespace Priderel.Windows.Recording;

/// <summary>Records a screen recording straight to disk — video (DXGI capture) plus audio
/// (microphone and/or app loopback), H.264 + AAC, no fixed duration. The files are
/// <b>written in parts as the recording runs</b> under <see cref="RecordingSession"/> —
/// so finishing a recording assembles them rather than writing the file.
///
/// The capture frame is GPU-side and is handed to the session as it arrives; the audio
/// block is CPU-side — <see cref="AudioFeed"/> forwards it to the session, which stores it
/// and hands it to the writer.</summary>
public sealed class ScreenFileRecorder : ITakeRecorder
{
	readonly IVideoFeed capture;
	readonly MfPartWriterFactory factory;
	readonly Priderel.Core.RecordingSession session;
	readonly SessionLease lease;
	readonly AudioFeed audioFeed;
	bool captureStopped;

	static int testFailed;

	/// <summary>The ID of this recording — a new GUID, handed to the session when it is
	/// opened.</summary>
	public string RecordingID { get; private set; } = "";

	/// <summary>One target, captured with <see cref="ScreenCapture"/>. Everything else —
	/// several windows, a monitor minus some windows — is a feed the caller builds and
	/// hands over with <paramref name="makeFeed"/> in the other constructor.</summary>
	public ScreenFileRecorder(string dir, D3DContext d3d, CaptureTarget target, AudioPlan audio, int fps, VideoQuality quality, bool showCursor,
		bool keepTracks = false, VideoResolution resolution = VideoResolution.Full)
		: this(dir, d3d, () => new ScreenCapture(d3d, target, showCursor, fps), audio, fps, quality, keepTracks, resolution)
	{
	}

	public ScreenFileRecorder(string dir, D3DContext d3d, Func<IVideoFeed> makeFeed, AudioPlan audio, int fps, VideoQuality quality,
		bool keepTracks = false, VideoResolution resolution = VideoResolution.Full)
	{
		// The lease is taken before anything else so two recorders never fill the same folder. It
		// is null when another holder has it.
		var lease = SessionLease.Acquire(dir) ?? throw new IOException("the session folder is held by another recorder: " + dir);
		IVideoFeed? feed = null;
		// A throwing constructor never reaches Dispose, so the catch below is the only place the
		// feed and the lease are released on failure.
		try
		{
			feed = makeFeed();
			var (outW, outH) = VideoResolutions.OutputSize(feed.Width, feed.Height, resolution);
			var bitrate = VideoQualities.VideoBitrate(quality, outW, outH, fps);
			VideoBitrate = bitrate;
			OutputWidth = outW;
			OutputHeight = outH;
			// The audio track is declared only when the plan captures something, so a video-only
			// plan writes no empty track.
			var mfFactory = new MfPartWriterFactory(
				new EncoderSettings(outW, outH, fps, bitrate, 160000, audio.Any)
				{
					// Equal source and output size means no resize.
					SourceWidth = outW == feed.Width && outH == feed.Height ? 0 : feed.Width,
					SourceHeight = outW == feed.Width && outH == feed.Height ? 0 : feed.Height,
				}, d3d);
			var session = new Priderel.Core.RecordingSession(dir, mfFactory, 48000, 2);
			RecordingID = Guid.NewGuid().ToString().ToUpperInvariant();
			session.SetRecordingID(RecordingID);
			session.SetConstantFrameRate(fps);
			session.SetBacklogProbe(mfFactory.Backlogged);
			// Separate tracks only make sense with audio, so they are dropped for a video-only
			// plan.
			session.KeepStems = keepTracks && audio.Any;
			session.Prepare();
			capture = feed;
			factory = mfFactory;
			this.session = session;
			this.lease = lease;
		}
		catch
		{
			feed?.Dispose();
			lease.Dispose();
			throw;
		}

		// The handlers are wired only once the fields are set. Nothing flows until Start, because
		// the capture has not been started yet.
		audioFeed = new AudioFeed(session, audio);
		audioFeed.Problem += text => Problem?.Invoke(text);
		capture.Frame += (frame, host) => session.DeliverVideo(frame, host);
		capture.Closed += () => Problem?.Invoke("capture target closed");
	}

	/// <summary>The folder the parts fill as the recording runs.</summary>
	public string Dir => session.Dir;

	/// <summary>Captured in this process, so never lost to another one: always null.</summary>
	public double? LostAt => null;

	/// <summary>The open session.</summary>
	public Priderel.Core.RecordingSession Session => session;

	public int VideoBitrate { get; private set; }

	public event Action<string>? Problem;

	public int Width => capture.Width;

	public int Height => capture.Height;

	public int OutputWidth { get; private set; }

	public int OutputHeight { get; private set; }

	public EncoderInfo Encoder => factory.LastEncoder;

	public VideoStatistics? VideoStatistics => factory.LastWriter?.Statistics();

	public long RepeatedFrames => capture.RepeatedFrames;

	public IReadOnlyDictionary<AudioSourceKind, float> SourcePeaks => audioFeed.Peaks;

	public (float mic, float system) Levels() => audioFeed.Levels();

	public MicSignal MicSignal() => audioFeed.MicSignal();

	public string AudioDescription => audioFeed.Description;

	public Task OpenAudioAsync(bool strict = false) => audioFeed.OpenAsync(strict);

	/// <summary>
	/// The session gets the origin before any source can deliver to it. Audio starts before
	/// capture.
	/// </summary>
	public void Start(long origin)
	{
		session.Start(origin);
		audioFeed.Start();
		// Captured last: frames that land before the reader has been told the origin are
		// discarded there, so the worst case is a handful of frames in the first millisecond.
		capture.Start(origin);
	}

	public void Pause(long t) => session.Pause(t);

	public void Resume(long t) => session.Resume(t);

	public void Pump(long host) => session.Pump(host);

	public double RecordedSeconds(long host) => session.RecordedSeconds(host);

	public void Note(string text) => session.Note(text);

	/// <summary>
	/// Stop and Dispose both end here, so the flag keeps the feed from being disposed twice.
	/// </summary>
	public void StopCapture()
	{
		if (captureStopped) return;
		captureStopped = true;
		capture.Dispose();
	}

	public void StopAudio() => audioFeed.Stop();

	/// <summary>
	/// Capture is stopped first so no frame arrives while the session closes. The lease is released
	/// only after the session has finished with the folder.
	/// </summary>
	public void Stop(long cut)
	{
		StopCapture();
		// The folder is marked busy for as long as the session is finishing in it.
		using (SessionBusy.Scope(session.Dir))
			session.Stop(cut, false);
		lease.Dispose();
	}

	public StopDelivery.Result Deliver(string saveRoot, string fileName, bool soundOnly = false,
		string tracksSuffix = "(separate tracks)")
	{
		// Test hook: fail the first delivery attempt only — the caller's retry then
		// succeeds.
		if (Environment.GetEnvironmentVariable("WHOLETAKE_TEST_FAIL_DELIVERY") == "1" &&
			Interlocked.Exchange(ref testFailed, 1) == 0)
			return StopDelivery.FailForTest(session.Dir, "test: delivery failed (WHOLETAKE_TEST_FAIL_DELIVERY)");
		// The folder stays marked busy until assembly and delivery return.
		using var _ = SessionBusy.Scope(session.Dir);
		return new StopDelivery(new Rescue.MfPartProbe(), new Rescue.MfSessionAssembler())
			.Deliver(session.Dir, saveRoot, fileName,
				soundOnly ? new Rescue.MfSoundExporter() : null,
				// Alongside the package, not instead of it — unless the sound alone is what
				// is being delivered, which is one whole recording.
				session.KeepStems && !soundOnly ? new Rescue.MfStemEncoder() : null,
				tracksSuffix);
	}

	/// <summary>
	/// No Stop is implied here: the session is left as it is, and only the sources and the lease
	/// are released.
	/// </summary>
	public void Dispose()
	{
		StopCapture();
		audioFeed.Dispose();
		lease.Dispose();
	}
}
