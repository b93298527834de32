using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Priderel.Core;

namespace Priderel.Core.Tests;

public class WhisperModelTests
{
    [Fact]
    public async Task The_download_keeps_the_pinned_file_and_refuses_and_removes_a_wrong_one()
    {
        var model = RandomNumberGenerator.GetBytes(200_000);
        // The pin is the file size and its SHA-256 as lower-case hex.
        var pin = new WhisperModel.Pin(model.Length, Convert.ToHexString(SHA256.HashData(model)).ToLowerInvariant());
        var served = model;
        // Port 0 lets the system pick a free port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var request = new byte[8192];
                // The request is read up to the blank line that ends the headers; nothing more is
                // needed from it.
                for (var got = ""; !got.Contains("\r\n\r\n");) got += Encoding.ASCII.GetString(request, 0, await stream.ReadAsync(request));
                // Each connection carries one response and is then closed.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {served.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(served);
            }
        });
        var dir = Directory.CreateTempSubdirectory().FullName;
        var name = UiCatalog.ProductName.ToUpperInvariant();
        // These variables send the download to the local server and into the temporary folder.
        Environment.SetEnvironmentVariable(name + "_TEST_MODEL_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/{WhisperModel.FileName}");
        Environment.SetEnvironmentVariable(name + "_TEST_MODEL_DIR", dir);
        try
        {
            await WhisperModel.DownloadAsync(WhisperModel.DefaultDirectory, null, default, pin: pin);
            Assert.True(WhisperModel.IsInstalled(dir, pin));

            // Same length but different bytes, so the size matches and only the hash tells them
            // apart.
            served = RandomNumberGenerator.GetBytes(model.Length);
            var e = await Assert.ThrowsAsync<ModelDownloadException>(() => WhisperModel.DownloadAsync(WhisperModel.DefaultDirectory, null, default, pin: pin));
            Assert.Equal(ModelDownloadError.WrongFile, e.Kind);
            // The wrong download is removed, and the earlier model and its ".ok" file are kept.
            Assert.Equal([WhisperModel.PathIn(dir), WhisperModel.PathIn(dir) + ".ok"], Directory.GetFiles(dir).Order());
            Assert.Equal(model, File.ReadAllBytes(WhisperModel.PathIn(dir)));
            Assert.True(WhisperModel.IsInstalled(dir, pin));
        }
        finally
        {
            // Cleared so that later tests are not pointed at this server.
            Environment.SetEnvironmentVariable(name + "_TEST_MODEL_URL", null);
            Environment.SetEnvironmentVariable(name + "_TEST_MODEL_DIR", null);
        }
    }
}
