using System.Collections.Concurrent;
using System.Diagnostics;
using ObneTix.App.Download;
using ObneTix.App.Models;
using ObneTix.App.Services;

namespace ObneTix.Tests;

public class DownloadTests
{
    /// <summary>The app's resolver: code 1 gives the link, anything else throws with the server's message.</summary>
    private static DownloadEngine Engine(ApiClient api) => new(async (r, ct) =>
    {
        var link = await api.GetDownloadLinkAsync(r.TaskId, r.FileId, ct);
        // A code other than 1 becomes an exception carrying the server's msg; the quota test
        // relies on this to match the job's Error against that msg.
        return link.Code == 1 ? link.Data!.Url : throw new InvalidOperationException(link.Msg);
    });

    private static async Task<(ApiClient Api, ShareListing Share)> ShareAsync(StubHost host)
    {
        var api = await host.SignInAsync();
        var share = (await api.ParseShareAsync(host.ShareLink, default)).Data!;
        return (api, share);
    }

    private static DownloadRequest Request(ShareListing share, string name, string dir)
    {
        var f = share.Files.Single(f => f.Name == name);
        // The id joins the share's Fingerprint and the file id with a colon, and the target is the
        // file's name directly inside dir; Single throws if the name is absent or repeated.
        return new($"{share.Fingerprint}:{f.Id}", share.TaskId, f.Id, f.Name, f.Size, dir, Path.Combine(dir, f.Name));
    }

    /// <summary>
    /// Originals sit under the shares folder's demo subfolder, and the listing shows bare names, so
    /// b.bin is read from sub/b.bin.
    /// </summary>
    private static byte[] Source(StubHost host, string rel) => File.ReadAllBytes(Path.Combine(host.SharesDir, "demo", rel));

    /// <summary>
    /// Polls every 20 ms for up to ms (default 8000); on timeout the failure shows the state, bytes
    /// received and error, so a stall shows where it stopped.
    /// </summary>
    private static async Task WaitAsync(DownloadJob job, Func<DownloadSnapshot, bool> done, int ms = 8000)
    {
        var clock = Stopwatch.StartNew();
        while (!done(job.Snapshot))
        {
            if (clock.ElapsedMilliseconds > ms) Assert.Fail($"timed out at {job.Snapshot.State} {job.Snapshot.Received} {job.Snapshot.Error}");
            await Task.Delay(20);
        }
    }

    private static Task WaitAsync(DownloadJob job, DownloadState state) => WaitAsync(job, s => s.State == state);

    [Fact]
    public async Task ShareWithSeveralFilesIsListed()
    {
        var host = await StubHost.Shared;
        var api = await host.SignInAsync();
        var share = await api.ParseShareAsync(host.ShareLink, default);

        Assert.Equal(1, share.Code);
        Assert.Equal(["a.bin", "b.bin", "c.txt"], share.Data!.Files.Select(f => f.Name).Order());
        // 384 KiB is 393216 bytes.
        Assert.Equal(384 * 1024, share.Data.Files.Single(f => f.Name == "a.bin").Size);
    }

    [Fact]
    public async Task FileDownloadsInSeveralLanes()
    {
        var host = await StubHost.Shared;
        var (api, share) = await ShareAsync(host);
        var engine = Engine(api);
        engine.ChunkCount = 4;
        var job = engine.Add(Request(share, "b.bin", StubHost.TempDir()));

        await WaitAsync(job, DownloadState.Completed);
        // With ChunkCount 4 the snapshot holds four lanes, each reading 1.0 once the job
        // completes.
        Assert.Equal([1.0, 1.0, 1.0, 1.0], job.Snapshot.Lanes);
        Assert.Equal(Source(host, "sub/b.bin"), File.ReadAllBytes(job.Request.TargetPath));
        // Both the partial file and its .part.json are gone after completion.
        Assert.False(File.Exists(job.Request.TargetPath + ".part") || File.Exists(job.Request.TargetPath + ".part.json"));
    }

