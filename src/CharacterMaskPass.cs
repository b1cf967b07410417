using System;
using BigScale.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using static UnityEngine.Rendering.Universal.PostProcessPassRenderGraph;

namespace BigScale;

/// <summary>
/// Draws a set of character renderers into a single-channel mask texture.
/// Only draws the camera would actually render are included; the mask is then
/// filled through a full-screen mesh with the supplied material.
/// </summary>
internal sealed class CharacterMaskPass
{
    /// <summary>
    /// One recorded pass's draw inputs, captured at record time and read back when the graph
    /// executes.
    /// </summary>
    private sealed class Payload
    {
        internal int Token;
        internal CharacterMaskDraw[] Draws = Array.Empty<CharacterMaskDraw>();
        internal int CullingMask;
        internal Material? Material;
        internal Mesh? FillMesh;
        internal Matrix4x4 WorldToCamera;
        internal Matrix4x4 Projection;
    }

    private const string PassName = "BigScale.CharacterMask";
    private const string TextureName = "BigScale.CharacterMask";
    private const string DepthTextureName = "BigScale.CharacterMaskDepth";
    private const string ScratchTextureName = "BigScale.CharacterMaskScratch";

    // Several passes can be recorded before any executes. Each pass carries a
    // token in its data's downsample field that selects its payload from a
    // bounded ring.
    /// <summary>
    /// PayloadCount bounds how many passes can be recorded before execution: a ninth Record reuses
    /// the first slot and replaces its token, so that pass finds no payload and is skipped.
    /// </summary>
    private const int PayloadCount = 8;

    /// <summary>
    /// The render graph's DoF pass data type carries this pass's handles; its fields are reused as
    /// plain slots, not for depth of field.
    /// </summary>
    private readonly BaseRenderFunc<DoFGaussianPassData, UnsafeGraphContext> _callback;
    private readonly Action<string>? _log;
    private bool _loggedMissingCamera;
    private bool _loggedRecordingFailure;
    private bool _loggedExecutionFailure;
    private int _cursor;
    private int _nextToken;
    private readonly Payload[] _payloads = new Payload[PayloadCount];

    // Diagnostic state for the log line emitted when the drawn count or culling
    // mask changes (-1 guarantees that the first executed draw emits one line).
    private int _lastDrawn = -1;
    private int _lastCullingMask;

    internal CharacterMaskPass(Action<string>? log = null)
    {
        _log = log;
        for (var i = 0; i < _payloads.Length; i++)
            _payloads[i] = new Payload();
        // Kept in a field so the same delegate instance is passed to SetRenderFunc on every
        // recording.
        _callback = new Action<DoFGaussianPassData, UnsafeGraphContext>(Execute);
    }

    /// <summary>
    /// Records the mask pass and returns its single-channel target, or the null
    /// handle when the inputs are incomplete or recording fails.
    /// </summary>
    internal TextureHandle Record(
        RenderGraph graph,
        UniversalCameraData cameraData,
        CharacterMaskDraw[] draws,
        Material fillMaterial,
        Mesh fillMesh,
        int width,
        int height)
    {
        // Null fill material or mesh is checked with Unity equality, so destroyed objects also
        // yield the null handle.
        if (graph is null || draws is null || draws.Length == 0 ||
            fillMaterial == null || fillMesh == null || width <= 0 || height <= 0)
            return TextureHandle.nullHandle;

        Camera? camera = cameraData?.camera;
        if (camera == null)
        {
            if (!_loggedMissingCamera)
            {
                _loggedMissingCamera = true;
                _log?.Invoke("the character mask was requested without a camera; " +
                             "masking is skipped.");
            }
            return TextureHandle.nullHandle;
        }

        try
        {
            var desc = new TextureDesc(width, height, false, false)
            {
                format = GraphicsFormat.R8_UNorm,
                clearBuffer = true,
                name = TextureName,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                enableRandomWrite = false,
                depthBufferBits = DepthBits.None
            };
            var target = graph.CreateTexture(ref desc);

            // Depth attachment used while drawing the character renderers.
            var depthDesc = new TextureDesc(width, height, false, false)
            {
                format = GraphicsFormat.D32_SFloat,
                clearBuffer = false,
                name = DepthTextureName,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                enableRandomWrite = false
            };
            var depth = graph.CreateTexture(ref depthDesc);

            // Scratch colour target the character renderers are drawn into.
            var scratchDesc = new TextureDesc(width, height, false, false)
            {
                format = GraphicsFormat.R8_UNorm,
                clearBuffer = false,
                name = ScratchTextureName,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                enableRandomWrite = false,
                depthBufferBits = DepthBits.None
            };
            var scratch = graph.CreateTexture(ref scratchDesc);

            var payload = _payloads[_cursor];
            _cursor = (_cursor + 1) % _payloads.Length;
            // Tokens start at 1 and only increase, so a fresh ring slot with token 0 never matches
            // a recorded pass.
            payload.Token = ++_nextToken;
            payload.Draws = draws;
            // Culling mask and matrices are captured now because the camera can change before the
            // pass executes.
            payload.CullingMask = camera.cullingMask;
            payload.Material = fillMaterial;
            payload.FillMesh = fillMesh;
            payload.WorldToCamera = camera.worldToCameraMatrix;
            payload.Projection = camera.projectionMatrix;

            var passBuilder =
                graph.AddUnsafePass<DoFGaussianPassData>(PassName, out var data);
            try
            {
                data.sourceTexture = target;
                data.depthTexture = depth;

                // Only the handles this pass uses are set; the rest stay null.
                data.halfCoCTexture = TextureHandle.nullHandle;
                data.fullCoCTexture = TextureHandle.nullHandle;
                data.pingTexture = scratch;
                data.pongTexture = TextureHandle.nullHandle;
                data.destination = TextureHandle.nullHandle;
                data.material = fillMaterial;
                data.materialCoC = null;
                data.cocParams = Vector3.zero;
                data.highQualitySamplingValue = false;
                // The downsample field holds the payload token rather than a downsample factor.
                data.downsample = payload.Token;

                var builder = passBuilder.Cast<IBaseRenderGraphBuilder>();
                builder.UseTexture(ref target, AccessFlags.Write);
                builder.UseTexture(ref depth, AccessFlags.Write);
                builder.UseTexture(ref scratch, AccessFlags.Write);
                // The mask is consumed outside the graph's dependency tracking, so the pass must
                // not be culled as unused.
                builder.AllowPassCulling(false);

                // Execute sets view/projection matrices on the command buffer.
                builder.AllowGlobalStateModification(true);
                passBuilder.SetRenderFunc(_callback);
                return target;
            }
            finally
            {
                // Disposing the builder ends pass setup; it runs even when returning early, so a
                // half-built pass is closed.
                passBuilder.Cast<Il2CppSystem.IDisposable>().Dispose();
            }
        }
        catch (Exception ex)
        {
            if (!_loggedRecordingFailure)
            {
                _loggedRecordingFailure = true;
                _log?.Invoke("recording the character mask failed: " + ex);
            }
            return TextureHandle.nullHandle;
        }
    }

