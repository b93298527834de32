using System.Diagnostics;
using System.IO;
using System.Text;
using Priderel.Windows.Audio;
using Priderel.Windows.Capture;
using Priderel.Core;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Recording;

/// <summary>An <see cref="ITakeRecorder"/> whose capture and encoding run in
/// Wholetake.exe --take-helper, a process of their own. A window that was never ours
/// cannot be in anyone's capture.
///
/// The contract is the one the in-process recorder has:
/// <para>* the helper writes parts as it records, so the completed part files already
/// in its folder are usable even if it dies — a helper that is lost is then answered
/// with a recovery assembled from those parts;</para>
/// <para>* finishing touches only files nobody is writing any more.</para></summary>
public sealed class TakeHelperClient : ITakeRecorder
{
	readonly Process process;
	readonly StreamWriter input;
	readonly Func<double> recordedClock;
	readonly Func<string, Task<StopDelivery.Result>> recover;
	readonly System.Threading.Timer watchdog;
	readonly HelperWatch watch = new();
	/// <summary>
	/// Continuations run off the read thread. An awaiting caller therefore cannot stall the loop
	/// that reads the helper's output.
	/// </summary>
	readonly TaskCompletionSource<HelperMessage> opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Result null means the helper ended without delivering. Deliver then falls back on the
	/// recovery.
	/// </summary>
	readonly TaskCompletionSource<HelperMessage?> finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Serialises writes to the helper's input and guards the recovery task. The task is set on the
	/// read thread and read by Deliver.
	/// </summary>
	readonly object gate = new();
	Task<StopDelivery.Result>? recovery;
	Dictionary<AudioSourceKind, float> peaks = [];
	float micLevel, systemLevel;
	/// <summary>
	/// Set by Stop. When it is null, StopCapture and Deliver use the current host time instead.
	/// </summary>
	long? cut;

	public string Dir { get; }
	public int Width { get; private set; }
	public int Height { get; private set; }
	public int OutputWidth { get; private set; }
	public int OutputHeight { get; private set; }
	public int VideoBitrate { get; private set; }
	public string AudioDescription { get; private set; } = "";
	public double? LostAt => watch.LostAt;
	public int ProcessId { get; }

	public event Action<string>? Problem;
	public event Action<double>? Lost;

	TakeHelperClient(string dir, Process p, Func<double> clock, Func<string, Task<StopDelivery.Result>> recover)
	{
		Dir = dir;
		process = p;
		ProcessId = p.Id;
		recordedClock = clock;
		this.recover = recover;
		// UTF-8 without the byte-order mark.
		input = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
		// A background thread, so reading the helper never keeps this process alive.
		new Thread(ReadLoop) { IsBackground = true, Name = "take-helper-" + p.Id }.Start();
		// The watchdog ends a helper that stays silent — which ends it exactly as any
		// other loss does.
		watchdog = new System.Threading.Timer(_ =>
		{
			if (!watch.Hung(Seconds(), HelperProtocol.HangTimeout.TotalSeconds)) return;
			AppLog.Write($"take helper {ProcessId} silent for over {HelperProtocol.HangTimeout.TotalSeconds:F0} s: ending it");
			try { process.Kill(); } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { /* gone already */ }
		}, null, 500, 500);
	}

	static double Seconds() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

