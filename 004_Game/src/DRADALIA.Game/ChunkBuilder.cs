using System;
using System.Collections.Concurrent;
using System.Threading;
using Godot;

namespace DRADALIA.Game;

/// <summary>
/// A second thread to build chunks on, and to read the disk underneath them, so the main
/// thread waits for neither.
/// </summary>
public sealed class ChunkBuilder : IDisposable
{
    private readonly BlockingCollection<Action> _builds = new();
    private readonly BlockingCollection<Action> _reads = new();
    private readonly Thread _thread;

    public ChunkBuilder()
    {
        _thread = new Thread(Run)
        {
            Name = "Chunk builder",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal
        };
        _thread.Start();
    }

    public void Build(Action job)
    {
        _builds.Add(job);
    }

    /// <summary>
    /// Queue a read for the second thread.
    /// </summary>
    public void ReadAhead(Action job)
    {
        _reads.Add(job);
    }

    /// <summary>
    /// Reads asked for and not yet begun.
    /// </summary>
    public int ReadsWaiting => _reads.Count;

    /// <summary>
    /// Take back the reads that were asked for and not begun.
    /// </summary>
    public void DropReads()
    {
        while (_reads.TryTake(out _)) { }
    }

    public void Dispose()
    {
        _builds.CompleteAdding();
        _reads.CompleteAdding();
        while (_builds.TryTake(out _)) { }
        DropReads();
        for (var wait = 0; wait < 500 && !_thread.Join(10); wait++)
        {
            RenderingServer.ForceSync();
        }
    }

    private void Run()
    {
        var queues = new[] { _builds, _reads };
        while (true)
        {
            Action job;
            try
            {
                BlockingCollection<Action>.TakeFromAny(queues, out job);
            }
            catch (ArgumentException)
            {
                return;
            }
            try
            {
                job();
            }
            catch (Exception e)
            {
                GD.PushError($"Building a chunk off the main thread failed: {e}");
            }
        }
    }
}