    [Fact]
    public async Task PausedDownloadResumesAndANewEngineContinuesFromTheBreakpoint()
    {
        var host = await StubHost.Shared;
        var (api, share) = await ShareAsync(host);
        var request = Request(share, "a.bin", StubHost.TempDir());
        var first = Engine(api);
        // The limit keeps a.bin transferring long enough for the pause and resume to land partway
        // through the file.
        first.SpeedLimitKbps = 128;
        var job = first.Add(request);

        await WaitAsync(job, s => s.Received > 0);
        first.Pause(job);
        await WaitAsync(job, DownloadState.Paused);
        long paused = job.Snapshot.Received;
        first.Resume(job);
        // Waits until the job runs again with some lane showing Carried progress and more bytes
        // than at the pause, proving the resume kept earlier data.
        await WaitAsync(job, s => s.State == DownloadState.Running && s.Carried.Any(c => c > 0) && s.Received > paused);
        // Stopping the engine leaves the job Paused with its .part.json still on disk for the next
        // engine to read.
        await first.StopAsync();
        Assert.Equal(DownloadState.Paused, job.Snapshot.State);
        Assert.True(File.Exists(request.TargetPath + ".part.json"));

        var again = Engine(api).Add(request);
        await WaitAsync(again, DownloadState.Completed);
        // Treats the mean of Carried times the size as bytes carried over; with four lanes at 0.5
        // each on 393216 bytes that is 196608, which must be at least the count seen at the pause.
        Assert.True(again.Snapshot.Carried.Sum() * request.Size / again.Snapshot.Carried.Length >= paused);
        Assert.Equal(Source(host, "a.bin"), File.ReadAllBytes(request.TargetPath));
    }

    [Fact]
    public async Task ExpiredLinkIsRefreshedAndTheDownloadCompletes()
    {
        // A one-second link lifetime, two lanes and a 192 limit make the transfer outlast its
        // link, so the engine must fetch a new one.
        await using var host = await StubHost.StartAsync("--link-ttl", "1");
        var (api, share) = await ShareAsync(host);
        var engine = Engine(api);
        engine.ChunkCount = 2;
        engine.SpeedLimitKbps = 192;
        var job = engine.Add(Request(share, "a.bin", StubHost.TempDir()));
        var states = new ConcurrentQueue<DownloadState>();
        // Refreshing is brief and polling the snapshot could miss it, so every state change is
        // recorded as it is raised.
        job.Changed += (_, s) => states.Enqueue(s.State);

        await WaitAsync(job, DownloadState.Completed);
        Assert.Contains(DownloadState.Refreshing, states);
        Assert.Equal(Source(host, "a.bin"), File.ReadAllBytes(job.Request.TargetPath));
    }

    [Fact]
    public async Task ShortQuotaFailsWithTheServersMessageAndRetryCompletesAfterClaiming()
    {
        // Zero quota makes the first link request fail.
        await using var host = await StubHost.StartAsync("--quota", "0");
        var (api, share) = await ShareAsync(host);
        var engine = Engine(api);
        var job = engine.Add(Request(share, "c.txt", StubHost.TempDir()));

        await WaitAsync(job, DownloadState.Failed);
        var refused = await api.GetDownloadLinkAsync(share.TaskId, job.Request.FileId, default);
        // The job's error must be exactly the message of the server's 402 refusal.
        Assert.Equal((402, refused.Msg), (refused.Code, job.Snapshot.Error));

        // Claiming free package 1 raises quota, after which Retry restarts the failed job.
        Assert.Equal(1, (await api.ClaimPackageAsync(1, default)).Code);
        engine.Retry(job);
        await WaitAsync(job, DownloadState.Completed);
        Assert.Equal(Source(host, "c.txt"), File.ReadAllBytes(job.Request.TargetPath));
    }

    [Fact]
    public async Task SecondJobWaitsQueuedWhileTheFirstRuns()
    {
        var host = await StubHost.Shared;
        var (api, share) = await ShareAsync(host);
        var engine = Engine(api);
        // One slot plus a 64 limit keeps the first job running, so the second must sit Queued.
        engine.MaxConcurrent = 1;
        engine.SpeedLimitKbps = 64;
        var dir = StubHost.TempDir();
        var first = engine.Add(Request(share, "a.bin", dir));
        var second = engine.Add(Request(share, "c.txt", dir));

        await WaitAsync(first, s => s.Received > 0);
        Assert.Equal(DownloadState.Queued, second.Snapshot.State);
        // A limit of 0 lifts throttling; the second job can only finish after the first frees the
        // slot, hence first is Completed by then.
        engine.SpeedLimitKbps = 0;
        await WaitAsync(second, DownloadState.Completed);
        Assert.Equal(DownloadState.Completed, first.Snapshot.State);
    }
}
