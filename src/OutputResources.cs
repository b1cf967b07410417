/*
 * Owns the Unity render textures used as the output image and as a full-resolution post-processing
 * target, each wrapped in an RTHandle. Output textures are tracked as tagged generations: Ensure
 * retires the current one when the requested shape changes and allocates a replacement, while
 * Reserve, Rollback and Completed count work still using a tag. A retired generation is destroyed
 * once its count reaches zero, unless Release with force zeroes the count first. A replaced post
 * target is queued until Collect or Release. _gate guards the bookkeeping, and every Unity object
 * teardown runs after the lock is left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace BigScale;

internal sealed class OutputResources
{
    /// <summary>
    /// Tag identifies the texture across calls, InFlight counts reserved packets, and Retired marks
    /// it as no longer current and free to destroy once idle.
    /// </summary>
    private sealed class Generation
    {
        internal uint Tag;
        internal RTHandle Handle = default!;
        internal RenderTexture? Texture;
        internal int InFlight;
        internal bool Retired;
        internal string Name = "";
    }

    private readonly List<Generation> _generations = [];
    /// <summary>
    /// Scratch list reused by Collect on each call.
    /// </summary>
    private readonly List<Generation> _detached = [];
    private readonly object _gate = new();
    private Generation? _current;
    private Generation? _post;
    private readonly List<Generation> _retiredPosts = [];
    private int _postWidth;
    private int _postHeight;
    private int _postSlices;
    private TextureDimension _postDimension;
    private VRTextureUsage _postVrUsage;
    private GraphicsFormat _postFormat;
    /// <summary>
    /// Starts at 1 because 0 is what Tag reports with no current output and what Reserve, Rollback
    /// and Completed ignore.
    /// </summary>
    private uint _nextTag = 1;

    internal RenderTexture? Texture => _current?.Texture;
    internal RTHandle? Handle => _current?.Handle;
    internal RTHandle? PostHandle => _post?.Handle;
    internal uint Tag => _current?.Tag ?? 0;
    internal int Width { get; private set; }
    internal int Height { get; private set; }
    internal int Slices { get; private set; }
    internal TextureDimension Dimension { get; private set; } = TextureDimension.Tex2D;

    /// <summary>
    /// Requires a current generation, so it returns false after RetireCurrent or Release even when
    /// the sizes are equal; vrUsage is not compared.
    /// </summary>
    internal bool Matches(int width, int height, int slices, TextureDimension dimension)
    {
        lock (_gate)
        {
            return _current != null && Width == width && Height == height &&
                Slices == slices && Dimension == dimension;
        }
    }

    /// <summary>
    /// Returns true only when a new texture was created; false means either no change (error null)
    /// or failure (error set). The old generation is retired before Create, so a failed Create
    /// leaves no current output. Example: two identical 1920x1080x1 Tex2D calls return true, then
    /// false.
    /// </summary>
    internal bool Ensure(int width, int height, int slices, TextureDimension dimension,
        VRTextureUsage vrUsage, out string? error)
    {
        error = null;
        if (Matches(width, height, slices, dimension)) return false;
        if (width <= 0 || height <= 0 || slices <= 0)
        {
            error = $"invalid output descriptor {width}x{height}x{slices}";
            return false;
        }
        RetireCurrent();
        // Random write is enabled on the output texture; the post target below leaves it off.
        var descriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R16G16B16A16_SFloat, 0)
        {
            msaaSamples = 1, useMipMap = false, autoGenerateMips = false, enableRandomWrite = true,
            bindMS = false, volumeDepth = slices, dimension = dimension,
            vrUsage = vrUsage, depthStencilFormat = GraphicsFormat.None, sRGB = false
        };
        RenderTexture texture = new(descriptor)
        {
            name = "BigScale.Output", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        // On failure the unused RenderTexture object is destroyed before returning.
        if (!texture.Create())
        {
            error = "RenderTexture.Create returned false";
            UnityEngine.Object.Destroy(texture);
            return false;
        }
        var generation = new Generation { Texture = texture, Handle = RTHandles.Alloc(texture),
            Name = $"{width}x{height}x{slices}" };
        // The tag, list entry, current pointer and sizes are published in one locked block, so
        // Matches never sees a new generation with the old sizes.
        lock (_gate)
        {
            generation.Tag = _nextTag++;
            _generations.Add(generation);
            _current = generation;
            Width = width;
            Height = height;
            Slices = slices;
            Dimension = dimension;
        }
        return true;
    }

    /// <summary>
    /// Unlike Ensure, it validates before checking for a match and also compares vrUsage and
    /// format. The old target is not reference-counted; it is queued in _retiredPosts until Collect
    /// or Release destroys it.
    /// </summary>
    internal bool EnsurePostTarget(int width, int height, int slices, TextureDimension dimension,
        VRTextureUsage vrUsage, GraphicsFormat format, out string? error)
    {
        error = null;
        if (width <= 0 || height <= 0 || slices <= 0)
        {
            error = $"invalid post-processing descriptor {width}x{height}x{slices}";
            return false;
        }
        // A missing or depth format becomes 16-bit float RGBA, and the match check uses the
        // replaced value, so repeated calls with a depth format still find the existing target.
        if (format == GraphicsFormat.None || GraphicsFormatUtility.IsDepthFormat(format))
            format = GraphicsFormat.R16G16B16A16_SFloat;
        lock (_gate)
        {
            if (_post != null && _postWidth == width && _postHeight == height &&
                _postSlices == slices && _postDimension == dimension &&
                _postVrUsage == vrUsage && _postFormat == format) return false;
        }
        var descriptor = new RenderTextureDescriptor(width, height, format, 0)
        {
            msaaSamples = 1, useMipMap = false, autoGenerateMips = false, enableRandomWrite = false,
            bindMS = false, volumeDepth = slices, dimension = dimension, vrUsage = vrUsage,
            depthStencilFormat = GraphicsFormat.None
        };
        RenderTexture texture = new(descriptor)
        {
            name = "BigScale.PostColor", filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        if (!texture.Create())
        {
            error = "RenderTexture.Create returned false for the full-resolution post target";
            UnityEngine.Object.Destroy(texture);
            return false;
        }
        Generation generation = new() { Texture = texture, Handle = RTHandles.Alloc(texture),
            Name = $"post {width}x{height}x{slices}" };
        lock (_gate)
        {
            Generation? previous = _post;
            _post = generation;
            _postWidth = width;
            _postHeight = height;
            _postSlices = slices;
            _postDimension = dimension;
            _postVrUsage = vrUsage;
            _postFormat = format;
            if (previous != null) _retiredPosts.Add(previous);
        }
        return true;
    }

    /// <summary>
    /// Adds to the matching generation's count by a linear search; tags no longer listed are
    /// ignored.
    /// </summary>
    internal void Reserve(uint tag, int packets)
    {
        if (tag == 0 || packets <= 0) return;
        lock (_gate)
        {
            foreach (Generation generation in _generations)
            {
                if (generation.Tag != tag) continue;
                generation.InFlight += packets;
                return;
            }
        }
    }

    /// <summary>
    /// Undoes a Reserve, clamped at zero: InFlight 2 with Rollback 5 gives 0. It never detaches an
    /// idle retired generation; that is left to Completed, Collect or Release.
    /// </summary>
    internal void Rollback(uint tag, int packets)
    {
        if (tag == 0 || packets <= 0) return;
        lock (_gate)
        {
            foreach (Generation generation in _generations)
            {
                if (generation.Tag != tag) continue;
                generation.InFlight = Math.Max(0, generation.InFlight - packets);
                return;
            }
        }
    }

    /// <summary>
    /// Each call removes one packet. Example: a retired generation at InFlight 1 drops to 0, is
    /// detached under the lock, and its handle and texture are released after the lock is left.
    /// </summary>
    internal void Completed(uint tag)
    {
        if (tag == 0) return;
        Generation? releasable = null;
        lock (_gate)
        {
            foreach (Generation generation in _generations)
            {
                if (generation.Tag != tag) continue;
                if (generation.InFlight > 0) generation.InFlight--;
                releasable = DetachIfIdle(generation);
                break;
            }
        }
        ReleaseUnity(releasable);
    }

    /// <summary>Caller must hold <see cref="_gate"/>.</summary>
    private Generation? DetachIfIdle(Generation generation)
    {
        if (!generation.Retired || generation.InFlight > 0) return null;
        if (!_generations.Remove(generation)) return null;
        if (ReferenceEquals(_current, generation)) _current = null;
        return generation;
    }

    /// <summary>
    /// Callers detach under _gate and call this after leaving it, so Unity teardown never runs
    /// while the lock is held.
    /// </summary>
    private static void ReleaseUnity(Generation? generation)
    {
        if (generation == null) return;
        generation.Handle.Release();
        if (generation.Texture != null) UnityEngine.Object.Destroy(generation.Texture);
    }

    private void ReleaseIfIdle(Generation generation) => ReleaseUnity(DetachIdle(generation));

    private Generation? DetachIdle(Generation generation)
    {
        lock (_gate)
        {
            return DetachIfIdle(generation);
        }
    }

    /// <summary>
    /// Unpublishes the current output; it is freed now only if nothing is in flight, otherwise by
    /// the last Completed, a Collect or a Release.
    /// </summary>
    private void RetireCurrent()
    {
        Generation? generation;
        lock (_gate)
        {
            if (_current == null) return;
            _current.Retired = true;
            generation = _current;
            _current = null;
        }
        ReleaseIfIdle(generation);
    }

    /// <summary>
    /// Walks backwards because DetachIfIdle removes entries, which keeps the remaining lower
    /// indices valid; all queued post targets are destroyed as well.
    /// </summary>
    internal void Collect()
    {
        List<Generation> releasable = _detached;
        lock (_gate)
        {
            releasable.Clear();
            for (int i = _generations.Count - 1; i >= 0; i--)
            {
                Generation? detached = DetachIfIdle(_generations[i]);
                if (detached != null) releasable.Add(detached);
            }
            releasable.AddRange(_retiredPosts);
            _retiredPosts.Clear();
        }
        foreach (Generation generation in releasable) ReleaseUnity(generation);
        releasable.Clear();
    }

    /// <summary>
    /// Retires the current output, destroys the live and queued post targets, then sweeps every
    /// generation. Without force, generations still in flight stay listed and already retired, so
    /// Completed frees them later; with force their counts are zeroed and all are destroyed now.
    /// </summary>
    internal void Release(bool force)
    {
        RetireCurrent();
        Generation? post;
        List<Generation> retiredPosts;
        lock (_gate)
        {
            post = _post;
            _post = null;
            _postWidth = 0;
            _postHeight = 0;
            _postSlices = 0;
            retiredPosts = new List<Generation>(_retiredPosts);
            _retiredPosts.Clear();
        }
        ReleaseUnity(post);
        foreach (Generation generation in retiredPosts) ReleaseUnity(generation);
        List<Generation> releasable = new();
        lock (_gate)
        {
            for (int i = _generations.Count - 1; i >= 0; i--)
            {
                Generation generation = _generations[i];
                if (!force && generation.InFlight > 0) continue;
                generation.Retired = true;
                generation.InFlight = 0;
                Generation? detached = DetachIfIdle(generation);
                if (detached != null) releasable.Add(detached);
            }
            // Zeroed sizes make Matches fail, so the next Ensure allocates afresh; Dimension is
            // left as it was.
            _current = null;
            Width = 0;
            Height = 0;
            Slices = 0;
        }
        foreach (Generation generation in releasable) ReleaseUnity(generation);
    }
}
