using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace ObneTix.App.Download;

/// <summary>
/// One run of one job: resolve the link, load the breakpoint or plan the lanes, fetch every lane
/// with Range requests into TargetPath.part, then move the part file into place.
/// </summary>
internal sealed class DownloadRun
{
    private const int LaneRetries = 3, BlindRefreshes = 3, BufferSize = 64 * 1024, StallMs = 30_000;

    private readonly DownloadEngine _engine;
    private readonly DownloadJob _job;
    private readonly CancellationTokenSource _cts;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly string _part, _breakpoint;
    private readonly Queue<(long Time, long Bytes)> _window = new();
    private string _url = "";
    private long _size;
    private long[] _start = [], _end = [], _done = [];
    private double[] _carried = [];
    private DownloadState _state = DownloadState.Running;
    private double _speed;
    private int _refreshes;
    private long _receivedAtRefresh;
    private bool _finished;

    public DownloadRun(DownloadEngine engine, DownloadJob job, CancellationTokenSource cts)
    {
        _engine = engine;
        _job = job;
        _cts = cts;
        _part = job.Request.TargetPath + ".part";
        _breakpoint = _part + ".json";
    }

    private sealed record Lane(long Start, long End, long Done);
    private sealed record Breakpoint(string Id, long Size, Lane[] Lanes);

    public async Task ExecuteAsync()
    {
        var token = _cts.Token;
        _url = await ResolveAsync(token);
        if (!LoadBreakpoint()) await PlanAsync(token);
        _carried = Fractions();
        _window.Enqueue((Environment.TickCount64, Received()));
        await FetchAsync(token);
        _engine.Complete(_job, _cts, Finish, new(DownloadState.Completed, _size, _size, [.. _done.Select(_ => 1.0)], _carried, 0, TimeSpan.Zero, ""));
    }

    private async Task FetchAsync(CancellationToken token)
    {
        using var lanesCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var file = File.OpenHandle(_part, FileMode.Open, FileAccess.Write, FileShare.Read);
        var all = Task.WhenAll(_done.Select((_, i) => LaneAsync(i, file, lanesCts)).ToArray());
        // Progress every 250 ms, breakpoint every 500 ms; the lanes end before the file closes.
        for (int tick = 1; !all.IsCompleted; tick++)
        {
            await Task.WhenAny(all, Task.Delay(250));
            if (all.IsCompleted) break;
            Measure();
            Report();
            if (tick % 2 == 0) SaveBreakpoint();
        }
        await all;
    }

