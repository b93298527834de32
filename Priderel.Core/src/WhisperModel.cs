using System.Globalization;
using System.Security.Cryptography;

namespace Priderel.Core;

/// <summary>
/// What failed, machine readable, so the wording lives in the catalogue rather than in
/// this file.
/// </summary>
public enum ModelDownloadError
{
    /// <summary>Offline: no internet — a failure to connect, no answer within 30 s, or a 60 s stall.</summary>
    Offline,
    /// <summary>Server: the server answers but refuses the request.</summary>
    Server,
    /// <summary>Disk: the file cannot be written, or the copy came out incomplete.</summary>
    Disk,
    /// <summary>WrongFile: the bytes or length are NOT the model.</summary>
    WrongFile,
    /// <summary>Cancelled: the user stopped it — not an alert at all.</summary>
    Cancelled,
    /// <summary>NoSpace: the drive holds no room for the model — refused before downloading.</summary>
    NoSpace,
}

/// <summary>The download's outcome, typed by what failed.</summary>
public sealed class ModelDownloadException(ModelDownloadError kind, string? detail = null)
    : Exception(detail)
{
    /// <summary>
    /// Callers branch on Kind. The message text is diagnostic only.
    /// </summary>
    public ModelDownloadError Kind { get; } = kind;

    /// <summary>For <see cref="ModelDownloadError.Server"/>: the HTTP status; otherwise a diagnostic.</summary>
    public string? Detail { get; } = detail;
}

/// <summary>
/// The offline model behind live captions: a single multilingual small ggml file at a
/// pinned revision, size and hash, kept in <c>%LOCALAPPDATA%\Wholetake\models</c>. The hash
/// is verified on every download, and a local copy is trusted only if its length and its
/// modification time still match the pair recorded when that hash last passed — a
/// truncated or swapped-in file is not a model any more.
/// </summary>
public static class WhisperModel
{
    public const string FileName = "ggml-small.bin";

    /// <summary>
    /// An empty variable counts as unset.
    /// </summary>
    public static string DefaultDirectory =>
        Environment.GetEnvironmentVariable("WHOLETAKE_TEST_MODEL_DIR") is { Length: > 0 } testDirectory
            ? testDirectory
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Wholetake", "models");

    /// <summary>PINNED, never "resolve/main" — a changed upstream file cannot alter what downloads later.</summary>
    public const string Revision = "5359861c739e955e79d9a303bcbc70fb988958b1";
    /// <summary>
    /// Built at compile time from Revision and FileName, so a new revision changes the URL but not
    /// the hash or size.
    /// </summary>
    public const string Url = $"https://huggingface.co/ggerganov/whisper.cpp/resolve/{Revision}/{FileName}";

    /// <summary>
    /// The URL the download actually uses — <see cref="Url"/>, unless the test environment
    /// points elsewhere. The pinned hash is checked either way.
    /// </summary>
    public static string DownloadUrl =>
        Environment.GetEnvironmentVariable("WHOLETAKE_TEST_MODEL_URL") is { Length: > 0 } testUrl
            ? testUrl
            : Url;

    /// <summary>
    /// Size and Sha256 must change together. Small pairs them, and the marker embeds the hash, so a
    /// new hash invalidates every recorded pair.
    /// </summary>
    public const long Size = 487601967L;                                   // bytes
    // Checked on every download.
    public const string Sha256 = "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b";

    /// <summary>The pinned hash + exact length <see cref="DownloadAsync"/> checks against.</summary>
    public sealed record Pin(long Size, string Sha256);

    /// <summary>The ggml model this file becomes — <see cref="Sha256"/> pinned.</summary>
    public static readonly Pin Small = new(Size, Sha256);

    /// <summary>
    /// Free space a download needs <i>beyond</i> the file itself — room to write it, then
    /// replace the old one.
    /// </summary>
    public const long SpareBytes = 64 * 1024 * 1024;

    public static string PathIn(string dir) => Path.Combine(dir, FileName);

    // The pair recorded when the file's length AND hash were still right together, beside
    // the model so both travel if the folder is copied. A missing, unreadable or unparseable
    // marker is simply a file that cannot be trusted yet — never an exception.
    private const string MarkerSuffix = ".ok";
    /// <summary>
    /// The partial name is ".ggml-small.bin.&lt;8 hex&gt;.part". RemoveLeftovers' pattern matches
    /// it through this prefix and PartSuffix, so all three must stay in step.
    /// </summary>
    private const string PartPrefix = ".";
    private const string PartSuffix = ".part";

    private static string MarkerIn(string dir) => PathIn(dir) + MarkerSuffix;

