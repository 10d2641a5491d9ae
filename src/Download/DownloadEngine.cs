using System.Net.Http;

namespace ObneTix.App.Download;

/// <summary>
/// Runs downloads: at most MaxConcurrent at once, the rest wait Queued. All job states change under
/// one lock; snapshots are delivered after it is released (see <see cref="DownloadJob.Drain"/>).
/// </summary>
public sealed class DownloadEngine
{
    private readonly object _gate = new();
    private readonly List<DownloadJob> _jobs = new();
    private readonly List<DownloadJob> _dirty = new();
    private volatile int _chunkCount = 8, _maxConcurrent = 3, _speedLimit;

    public DownloadEngine(Func<DownloadRequest, CancellationToken, Task<string>> resolveLink, HttpClient? http = null)
    {
        ResolveLink = resolveLink;
        Http = http ?? new HttpClient();
        Bucket = new TokenBucket(() => SpeedLimitKbps);
    }

    internal Func<DownloadRequest, CancellationToken, Task<string>> ResolveLink { get; }
    internal HttpClient Http { get; }
    internal TokenBucket Bucket { get; }

    /// <summary>Lanes for jobs added from now on (1..32).</summary>
    public int ChunkCount { get => _chunkCount; set => _chunkCount = Math.Clamp(value, 1, 32); }

    /// <summary>Raising it starts queued jobs at once; lowering it lets running jobs finish.</summary>
    public int MaxConcurrent
    {
        get => _maxConcurrent;
        set
        {
            lock (_gate) { _maxConcurrent = Math.Max(1, value); Pump(); }
            Flush();
        }
    }

    /// <summary>0 = unthrottled; otherwise one budget shared by every lane of every job.</summary>
    public int SpeedLimitKbps { get => _speedLimit; set => _speedLimit = Math.Max(0, value); }

    /// <summary>Adds a Queued job (or returns the one already holding this Id).</summary>
    public DownloadJob Add(DownloadRequest request)
    {
        DownloadJob job;
        lock (_gate)
        {
            var existing = _jobs.Find(j => j.Request.Id == request.Id);
            if (existing is not null) return existing;
            job = new DownloadJob(request, ChunkCount);
            _jobs.Add(job);
            Pump();
        }
        Flush();
        return job;
    }

    public void Pause(DownloadJob job) =>
        Change(job, s => s is DownloadState.Queued or DownloadState.Running or DownloadState.Refreshing, DownloadState.Paused);

    public void Resume(DownloadJob job) => Change(job, s => s == DownloadState.Paused, DownloadState.Queued);

    public void Retry(DownloadJob job) => Change(job, s => s == DownloadState.Failed, DownloadState.Queued);

    /// <summary>Cancels and forgets the job; its part and breakpoint files stay on disk.</summary>
    public void Remove(DownloadJob job) => Change(job, _ => true, null);

    /// <summary>
    /// Pauses and forgets every job, then waits for the workers (which save their breakpoints).
    /// The engine stays usable.
    /// </summary>
    public async Task StopAsync()
    {
        var cancel = new List<CancellationTokenSource>();
        Task[] workers;
        lock (_gate)
        {
            foreach (var job in _jobs)
            {
                if (job.Cts is { } c) cancel.Add(c);
                job.Cts = null;
                if (job.State is DownloadState.Queued or DownloadState.Running or DownloadState.Refreshing)
                    SetState(job, DownloadState.Paused);
            }
            workers = _jobs.Select(j => j.Worker).OfType<Task>().ToArray();
            _jobs.Clear();
        }
        foreach (var c in cancel) c.Cancel();
        Flush();
        await Task.WhenAll(workers);
    }

    /// <summary>Moves a job from a matching state to another (null: removes it), cancelling its run.</summary>
    private void Change(DownloadJob job, Func<DownloadState, bool> from, DownloadState? to)
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (!_jobs.Contains(job) || !from(job.State)) return;
            cts = job.Cts;
            job.Cts = null;
            if (to is { } state) SetState(job, state);
            else _jobs.Remove(job);
            Pump();
        }
        // Cancelled outside the lock: cancellation may run a worker's continuations inline.
        cts?.Cancel();
        Flush();
    }

    /// <summary>Starts queued jobs while slots are free. Called under the lock.</summary>
    private void Pump()
    {
        int active = _jobs.Count(j => j.State is DownloadState.Running or DownloadState.Refreshing);
        foreach (var job in _jobs)
        {
            if (active >= _maxConcurrent) break;
            if (job.State != DownloadState.Queued) continue;
            active++;
            var cts = new CancellationTokenSource();
            var previous = job.Worker;
            job.Cts = cts;
            SetState(job, DownloadState.Running);
            job.Worker = Task.Run(() => WorkAsync(job, cts, previous));
        }
    }

    private async Task WorkAsync(DownloadJob job, CancellationTokenSource cts, Task? previous)
    {
        // A paused run may still be closing its files; the new run starts after it.
        if (previous is not null) await previous;
        var run = new DownloadRun(this, job, cts);
        string? error = null;
        try { await run.ExecuteAsync(); }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (DownloadFault ex) { error = ex.Message; }
        catch (Exception ex) { error = "下载失败：" + ex.Message; }
        run.SaveBreakpoint();
        lock (_gate)
        {
            if (error is not null && job.Cts == cts)
            {
                job.Cts = null;
                SetState(job, DownloadState.Failed, error);
            }
            Pump();
        }
        Flush();
    }

    /// <summary>Publishes a run's progress, unless the run no longer owns the job.</summary>
    internal void Report(DownloadJob job, CancellationTokenSource cts, DownloadSnapshot snapshot)
    {
        lock (_gate)
        {
            if (job.Cts != cts) return;
            Post(job, snapshot);
        }
        Flush();
    }

    /// <summary>Moves the file into place and marks the job Completed, unless the run no longer owns
    /// it; under the lock, so a Pause cannot interleave.</summary>
    internal void Complete(DownloadJob job, CancellationTokenSource cts, Action finish, DownloadSnapshot snapshot)
    {
        lock (_gate)
        {
            if (job.Cts != cts) return;
            finish();
            job.Cts = null;
            Post(job, snapshot);
            Pump();
        }
        Flush();
    }

    private void SetState(DownloadJob job, DownloadState state, string error = "") =>
        Post(job, job.Snapshot with { State = state, Error = error, Speed = 0, Eta = TimeSpan.Zero });

    private void Post(DownloadJob job, DownloadSnapshot snapshot)
    {
        job.Post(snapshot);
        if (!_dirty.Contains(job)) _dirty.Add(job);
    }

    /// <summary>Delivers posted snapshots outside the lock.</summary>
    private void Flush()
    {
        DownloadJob[] dirty;
        lock (_gate)
        {
            dirty = _dirty.ToArray();
            _dirty.Clear();
        }
        foreach (var job in dirty) job.Drain();
    }
}

/// <summary>A failure whose message is shown to the user as it is.</summary>
internal sealed class DownloadFault(string message) : Exception(message);
