using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Priderel.Windows.SelfTest;

/// <summary>
/// The file logger for `--selftest`. Its lines carry real millisecond timestamps
/// and only the *relative* seconds since the suite started.
/// </summary>
internal sealed class SelfTestLog : IDisposable
{
	private readonly Lock gate = new();
	private readonly Stopwatch clock = Stopwatch.StartNew();
	private StreamWriter? writer;

	public SelfTestLog(string path)
	{
		try
		{
			// Create truncates an earlier log, and the sharing flags let other processes read it
			// while the run is live.
			var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
			writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// The log is best effort — a self-test must never be failed by its own instrumentation.
			writer = null;
		}
	}

	public void Line(string text)
	{
		lock (gate)
		{
			if (writer is null) return;
			try
			{
				// Invariant culture keeps '.' as the decimal separator; 2.5 s elapsed prints as "+
				// 2.500", padded to 8 characters.
				writer.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{DateTime.Now:HH:mm:ss.fff} +{clock.Elapsed.TotalSeconds,8:F3}  {text}"));
			}
			catch (Exception ex) when (ex is IOException or ObjectDisposedException)
			{
			}
		}
	}

	public void Dispose()
	{
		lock (gate)
		{
			try { writer?.Dispose(); } catch (IOException) { }
			// Nulling the writer turns later Line calls into no-ops.
			writer = null;
		}
	}
}