    /// <summary>
    /// Reads "&lt;sha256&gt; &lt;length&gt; &lt;UTC ticks&gt;". Changing the format or the hash
    /// makes every existing marker mismatch, forcing a new download.
    /// </summary>
    private static string Stamp(FileInfo file, Pin pin) =>
        string.Create(CultureInfo.InvariantCulture, $"{pin.Sha256} {file.Length} {file.LastWriteTimeUtc.Ticks}");

    /// <summary>
    /// Whether <see cref="PathIn"/> is the file that a download is supposed to produce — and
    /// not merely a file that LOOKS right: its length is <see cref="Pin.Size"/> and its
    /// modification time is the one paired with a hash that WAS of it. A length check alone
    /// passes for the right number of wrong bytes.
    ///
    /// <para>The timestamp, not the contents: hashing the model on every check would be far
    /// too slow. A copy that preserves metadata defeats it.</para>
    /// </summary>
    public static bool IsInstalled(string dir, Pin? pin = null)
    {
        pin ??= Small;
        try
        {
            var file = new FileInfo(PathIn(dir));
            // The length is checked first, so a wrong-size file is rejected without reading the
            // marker.
            if (!file.Exists || file.Length != pin.Size) return false;
            string marker = MarkerIn(dir);
            // Trim lets a marker with a trailing newline still match.
            return File.Exists(marker) && File.ReadAllText(marker).Trim() == Stamp(file, pin);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Remove the partial files a model download left behind; returns how many went.</summary>
    public static int RemoveLeftovers(string dir)
    {
        int removed = 0;
        try
        {
            if (!Directory.Exists(dir)) return 0;
            foreach (string leftover in Directory.GetFiles(dir, PartPrefix + FileName + "*" + PartSuffix))
            {
                // A partial that can't be deleted is left and not counted. One failure doesn't
                // stop the rest.
                try { File.Delete(leftover); removed++; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return removed;
    }

    /// <summary>The lowercase hex SHA-256 of <paramref name="path"/> — streamed, never the whole file in memory.</summary>
    public static string HashFile(string path)
    {
        // The 1 MiB buffer streams the hash. FileShare.Read lets other readers open the model
        // meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Stream the model to <see cref="PathIn"/>: through a private temporary file in the same
    /// place, verified against the PINNED hash and exact length before it is given the real
    /// name, and the pair recorded that makes it trusted until it changes again. Anything but
    /// a full, verified file leaves what was already there as it was, and the partial goes.
    ///
    /// <para><paramref name="open"/> returns the model's bytes and its announced length (null
    /// when unknown): by default the HTTP download, in tests a local source, so the streaming
    /// and the pinned-hash check run on real bytes.</para>
    /// </summary>
    public static async Task DownloadAsync(
        string dir, Action<double>? progress, CancellationToken cancel,
        Func<CancellationToken, Task<(Stream Body, long? Length)>>? open = null,
        Func<string, long>? freeBytes = null,
        Pin? pin = null)
    {
        pin ??= Small;
        long expected = pin.Size;
        Directory.CreateDirectory(dir);
        RemoveLeftovers(dir);

        // Checked BEFORE a byte is downloaded. -1 when the answer cannot be had, which is
        // not treated as no room.
        long free = (freeBytes ?? FreeBytes)(dir);
        // With the default pin, at least 487,601,967 + 67,108,864 = 554,710,831 free bytes are
        // needed. Free space reported as -1 skips the check.
        if (free >= 0 && free < expected + SpareBytes)
            throw new ModelDownloadException(ModelDownloadError.NoSpace, free.ToString(CultureInfo.InvariantCulture));

        // Random, so parallel downloads cannot write into or delete each other's partial.
        string part = Path.Combine(dir, PartPrefix + FileName + '.' + Guid.NewGuid().ToString("N")[..8] + PartSuffix);
        HttpClient? client = null;
        // Every ModelDownloadException thrown inside passes through unchanged. User cancellation
        // is caught first, so a TaskCanceledException from the caller's token becomes Cancelled,
        // not Offline. FileNotFoundException is deliberately not mapped to Disk.
        try
        {
            Stream body;
            long? announced;
            if (open is null)
            {
                // A client is created only for the HTTP path, and the finally block disposes it.
                client = NewClient();
                (body, announced) = await OpenHttp(client, DownloadUrl, cancel).ConfigureAwait(false);
            }
            else
                (body, announced) = await open(cancel).ConfigureAwait(false);

            await using (body)
            {
                // A wrong announced length is rejected before the partial file is even created.
                if (announced is { } announcedLength && announcedLength != expected)
                    throw new ModelDownloadException(ModelDownloadError.WrongFile, $"length {announcedLength}");

                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long got = 0;
                var buffer = new byte[1 << 20];
                // CreateNew fails rather than overwrite if the random name already exists.
                await using var file = new FileStream(
                    part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                while (true)
                {
                    cancel.ThrowIfCancellationRequested();

                    // Per read, not across the whole transfer: sixty seconds of no bytes is a
                    // dead connection, not a slow one, while a budget for the whole transfer
                    // would turn every slow connection into an error.
                    int read;
                    // The stall token is linked to the caller's, so the filter below tells a 60 s
                    // stall, reported as Offline, from a user cancel.
                    try { using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                          stall.CancelAfter(TimeSpan.FromSeconds(60));
                          read = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    { throw new ModelDownloadException(ModelDownloadError.Offline, "stalled"); }
                    if (read == 0) break;
                    got += read;
                    // Reading stops as soon as the body exceeds the pin, so the partial never
                    // holds more than Size bytes.
                    if (got > expected)
                        throw new ModelDownloadException(ModelDownloadError.WrongFile, "longer than the model");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    // Capped at 0.999 so that 1.0 is reported only after the rename and the marker
                    // write.
                    progress?.Invoke(Math.Min(0.999, (double)got / expected));
                }
                await file.FlushAsync(cancel).ConfigureAwait(false);
                // The bytes reach the disk before the file is verified and renamed into place.
                file.Flush(flushToDisk: true);

                // A short body with no announced length counts as a dropped connection (Offline).
                // Short despite a matching announced length counts as Disk.
                if (got != expected)
                    throw new ModelDownloadException(
                        got < expected && announced is null ? ModelDownloadError.Offline : ModelDownloadError.Disk,
                        $"got {got} of {expected} bytes");
                // Compared ordinally against the pin, so Pin.Sha256 must be lowercase hex.
                string fileHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (fileHash != pin.Sha256)
                    throw new ModelDownloadException(ModelDownloadError.WrongFile, "sha256 " + fileHash);
            }

            // The old marker goes BEFORE the file is replaced: a run cancelled between the two
            // would otherwise leave a complete file with its predecessor's pair.
            string target = PathIn(dir);
            string marker = MarkerIn(dir);
            if (File.Exists(marker)) File.Delete(marker);
            // Replaces any previous model in one rename. Until then the old file stays untouched.
            File.Move(part, target, overwrite: true);
            string markerPart = marker + ".tmp";
            // The stamp is read from the renamed file, so it records that file's own length and
            // modification time.
            File.WriteAllText(markerPart, Stamp(new FileInfo(target), pin));
            // Written beside the marker, then renamed, so a reader never sees a half-written
            // marker.
            File.Move(markerPart, marker, overwrite: true);
            progress?.Invoke(1.0);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        { throw new ModelDownloadException(ModelDownloadError.Cancelled, ""); }
        catch (HttpRequestException e)
        { throw new ModelDownloadException(e.StatusCode is null ? ModelDownloadError.Offline : ModelDownloadError.Server, e.StatusCode is { } s ? ((int)s).ToString(CultureInfo.InvariantCulture) : e.Message); }
        catch (TaskCanceledException e) { throw new ModelDownloadException(ModelDownloadError.Offline, e.Message); }
        catch (IOException e) when (e is not FileNotFoundException) { throw new ModelDownloadException(ModelDownloadError.Disk, e.Message); }
        catch (UnauthorizedAccessException e) { throw new ModelDownloadException(ModelDownloadError.Disk, e.Message); }
        finally
        {
            // success already moved it away; every failure case stops here
            client?.Dispose();
            // Best effort. A partial that can't be removed here is cleared by the next
            // RemoveLeftovers.
            try { if (File.Exists(part)) File.Delete(part); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    // Redirects followed: the host answers with a redirect to its CDN.
    private static HttpClient NewClient()
    {
        // With the client timeout disabled, only the 30 s header limit and the 60 s read stall
        // bound a download.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 10 })
        { Timeout = Timeout.InfiniteTimeSpan };   // nothing but the read stall bounds the transfer
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Wholetake-Windows/1.62");
        return client;
    }

    // 30 s to the headers: the client's own timeout is disabled, so this bounds the connect.
    private static async Task<(Stream Body, long? Length)> OpenHttp(
        HttpClient client, string url, CancellationToken cancel)
    {
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The limit covers only the wait for headers. The body is read with the caller's token.
        connect.CancelAfter(TimeSpan.FromSeconds(30));
        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, connect.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        { throw new ModelDownloadException(ModelDownloadError.Offline, "no answer in 30 s"); }
        if (!response.IsSuccessStatusCode)
        {
            // The response is disposed before the throw, since no caller receives it.
            response.Dispose();
            throw new ModelDownloadException(ModelDownloadError.Server, ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
        }
        // ContentLength is null when the server sends none. That disables the early length check
        // and makes a short body count as Offline.
        return (await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false), response.Content.Headers.ContentLength);
    }

    private static long FreeBytes(string dir)
    {
        // Measures the volume holding the full path. -1 for any failure, which the caller treats
        // as unknown, not as full.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return -1; }
    }
}
