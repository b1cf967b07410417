using System.Collections.Generic;
using BigScale.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using UnityEngine.Rendering.Universal.Internal;
using DoFGaussianPassData = UnityEngine.Rendering.Universal.PostProcessPassRenderGraph.DoFGaussianPassData;

namespace BigScale;

/// <summary>
/// Records the render-graph passes that hand frame packets to the native upscaling bridge.
/// Each recording holds one of a fixed set of leases until its execution has run.
/// </summary>
internal sealed class UpscalingPass
{
    private const int LeaseCount = 8;

    private sealed class Lease
    {
        internal readonly int Index;
        internal readonly Native.Frame[] Frames = new Native.Frame[2];
        internal readonly Native.Frame[] Payload = new Native.Frame[2];
        internal readonly BaseRenderFunc<DoFGaussianPassData, UnsafeGraphContext> Callback;

        internal int Count;
        internal nint RenderEvent;
        internal uint ResourceTag;
        internal int Generation;
        internal int LeasedFrame;
        internal bool Busy;
        internal readonly UpscalingPass Owner;
        internal OutputResources Output;
        internal System.Action<string> Log;
        internal System.Action<string> Failure;

        internal Lease(UpscalingPass owner, int index)
        {
            Owner = owner;
            Index = index;
            Callback = new System.Action<DoFGaussianPassData, UnsafeGraphContext>(Execute);
        }

