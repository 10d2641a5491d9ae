// Stand-in for the service's backend (share listings, download links, update check) and the file host (downloads, update zip).
using System.Security.Cryptography;
using System.Text;
using ObneTix.App.Models;

namespace ObneTix.Stub;

/// <summary>
/// Maps the share, download and update endpoints over shared StubState. A parse call turns a link
/// ending in "/s/{name}" into a folder under SharesDir, fingerprints its sorted file list and
/// stores a numbered task. A link call charges quota once per user, task and file, then issues an
/// expiring dl/{id} address. The version call offers the configured zip only when its version is
/// newer, counting missing parts as 0, and update/{name} serves that zip with range support.
/// </summary>
sealed record SharedFile(string FullPath, long Size);

sealed record DlLink(string FullPath, DateTime Expires);

sealed record ParseBody(string? Link);

sealed record LinkBody(int TaskId, string? FileId);

static class Shares
{
    public static void Map(WebApplication app, StubState s)
    {
        app.MapPost("api/share/parse", async (HttpRequest r) =>
        {
            if (s.Auth(r) is null) return Api.Unauthorized();
            var name = ShareName((await Api.Body<ParseBody>(r))?.Link);
            if (name is null || s.SharesDir is null || !Directory.Exists(Path.Combine(s.SharesDir, name)))
                return Api.Fail("分享链接无效或已失效");
            var dir = Path.Combine(s.SharesDir, name);
            var all = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => (Rel: Path.GetRelativePath(dir, f).Replace('\\', '/'), Info: new FileInfo(f)))
                .OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();
            var text = new StringBuilder(name);
            foreach (var f in all) text.Append('\n').Append(f.Rel).Append('\t').Append(f.Info.Length);
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())))[..16];
            var listed = all.Take(s.ListLimit).ToList();
            int task;
            lock (s.Gate)
            {
                if (!s.TaskIds.TryGetValue(name, out task)) s.TaskIds[name] = task = s.TaskIds.Count + 1;
                s.Tasks[task] = listed.Select(f => new SharedFile(f.Info.FullName, f.Info.Length)).ToList();
            }
            var files = listed.Select((f, i) => new FileEntry((i + 1).ToString(), f.Info.Name, "/" + f.Rel, f.Info.Length)).ToList();
            return Api.Ok(new ShareListing(task, fingerprint, files, all.Count > listed.Count));
        });

        // Quota is charged once per user, task and file; later links for the same file are free.
        app.MapPost("api/share/link", async (HttpRequest r) =>
        {
            var u = s.Auth(r);
            if (u is null) return Api.Unauthorized();
            var b = await Api.Body<LinkBody>(r);
            lock (s.Gate)
            {
                if (b is null || !s.Tasks.TryGetValue(b.TaskId, out var files)
                    || !int.TryParse(b.FileId, out var index) || index < 1 || index > files.Count)
                    return Api.Fail("文件不存在，请重新解析分享链接");
                var f = files[index - 1];
                if (!u.Charged.Contains((b.TaskId, index)))
                {
                    if (u.Quota < f.Size) return Api.Fail("下载额度不足，请购买套餐后重试", 402);
                    u.Quota -= f.Size;
                    u.Charged.Add((b.TaskId, index));
                }
                var id = Api.Hex();
                s.Links[id] = new DlLink(f.FullPath, Api.Now.AddSeconds(s.LinkTtl));
                return Api.Ok(new DownloadLink($"{Api.Base(r)}dl/{id}", s.LinkTtl));
            }
        });

        app.MapGet("dl/{id}", (string id) =>
        {
            DlLink? link;
            lock (s.Gate) s.Links.TryGetValue(id, out link);
            if (link is null) return Results.NotFound();
            if (link.Expires <= Api.Now) return Results.StatusCode(403);
            if (!File.Exists(link.FullPath)) return Results.NotFound();
            return Results.File(link.FullPath, "application/octet-stream", enableRangeProcessing: true);
        });

        app.MapGet("api/version", (HttpRequest r, string? version) =>
        {
            if (!Version.TryParse(version, out var current)) return Api.Fail("版本号无效");
            var zip = s.UpdateZip;
            if (zip is null || !File.Exists(zip) || !Version.TryParse(s.UpdateVersion, out var latest) || Full(current) >= Full(latest))
                return Api.Ok<VersionInfo>(null);
            var url = $"{Api.Base(r)}update/{Uri.EscapeDataString(Path.GetFileName(zip))}";
            return Api.Ok(new VersionInfo(s.UpdateVersion!, s.UpdateEnforce, url, new FileInfo(zip).Length, "修复已知问题，提升下载稳定性"));
        });

        app.MapGet("update/{name}", (string name) =>
            s.UpdateZip is { } zip && name == Path.GetFileName(zip) && File.Exists(zip)
                ? Results.File(zip, "application/zip", enableRangeProcessing: true)
                : Results.NotFound());
    }

    /// <summary>The share folder name of a link "{anything}/s/{name}", or null when it is not one.</summary>
    static string? ShareName(string? link)
    {
        if (string.IsNullOrWhiteSpace(link)) return null;
        var t = "/" + link.Trim();
        var cut = t.IndexOfAny(['?', '#']);
        if (cut >= 0) t = t[..cut];
        var at = t.LastIndexOf("/s/", StringComparison.Ordinal);
        if (at < 0) return null;
        var name = Uri.UnescapeDataString(t[(at + 3)..].TrimEnd('/'));
        return name.Length == 0 || name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0 ? null : name;
    }

    /// <summary>Missing version parts count as 0, so 1.2 equals 1.2.0.0.</summary>
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
