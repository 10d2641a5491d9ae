using System.Collections.Concurrent;

namespace ObneTix.App.Download;

/// <summary>Lifecycle of one download; Running and Refreshing occupy one of the engine's slots.</summary>
public enum DownloadState { Queued, Running, Paused, Refreshing, Completed, Failed }

/// <summary>
/// One file to fetch. Id is unique (share fingerprint + file id); Size may be 0 when unknown;
/// TargetPath = Path.Combine(TargetDirectory, Name).
/// </summary>
public sealed record DownloadRequest(string Id, int TaskId, string FileId, string Name, long Size, string TargetDirectory, string TargetPath);

/// <summary>
/// An immutable view of a job. Lanes: per lane fraction done (0..1); Carried: per lane fraction that
/// was already on disk when this run started; Speed in bytes/s; Eta is zero when unknown.
/// </summary>
public sealed record DownloadSnapshot(DownloadState State, long Size, long Received, double[] Lanes, double[] Carried, double Speed, TimeSpan Eta, string Error);

/// <summary>A download owned by a <see cref="DownloadEngine"/>.</summary>
public sealed class DownloadJob
{
    private readonly ConcurrentQueue<DownloadSnapshot> _pending = new();
    private DownloadSnapshot _snapshot;
    private int _draining;

    internal DownloadJob(DownloadRequest request, int lanes)
    {
        Request = request;
        LaneCount = lanes;
        _snapshot = new(DownloadState.Queued, request.Size, 0, new double[lanes], new double[lanes], 0, TimeSpan.Zero, "");
    }

    public DownloadRequest Request { get; }
    public DownloadSnapshot Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>Raised from worker threads, in the order the snapshots were made, never under a lock.</summary>
    public event EventHandler<DownloadSnapshot>? Changed;

    internal int LaneCount { get; }
    internal DownloadState State => Snapshot.State;
    // The current run's token source (null when no run owns the job); guarded by the engine's lock.
    internal CancellationTokenSource? Cts;
    internal Task? Worker;

    /// <summary>Replaces the snapshot; called under the engine's lock, delivered later by Drain.</summary>
    internal void Post(DownloadSnapshot snapshot)
    {
        Volatile.Write(ref _snapshot, snapshot);
        _pending.Enqueue(snapshot);
    }

    /// <summary>Delivers queued snapshots; one thread at a time, so handlers see them in order.</summary>
    internal void Drain()
    {
        while (!_pending.IsEmpty)
        {
            if (Interlocked.Exchange(ref _draining, 1) != 0) return;
            try
            {
                while (_pending.TryDequeue(out var s)) Changed?.Invoke(this, s);
            }
            finally { Volatile.Write(ref _draining, 0); }
        }
    }
}
