using System.Text.Json;

namespace ObneTix.App.Models;

/// <summary>Every API answer: code 1 success, 0 refused, 401 not signed in, 402 quota used up.</summary>
public sealed record ApiEnvelope<T>(int Code, string Msg, T? Data);

/// <summary>The wire format both sides share: snake_case names, case-insensitive reads.</summary>
public static class ApiJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}

public sealed record WechatLoginInfo(string Code, string Url, int ExpiresIn);

public sealed record PollInfo(string Status, string Token);

public sealed record QrCodeInfo(string Code, string Url, int ExpiresIn, string? ImageUrl);

public sealed record UserProfile(string Nickname, bool BaiduBound, long Quota);

public sealed record FileEntry(string Id, string Name, string Path, long Size);

public sealed record ShareListing(int TaskId, string Fingerprint, IReadOnlyList<FileEntry> Files, bool Truncated);

public sealed record DownloadLink(string Url, int ExpiresIn);

public sealed record PackageInfo(int Id, string Name, string Price, bool IsFree, string Description);

public sealed record PackageList(IReadOnlyList<PackageInfo> Packages);

public sealed record OrderInfo(string OutTradeNo, string PackageName, string TotalFee, string? CodeUrl, string? Qrcode, int ExpiresIn);

public sealed record PayStatus(string? Status);

/// <summary>An offered update; Enforce 1 means the user cannot skip it.</summary>
public sealed record VersionInfo(string Newversion, int Enforce, string Downloadurl, long Packagesize, string Upgradetext);
