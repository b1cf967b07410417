/*
 * Records a render-graph pass that hands URP depth, motion vectors and, when required, pre-overlay
 * colour to a native frame-generation bridge. A fixed pool of eight leases carries each frame's
 * settings from recording time to the render callback. Record checks the inputs, claims a free
 * lease round-robin under _gate, stamps it with a fresh generation and stores that generation in
 * the pass data. Execute on the lease compares both before it submits, so a lease that
 * AbandonStaleLeases reclaimed or that was reissued ignores its older callbacks. Failures from
 * either stage collect in one pending message that TakeFailure drains.
 */
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UPostProcess = UnityEngine.Rendering.Universal.PostProcessPassRenderGraph;

namespace BigScale;

internal sealed class FrameGenerationPass
{
    /// <summary>
    /// Size of the lease pool and the modulus of the round-robin cursor, so at most eight captures
    /// can be outstanding at once.
    /// </summary>
    private const int LeaseCount = 8;
    /// <summary>
    /// A lease older than this many frames counts as abandoned; for example, one leased at frame
    /// 100 is reclaimed once AbandonStaleLeases is called with frame 109 or later.
    /// </summary>
    private const int MaxLeaseFrames = 8;
    private readonly Lease[] _leases = new Lease[LeaseCount];
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Slot where the next lease search starts; it points just past the last lease handed out, so
    /// leases are reused in rotation.
    /// </summary>
    private int _cursor;
    /// <summary>
    /// Shared counter bumped on every lease grant or reclaim; it is pre-incremented, so real
    /// generations start at 1 and 0 can stand for no lease.
    /// </summary>
    private int _nextGeneration;
    /// <summary>
    /// Holds at most one pending failure message and is read and written only through Interlocked.
    /// </summary>
    private string? _pendingFailure;

    internal FrameGenerationPass(Action<string> log)
    {
        _log = log;
        for (int index = 0; index < LeaseCount; index++)
        {
            // Every lease reports through PublishFailure, so render-callback failures land in the
            // same slot as recording failures.
            _leases[index] = new Lease(this, index)
            {
                Failure = PublishFailure,
            };
        }
    }