        /// <summary>
        /// Resolves the recorded textures and queues every frame of this lease to the native
        /// bridge. Failures are reported instead of being thrown out of Unity.
        /// </summary>
        private void Execute(DoFGaussianPassData data, UnsafeGraphContext context)
        {
            // The generation was copied into the pass data at recording; a mismatch means the
            // lease was abandoned and possibly leased again, so this execution must not read or
            // clear its frames.
            if (data.downsample != Generation)
            {
                return; // the lease moved on; its recording is not this execution
            }

            // Snapshot under the lock.
            Native.Frame[] payload;
            int count;
            lock (Owner._gate)
            {
                // A lease released by the recording's own catch, already drained, or abandoned
                // and leased again since the check above, has nothing of this recording to send.
                if (data.downsample != Generation || !Busy || Count <= 0)
                {
                    return;
                }
                count = Count;
                // Frames is copied into Payload while holding the lock so the loop below reads a
                // stable set even if the lease is touched on the main thread meanwhile.
                System.Array.Copy(Frames, Payload, count);
                payload = Payload;
            }

            try
            {
                var first = payload[0];
                var operation = first.Operation;

                // Handles the recording left unset are null handles, so these resolve to null
                // rather than throw.
                var color = ResolveTexture(data.sourceTexture);
                var depth = ResolveTexture(data.depthTexture);
                var motion = ResolveTexture(data.halfCoCTexture);
                var output = ResolveTexture(data.destination);
                var neuralMask = ResolveTexture(data.pongTexture);

                // Only the first frame's operation and output size are checked; every frame of the
                // lease is assumed to share them.
                if (!FramePolicy.Satisfied(
                        operation,
                        color != null,
                        first.OutputWidth,
                        first.OutputHeight,
                        depth != null,
                        motion != null,
                        output != null,
                        out var shortfall))
                {
                    // None of the frames is queued, so their output resources are released here.
                    for (int i = 0; i < count; i++)
                    {
                        Output?.Completed(payload[i].ResourceTag);
                    }
                    Failure?.Invoke(
                        $"packet rejected before the native bridge: {shortfall} missing " +
                        $"(operation {operation}, camera {first.CameraId}).");
                    return;
                }
                // Past the policy check, a missing color is only sent on for control operations;
                // any other operation stops here without queuing.
                if (color == null && !FramePolicy.IsControl(operation))
                {
                    return; // a reset/release with no current buffer is still meaningful
                }

                var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
                for (int i = 0; i < count; i++)
                {
                    var frame = payload[i];
                    // Texture pointers are filled here, on the render thread, because they are
                    // only resolvable during execution.
                    frame.Color = color != null ? color.GetNativeTexturePtr() : System.IntPtr.Zero;
                    frame.Depth = depth != null ? depth.GetNativeTexturePtr() : System.IntPtr.Zero;
                    frame.Motion = motion != null ? motion.GetNativeTexturePtr() : System.IntPtr.Zero;
                    frame.Output = output != null ? output.GetNativeTexturePtr() : System.IntPtr.Zero;
                    frame.NeuralMask = neuralMask != null
                        ? neuralMask.GetNativeTexturePtr()
                        : System.IntPtr.Zero;
                    frame.NeuralMaskWidth = neuralMask != null ? neuralMask.width : 0;
                    frame.NeuralMaskHeight = neuralMask != null ? neuralMask.height : 0;
                    // frame is a copy of the payload entry, so writing the pointers into it leaves
                    // the lease's frames untouched.
                    var packet = Native.QueueFrame(ref frame);
                    if (packet == System.IntPtr.Zero)
                    {
                        // The frame was not queued, so its output resource is released here.
                        Output?.Completed(frame.ResourceTag);
                        Failure?.Invoke(
                            $"the native bridge rejected eye {frame.Eye} of camera {frame.CameraId} " +
                            $"(operation {frame.Operation}).");
                        continue;
                    }
                    // The native packet is consumed by the plugin event; one event is issued per
                    // queued frame.
                    cmd.IssuePluginEventAndData(RenderEvent, 1, packet);
                }
            }
            catch (System.Exception error)
            {
                // Never propagate to Unity from a render-graph execution function.
                Failure?.Invoke($"reconstruction render function failed: {error.Message}");
                Log?.Invoke($"reconstruction render function failed: {error}");
            }
            finally
            {
                // Generation-checked so a slot reused after abandonment cannot have a new
                // recording cleared by a late execution of the old one.
                lock (Owner._gate)
                {
                    // Also runs after an early return inside the try, so any path through this
                    // execution frees the lease.
                    if (data.downsample == Generation)
                    {
                        Count = 0;
                        Busy = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The render texture behind a handle, or null when the handle is invalid or cannot be
    /// resolved.
    /// </summary>
    internal static RenderTexture ResolveTexture(TextureHandle handle)
    {
        // Invalid handles are filtered first so the cast below is only tried on handles the graph
        // knows.
        if (!handle.IsValid())
        {
            return null;
        }
        try
        {
            var texture = (RenderTexture)handle;
            // The UnityEngine.Object comparison catches a destroyed texture whose managed wrapper
            // is still non-null.
            return (UnityEngine.Object)texture != null ? texture : null;
        }
        catch
        {
            // Unity's resource access can throw for a handle it does not know.
            return null;
        }
    }

    private readonly Lease[] _leases = new Lease[LeaseCount];
    private readonly List<Lease> _abandonedLeases = new();
    private readonly object _gate = new();
    private readonly System.Action<string> _log;
    private readonly OutputResources _output;
    /// <summary>
    /// A busy lease older than this many frames, counted from when it was leased, is treated as
    /// never executed.
    /// </summary>
    private const int MaxLeaseFrames = 8;
    private int _cursor;
    private int _nextGeneration;
    private string _pendingFailure;
    private int _abandonedCount;
    /// <summary>
    /// Holds at most one abandoned switch per lease; further ones are dropped when full.
    /// </summary>
    private readonly UpscalerKind[] _abandonedUpscalers = new UpscalerKind[LeaseCount];
    private readonly int[] _abandonedGenerations = new int[LeaseCount];

    internal UpscalingPass(System.Action<string> log, OutputResources output)
    {
        _log = log;
        _output = output;
        for (int i = 0; i < LeaseCount; i++)
        {
            _leases[i] = new Lease(this, i);
            _leases[i].Log = log;
            _leases[i].Output = output;
            _leases[i].Failure = PublishFailure;
        }
    }

    /// <summary>
    /// Read without the lock, so the answer can be stale by the time a lease is taken.
    /// </summary>
    internal bool HasFreeLease => System.Array.Exists(_leases, lease => !lease.Busy);

    internal bool HasPendingFailure => System.Threading.Volatile.Read(ref _pendingFailure) != null;

    internal string TakeFailure() => System.Threading.Interlocked.Exchange(ref _pendingFailure, null);

    /// <summary>
    /// Only the first failure is kept until TakeFailure clears it; later ones are dropped.
    /// </summary>
    private void PublishFailure(string reason) => System.Threading.Interlocked.CompareExchange(ref _pendingFailure, reason, null);

    /// <summary>
    /// A recording past its age is released rather than leaked: its execution
    /// almost certainly never ran, and a lease only returns there.
    /// </summary>
    internal void AbandonStaleLeases(int frame)
    {
        lock (_gate)
        {
            // The list is reused so the log lines are written after the lock is released.
            _abandonedLeases.Clear();
            foreach (var lease in _leases)
            {
                // Example: leased on frame 100, the lease is reclaimed from frame 109 on, since
                // 109 - 100 = 9 > 8.
                if (lease.Busy && frame - lease.LeasedFrame > MaxLeaseFrames)
                {
                    // An upscaler switch that was only recorded never took effect; it is
                    // remembered so it can be replayed.
                    if (lease.Count > 0 && lease.Frames[0].Operation == Native.OperationSwitch
                        && _abandonedCount < _abandonedUpscalers.Length)
                    {
                        _abandonedUpscalers[_abandonedCount] = (UpscalerKind)lease.Frames[0].Upscaler;
                        // The generation stored is the one the switch was recorded with, matching
                        // what RecordSwitch handed its caller.
                        _abandonedGenerations[_abandonedCount] = lease.Generation;
                        _abandonedCount++;
                    }
                    // The recording's frames were never queued, so their output resources are
                    // released here.
                    for (int i = 0; i < lease.Count; i++)
                    {
                        _output?.Completed(lease.Frames[i].ResourceTag);
                    }
                    // A new generation for whatever reuses the lease: an execution still
                    // queued for the old recording then sees a mismatch and discards it.
                    lease.Generation = ++_nextGeneration;
                    lease.Busy = false;
                    lease.Count = 0;
                    _abandonedLeases.Add(lease);
                }
            }
        }
        foreach (var lease in _abandonedLeases)
        {
            _log($"released a stale recording lease (lease {lease.Index}, frame {lease.LeasedFrame}).");
        }
    }

    /// <summary>
    /// The oldest abandoned switch that has not been taken yet, with the generation of the
    /// lease that recorded it.
    /// </summary>
    internal bool TakeAbandonedSwitch(out UpscalerKind upscaler, out int leaseGeneration)
    {
        lock (_gate)
        {
            if (_abandonedCount == 0)
            {
                upscaler = UpscalerKind.Off;
                leaseGeneration = 0;
                return false;
            }
            upscaler = _abandonedUpscalers[0];
            leaseGeneration = _abandonedGenerations[0];
            // The queue is kept in order by shifting left, so index 0 is always the oldest switch.
            for (int i = 1; i < _abandonedCount; i++)
            {
                _abandonedUpscalers[i - 1] = _abandonedUpscalers[i];
                _abandonedGenerations[i - 1] = _abandonedGenerations[i];
            }
            _abandonedCount--;
            return true;
        }
    }

    /// <summary>
    /// Records a probe packet that reads only the camera color.
    /// </summary>
    internal bool RecordProbe(
        RenderGraph renderGraph,
        UniversalCameraData cameraData,
        TextureHandle color,
        nint renderEvent,
        UpscalerKind upscaler,
        UpscalingPreset preset,
        float near,
        float far,
        float fov)
    {
        var lease = TakeLease();
        if (lease == null)
        {
            return false;
        }

        lock (_gate)
        {
            lease.Count = 1;
            lease.RenderEvent = renderEvent;
            // Not the frame pass, so it owns no output.
            lease.ResourceTag = 0;
            lease.Frames[0] = new Native.Frame
            {
                Abi = Native.AbiVersion,
                Size = (uint)Native.FrameSize,
                CameraId = cameraData.camera.GetInstanceID(),
                Eye = 0,
                FrameIndex = UnityEngine.Time.frameCount,
                HistoryEpoch = 0,
                Operation = Native.OperationProbe,
                Preset = (int)preset,
                OutputWidth = cameraData.pixelWidth,
                OutputHeight = cameraData.pixelHeight,
                MotionWidth = cameraData.pixelWidth,
                MotionHeight = cameraData.pixelHeight,
                Slice = 0,
                SliceCount = 1,
                Layout = Native.Layout2D,
                ResourceTag = 0,
                Upscaler = (int)upscaler,
                CameraNear = near,
                CameraFar = far,
                VerticalFovRadians = fov,
                PreExposure = 1f,
            };
        }

        // Probe passes read only color and never bind an output.
        return Record(
            renderGraph,
            color,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            lease,
            "BigScale.Probe",
            writesOutput: false);
    }

    /// <summary>
    /// Records a packet that carries the chosen upscaler and nothing else.
    /// </summary>
    internal bool RecordSwitch(RenderGraph renderGraph, UniversalCameraData cameraData, TextureHandle color,
        nint renderEvent, UpscalerKind upscaler, out int leaseGeneration)
    {
        leaseGeneration = 0;
        var lease = TakeLease();
        if (lease == null)
        {
            return false;
        }
        // Returned so the caller can match this switch against one later reported by
        // TakeAbandonedSwitch.
        leaseGeneration = lease.Generation;

        lock (_gate)
        {
            lease.Count = 1;
            lease.RenderEvent = renderEvent;
            // Not the frame pass, so it owns no output.
            lease.ResourceTag = 0;
            lease.Frames[0] = new Native.Frame
            {
                Abi = Native.AbiVersion,
                Size = (uint)Native.FrameSize,
                CameraId = cameraData.camera.GetInstanceID(),
                Eye = 0,
                FrameIndex = UnityEngine.Time.frameCount,
                HistoryEpoch = 0,
                Operation = Native.OperationSwitch,
                Preset = 1,
                OutputWidth = Mathf.Max(1, cameraData.pixelWidth),
                OutputHeight = Mathf.Max(1, cameraData.pixelHeight),
                SliceCount = 1,
                Layout = Native.Layout2D,
                Upscaler = (int)upscaler,
            };
        }

        return Record(
            renderGraph,
            color,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            lease,
            "BigScale.Switch",
            writesOutput: false);
    }

    /// <summary>
    /// Records a recovery packet for the camera.
    /// </summary>
    internal bool RecordRecovery(RenderGraph renderGraph, UniversalCameraData cameraData, TextureHandle color, nint renderEvent)
    {
        var lease = TakeLease();
        if (lease == null)
        {
            return false;
        }

        lock (_gate)
        {
            lease.Count = 1;
            lease.RenderEvent = renderEvent;
            // Not the frame pass, so it owns no output — see RecordSwitch.
            lease.ResourceTag = 0;
            lease.Frames[0] = new Native.Frame
            {
                Abi = Native.AbiVersion,
                Size = (uint)Native.FrameSize,
                CameraId = cameraData.camera.GetInstanceID(),
                Eye = 0,
                FrameIndex = UnityEngine.Time.frameCount,
                HistoryEpoch = 0,
                Operation = Native.OperationRecovery,
                Preset = 1,
                OutputWidth = Mathf.Max(1, cameraData.pixelWidth),
                OutputHeight = Mathf.Max(1, cameraData.pixelHeight),
                SliceCount = 1,
                Layout = Native.Layout2D,
            };
        }

        return Record(
            renderGraph,
            color,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            TextureHandle.nullHandle,
            lease,
            "BigScale.Recovery",
            writesOutput: false);
    }

    internal bool RecordReconstruction(
        RenderGraph renderGraph,
        TextureHandle color,
        TextureHandle depth,
        TextureHandle motion,
        TextureHandle output,
        TextureHandle mask,
        Native.Frame[] frames,
        int count,
        nint renderEvent,
        uint resourceTag)
    {
        var lease = TakeLease();
        if (lease == null)
        {
            return false;
        }

        lock (_gate)
        {
            // count must not exceed the lease's two frame slots or frames.Length; Array.Copy
            // throws otherwise.
            lease.Count = count;
            lease.RenderEvent = renderEvent;
            lease.ResourceTag = resourceTag;
            System.Array.Copy(frames, lease.Frames, count);
        }

        return Record(renderGraph, color, depth, motion, output, mask, lease, "BigScale.Reconstruction", writesOutput: true);
    }

    private Lease TakeLease()
    {
        lock (_gate)
        {
            // The search starts at the cursor, spreading use across leases in round-robin order.
            for (int offset = 0; offset < LeaseCount; offset++)
            {
                var lease = _leases[(_cursor + offset) % LeaseCount];
                if (!lease.Busy)
                {
                    _cursor = (lease.Index + 1) % LeaseCount;
                    // Each take gets a fresh generation, so an execution left over from an earlier
                    // recording of this slot no longer matches.
                    lease.Generation = ++_nextGeneration;
                    lease.Count = 0;
                    lease.Busy = true;
                    // Recorded for AbandonStaleLeases' age test.
                    lease.LeasedFrame = UnityEngine.Time.frameCount;
                    return lease;
                }
            }
        }

        // Refusing the frame: skipping the pass leaves the camera as it was.
        _log("all reconstruction recording leases are busy; skipping this frame.");
        return null;
    }

    private bool Record(
        RenderGraph renderGraph,
        TextureHandle color,
        TextureHandle depth,
        TextureHandle motion,
        TextureHandle output,
        TextureHandle mask,
        Lease lease,
        string label,
        bool writesOutput)
    {
        var pass = renderGraph.AddUnsafePass<DoFGaussianPassData>(label, out var data);
        try
        {
            // The callback runs on the render thread and reads only the textures set here
            // and this pass' own lease.
            data.sourceTexture = color;
            // Every other field is reset because the pass data object may carry values from an
            // earlier use.
            data.depthTexture = TextureHandle.nullHandle;
            data.halfCoCTexture = TextureHandle.nullHandle;
            data.fullCoCTexture = TextureHandle.nullHandle;
            data.pingTexture = TextureHandle.nullHandle;
            data.pongTexture = TextureHandle.nullHandle;
            data.destination = TextureHandle.nullHandle;
            data.material = null;
            data.materialCoC = null;
            data.cocParams = Vector3.zero;
            data.highQualitySamplingValue = false;
            // The lease generation rides the pass' own downsample field. An execution whose
            // generation has moved on from its lease — the lease was abandoned as stale —
            // returns before touching anything.
            data.downsample = lease.Generation;

            var builder = pass.Cast<IBaseRenderGraphBuilder>();
            // color is declared read even when it is a null handle.
            builder.UseTexture(ref color, AccessFlags.Read);
            if (depth.IsValid())
            {
                data.depthTexture = depth;
                builder.UseTexture(ref depth, AccessFlags.Read);
            }
            if (motion.IsValid())
            {
                data.halfCoCTexture = motion;
                builder.UseTexture(ref motion, AccessFlags.Read);
            }
            if (mask.IsValid())
            {
                data.pongTexture = mask;
                builder.UseTexture(ref mask, AccessFlags.Read);
            }
            // Only reconstruction passes declare a write, so only they can make the graph keep or
            // order against the output.
            if (writesOutput && output.IsValid())
            {
                data.destination = output;
                builder.UseTexture(ref output, AccessFlags.Write);
            }

            // A pass that writes nothing would otherwise be culled while its native side
            // still changes process state.
            builder.AllowPassCulling(false);
            builder.AllowGlobalStateModification(true);
            // The delegate is built once per lease, so no new delegate is allocated per recording.
            pass.SetRenderFunc(lease.Callback);
            return true;
        }
        catch (System.Exception error)
        {
            lock (_gate)
            {
                // The lease is freed here because its callback will never run; its generation is
                // left as it is.
                lease.Busy = false;
                lease.Count = 0;
            }
            PublishFailure($"recording '{label}' failed: {error.GetType().Name}: {error.Message}");
            return false;
        }
        finally
        {
            // Disposing the builder ends recording of the pass; it runs on success and failure
            // alike.
            pass.Cast<Il2CppSystem.IDisposable>().Dispose();
        }
    }
}
