// Stand-in for URP's render-graph post-processing (PostProcessPassRenderGraph). The stock
// RenderPostProcessingRenderGraph reads the volume stack and runs the effects that are active
// (stop-NaN, SMAA, Gaussian depth of field, camera motion blur, bloom), sets the uber material up
// (lens distortion, chromatic aberration, vignette, grain, dithering) and records the uber pass
// into the post-processing target. Each effect records a real unsafe pass that draws into a new
// texture; the uber material's keywords follow the volumes. The game's scene turns on no Panini
// projection and no HDR output, so those are not modelled.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public class PostProcessPassRenderGraph : Il2CppSystem.Object
    {
        internal const string UberPassName = "Uber Post";

        // The method-info pointer the interop layer publishes for the bloom setup.
        private static readonly IntPtr NativeMethodInfoPtr_UberPostSetupBloomPass_Public_Void_RenderGraph_Material_byref_TextureDesc_0 =
            IL2CPP.GetMethodPointer(typeof(PostProcessPassRenderGraph).GetMethod(nameof(UberPostSetupBloomPass)));

        private static readonly BaseRenderFunc<DoFGaussianPassData, UnsafeGraphContext> s_GaussianDoF =
            new Action<DoFGaussianPassData, UnsafeGraphContext>(ExecuteGaussianDoF);

        public class MaterialLibrary
        {
            public Material stopNaN = StandInShaders.Material("Hidden/Universal Render Pipeline/Stop NaN");
            public Material subpixelMorphologicalAntialiasing = StandInShaders.Material("Hidden/Universal Render Pipeline/SubpixelMorphologicalAntialiasing");
            public Material gaussianDepthOfField = StandInShaders.Material("Hidden/Universal Render Pipeline/GaussianDepthOfField");
            public Material gaussianDepthOfFieldCoC = StandInShaders.Material("Hidden/Universal Render Pipeline/GaussianDepthOfFieldCoC");
            public Material bokehDepthOfField = StandInShaders.Material("Hidden/Universal Render Pipeline/BokehDepthOfField");
            public Material motionBlur = StandInShaders.Material("Hidden/Universal Render Pipeline/CameraMotionBlur");
            public Material bloom = StandInShaders.Material("Hidden/Universal Render Pipeline/Bloom");
            public Material uber = StandInShaders.Material("Hidden/Universal Render Pipeline/UberPost");
            public Material finalPass = StandInShaders.Material("Hidden/Universal Render Pipeline/FinalPost");

            internal MaterialLibrary()
            {
            }
        }

        public class DoFGaussianPassData
        {
            public TextureHandle sourceTexture;
            public TextureHandle depthTexture;
            public TextureHandle halfCoCTexture;
            public TextureHandle fullCoCTexture;
            public TextureHandle pingTexture;
            public TextureHandle pongTexture;
            public TextureHandle destination;
            public Material material;
            public Material materialCoC;
            public Vector3 cocParams;
            public bool highQualitySamplingValue;
            public int downsample;
        }

        public DepthOfField m_DepthOfField;
        public MotionBlur m_MotionBlur;
        public PaniniProjection m_PaniniProjection;
        public Bloom m_Bloom;
        public ScreenSpaceLensFlare m_LensFlareScreenSpace;
        public LensDistortion m_LensDistortion;
        public ChromaticAberration m_ChromaticAberration;
        public Vignette m_Vignette;
        public ColorLookup m_ColorLookup;
        public ColorAdjustments m_ColorAdjustments;
        public Tonemapping m_Tonemapping;
        public FilmGrain m_FilmGrain;
        public bool m_UseFastSRGBLinearConversion;
        public bool m_SupportDataDrivenLensFlare;
        public bool m_SupportScreenSpaceLensFlare;
        public bool m_HasFinalPass;
        public bool m_EnableColorEncodingIfNeeded;
        public MaterialLibrary m_Materials = new();

        // What the frame being recorded did, for the camera's frame record.
        internal bool m_StockBodyRan;
        internal TextureHandle m_UberDestination;

        internal PostProcessPassRenderGraph()
        {
        }

        internal void BeginFrame()
        {
            m_StockBodyRan = false;
            m_UberDestination = TextureHandle.nullHandle;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPostProcessingRenderGraph(RenderGraph renderGraph, ContextContainer frameData,
            ref TextureHandle activeCameraColorTexture, ref TextureHandle lutTexture, ref TextureHandle overlayUITexture,
            ref TextureHandle postProcessingTarget, bool hasFinalPass, bool resolveToDebugScreen, bool enableColorEndingIfNeeded)
        {
            m_StockBodyRan = true;
            var cameraData = frameData.Get<UniversalCameraData>();
            var resourceData = frameData.Get<UniversalResourceData>();
            var postProcessingData = frameData.Get<UniversalPostProcessingData>();
            VolumeStack stack = VolumeManager.instance.stack;
            m_DepthOfField = stack.GetComponent<DepthOfField>();
            m_MotionBlur = stack.GetComponent<MotionBlur>();
            m_PaniniProjection = stack.GetComponent<PaniniProjection>();
            m_Bloom = stack.GetComponent<Bloom>();
            m_LensFlareScreenSpace = stack.GetComponent<ScreenSpaceLensFlare>();
            m_LensDistortion = stack.GetComponent<LensDistortion>();
            m_ChromaticAberration = stack.GetComponent<ChromaticAberration>();
            m_Vignette = stack.GetComponent<Vignette>();
            m_ColorLookup = stack.GetComponent<ColorLookup>();
            m_ColorAdjustments = stack.GetComponent<ColorAdjustments>();
            m_Tonemapping = stack.GetComponent<Tonemapping>();
            m_FilmGrain = stack.GetComponent<FilmGrain>();
            m_UseFastSRGBLinearConversion = postProcessingData.useFastSRGBLinearConversion;
            m_SupportDataDrivenLensFlare = postProcessingData.supportDataDrivenLensFlare;
            m_SupportScreenSpaceLensFlare = postProcessingData.supportScreenSpaceLensFlare;
            m_HasFinalPass = hasFinalPass;
            m_EnableColorEncodingIfNeeded = enableColorEndingIfNeeded;
            bool isSceneView = cameraData.isSceneViewCamera;

            TextureHandle current = activeCameraColorTexture;
            if (cameraData.isStopNaNEnabled)
            {
                TextureHandle target = current;
                RenderStopNaN(renderGraph, ref current, ref target);
                current = target;
            }
            if (cameraData.antialiasing == AntialiasingMode.SubpixelMorphologicalAntiAliasing)
            {
                TextureHandle target = current;
                RenderSMAA(renderGraph, resourceData, cameraData.antialiasingQuality, ref current, ref target);
                current = target;
            }
            if (m_DepthOfField.IsActive() && !isSceneView)
            {
                TextureHandle target = current;
                RenderDoF(renderGraph, resourceData, cameraData, ref current, ref target);
                current = target;
            }
            if (m_MotionBlur.IsActive() && !isSceneView)
            {
                TextureHandle target = current;
                RenderMotionBlur(renderGraph, resourceData, cameraData, ref current, ref target);
                current = target;
            }

            Material material = m_Materials.uber;
            material.shaderKeywords = null;
            TextureDesc sourceDesc = current.GetDescriptor(renderGraph);
            TextureHandle bloomTexture = TextureHandle.nullHandle;
            if (m_Bloom.IsActive())
            {
                RenderBloomTexture(renderGraph, ref current, ref bloomTexture, cameraData.isAlphaOutputEnabled);
                UberPostSetupBloomPass(renderGraph, material, sourceDesc);
            }
            SetupLensDistortion(material, isSceneView);
            SetupChromaticAberration(material);
            SetupVignette(material, cameraData.xr, sourceDesc.width, sourceDesc.height);
            SetupGrain(cameraData, material);
            SetupDithering(cameraData, material);
            ScriptableRenderPass.GetActiveDebugHandler(cameraData)?.UpdateShaderGlobalPropertiesForFinalValidationPass(
                renderGraph, cameraData, !m_HasFinalPass && !resolveToDebugScreen);

            RenderUberPost(renderGraph, frameData, cameraData, postProcessingData, ref current, ref postProcessingTarget,
                ref lutTexture, ref bloomTexture, ref overlayUITexture, false, cameraData.isAlphaOutputEnabled);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderStopNaN(RenderGraph renderGraph, ref TextureHandle activeCameraColor, ref TextureHandle stopNaNTarget)
        {
            stopNaNTarget = CreateLike(renderGraph, activeCameraColor, "_StopNaNsTarget", 1);
            FullscreenBlit.Record(renderGraph, "Stop NaNs", activeCameraColor, stopNaNTarget, m_Materials.stopNaN);
        }

        /// <summary>
        /// This stub records one blit with a quality-preset keyword, while URP's SMAA runs three
        /// passes: edge detection, blend weights and neighborhood blending.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderSMAA(RenderGraph renderGraph, UniversalResourceData resourceData, AntialiasingQuality antialiasingQuality,
            ref TextureHandle source, ref TextureHandle SMAATarget)
        {
            Material material = m_Materials.subpixelMorphologicalAntialiasing;
            CoreUtils.SetKeyword(material, "_SMAA_PRESET_LOW", antialiasingQuality == AntialiasingQuality.Low);
            CoreUtils.SetKeyword(material, "_SMAA_PRESET_MEDIUM", antialiasingQuality == AntialiasingQuality.Medium);
            CoreUtils.SetKeyword(material, "_SMAA_PRESET_HIGH", antialiasingQuality == AntialiasingQuality.High);
            SMAATarget = CreateLike(renderGraph, source, "_SMAATarget", 1);
            FullscreenBlit.Record(renderGraph, "SMAA", source, SMAATarget, material);
        }

        /// <summary>
        /// This stub always records the Gaussian path, while URP picks Gaussian or Bokeh depth of
        /// field from the volume's mode, so bokehDepthOfField is never drawn here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderDoF(RenderGraph renderGraph, UniversalResourceData resourceData, UniversalCameraData cameraData,
            ref TextureHandle source, ref TextureHandle destination)
        {
            destination = CreateLike(renderGraph, source, "_DoFTarget", 1);
            const int downsample = 2;
            IUnsafeRenderGraphBuilder builder = renderGraph.AddUnsafePass<DoFGaussianPassData>("Gaussian Depth of Field", out DoFGaussianPassData data);
            try
            {
                data.sourceTexture = source;
                data.depthTexture = resourceData.cameraDepthTexture;
                data.fullCoCTexture = CreateLike(renderGraph, source, "_FullCoCTexture", 1, GraphicsFormat.R8_UNorm);
                data.halfCoCTexture = CreateLike(renderGraph, source, "_HalfCoCTexture", downsample, GraphicsFormat.R8_UNorm);
                data.pingTexture = CreateLike(renderGraph, source, "_PingTexture", downsample);
                data.pongTexture = CreateLike(renderGraph, source, "_PongTexture", downsample);
                data.destination = destination;
                data.material = m_Materials.gaussianDepthOfField;
                data.materialCoC = m_Materials.gaussianDepthOfFieldCoC;
                data.cocParams = new Vector3(m_DepthOfField.gaussianStart.value, m_DepthOfField.gaussianEnd.value, m_DepthOfField.gaussianMaxRadius.value);
                data.highQualitySamplingValue = m_DepthOfField.highQualitySampling.value;
                data.downsample = downsample;
                builder.UseTexture(ref data.sourceTexture, AccessFlags.Read);
                builder.UseTexture(ref data.depthTexture, AccessFlags.Read);
                builder.UseTexture(ref data.fullCoCTexture, AccessFlags.ReadWrite);
                builder.UseTexture(ref data.halfCoCTexture, AccessFlags.ReadWrite);
                builder.UseTexture(ref data.pingTexture, AccessFlags.ReadWrite);
                builder.UseTexture(ref data.pongTexture, AccessFlags.ReadWrite);
                builder.UseTexture(ref data.destination, AccessFlags.Write);
                builder.SetRenderFunc(s_GaussianDoF);
            }
            finally
            {
                builder.Dispose();
            }
        }

        /// <summary>Circle of confusion, downsample, horizontal and vertical blur, composite.</summary>
        private static void ExecuteGaussianDoF(DoFGaussianPassData data, UnsafeGraphContext context)
        {
            CommandBuffer cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            data.materialCoC.SetFloat("_CoCParams_Start", data.cocParams.x);
            data.materialCoC.SetFloat("_CoCParams_End", data.cocParams.y);
            CoreUtils.SetKeyword(data.material, "_HIGH_QUALITY_SAMPLING", data.highQualitySamplingValue);
            data.material.SetFloat("_Downsample", data.downsample);
            DrawInto(cmd, data.fullCoCTexture, data.materialCoC);
            DrawInto(cmd, data.halfCoCTexture, data.material);
            DrawInto(cmd, data.pingTexture, data.material);
            DrawInto(cmd, data.pongTexture, data.material);
            DrawInto(cmd, data.pingTexture, data.material);
            DrawInto(cmd, data.destination, data.material);
        }

        private static void DrawInto(CommandBuffer cmd, TextureHandle target, Material material)
        {
            cmd.SetRenderTarget(target, RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
            FullscreenBlit.Draw(cmd, material);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderMotionBlur(RenderGraph renderGraph, UniversalResourceData resourceData, UniversalCameraData cameraData,
            ref TextureHandle source, ref TextureHandle destination)
        {
            Material material = m_Materials.motionBlur;
            bool objects = m_MotionBlur.mode.value == MotionBlurMode.CameraAndObjects && resourceData.motionVectorColor.IsValid();
            CoreUtils.SetKeyword(material, "_OBJECT_MOTION", objects);
            material.SetFloat("_Intensity", m_MotionBlur.intensity.value);
            destination = CreateLike(renderGraph, source, "_MotionBlurTarget", 1);
            FullscreenBlit.Record(renderGraph, "Motion Blur", source, destination, material, default, false,
                objects ? resourceData.motionVectorColor : TextureHandle.nullHandle);
        }

        /// <summary>Not modelled: no volume of the game turns Panini projection on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderPaniniProjection(RenderGraph renderGraph, Camera camera, ref TextureHandle source, ref TextureHandle destination)
        {
        }

        /// <summary>
        /// This stub renders bloom as one pass into a half-size texture, while URP builds a mip
        /// pyramid with a prefilter followed by downsample and upsample passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderBloomTexture(RenderGraph renderGraph, ref TextureHandle source, ref TextureHandle destination, bool enableAlphaOutput)
        {
            Material material = m_Materials.bloom;
            material.SetFloat("_Threshold", m_Bloom.threshold.value);
            material.SetFloat("_Scatter", m_Bloom.scatter.value);
            CoreUtils.SetKeyword(material, "_ENABLE_ALPHA_OUTPUT", enableAlphaOutput);
            destination = CreateLike(renderGraph, source, "_BloomMipUp0", 2);
            FullscreenBlit.Record(renderGraph, "Bloom", source, destination, material);
        }

        /// <summary>Sets the uber material up to add the bloom texture (the descriptor is the source image's).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UberPostSetupBloomPass(RenderGraph rendergraph, Material uberMaterial, in TextureDesc srcDesc)
        {
            bool highQuality = m_Bloom.highQualityFiltering.value;
            CoreUtils.SetKeyword(uberMaterial, "_BLOOM_HQ", highQuality);
            CoreUtils.SetKeyword(uberMaterial, "_BLOOM_LQ", !highQuality);
            uberMaterial.SetFloat("_Bloom_Intensity", m_Bloom.intensity.value);
            uberMaterial.SetFloat("_Bloom_TexelWidth", 2f / Math.Max(1, srcDesc.width));
            uberMaterial.SetFloat("_Bloom_TexelHeight", 2f / Math.Max(1, srcDesc.height));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupLensDistortion(Material material, bool isSceneView)
        {
            CoreUtils.SetKeyword(material, "_DISTORTION", m_LensDistortion.IsActive() && !isSceneView);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupChromaticAberration(Material material)
        {
            CoreUtils.SetKeyword(material, "_CHROMATIC_ABERRATION", m_ChromaticAberration.IsActive());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupVignette(Material material, XRPass xrPass, int width, int height)
        {
            material.SetFloat("_Vignette_Intensity", m_Vignette.IsActive() ? m_Vignette.intensity.value : 0f);
            material.SetFloat("_Vignette_Smoothness", m_Vignette.smoothness.value);
            // Each XR eye is as wide as the whole image, so the aspect is the same per eye.
            material.SetFloat("_Vignette_Aspect", height > 0 ? (float)width / height : 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupGrain(UniversalCameraData cameraData, Material material)
        {
            CoreUtils.SetKeyword(material, "_FILM_GRAIN", m_FilmGrain.IsActive() && !cameraData.isSceneViewCamera);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupDithering(UniversalCameraData cameraData, Material material)
        {
            CoreUtils.SetKeyword(material, "_DITHERING", cameraData.isDitheringEnabled);
        }

        public bool RequireSRGBConversionBlitToBackBuffer(bool requireSrgbConversion) =>
            requireSrgbConversion && m_EnableColorEncodingIfNeeded;

        public static bool RequireHDROutput(UniversalCameraData cameraData) => cameraData.isHDROutputActive;

        /// <summary>Not modelled: no display of the game outputs HDR.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupHDROutput(HDROutputUtils.HDRDisplayInformation hdrDisplayInformation, ColorGamut hdrDisplayColorGamut,
            Material material, HDROutputUtils.Operation hdrOperations, bool rendersOverlayUI)
        {
        }

        /// <summary>Tonemaps and grades the source (adding bloom when given) into the destination.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUberPost(RenderGraph renderGraph, ContextContainer frameData, UniversalCameraData cameraData,
            UniversalPostProcessingData postProcessingData, ref TextureHandle sourceTexture, ref TextureHandle destTexture,
            ref TextureHandle lutTexture, ref TextureHandle bloomTexture, ref TextureHandle overlayUITexture,
            bool requireHDROutput, bool enableAlphaOutput)
        {
            Material material = m_Materials.uber;
            TonemappingMode tonemapping = m_Tonemapping.IsActive() ? m_Tonemapping.mode.value : TonemappingMode.None;
            CoreUtils.SetKeyword(material, "_TONEMAP_ACES", tonemapping == TonemappingMode.ACES);
            CoreUtils.SetKeyword(material, "_TONEMAP_NEUTRAL", tonemapping == TonemappingMode.Neutral);
            CoreUtils.SetKeyword(material, "_ENABLE_ALPHA_OUTPUT", enableAlphaOutput);
            material.SetFloat("_PostExposure", MathF.Pow(2f, m_ColorAdjustments.postExposure.value));
            m_UberDestination = destTexture;
            FullscreenBlit.Record(renderGraph, UberPassName, sourceTexture, destTexture, material, default, false,
                lutTexture, bloomTexture, overlayUITexture);
        }

        /// <summary>
        /// This stub records a single draw that only toggles the FSR and HDR encoding keywords,
        /// while URP's final pass also handles FXAA and, for FSR, upscales in a separate pass
        /// before sharpening.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderFinalPassRenderGraph(RenderGraph renderGraph, ContextContainer frameData, ref TextureHandle source,
            ref TextureHandle overlayUITexture, ref TextureHandle postProcessingTarget, bool enableColorEncodingIfNeeded)
        {
            var cameraData = frameData.Get<UniversalCameraData>();
            Material material = m_Materials.finalPass;
            CoreUtils.SetKeyword(material, "_FSR", UniversalRenderPipeline.asset?.upscalingFilter == UpscalingFilterSelection.FSR);
            CoreUtils.SetKeyword(material, "_HDR_ENCODING", enableColorEncodingIfNeeded && RequireHDROutput(cameraData));
            FullscreenBlit.Record(renderGraph, "Final Post", source, postProcessingTarget, material, default, false, overlayUITexture);
        }

        /// <summary>A texture like the source, its size divided by <paramref name="divisor" />.</summary>
        private static TextureHandle CreateLike(RenderGraph renderGraph, TextureHandle source, string name, int divisor,
            GraphicsFormat format = GraphicsFormat.None)
        {
            TextureDesc desc = source.GetDescriptor(renderGraph);
            desc.width = Math.Max(1, desc.width / divisor);
            desc.height = Math.Max(1, desc.height / divisor);
            if (format != GraphicsFormat.None) desc.format = format;
            desc.msaaSamples = MSAASamples.None;
            desc.filterMode = FilterMode.Bilinear;
            desc.clearBuffer = false;
            desc.name = name;
            return renderGraph.CreateTexture(ref desc);
        }
    }
}