    internal bool HasFreeLease
    {
        get
        {
            // Taken because Record, AbandonStaleLeases and Execute all change Busy under this same
            // lock.
            lock (_gate)
            {
                foreach (var lease in _leases)
                {
                    if (!lease.Busy)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    internal string? TakeFailure()
    {
        // Swaps the message for null, so each failure is returned once and the next PublishFailure
        // can store a new one.
        return Interlocked.Exchange(ref _pendingFailure, null);
    }

    // Only the first reason survives until it is taken.
    private void PublishFailure(string reason)
    {
        Interlocked.CompareExchange(ref _pendingFailure, reason, null);
    }

    internal void AbandonStaleLeases(int frame)
    {
        lock (_gate)
        {
            foreach (var lease in _leases)
            {
                // Reclaims a lease still busy more than MaxLeaseFrames frames after it was taken;
                // the new generation makes a late Execute for the old recording return without
                // submitting and without clearing Busy for a later holder.
                if (lease.Busy && frame - lease.LeasedFrame > MaxLeaseFrames)
                {
                    lease.Generation = ++_nextGeneration;
                    lease.Busy = false;
                    _log($"released a stale frame-generation lease (lease {lease.Index}, frame {lease.LeasedFrame}).");
                }
            }
        }
    }

    internal bool Record(RenderGraph renderGraph, TextureHandle color, TextureHandle depth,
        TextureHandle motion, NativeFg.Frame frame, IntPtr renderEvent,
        HudlessRequirement hudless, bool boundHudless)
    {
        // With no HUD-less requirement there is no colour to bind, so the bound flag is forced
        // off; this keeps colour read-only in UseTexture and skips the render-target path in
        // Execute.
        if (hudless == HudlessRequirement.None)
        {
            boundHudless = false;
        }

        // Checked before any lease is claimed, so a camera without these inputs never ties up a
        // slot.
        if (!depth.IsValid() || !motion.IsValid())
        {
            PublishFailure("frame generation needs URP depth and motion vectors; this camera did not provide them.");
            return false;
        }

        if (hudless != HudlessRequirement.None)
        {
            if (!color.IsValid())
            {
                PublishFailure("pre-overlay colour was not captured");
                return false;
            }

            // Bound colour is not passed by pointer, so only an unbound HUD-less texture must be
            // at least as large as the output; for example, a 1280x720 texture fails for a
            // 1920x1080 output.
            if (!boundHudless)
            {
                TextureDesc descriptor;
                try
                {
                    descriptor = color.GetDescriptor(renderGraph);
                }
                catch (Exception exception)
                {
                    PublishFailure($"the frame-generation HUD-less colour could not be described: {exception.Message}");
                    return false;
                }

                if (descriptor.width <= 0 || descriptor.height <= 0)
                {
                    PublishFailure("the frame-generation HUD-less colour has no extent");
                    return false;
                }

                if (descriptor.width < frame.OutputWidth || descriptor.height < frame.OutputHeight)
                {
                    PublishFailure(
                        $"the HUD-less colour is {descriptor.width}x{descriptor.height}, smaller " +
                        $"than the {frame.OutputWidth}x{frame.OutputHeight} output");
                    return false;
                }
            }
        }

        Lease? lease = null;
        int leaseGeneration;
        lock (_gate)
        {
            // Scans each slot at most once, starting at _cursor; with _cursor at 6 and leases 6
            // and 7 busy, slot 0 is taken and _cursor becomes 1.
            for (int attempt = 0; attempt < LeaseCount; attempt++)
            {
                var candidate = _leases[(_cursor + attempt) % LeaseCount];
                if (candidate.Busy)
                {
                    continue;
                }

                _cursor = (candidate.Index + 1) % LeaseCount;
                candidate.Generation = ++_nextGeneration;
                candidate.Busy = true;
                // Unity's frame counter is what AbandonStaleLeases measures age against.
                candidate.LeasedFrame = UnityEngine.Time.frameCount;
                candidate.Frame = frame;
                candidate.RenderEvent = renderEvent;
                candidate.Hudless = hudless;
                candidate.BoundHudless = boundHudless;
                lease = candidate;
                break;
            }

            // Copied while still locked, so the catch below can tell whether the lease was
            // reclaimed and reissued in the meantime.
            leaseGeneration = lease?.Generation ?? 0;
        }

        if (lease is null)
        {
            // With every slot busy no pass is recorded for this frame.
            _log("all frame-generation capture leases are busy; skipping this frame.");
            return false;
        }

        try
        {
            // The delegate is built once per lease and reused on every later recording with that
            // lease.
            var callback = lease.EnsureCallback();
            // DoFGaussianPassData only carries values here: every field is cleared, then
            // downsample holds the lease generation, sourceTexture the colour, depthTexture the
            // depth and halfCoCTexture the motion vectors, and Execute reads them back from the
            // same fields.
            var builder = renderGraph.AddUnsafePass<UPostProcess.DoFGaussianPassData>(
                "BigScale.FrameGenerationCapture", out var data, "", 0);
            try
            {
                data.sourceTexture = TextureHandle.nullHandle;
                data.depthTexture = TextureHandle.nullHandle;
                data.halfCoCTexture = TextureHandle.nullHandle;
                data.fullCoCTexture = TextureHandle.nullHandle;
                data.pingTexture = TextureHandle.nullHandle;
                data.pongTexture = TextureHandle.nullHandle;
                data.destination = TextureHandle.nullHandle;
                data.material = null!;
                data.materialCoC = null!;
                data.cocParams = Vector3.zero;
                data.highQualitySamplingValue = false;

                data.downsample = leaseGeneration;
                data.sourceTexture = color;
                data.depthTexture = depth;
                data.halfCoCTexture = motion;

                var passBuilder = builder.Cast<IBaseRenderGraphBuilder>();
                if (color.IsValid())
                {
                    // Colour is declared ReadWrite only when Execute will bind it as the render
                    // target; an invalid handle is skipped because colour is optional without a
                    // HUD-less requirement.
                    passBuilder.UseTexture(ref color,
                        boundHudless ? AccessFlags.ReadWrite : AccessFlags.Read);
                }

                passBuilder.UseTexture(ref depth, AccessFlags.Read);
                passBuilder.UseTexture(ref motion, AccessFlags.Read);
                // Culling is turned off so the graph cannot drop the capture; a dropped pass would
                // never run Execute and would leave the lease busy until AbandonStaleLeases
                // reclaims it.
                passBuilder.AllowPassCulling(false);
                passBuilder.AllowGlobalStateModification(true);
                builder.SetRenderFunc(callback);
                return true;
            }
            finally
            {
                // The builder is disposed on every path, which closes the pass declaration; an
                // exception from here is caught below like any other recording error.
                builder.Cast<Il2CppSystem.IDisposable>().Dispose();
            }
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                // Frees the slot only if no reclaim or reissue bumped its generation since it was
                // claimed above.
                if (lease.Generation == leaseGeneration)
                {
                    lease.Busy = false;
                }
            }

            PublishFailure($"recording the frame-generation capture failed: {exception.GetType().Name}: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// One pool slot; Busy, Generation and the captured frame settings are changed only under the
    /// owner's _gate.
    /// </summary>
    private sealed class Lease
    {
        internal readonly int Index;
        internal UnityEngine.Rendering.RenderGraphModule.BaseRenderFunc<UPostProcess.DoFGaussianPassData, UnsafeGraphContext>? Callback;
        internal NativeFg.Frame Frame;
        internal IntPtr RenderEvent;
        internal int Generation;
        internal int LeasedFrame;
        internal bool Busy;
        internal HudlessRequirement Hudless;
        internal bool BoundHudless;
        internal Action<string>? Failure;
        private readonly FrameGenerationPass _owner;

        internal Lease(FrameGenerationPass owner, int index)
        {
            _owner = owner;
            Index = index;
        }

        internal UnityEngine.Rendering.RenderGraphModule.BaseRenderFunc<UPostProcess.DoFGaussianPassData, UnsafeGraphContext> EnsureCallback()
        {
            // Created on first use and cached, so the same delegate instance goes to SetRenderFunc
            // each time this lease is reused.
            return Callback ??= new Action<UPostProcess.DoFGaussianPassData, UnsafeGraphContext>(Execute);
        }

        private void Execute(UPostProcess.DoFGaussianPassData data, UnsafeGraphContext context)
        {
            NativeFg.Frame frame;
            IntPtr renderEvent;
            HudlessRequirement hudless;
            bool boundHudless;
            lock (_owner._gate)
            {
                // A generation mismatch means this recording's lease was reclaimed or reissued;
                // returning here, before the try, leaves Busy untouched for the current holder.
                if (!Busy || data.downsample != Generation)
                {
                    return;
                }

                // Settings are copied out under the lock so the native calls below run without
                // holding it.
                frame = Frame;
                renderEvent = RenderEvent;
                hudless = Hudless;
                boundHudless = BoundHudless;
            }

            try
            {
                IntPtr depth = Resolve(data.depthTexture);
                IntPtr motion = Resolve(data.halfCoCTexture);
                if (depth == IntPtr.Zero || motion == IntPtr.Zero)
                {
                    Failure?.Invoke("frame generation needs URP depth and motion vectors; this camera did not provide them.");
                    return;
                }

                if (hudless != HudlessRequirement.None)
                {
                    // Bound colour is sent as a zero pointer plus FlagBoundRenderTarget and is
                    // instead set as the render target before the plugin event; unbound colour
                    // must resolve to a native pointer.
                    frame.Hudless = boundHudless ? IntPtr.Zero : Resolve(data.sourceTexture);
                    if (boundHudless)
                    {
                        frame.Flags |= NativeFg.FlagBoundRenderTarget;
                    }
                    else if (frame.Hudless == IntPtr.Zero)
                    {
                        Failure?.Invoke("pre-overlay colour was not captured");
                        return;
                    }
                }

                frame.Depth = depth;
                frame.Motion = motion;

                CommandBuffer commands = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
                IntPtr metadata = NativeFg.SubmitFrame(ref frame);
                // A zero metadata pointer means the bridge did not take the frame; a failure is
                // published only when the bridge reports Faulted or Unsupported, and any other
                // state drops the frame silently.
                if (metadata == IntPtr.Zero)
                {
                    NativeFg.Status status = default;
                    bool reported = NativeFg.GetStatus(ref status) != 0;
                    if (reported && status.State is FrameGenerationCoordinator.NativeFgState.Faulted
                        or FrameGenerationCoordinator.NativeFgState.Unsupported)
                    {
                        Failure?.Invoke(
                            $"the native frame-generation bridge rejected camera {frame.CameraId}: " +
                            status.ReasonText());
                    }

                    return;
                }

                if (boundHudless)
                {
                    context.cmd.SetRenderTarget((RenderTargetIdentifier)data.sourceTexture,
                        RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                }

                // Queues the native render event with the metadata pointer on the command buffer;
                // Unity runs plugin events on the render thread.
                commands.IssuePluginEventAndData(renderEvent, 2, metadata);
            }
            catch (Exception exception)
            {
                Failure?.Invoke($"frame-generation capture failed: {exception.Message}");
            }
            finally
            {
                // Runs on every path past the generation check, success or failure, and frees the
                // lease unless it was reissued meanwhile.
                lock (_owner._gate)
                {
                    if (data.downsample == Generation)
                    {
                        Busy = false;
                    }
                }
            }
        }

        /// <summary>
        /// Gives zero for an invalid handle, a destroyed texture or any exception in the cast, so
        /// callers only have to test for zero.
        /// </summary>
        private static IntPtr Resolve(TextureHandle handle)
        {
            if (!handle.IsValid())
            {
                return IntPtr.Zero;
            }

            try
            {
                var texture = (Texture)handle;
                return texture == null ? IntPtr.Zero : texture.GetNativeTexturePtr();
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }
}
