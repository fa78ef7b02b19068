/*
 * Checks an update manifest and downloads the installer it names. CheckAsync reads version, URL
 * and hash, and remembers the URL and hash when the version is newer. DownloadInstallerAsync
 * accepts only that remembered URL and keeps the file only if its SHA-256 equals the remembered
 * hash. Each check first forgets the previous offer, so a failed or up-to-date check disables
 * downloading.
 */
using QuayManHinh.Models;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuayManHinh.Services;

/// <summary>
/// Reads the JSON update manifest ({"version", "url", "sha256"}), downloads the installer and verifies it.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// One HttpClient shared by all instances.
    /// </summary>
    private static readonly HttpClient Http = new();
    private string? _offeredUrl;
    private byte[]? _offeredSha256;

    public UpdateService(string baseDirectory, string? currentVersion, string? manifestUrl)
    {
        // Without an explicit version, the entry assembly's major.minor.build is used, such as
        // 1.2.0, or "0.0.0" when none is found.
        CurrentVersion = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        var sourceFile = Path.Combine(baseDirectory, "update-source.txt");
        // An explicit URL wins; otherwise the trimmed first line of update-source.txt is used, and
        // an empty string means not configured.
        ManifestUrl = manifestUrl ?? (File.Exists(sourceFile) ? File.ReadLines(sourceFile).FirstOrDefault()?.Trim() ?? "" : "");
    }

    public string CurrentVersion { get; }

    public string ManifestUrl { get; private set; }

    /// <summary>Uses the source for this session; empty clears it. Plain http only for this machine: the manifest carries the hash.</summary>
    public void SaveManifestUrl(string text)
    {
        var url = text.Trim();
        // An empty string passes; otherwise the text must be an absolute URI that is https on any
        // host or http on a loopback host, because && binds tighter than ||, so plain http to a
        // remote host fails.
        if (url.Length > 0 && !(Uri.TryCreate(url, UriKind.Absolute, out var uri)
                                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            throw new ArgumentException("Nguồn cập nhật phải là địa chỉ https (http chỉ dùng cho máy này).");
        ManifestUrl = url;
    }

    public async Task<UpdateCheckResult> CheckAsync()
    {
        _offeredUrl = null;
        _offeredSha256 = null;
        if (string.IsNullOrWhiteSpace(ManifestUrl))
            return new UpdateCheckResult(false, null, "Chưa cấu hình nguồn cập nhật");
        try
        {
            var manifestUri = new Uri(ManifestUrl);
            using var manifest = JsonDocument.Parse(await Http.GetStringAsync(manifestUri));
            var root = manifest.RootElement;
            var version = Version.Parse(root.GetProperty("version").GetString()!);
            // A relative url is resolved against the manifest's address, so "setup.exe" becomes
            // setup.exe in the manifest's folder on the same server.
            var url = new Uri(manifestUri, root.GetProperty("url").GetString()!).AbsoluteUri;
            // Missing keys, non-hex text or a bad version string throw, and the catch below turns
            // every such failure into a result with IsUpdateAvailable false.
            var sha256 = Convert.FromHexString(root.GetProperty("sha256").GetString()!);
            if (sha256.Length != SHA256.HashSizeInBytes)
                throw new FormatException("sha256 phải có 64 chữ số hex.");
            // Versions compare numerically per part, so 1.10.0 is newer than 1.9.0, and an equal
            // version is not offered.
            if (version <= Version.Parse(CurrentVersion))
                return new UpdateCheckResult(false, null, $"Đang dùng bản mới nhất ({CurrentVersion}).");
            _offeredUrl = url;
            _offeredSha256 = sha256;
            return new UpdateCheckResult(true, url, $"Có bản mới {version}. Bấm Tải và cài cập nhật.");
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(false, null, "Không kiểm tra được cập nhật: " + ex.Message);
        }
    }

    /// <summary>Downloads the installer of the last check and returns its path once its SHA-256 matches.</summary>
    public async Task<string> DownloadInstallerAsync(string url, IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The URL must match the last check exactly, so the download target and the expected hash
        // come from the same manifest.
        if (url != _offeredUrl || _offeredSha256 is null)
            throw new InvalidOperationException("Hãy kiểm tra cập nhật trước khi tải.");
        var folder = Path.Combine(Path.GetTempPath(), "QuayManHinh", "update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        // The file keeps the URL's file name; a URL ending in a slash gives setup.exe.
        var path = Path.Combine(folder, fileName.Length > 0 ? fileName : "setup.exe");

        // ResponseHeadersRead lets the body stream in chunks instead of being buffered whole.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long received = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                hash.AppendData(buffer, 0, read);
                received += read;
                // Percent is null without a length; with 300000 bytes announced and 150000
                // received it is 50. Verified stays false until the hash is checked.
                progress?.Report(new UpdateDownloadProgress(received, length > 0 ? (int)(received * 100 / length) : null, false));
            }
        }
        // Hashing ran alongside writing, so no second pass over the file is needed; both streams
        // are closed by now, so the folder can be deleted.
        if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), _offeredSha256))
        {
            Directory.Delete(folder, true);
            throw new InvalidDataException("Bộ cài tải về không khớp SHA-256 nên đã bị xoá.");
        }
        progress?.Report(new UpdateDownloadProgress(received, 100, true));
        return path;
    }
}
