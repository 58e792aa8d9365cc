using System;
using System.Collections.Generic;
using DRADALIA.Plugins.Assets;

namespace DRADALIA.Views;

/// <summary>
/// One DRADALIA-baked .glb: its bytes, for Godot, and its parsed form, for DRADALIA's animation.
/// Kept together so both read one file, once.
/// </summary>
public sealed class GlbScene : IDisposable
{
    private DrivenNodes _driven;
    private readonly Dictionary<int, ActorClips> _clips = [];

    private GlbScene(byte[] bytes, GlbReader reader)
    {
        Bytes = bytes;
        Reader = reader;
        Extras = SceneExtras.Read(reader);
    }

    public byte[] Bytes { get; }
    public GlbReader Reader { get; }
    public SceneExtras Extras { get; }

    /// <summary>Whether this file carries the glTF binary chunk.</summary>
    public bool HasBinaryChunk => Reader.HasBinaryChunk;

    /// <summary>Reads one baked .glb.</summary>
    public static GlbScene Parse(byte[] glb) => new(glb, GlbReader.Parse(glb));

    /// <summary>
    /// The clips of this scene's actor animation for one root transform.
    /// Cached: every instance of a scene shares one reading.
    /// </summary>
    public ActorClips Clips(int rootTransform)
    {
        // Keyed by root transform, because ActorClips.Read depends on it; the lock makes one
        // reading per key even when instances ask at once.
        lock (_clips)
            return _clips.TryGetValue(rootTransform, out var clips)
                ? clips : _clips[rootTransform] = ActorClips.Read(Reader, Extras, rootTransform);
    }

    /// <summary>The nodes one or more animations drive. Read once; every instance shares it.</summary>
    public DrivenNodes Driven
    {
        get
        {
            // Shares the _clips lock, so DrivenNodes.Read runs at most once however many threads
            // ask.
            lock (_clips)
                return _driven ??= DrivenNodes.Read(Reader);
        }
    }

    /// <summary>
    /// Frees only the reader; Bytes and the cached clips stay readable.
    /// </summary>
    public void Dispose() => Reader.Dispose();
}
