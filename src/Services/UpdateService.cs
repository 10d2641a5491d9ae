/*
 * Asks the server whether a newer version exists, then downloads its zip into the updates folder
 * and extracts it into a per-version staging folder. CheckAsync compares the offered version with
 * the running one. DownloadAsync streams the package with progress and verifies its size. It turns
 * network, file and zip failures into ApiException with a short message. The staging path it
 * returns is what UpdateApplier.Launch expects.
 */
using System.IO.Compression;
using ObneTix.App.Models;

namespace ObneTix.App.Services;

/// <summary>Asks for a newer version and fetches its package into the updates folder.</summary>
public sealed class UpdateService(ApiClient api, string updatesDir, string currentVersion)
{
    /// <summary>
    /// The timeout is infinite, so only the cancellation token ends a slow package download.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The offered version when it is newer than the running one, else null.</summary>
    public async Task<VersionInfo?> CheckAsync(CancellationToken ct)
    {
        var response = await api.GetVersionAsync(currentVersion, ct);
        if (response.Code != 1)
            throw new ApiException(string.IsNullOrWhiteSpace(response.Msg) ? "检查更新失败，请稍后重试" : response.Msg);
        // Version.Parse throws if currentVersion is not a valid version. Missing parts compare as
        // -1, so an offered 1.2 is older than a running 1.2.0 and gives null.
        return response.Data is { } info && Version.TryParse(info.Newversion, out var offered)
            && offered > Version.Parse(currentVersion) ? info : null;
    }

    /// <summary>
    /// Downloads the package (progress 0..1), checks its size when the server gave one, and
    /// extracts it into a fresh staging folder, whose path it returns.
    /// </summary>
    public async Task<string> DownloadAsync(VersionInfo info, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(updatesDir);
        var zip = Path.Combine(updatesDir, $"ObneTix-{info.Newversion}.zip");
        var staging = Path.Combine(updatesDir, "staging-" + info.Newversion);
        try
        {
            using (var response = await _http.GetAsync(new Uri(api.BaseUri, info.Downloadurl), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode) throw new ApiException($"更新包下载失败（{(int)response.StatusCode}）");
                // The server's size wins over Content-Length. With neither, total stays 0 and no
                // progress is reported.
                var total = info.Packagesize > 0 ? info.Packagesize : response.Content.Headers.ContentLength ?? 0;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = File.Create(zip);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // target.Length is the count of bytes written so far. For example, 40 MB of a
                    // 160 MB package reports 0.25. The value is capped at 1 in case more arrives
                    // than announced.
                    if (total > 0) progress?.Report(Math.Min(1.0, target.Length / (double)total));
                }
            }
            // This runs after the using block, so the zip's file handle is closed before its
            // length is read or it is deleted.
            if (info.Packagesize > 0 && new FileInfo(zip).Length != info.Packagesize)
            {
                File.Delete(zip);
                throw new ApiException("更新包大小不符，请重新下载");
            }
            // A staging folder left from an earlier try at the same version is wiped first,
            // because ExtractToDirectory throws when a file it would write already exists.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(zip, staging);
            return staging;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (InvalidDataException ex) { throw new ApiException("更新包已损坏，请重新下载", ex); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // Cancellation passes through only when the caller asked for it. A partial zip stays
            // on disk until File.Create overwrites it on the next try.
            throw new ApiException("更新包下载失败：" + ex.Message, ex);
        }
    }
}