	public static async Task<TakeHelperClient> OpenAsync(string dir, CaptureTarget target, AudioPlan audio, int fps,
		VideoQuality quality, bool cursor, bool keepTracks, VideoResolution resolution, Func<double> clock, Func<string, Task<StopDelivery.Result>> recover,
		double testCrashAfterSeconds = 0)
	{
		// The helper is this same executable, started in its helper mode.
		var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no executable path");
		// UTF-8 without the byte-order mark.
		var start = new ProcessStartInfo(exe, "--take-helper")
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			// inherited
			RedirectStandardError = false,
			StandardOutputEncoding = new UTF8Encoding(false),
		};
		var p = Process.Start(start) ?? throw new InvalidOperationException("the recorder helper did not start");
		var c = new TakeHelperClient(dir, p, clock, recover);
		c.Send(new HelperMessage
		{
			Kind = "open",
			Dir = dir,
			Monitor = target.Monitor.ToInt64(),
			Window = target.Window.ToInt64(),
			Area = target.Area is { } a ? [a.Left, a.Top, a.Right, a.Bottom] : null,
			Mic = audio.Microphone,
			All = audio.All,
			Pids = audio.IncludePids.Count > 0 ? [.. audio.IncludePids] : null,
			Exclude = audio.ExcludePid,
			MicDevice = audio.MicDevice,
			Rest = audio.RestExcept is { } except ? [.. except] : null,
			Fps = fps,
			Quality = (int)quality,
			Cursor = cursor,
			KeepTracks = keepTracks,
			Resolution = (int)resolution,
			Parent = Environment.ProcessId,
			Seconds = testCrashAfterSeconds,
		});
		var timeout = Task.Delay(HelperProtocol.OpenTimeout);
		// On timeout the helper is asked to abort and is disposed, so no process is left running.
		if (await Task.WhenAny(c.opened.Task, timeout).ConfigureAwait(false) == timeout)
		{
			// Nothing is recording yet and nothing has been spent.
			c.Abort();
			c.Dispose();
			throw new TimeoutException("the recorder helper did not answer");
		}
		HelperMessage ready;
		// The wait can also fault, either from a "failed" message or from the helper ending before
		// it was ready.
		try { ready = await c.opened.Task.ConfigureAwait(false); }
		catch { c.Dispose(); throw; }
		c.Width = ready.Width; c.Height = ready.Height;
		c.OutputWidth = ready.OutWidth; c.OutputHeight = ready.OutHeight;
		c.VideoBitrate = ready.Bitrate;
		c.AudioDescription = ready.Audio ?? "";
		return c;
	}

	/// <summary>
	/// The lock keeps lines written from different threads from interleaving. Write errors are
	/// swallowed because the read loop reports the helper's end.
	/// </summary>
	void Send(HelperMessage m)
	{
		lock (gate)
			try { input.WriteLine(HelperProtocol.Encode(m)); }
			catch (Exception e) when (e is IOException or ObjectDisposedException) { /* gone — its own report says so */ }
	}

	void ReadLoop()
	{
		try
		{
			string? line;
			while ((line = process.StandardOutput.ReadLine()) != null)
			{
				// A line that does not decode is skipped, not treated as a failure.
				if (HelperProtocol.Decode(line) is not { } m) continue;
				// Every decoded message counts as a sign of life for the watchdog, beats included.
				watch.Heard(m, Seconds());
				switch (m.Kind)
				{
					case "ready":
						opened.TrySetResult(m);
						break;
					case "failed":
						// Before opening this ends only the attempt; once recording, the take it is.
						opened.TrySetException(new IOException(m.Text ?? "the recorder helper could not start"));
						break;
					case "beat":
						micLevel = m.MicLevel;
						systemLevel = m.SystemLevel;
						if (m.Peaks is { } liveBeat)
							peaks = Parse(liveBeat);
						break;
					case "problem":
						Problem?.Invoke(m.Text ?? "");
						break;
					case "log":
						// Without a log a crash inside the helper is as silent as one in the recorder.
						AppLog.Write($"[helper {ProcessId}] {m.Text}");
						break;
					case "delivered":
						if (m.Peaks is { } lastPeaks)
							peaks = Parse(lastPeaks);
						// TrySetResult here means the null set when the loop ends cannot overwrite
						// a real delivery.
						finished.TrySetResult(m);
						break;
				}
			}
		}
		catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
		{
			// The stream ended under the read: the same as the printed end below.
		}
		// Waits up to five seconds for the exit code. It stays -1 if the helper has not exited or
		// the code cannot be read.
		try { process.WaitForExit(5000); } catch (Exception) { }
		int code = -1;
		try { if (process.HasExited) code = process.ExitCode; }
		catch (Exception) { }
		// "failed" and a dead or garbled stream end look the same from here, and a
		// take that fails after recording has begun is the case that matters.
		var reason = $"exit code {code}";
		// This has no effect if opening already succeeded or failed.
		opened.TrySetException(new IOException("the recorder helper ended (" + reason + ")"));
		// Recovery starts only when the watch counts this exit as a loss.
		if (watch.Exited(recordedClock(), reason))
		{
			var at = watch.LostAt ?? recordedClock();
			AppLog.Write($"take helper {ProcessId} lost at {at:F1} s ({reason}): assembling {Path.GetFileName(Dir)} from its parts");
			// whoever ends the session next reads this — the user's own Stop, or
			// the take once it can no longer wait
			lock (gate)
				recovery ??= Task.Run(() => recover(Dir));
			Lost?.Invoke(at);
		}
		finished.TrySetResult(null);
	}

	/// <summary>
	/// Keys that are not an AudioSourceKind are dropped rather than failing the message.
	/// </summary>
	static Dictionary<AudioSourceKind, float> Parse(Dictionary<string, float> d)
		=> d.Where(kv => Enum.TryParse<AudioSourceKind>(kv.Key, out _)).ToDictionary(kv => Enum.Parse<AudioSourceKind>(kv.Key), kv => kv.Value);

	public IReadOnlyDictionary<AudioSourceKind, float> SourcePeaks => peaks;

	public (float mic, float system) Levels()
		// Nothing is heard before the recording is running and the helper has said so.
		=> watch.Phase != HelperPhase.Recording
			? (0, 0)
			: (micLevel, systemLevel);

	/// <summary>
	/// The watch is told first so the hang clock runs from the moment start is sent.
	/// </summary>
	public void Start(long origin)
	{
		watch.Started(Seconds());
		Send(HelperProtocol.Time("start", origin));
	}
	public void Pause(long t) => Send(HelperProtocol.Time("pause", t));
	public void Resume(long t) => Send(HelperProtocol.Time("resume", t));
	// the helper pumps itself
	public void Pump(long host) { }

	public void StopCapture()
	{
		watch.Stopping();
		Send(HelperProtocol.Time("stopcapture", cut ?? HostClock.Now())); // finish the frames we were told about
	}

	public void StopAudio() { }
	/// <summary>
	/// This only records the cut. The helper is told about it by StopCapture and Deliver.
	/// </summary>
	public void Stop(long c) => cut = c;

	public StopDelivery.Result Deliver(string saveRoot, string fileName, bool soundOnly = false,
		string tracksSuffix = "(separate tracks)")
	{
		Send(new HelperMessage
		{
			Kind = "stop",
			At = cut ?? HostClock.Now(),
			Root = saveRoot,
			Name = fileName,
			TracksSuffix = tracksSuffix,
		});
		// Blocks the calling thread until the helper delivers or its output ends.
		var m = finished.Task.GetAwaiter().GetResult();
		if (m != null)
			return new StopDelivery.Result(m.Path, m.Seconds, m.Error) { TracksPath = m.Tracks };
		// The helper ended before delivering. The recovery the loss already started wins;
		// otherwise nothing was delivered.
		Task<StopDelivery.Result>? lead;
		lock (gate) lead = recovery;
		// Waits for the recovery the loss started, so the result is the assembled parts.
		return lead?.GetAwaiter().GetResult()
			?? new StopDelivery.Result(null, 0, "the recorder helper ended before the file was delivered");
	}

	/// <summary>End the helper without delivering anything — a failed start or cancel. It
	/// is given three seconds to exit before it is killed. Meant to be followed by
	/// <see cref="Dispose"/>.</summary>
	public void Abort()
	{
		Send(new HelperMessage { Kind = "abort" });
		try { if (!process.WaitForExit(3000)) process.Kill(); }
		catch (Exception) { }
	}

	public void Dispose()
	{
		// The watchdog goes first so it cannot kill a helper that is shutting down in order.
		watchdog.Dispose();
		try
		{
			if (!process.HasExited)
			{
				// Closing its input tells the helper to exit.
				try { input.Dispose(); } catch (Exception) { }
				// The helper is given ten seconds to exit before it is killed.
				if (!process.WaitForExit(10000))
					process.Kill();
			}
		}
		catch (Exception) { }
		process.Dispose();
	}
}
