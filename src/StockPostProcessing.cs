/*
 * Rebuilds URP's stock post-processing chain around a separate reconstruction step by driving the
 * members of a PostProcessPassRenderGraph instance directly. Each frame, Prepare runs first. It
 * loads the volume components and frame settings into the pass, and returns false with a reason
 * when a needed material or helper is unavailable, so the caller can take a neutral path.
 * BeforeReconstruction then applies stopNaN, SMAA and depth of field to the colour handle.
 * AfterReconstruction applies motion blur and Panini projection, configures bloom and the uber
 * material, and records the uber pass. The bloom setup method is resolved once and cached in
 * static fields that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace BigScale;

internal sealed class StockPostProcessing
{
    /// <summary>
    /// Looked up once so the per-frame render callback does no string hashing.
    /// </summary>
    private static readonly int FullscreenProjectionId = Shader.PropertyToID("_FullscreenProjMat");

    // Cached from URP's static method-info field.
    private static nint _bloomSetupMethod;
    /// <summary>
    /// Set on the first lookup attempt whether it succeeds or not, so a failed lookup is never
    /// retried and its error is returned on every later call.
    /// </summary>
    private static bool _bloomMethodResolved;
    /// <summary>
    /// Null means the lookup succeeded; any text here makes ResolveHelpers report failure.
    /// </summary>
    private static string? _bloomMethodError;

    /// <summary>
    /// Optional sink for diagnostics; every Log?.Invoke is skipped while it is null.
    /// </summary>
    internal Action<string>? Log;
    /// <summary>
    /// Instance IDs of cameras whose effect summary has already been written, so each camera is
    /// reported once per instance of this class.
    /// </summary>
    private readonly HashSet<int> _loggedCameras = new();

    /// <summary>
    /// Because ResolveHelpers caches its outcome, a failed lookup is logged again on every call to
    /// this method.
    /// </summary>
    internal bool EnsureHelpers(out string? error)
    {
        bool ok = ResolveHelpers(out error);
        if (!ok) Log?.Invoke("URP post-process helper unavailable: " + (error ?? "unknown"));
        return ok;
    }

    internal static bool ResolveHelpers(out string? error)
    {
        if (!_bloomMethodResolved)
        {
            // Marked before the try, so a lookup that throws still counts as resolved.
            _bloomMethodResolved = true;
            try
            {
                // The static field holds the il2cpp method-info pointer for
                // UberPostSetupBloomPass, which SetupBloomUnboxed passes to il2cpp_runtime_invoke.
                var field = typeof(PostProcessPassRenderGraph).GetField(
                    "NativeMethodInfoPtr_UberPostSetupBloomPass_Public_Void_RenderGraph_Material_byref_TextureDesc_0",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (field == null)
                {
                    _bloomMethodError = "UberPostSetupBloomPass method-info field is missing";
                }
                else
                {
                    object? value = field.GetValue(null);
                    // A value that is not an nint is treated the same as a null pointer.
                    _bloomSetupMethod = value is nint pointer ? pointer : IntPtr.Zero;
                    if (_bloomSetupMethod == IntPtr.Zero)
                        _bloomMethodError = "UberPostSetupBloomPass method-info is null";
                }
            }
            catch (Exception e) { _bloomMethodError = "UberPostSetupBloomPass lookup failed: " + e.Message; }
        }
        // After the first call this only returns the cached result, with no reflection.
        error = _bloomMethodError;
        return error == null;
    }

    // Validate everything the reconstruction will rely on. A missing helper
    // must degrade to the neutral path, never into a frame with half the
    // effects applied.
    internal bool Prepare(PostProcessPassRenderGraph pass, ContextContainer frameData,
        UniversalCameraData cameraData, bool hasFinalPass, bool encodeOutput, bool hasLut,
        out string? reason)
    {
        reason = null;
        var stack = VolumeManager.instance.stack;

        // The components are written into the pass before any check, so the pass holds this
        // frame's volume state even when Prepare returns false.
        pass.m_DepthOfField = stack.GetComponent<DepthOfField>();
        pass.m_MotionBlur = stack.GetComponent<MotionBlur>();
        pass.m_PaniniProjection = stack.GetComponent<PaniniProjection>();
        pass.m_Bloom = stack.GetComponent<Bloom>();
        pass.m_LensFlareScreenSpace = stack.GetComponent<ScreenSpaceLensFlare>();
        pass.m_LensDistortion = stack.GetComponent<LensDistortion>();
        pass.m_ChromaticAberration = stack.GetComponent<ChromaticAberration>();
        pass.m_Vignette = stack.GetComponent<Vignette>();
        pass.m_ColorLookup = stack.GetComponent<ColorLookup>();
        pass.m_ColorAdjustments = stack.GetComponent<ColorAdjustments>();
        pass.m_Tonemapping = stack.GetComponent<Tonemapping>();
        pass.m_FilmGrain = stack.GetComponent<FilmGrain>();

        // Frame-wide flags copied onto the pass, where the stock Setup and Render methods read
        // them.
        var data = frameData.Get<UniversalPostProcessingData>();
        pass.m_UseFastSRGBLinearConversion = data.useFastSRGBLinearConversion;
        pass.m_SupportDataDrivenLensFlare = data.supportDataDrivenLensFlare;
        pass.m_SupportScreenSpaceLensFlare = data.supportScreenSpaceLensFlare;
        pass.m_HasFinalPass = hasFinalPass;
        pass.m_EnableColorEncodingIfNeeded = encodeOutput;

        int cameraId = cameraData.camera.GetInstanceID();
        // Add returns false for a camera already seen, so the summary is written once per camera.
        // It is logged before validation, so it also appears for frames that later fail.
        if (_loggedCameras.Add(cameraId))
            Log?.Invoke($"stock effects camera={cameraData.camera.name} id={cameraId} " +
                $"bloom={pass.m_Bloom.IsActive()} " +
                $"tone={pass.m_Tonemapping.mode.value} postExposure={pass.m_ColorAdjustments.postExposure.value:F3} " +
                $"dof={pass.m_DepthOfField.IsActive()} motionBlur={pass.m_MotionBlur.IsActive()} " +
                $"panini={pass.m_PaniniProjection.IsActive()} vignette={pass.m_Vignette.IsActive()} " +
                $"grain={pass.m_FilmGrain.IsActive()} lut={hasLut} uber={pass.m_Materials.uber != null} " +
                $"xr={cameraData.xr.enabled}");

        // Every later step writes uber keywords or records the uber pass, so nothing can proceed
        // without this material.
        if (pass.m_Materials.uber == null)
        {
            reason = "URP post-process material library is incomplete (uber shader missing)";
            return false;
        }
        // A lens-flare kind fails the frame only when its support flag is also on; with support
        // off, the flare is not checked.
        if (pass.m_LensFlareScreenSpace.IsActive() && pass.m_SupportScreenSpaceLensFlare)
        {
            reason = "screen-space lens flares are enabled; their URP helper takes a boxed TextureDesc and is not verified for this build";
            return false;
        }
        if (!LensFlareCommonSRP.Instance.IsEmpty() && pass.m_SupportDataDrivenLensFlare)
        {
            reason = "data-driven lens flares are active; their URP helper takes a boxed TextureDesc and is not verified for this build";
            return false;
        }
        // The bloom helper is resolved only when it would be needed, so a missing method-info does
        // not block frames without bloom.
        if (pass.m_Bloom.IsActive() || pass.m_LensFlareScreenSpace.IsActive())
        {
            if (!ResolveHelpers(out string? bloomError))
            {
                reason = bloomError ?? "the bloom helper is unavailable";
                return false;
            }
        }
        // Fails only when stopNaN is enabled on the camera and its material is absent.
        // BeforeReconstruction guards on the same material, so passing here means stopNaN will
        // run.
        if ((hasFinalPass || cameraData.isStopNaNEnabled) &&
            cameraData.isStopNaNEnabled && pass.m_Materials.stopNaN == null)
        {
            reason = "URP stopNaN material is missing";
            return false;
        }
        // Gaussian mode uses the Gaussian material and every other mode uses the bokeh one.
        // Scene-view cameras never run depth of field, so a missing material is ignored for them.
        var dofMaterial = pass.m_DepthOfField.mode.value == DepthOfFieldMode.Gaussian
            ? pass.m_Materials.gaussianDepthOfField
            : pass.m_Materials.bokehDepthOfField;
        if (pass.m_DepthOfField.IsActive() && !cameraData.isSceneViewCamera && dofMaterial == null)
        {
            reason = "URP depth-of-field material is missing";
            return false;
        }
        // Checked without the play-mode and motion-vector conditions that AfterReconstruction
        // adds, so a missing material fails the frame even when motion blur would later be
        // switched off.
        if (pass.m_MotionBlur.IsActive() && pass.m_Materials.motionBlur == null && !cameraData.isSceneViewCamera)
        {
            reason = "URP motion-blur material is missing";
            return false;
        }
        // A missing LUT is only logged; it does not fail the frame.
        if (!hasLut)
            Log?.Invoke("no internal colour LUT handle this frame; grading uses the neutral path.");
        return true;
    }

    // Invokes URP's bloom setup through its il2cpp method-info pointer,
    // passing the TextureDesc as its unboxed contents.
    private static unsafe void SetupBloomUnboxed(PostProcessPassRenderGraph pass,
        RenderGraph renderGraph, Material uber, TextureDesc descriptor)
    {
        // Throws rather than returning, so a zero pointer never reaches the native invoke. Prepare
        // has already resolved the helper for frames with bloom active.
        if (!ResolveHelpers(out string? error))
            throw new InvalidOperationException(error!);
        // Arguments are RenderGraph, Material and the TextureDesc, in order;
        // the value-type argument is passed as the address of its unboxed contents.
        IntPtr* args = stackalloc IntPtr[3];
        args[0] = renderGraph.Pointer;
        args[1] = uber.Pointer;
        args[2] = IL2CPP.il2cpp_object_unbox(descriptor.Pointer);
        IntPtr exception = IntPtr.Zero;
        // The pass is the instance the method runs on; a native exception comes back through the
        // exception pointer instead of being thrown.
        IL2CPP.il2cpp_runtime_invoke(_bloomSetupMethod, pass.Pointer, (void**)args, ref exception);
        // Turns any exception reported by the call into a managed throw.
        Il2CppException.RaiseExceptionIfNecessary(exception);
    }

    /// <summary>
    /// DoFGaussianPassData serves only as the pass-data type that AddUnsafePass requires; Execute
    /// never reads it.
    /// </summary>
    internal static void RecordProjectionSetup(RenderGraph renderGraph)
    {
        // Records an unculled pass that sets the global fullscreen projection matrix.
        IUnsafeRenderGraphBuilder builder =
            renderGraph.AddUnsafePass<PostProcessPassRenderGraph.DoFGaussianPassData>(
                "BigScale.PostFXSetup", out _);
        try
        {
            IBaseRenderGraphBuilder baseBuilder = builder.Cast<IBaseRenderGraphBuilder>();
            // The pass writes no graph resources, so without this the render graph would cull it.
            // Global state modification is needed because the pass sets a global matrix.
            baseBuilder.AllowPassCulling(false);
            baseBuilder.AllowGlobalStateModification(true);
            builder.SetRenderFunc(PostFxSetupCallback.Instance);
        }
        finally
        {
            // Disposing the builder completes the pass in the graph; the finally makes that happen
            // even if a setup call throws.
            builder.Cast<Il2CppSystem.IDisposable>().Dispose();
        }
    }

    private sealed class PostFxSetupCallback
    {
        /// <summary>
        /// Built once and reused, so recording the pass each frame creates no new delegate; the
        /// Action converts to the render-function type on assignment.
        /// </summary>
        internal static readonly BaseRenderFunc<PostProcessPassRenderGraph.DoFGaussianPassData, UnsafeGraphContext> Instance =
            new Action<PostProcessPassRenderGraph.DoFGaussianPassData, UnsafeGraphContext>(Execute);

        private static void Execute(PostProcessPassRenderGraph.DoFGaussianPassData data,
            UnsafeGraphContext context)
        {
            var cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            // With renderIntoTexture set to true, GL.GetGPUProjectionMatrix adapts the identity
            // matrix to the platform's clip-space and texture conventions for fullscreen draws.
            cmd.SetGlobalMatrix(FullscreenProjectionId,
                GL.GetGPUProjectionMatrix(Matrix4x4.identity, true));
        }
    }

    internal void BeforeReconstruction(PostProcessPassRenderGraph pass,
        RenderGraph renderGraph, UniversalResourceData resourceData,
        UniversalCameraData cameraData, ref TextureHandle color)
    {
        // Each step copies the current handle into a target and lets the stock method update both
        // by ref, then continues from the target. A step that writes to a new texture therefore
        // moves the chain onto it.
        if (cameraData.isStopNaNEnabled && pass.m_Materials.stopNaN != null)
        {
            var stopped = color;
            pass.RenderStopNaN(renderGraph, ref color, ref stopped);
            color = stopped;
        }

        // SMAA is the only antialiasing mode with a step here.
        if (cameraData.antialiasing == AntialiasingMode.SubpixelMorphologicalAntiAliasing)
        {
            var smaaTarget = color;
            pass.RenderSMAA(renderGraph, resourceData, cameraData.antialiasingQuality, ref color, ref smaaTarget);
            color = smaaTarget;
        }

        var dofMaterial = pass.m_DepthOfField.mode.value == DepthOfFieldMode.Gaussian
            ? pass.m_Materials.gaussianDepthOfField
            : pass.m_Materials.bokehDepthOfField;
        // Unlike Prepare, this only skips depth of field when the material is missing, rather than
        // failing.
        if (pass.m_DepthOfField.IsActive() && !cameraData.isSceneViewCamera && dofMaterial != null)
        {
            var dofTarget = color;
            pass.RenderDoF(renderGraph, resourceData, cameraData, ref color, ref dofTarget);
            color = dofTarget;
        }
    }

    internal void AfterReconstruction(PostProcessPassRenderGraph pass,
        RenderGraph renderGraph, ContextContainer frameData, UniversalResourceData resourceData,
        UniversalCameraData cameraData, bool resolveToDebugScreen,
        ref TextureHandle color, ref TextureHandle postProcessingTarget,
        ref TextureHandle lutTexture, ref TextureHandle overlayUITexture)
    {
        var postProcessingData = frameData.Get<UniversalPostProcessingData>();
        bool isSceneViewCamera = cameraData.isSceneViewCamera;

        // Motion blur is also off outside play mode. In CameraAndObjects mode it additionally
        // needs a current renderer that supports motion vectors; without one it is skipped rather
        // than failing.
        bool enableMotionBlur = pass.m_MotionBlur.IsActive() && !isSceneViewCamera && Application.isPlaying;
        if (enableMotionBlur && pass.m_MotionBlur.mode.value == MotionBlurMode.CameraAndObjects)
            enableMotionBlur = ScriptableRenderer.current is { } renderer && renderer.SupportsMotionVectors();
        if (enableMotionBlur)
        {
            var motionBlurTarget = color;
            pass.RenderMotionBlur(renderGraph, resourceData, cameraData, ref color, ref motionBlurTarget);
            color = motionBlurTarget;
        }

        if (pass.m_PaniniProjection.IsActive() && !isSceneViewCamera)
        {
            var paniniTarget = color;
            pass.RenderPaniniProjection(renderGraph, cameraData.camera, ref color, ref paniniTarget);
            color = paniniTarget;
        }

        // The uber material is reused across frames, so its keywords are reset before the Setup
        // calls below enable only this frame's effects.
        var material = pass.m_Materials.uber;
        // Clear the shader-keyword set.
        material.shaderKeywords = null;

        // Read after motion blur and Panini, so bloom and vignette use the size of the texture
        // that feeds the uber pass.
        var cameraTargetDescriptor = color.GetDescriptor(renderGraph);
        // Stays the null handle when bloom is inactive and is passed to RenderUberPost as is.
        TextureHandle bloomTexture = TextureHandle.nullHandle;

        if (pass.m_Bloom.IsActive())
        {
            pass.RenderBloomTexture(renderGraph, ref color, ref bloomTexture, cameraData.isAlphaOutputEnabled);
            // The bloom texture is rendered first; the setup call then binds the bloom parameters
            // on the uber material.
            SetupBloomUnboxed(pass, renderGraph, material, cameraTargetDescriptor);
        }

        pass.SetupLensDistortion(material, isSceneViewCamera);
        pass.SetupChromaticAberration(material);
        pass.SetupVignette(material, cameraData.xr, cameraTargetDescriptor.width, cameraTargetDescriptor.height);
        pass.SetupGrain(cameraData, material);
        pass.SetupDithering(cameraData, material);

        // These keywords are only ever switched on here, so the earlier reset is what clears them
        // on frames that do not need them.
        if (pass.RequireSRGBConversionBlitToBackBuffer(cameraData.requireSrgbConversion))
            CoreUtils.SetKeyword(material, ShaderKeywordStrings.LinearToSRGBConversion, true);
        if (pass.m_UseFastSRGBLinearConversion)
            CoreUtils.SetKeyword(material, ShaderKeywordStrings.UseFastSRGBLinearConversion, true);

        bool hdrRequired = PostProcessPassRenderGraph.RequireHDROutput(cameraData);
        if (hdrRequired)
        {
            // The uber pass encodes colour for HDR only when no final pass follows and encoding
            // was requested; otherwise it performs no HDR operation.
            HDROutputUtils.Operation hdrOperations = !pass.m_HasFinalPass && pass.m_EnableColorEncodingIfNeeded
                ? HDROutputUtils.Operation.ColorEncoding
                : HDROutputUtils.Operation.None;
            pass.SetupHDROutput(cameraData.hdrDisplayInformation, cameraData.hdrDisplayColorGamut,
                material, hdrOperations, cameraData.rendersOverlayUI);

            var pixelRect = cameraData.pixelRect;
            // Copied to a local because the helper takes the rectangle by ref.
            RenderingUtils.SetupOffscreenUIViewportParams(material, ref pixelRect, resourceData.isActiveTargetBackBuffer);
        }

        bool requireAlphaOutput = cameraData.isAlphaOutputEnabled;
        var debugHandler = ScriptableRenderPass.GetActiveDebugHandler(cameraData);
        // The last argument is true only when the uber pass is the last pass and the output is not
        // resolved to the debug screen.
        debugHandler?.UpdateShaderGlobalPropertiesForFinalValidationPass(
            renderGraph, cameraData, !pass.m_HasFinalPass && !resolveToDebugScreen);

        // All handles are passed by ref, so the caller sees any texture that the uber pass
        // substitutes.
        pass.RenderUberPost(renderGraph, frameData, cameraData, postProcessingData,
            ref color, ref postProcessingTarget, ref lutTexture, ref bloomTexture,
            ref overlayUITexture, hdrRequired, requireAlphaOutput);
    }
}
