/*
 * Tests UpdateService against an HttpListener on a free loopback port, serving byte arrays
 * registered per path and 404 for anything else. The installer is 300000 random bytes with its
 * SHA-256 computed once. Each test registers a manifest and, when needed, that installer, then
 * checks offering, download, verification, manifest errors or source validation. Dispose closes
 * the listener, which ends the serving loop.
 */
using QuayManHinh.Models;
using QuayManHinh.Services;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace QuayManHinh.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// 300000 bytes spans several 81920-byte reads, so progress reports below 100 percent occur.
    /// </summary>
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(300_000);
    private static readonly string InstallerSha256 = Convert.ToHexString(SHA256.HashData(Installer));
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = [];
    private readonly string _baseUrl;

    public UpdateServiceTests()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The serving loop runs in the background for the object's lifetime, and its task is not
        // awaited.
        _ = ServeAsync();
    }

    [Fact]
    public async Task NewerVersionIsOfferedAndArrivesWholeAndVerified()
    {
        // Version 1.2.0 against a current 1.0.0 with a relative url, so the offer must resolve it
        // next to the manifest.
        Serve("/manifest.json", $$"""{"version": "1.2.0", "url": "setup.exe", "sha256": "{{InstallerSha256}}"}""");
        Serve("/setup.exe", Installer);
        var baseDirectory = Directory.CreateTempSubdirectory("quay-update-").FullName;
        // The source comes from update-source.txt, so reading its first line is exercised.
        await File.WriteAllTextAsync(Path.Combine(baseDirectory, "update-source.txt"), _baseUrl + "manifest.json\n");
        var updates = new UpdateService(baseDirectory, "1.0.0", null);

        var result = await updates.CheckAsync();
        var progress = new RecordedProgress();
        var path = await updates.DownloadInstallerAsync(result.DownloadUrl!, progress);

        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(_baseUrl + "setup.exe", result.DownloadUrl);
        Assert.Contains("1.2.0", result.Message);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        // At least one report must be partial and unverified, and the last must be the full length
        // at 100 percent, verified.
        Assert.Contains(progress.Reports, p => p is { Verified: false, Percent: > 0 and < 100 });
        Assert.Equal(new UpdateDownloadProgress(Installer.Length, 100, true), progress.Reports[^1]);
        Directory.Delete(baseDirectory, true);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        Serve("/manifest.json", $$"""{"version": "1.0.0", "url": "setup.exe", "sha256": "{{InstallerSha256}}"}""");

        // _baseUrl is passed as the base directory; no update-source.txt exists there, and the
        // explicit manifest URL is used anyway.
        var result = await new UpdateService(_baseUrl, "1.0.0", _baseUrl + "manifest.json").CheckAsync();

        Assert.False(result.IsUpdateAvailable);
        Assert.Null(result.DownloadUrl);
        Assert.Contains("mới nhất", result.Message);
    }

    [Fact]
    public async Task WrongHashThrowsAndLeavesNoFile()
    {
        // A unique name lets the check below find only this run's file under the shared temp
        // folder.
        var installerName = $"tampered-{Guid.NewGuid():N}.exe";
        // The manifest's hash belongs to other bytes, so verifying the served installer must fail.
        var wrongHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("another installer")));
        Serve("/manifest.json", $$"""{"version": "2.0.0", "url": "{{installerName}}", "sha256": "{{wrongHash}}"}""");
        Serve("/" + installerName, Installer);
        var updates = new UpdateService(_baseUrl, "1.0.0", _baseUrl + "manifest.json");

        var result = await updates.CheckAsync();

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadInstallerAsync(result.DownloadUrl!));
        var updatesFolder = Path.Combine(Path.GetTempPath(), "QuayManHinh");
        // The mismatch deletes the whole download folder, so no file with this name remains
        // anywhere below it.
        Assert.Empty(Directory.EnumerateFiles(updatesFolder, installerName, SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("{\"version\": \"2.0.0\", \"url\": ")]                              // broken JSON
    [InlineData("{\"version\": \"2.0.0\", \"url\": \"setup.exe\"}")]                // no hash
    [InlineData(null)]                                                               // no manifest: 404
    public async Task BrokenOrMissingManifestIsReportedWithoutThrowing(string? manifest)
    {
        // With null nothing is registered, so the manifest request gets a 404.
        if (manifest is not null) Serve("/manifest.json", manifest);

        // Broken JSON, the missing sha256 key and the 404 all throw inside CheckAsync and come
        // back as the failure message.
        var result = await new UpdateService(_baseUrl, "1.0.0", _baseUrl + "manifest.json").CheckAsync();

        Assert.False(result.IsUpdateAvailable);
        Assert.StartsWith("Không kiểm tra được cập nhật: ", result.Message);
    }

    [Fact]
    public async Task SourceMustBeHttpsOrThisMachineAndEmptyMeansNotConfigured()
    {
        var updates = new UpdateService(_baseUrl, "1.0.0", _baseUrl + "manifest.json");

        // ftp, a relative name and plain http to a remote host are each rejected, and ManifestUrl
        // keeps its value.
        Assert.Throws<ArgumentException>(() => updates.SaveManifestUrl("ftp://127.0.0.1/manifest.json"));
        Assert.Throws<ArgumentException>(() => updates.SaveManifestUrl("manifest.json"));
        Assert.Throws<ArgumentException>(() => updates.SaveManifestUrl("http://example.com/manifest.json"));
        Assert.Equal(_baseUrl + "manifest.json", updates.ManifestUrl);
        // http on localhost is accepted; whitespace then trims to empty and clears the source, so
        // the check reports it as not configured.
        updates.SaveManifestUrl("http://localhost/manifest.json");
        updates.SaveManifestUrl("   ");
        var result = await updates.CheckAsync();

        Assert.Equal("", updates.ManifestUrl);
        Assert.False(result.IsUpdateAvailable);
        Assert.Equal("Chưa cấu hình nguồn cập nhật", result.Message);
    }

    public void Dispose() => _listener.Close();

    private void Serve(string path, string text) => Serve(path, Encoding.UTF8.GetBytes(text));

    private void Serve(string path, byte[] body) => _files[path] = body;

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            // Lookup uses only the request's path, such as /manifest.json.
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                // Setting the length gives the client a Content-Length from which to compute
                // percentages.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Closing the response completes it, including a 404 with no body.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Keeps every progress report in order, since Report is called directly rather than through a
    /// synchronization context.
    /// </summary>
    private sealed class RecordedProgress : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> Reports { get; } = [];

        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }
}