    private void Execute(DoFGaussianPassData data, UnsafeGraphContext context)
    {
        try
        {
            Payload? payload = null;
            for (var i = 0; i < _payloads.Length; i++)
            {
                if (_payloads[i].Token == data.downsample)
                {
                    payload = _payloads[i];
                    break;
                }
            }

            // If any texture failed to resolve, the whole pass is skipped and only the first such
            // failure is logged.
            RenderTexture? target = UpscalingPass.ResolveTexture(data.sourceTexture);
            RenderTexture? depth = UpscalingPass.ResolveTexture(data.depthTexture);
            RenderTexture? scratch = UpscalingPass.ResolveTexture(data.pingTexture);
            if (payload == null || target == null || depth == null || scratch == null ||
                payload.Material == null || payload.FillMesh == null)
            {
                if (!_loggedExecutionFailure)
                {
                    _loggedExecutionFailure = true;
                    _log?.Invoke("the character mask could not be resolved at " +
                                 "execution; masking is skipped.");
                }
                return;
            }

            CommandBuffer cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            // The same depth buffer is bound for both the scratch draw and the mask fill.
            var depthIdentifier = new RenderTargetIdentifier(depth);
            cmd.SetRenderTarget(new RenderTargetIdentifier(scratch), depthIdentifier);
            // Scratch colour and depth are cleared each execution because both were created with
            // clearBuffer false.
            cmd.ClearRenderTarget(true, true, Color.clear);

            // Draw in the camera space captured when the pass was recorded.
            cmd.SetViewProjectionMatrices(payload.WorldToCamera, payload.Projection);

            var draws = payload.Draws;
            var drawn = 0;
            for (var i = 0; i < draws.Length; i++)
            {
                ref readonly CharacterMaskDraw draw = ref draws[i];
                Renderer? renderer = draw.Renderer;
                GameObject? owner = draw.Owner;
                if (renderer == null || owner == null || draw.Material == null)
                    continue;

                // Renderers the camera would not draw, by layer, enabled state, hierarchy
                // activity, forced-off or shadows-only mode, are left out of the mask.
                bool cameraPasses = CharacterMaskPolicy.IsDrawnByCamera(
                    payload.CullingMask, owner.layer, renderer.enabled,
                    owner.activeInHierarchy, renderer.forceRenderingOff,
                    renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly);
                if (!cameraPasses)
                    continue;

                cmd.DrawRenderer(renderer, draw.Material, draw.Submesh, draw.Pass);
                drawn++;
            }

            cmd.SetRenderTarget(new RenderTargetIdentifier(target), depthIdentifier);
            // Only colour is cleared to black; depth from the character draws is kept for the
            // fill.
            cmd.ClearRenderTarget(false, true, Color.black);
            // With nothing drawn the mask stays black and the fill is skipped.
            if (drawn > 0)
            {
                // Fill the mask with the full-screen mesh using identity matrices,
                // then restore the camera matrices.
                cmd.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
                cmd.DrawMesh(payload.FillMesh, Matrix4x4.identity, payload.Material, 0, 0);
                // Camera matrices are restored so later commands in this buffer draw in camera
                // space.
                cmd.SetViewProjectionMatrices(payload.WorldToCamera, payload.Projection);
            }

            // Logs only when the drawn count or culling mask changes, so steady frames add no log
            // lines.
            if (drawn != _lastDrawn || payload.CullingMask != _lastCullingMask)
            {
                _lastDrawn = drawn;
                _lastCullingMask = payload.CullingMask;
                _log?.Invoke($"character mask: drawing {drawn}/{draws.Length} draw(s), " +
                             $"camera culling mask 0x{payload.CullingMask:X8}");
            }
        }
        catch (Exception ex)
        {
            // Execution failures are logged once; afterwards they are swallowed silently.
            if (_loggedExecutionFailure)
                return;
            _loggedExecutionFailure = true;
            _log?.Invoke("drawing the character mask failed: " + ex);
        }
    }
}