    private async Task LaneAsync(int i, SafeFileHandle file, CancellationTokenSource lanesCts)
    {
        var token = lanesCts.Token;
        var buffer = new byte[BufferSize];
        int failures = 0;
        try
        {
            while (_start[i] + _done[i] <= _end[i])
            {
                try
                {
                    // One piece per request, so an expired link is noticed within a piece.
                    long from = _start[i] + _done[i], to = Math.Min(_end[i], from + _engine.Bucket.PieceSize() - 1);
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(token);
                    stall.CancelAfter(StallMs);
                    using var response = await OpenAsync(from, to, stall.Token);
                    bool whole = from == 0 && to == _size - 1 && response.StatusCode == HttpStatusCode.OK;
                    if (response.StatusCode != HttpStatusCode.PartialContent && !whole)
                        throw new HttpRequestException($"文件服务器返回 {(int)response.StatusCode}");
                    await using var body = await response.Content.ReadAsStreamAsync(stall.Token);
                    while (from <= to)
                    {
                        int want = (int)Math.Min(_engine.Bucket.ChunkSize(BufferSize), to - from + 1);
                        stall.CancelAfter(StallMs);
                        int n = await body.ReadAsync(buffer.AsMemory(0, want), stall.Token);
                        if (n == 0) throw new IOException("连接提前断开");
                        await _engine.Bucket.TakeAsync(n, token);
                        await RandomAccess.WriteAsync(file, buffer.AsMemory(0, n), from, token);
                        from += n;
                        Interlocked.Add(ref _done[i], n);
                        failures = 0;
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested // so a cancel here is a stall or timeout
                    && ex is IOException or HttpRequestException or OperationCanceledException)
                {
                    if (++failures > LaneRetries)
                        throw new DownloadFault($"网络异常，重试 {LaneRetries} 次后仍失败：{ex.Message}");
                    await Task.Delay(300 * failures, token);
                }
            }
        }
        catch when (!token.IsCancellationRequested)
        {
            lanesCts.Cancel(); // one lane's fatal fault stops the others
            throw;
        }
    }

    /// <summary>Sends a Range request, resolving the link again while it answers as expired.</summary>
    private async Task<HttpResponseMessage> OpenAsync(long from, long to, CancellationToken token)
    {
        while (true)
        {
            string url = _url;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Range = new RangeHeaderValue(from, to);
            var response = await _engine.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            if ((int)response.StatusCode is not (401 or 403 or 404 or 410)) return response; // else expired
            response.Dispose();
            await RefreshAsync(url, token);
        }
    }

    private async Task RefreshAsync(string expired, CancellationToken token)
    {
        await _refreshGate.WaitAsync(token);
        try
        {
            if (_url != expired) return; // another lane has already refreshed it
            long received = Received();
            if (received > _receivedAtRefresh) { _refreshes = 0; _receivedAtRefresh = received; }
            if (++_refreshes > BlindRefreshes) throw new DownloadFault("下载地址反复失效，请稍后重试");
            _state = DownloadState.Refreshing;
            Report();
            _url = await ResolveAsync(token);
            _state = DownloadState.Running;
            Report();
        }
        finally { _refreshGate.Release(); }
    }

    private async Task<string> ResolveAsync(CancellationToken token)
    {
        try { return await _engine.ResolveLink(_job.Request, token); }
        catch (Exception ex) when (!token.IsCancellationRequested) { throw new DownloadFault(ex.Message); }
    }

    /// <summary>Splits the file into lanes and creates the part file (size from the server if unknown).</summary>
    private async Task PlanAsync(CancellationToken token)
    {
        _size = _job.Request.Size > 0 ? _job.Request.Size : await ProbeSizeAsync(token);
        int n = (int)Math.Clamp(_size, 1, _job.LaneCount);
        long per = _size / n;
        _start = [.. Enumerable.Range(0, n).Select(i => i * per)];
        _end = [.. _start.Select((s, i) => i == n - 1 ? _size - 1 : s + per - 1)];
        _done = new long[n];
        Directory.CreateDirectory(_job.Request.TargetDirectory);
        using (var fs = new FileStream(_part, FileMode.Create, FileAccess.Write)) fs.SetLength(_size);
        SaveBreakpoint();
    }

    private async Task<long> ProbeSizeAsync(CancellationToken token)
    {
        using var response = await OpenAsync(0, 0, token);
        if (!response.IsSuccessStatusCode && (int)response.StatusCode != 416) // 416 + "*/0": an empty file
            throw new DownloadFault($"文件服务器返回 {(int)response.StatusCode}");
        var headers = response.Content.Headers;
        return headers.ContentRange?.Length
            ?? (response.StatusCode == HttpStatusCode.OK ? headers.ContentLength : null)
            ?? throw new DownloadFault("无法获取文件大小");
    }

    /// <summary>Loads the breakpoint when it matches this request and the part file.</summary>
    private bool LoadBreakpoint()
    {
        try
        {
            if (!File.Exists(_breakpoint) || !File.Exists(_part)) return false;
            var bp = JsonSerializer.Deserialize<Breakpoint>(File.ReadAllText(_breakpoint));
            var req = _job.Request;
            if (bp is null || bp.Id != req.Id || (req.Size > 0 && bp.Size != req.Size) || bp.Lanes is not { Length: > 0 }
                || new FileInfo(_part).Length != bp.Size || bp.Lanes.Any(l => l.Done < 0 || l.Start + l.Done > l.End + 1 || l.End >= bp.Size))
                return false;
            _size = bp.Size;
            _start = [.. bp.Lanes.Select(l => l.Start)];
            _end = [.. bp.Lanes.Select(l => l.End)];
            _done = [.. bp.Lanes.Select(l => l.Done)];
            return true;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Best effort: writes the breakpoint beside the part file (never after Finish).</summary>
    public void SaveBreakpoint()
    {
        if (_done.Length == 0 || _finished) return;
        try
        {
            Lane[] lanes = [.. _start.Select((s, i) => new Lane(s, _end[i], _done[i]))];
            string temp = _breakpoint + ".tmp"; // written whole, then swapped in
            File.WriteAllText(temp, JsonSerializer.Serialize(new Breakpoint(_job.Request.Id, _size, lanes)));
            File.Move(temp, _breakpoint, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Moves the part file to TargetPath, or "name (1).ext" … when that is taken.</summary>
    private void Finish()
    {
        string target = _job.Request.TargetPath;
        string dir = Path.GetDirectoryName(target) ?? "", stem = Path.GetFileNameWithoutExtension(target), ext = Path.GetExtension(target);
        for (int i = 1; File.Exists(target); i++)
            target = Path.Combine(dir, $"{stem} ({i}){ext}");
        File.Move(_part, target);
        _finished = true;
        File.Delete(_breakpoint);
    }

    private long Received() => _done.Sum();

    private double[] Fractions() => [.. _done.Select((d, i) => _end[i] < _start[i] ? 1.0 : d / (double)(_end[i] - _start[i] + 1))];

    /// <summary>Speed over a moving window of about 1.5 s.</summary>
    private void Measure()
    {
        long now = Environment.TickCount64, received = Received();
        _window.Enqueue((now, received));
        while (_window.Count > 2 && now - _window.Peek().Time > 1500) _window.Dequeue();
        var (t0, b0) = _window.Peek();
        _speed = now > t0 ? (received - b0) * 1000.0 / (now - t0) : 0;
    }

    private void Report()
    {
        long received = Received();
        var eta = TimeSpan.FromSeconds(_speed > 0 ? Math.Min((_size - received) / _speed, 1e8) : 0);
        _engine.Report(_job, _cts, _done.Length == 0 // not planned yet (refreshing while finding the size)
            ? _job.Snapshot with { State = _state }
            : new(_state, _size, received, Fractions(), _carried, _speed, eta, ""));
    }
}

/// <summary>A token bucket shared by all lanes of all jobs; the limit is read on every call.</summary>
internal sealed class TokenBucket(Func<int> kbps)
{
    private readonly object _lock = new();
    private double _tokens;
    private long _last = Stopwatch.GetTimestamp();

    /// <summary>Throttled: reads of about 1/8 s of the budget (the whole buffer otherwise).</summary>
    public int ChunkSize(int max) => (int)Slice(8, 1024, max);

    /// <summary>Bytes per request: about 1/4 s of the budget when throttled, else 4 MB.</summary>
    public long PieceSize() => Slice(4, 16 * 1024, 4L << 20);

    private long Slice(int parts, long min, long max) => kbps() <= 0 ? max : Math.Clamp(kbps() * 1024L / parts, min, max);

    /// <summary>Takes n bytes (going into debt if need be) and waits until the debt is repaid.</summary>
    public async Task TakeAsync(int n, CancellationToken token)
    {
        bool taken = false;
        while (true)
        {
            double wait;
            lock (_lock)
            {
                double rate = kbps() * 1024.0;
                long now = Stopwatch.GetTimestamp();
                if (rate <= 0) { _tokens = 0; _last = now; return; }
                _tokens = Math.Min(_tokens + (now - _last) * rate / Stopwatch.Frequency, rate / 4);
                _last = now;
                if (!taken) { _tokens -= n; taken = true; }
                if (_tokens >= 0) return;
                wait = -_tokens / rate;
            }
            // Short naps so a changed limit applies at once.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(wait, 0.1)), token);
        }
    }
}
