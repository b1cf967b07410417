// Stand-in for URP's renderer (ScriptableRenderer, UniversalRenderer) and its own passes (the
// final blit, the screen-space UI overlay). OnRecordRenderGraph asks GetRenderPassInputs what the
// frame needs, creates the camera's colour target (and depth and motion-vector textures when
// asked) at the render size, records the opaque, depth-copy and motion-vector passes, the
// post-processing, the final blit or final pass to the back buffer and the UI overlay. Every
// pass records a real unsafe pass; the stand-in's passes draw a full-screen triangle into their
// target (a "blit"), which counts into the target's DrawCount when the command buffer runs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal.Internal;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        AfterRenderingOpaques = 300,
        BeforeRenderingPostProcessing = 550,
        AfterRendering = 1000,
    }

    public static class ShaderKeywordStrings
    {
        public static readonly string LinearToSRGBConversion = "_LINEAR_TO_SRGB_CONVERSION";
        public static readonly string UseFastSRGBLinearConversion = "_USE_FAST_SRGB_LINEAR_CONVERSION";
    }

    public static class RenderingUtils
    {
        /// <summary>Not modelled: it serves HDR output only, which no display of the game has.</summary>
        public static void SetupOffscreenUIViewportParams(Material material, ref Rect pixelRect, bool isRenderToBackBufferTarget)
        {
        }
    }

    /// <summary>The rendering debugger's handler; none is active in a player.</summary>
    public class DebugHandler
    {
        internal DebugHandler()
        {
        }

        public void UpdateShaderGlobalPropertiesForFinalValidationPass(RenderGraph renderGraph, UniversalCameraData cameraData, bool isFinalPass)
        {
        }
    }

    public abstract class ScriptableRenderPass : Il2CppSystem.Object
    {
        /// <summary>The rendering debugger is off in a player, so there is no handler.</summary>
        public static DebugHandler GetActiveDebugHandler(UniversalCameraData cameraData) => null;
    }

    public abstract class ScriptableRenderer : Il2CppSystem.Object
    {
        /// <summary>The renderer recording the current camera; null between cameras.</summary>
        public static ScriptableRenderer current { get; internal set; }

        public ContextContainer frameData { get; } = new();

        public virtual bool SupportsMotionVectors() => false;
    }

    public sealed class UniversalRenderer : ScriptableRenderer
    {
        public struct RenderPassInputSummary
        {
            public bool requiresDepthTexture;
            public RenderPassEvent requiresDepthTextureEarliestEvent;
            public bool requiresMotionVectors;
        }

        private const int LutSize = 32;

        private readonly PostProcessPassRenderGraph m_PostProcessPass = new();
        private readonly FinalBlitPass m_FinalBlitPass = new();
        private readonly DrawScreenSpaceUIPass m_DrawOverlayUIPass = new();
        private readonly Material m_CopyDepthMaterial = StandInShaders.Material("Hidden/Universal Render Pipeline/CopyDepth");
        private readonly Material m_MotionVectorMaterial = StandInShaders.Material("Hidden/Universal Render Pipeline/CameraMotionVectors");
        private readonly Material m_LutBuilderMaterial = StandInShaders.Material("Hidden/Universal Render Pipeline/LutBuilderHdr");
        private readonly Dictionary<(int, int, int), RenderTexture> m_BackBuffers = new();

        // What the frame being recorded did, for the camera's frame record.
        private bool m_PostProcessingRecorded;
        private TextureHandle m_FinalSource;

        internal UniversalRenderer()
        {
        }

        public override bool SupportsMotionVectors() => true;

        internal void BeginFrame()
        {
            m_PostProcessingRecorded = false;
            m_FinalSource = TextureHandle.nullHandle;
            m_PostProcessPass.BeginFrame();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRecordRenderGraph(RenderGraph renderGraph, ScriptableRenderContext context)
        {
            var cameraData = frameData.Get<UniversalCameraData>();
            var resourceData = frameData.Get<UniversalResourceData>();
            VolumeStack stack = VolumeManager.instance.stack;
            bool post = cameraData.postProcessEnabled;
            MotionBlur motionBlur = stack.GetComponent<MotionBlur>();
            // The inputs come only from these camera and volume flags; URP's renderer also gathers
            // the depth, normal and motion-vector requests that enqueued render passes make
            // through ConfigureInput, and this renderer keeps no such pass queue.
            RenderPassInputSummary inputs = GetRenderPassInputs(
                cameraData.m_AdditionalData != null && cameraData.m_AdditionalData.requiresDepthTexture,
                cameraData.antialiasing == AntialiasingMode.TemporalAntiAliasing,
                post,
                cameraData.isSceneViewCamera,
                stack.GetComponent<DepthOfField>().IsActive(),
                motionBlur.IsActive() && motionBlur.mode.value == MotionBlurMode.CameraAndObjects);

            // Read after UpdateCameraData's postfixes, which may have changed it.
            RenderTextureDescriptor target = cameraData.cameraTargetDescriptor;
            TextureHandle color = CreateCameraTexture(renderGraph, target, target.graphicsFormat, "_CameraTargetAttachment", Color.black);
            TextureHandle depthAttachment = CreateCameraTexture(renderGraph, target, GraphicsFormat.D32_SFloat, "_CameraDepthAttachment", Color.clear);
            TextureHandle depthTexture = inputs.requiresDepthTexture
                ? CreateCameraTexture(renderGraph, target, GraphicsFormat.D32_SFloat, "_CameraDepthTexture", Color.clear)
                : TextureHandle.nullHandle;
            TextureHandle motion = inputs.requiresMotionVectors
                ? CreateCameraTexture(renderGraph, target, GraphicsFormat.R16G16_SFloat, "_MotionVectorTexture", Color.clear)
                : TextureHandle.nullHandle;
            TextureHandle backBuffer = ImportBackBuffer(renderGraph, cameraData);

            resourceData.activeColorTexture = color;
            resourceData.activeDepthTexture = depthAttachment;
            resourceData.cameraDepthTexture = depthTexture;
            resourceData.motionVectorColor = motion;
            resourceData.backBufferColor = backBuffer;
            resourceData.isActiveTargetBackBuffer = false;
            current = this;

            // With a null material this pass only clears the colour target to black and clears the
            // depth attachment; no renderers are drawn, whereas URP's opaque pass draws the
            // camera's culled opaque objects here.
            FullscreenBlit.Record(renderGraph, "Draw Opaque Objects", TextureHandle.nullHandle, color, null, depthAttachment);
            if (depthTexture.IsValid())
                FullscreenBlit.Record(renderGraph, "Copy Depth", depthAttachment, depthTexture, m_CopyDepthMaterial);
            if (motion.IsValid())
                FullscreenBlit.Record(renderGraph, "Camera Motion Vectors", depthAttachment, motion, m_MotionVectorMaterial);

            TextureHandle finalSource = color;
            TextureHandle overlayUITexture = TextureHandle.nullHandle;
            bool hasFinalPass = false;
            if (post)
            {
                // The LUT height is fixed at 32, which gives a 1024 x 32 strip; URP takes it from
                // the pipeline asset's colour grading LUT size setting.
                var lutDesc = new TextureDesc(LutSize * LutSize, LutSize)
                {
                    format = GraphicsFormat.R16G16B16A16_SFloat,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    clearBuffer = false,
                    name = "_InternalGradingLut",
                };
                TextureHandle lut = renderGraph.CreateTexture(ref lutDesc);
                FullscreenBlit.Record(renderGraph, "Color Grading LUT", TextureHandle.nullHandle, lut, m_LutBuilderMaterial);

                // The post-processing target has the camera's output size.
                var postDesc = new TextureDesc(cameraData.pixelWidth, cameraData.pixelHeight)
                {
                    slices = target.volumeDepth,
                    dimension = target.dimension,
                    format = target.graphicsFormat,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    clearBuffer = false,
                    name = "_PostProcessingTarget",
                };
                TextureHandle postProcessingTarget = renderGraph.CreateTexture(ref postDesc);
                // A final pass is chosen here only for FSR upscaling when the render size differs
                // from the output size; URP also takes the final post-processing path in other
                // cases, such as FXAA on the last camera.
                hasFinalPass = cameraData.resolveToScreen && asset.upscalingFilter == UpscalingFilterSelection.FSR &&
                    (target.width != cameraData.pixelWidth || target.height != cameraData.pixelHeight);
                m_PostProcessingRecorded = true;
                m_PostProcessPass.RenderPostProcessingRenderGraph(renderGraph, frameData, ref color, ref lut,
                    ref overlayUITexture, ref postProcessingTarget, hasFinalPass, false, true);
                finalSource = postProcessingTarget;
            }

            m_FinalSource = finalSource;
            if (hasFinalPass)
                m_PostProcessPass.RenderFinalPassRenderGraph(renderGraph, frameData, ref finalSource, ref overlayUITexture, ref backBuffer, true);
            else
                m_FinalBlitPass.Render(renderGraph, frameData, cameraData, ref finalSource, ref backBuffer, overlayUITexture);
            resourceData.activeColorTexture = backBuffer;
            resourceData.isActiveTargetBackBuffer = true;

            // The screen-space UI is drawn once, over the last camera that reaches the screen.
            if (cameraData.rendersOverlayUI && cameraData.isLastBaseCamera)
            {
                TextureHandle backBufferDepth = TextureHandle.nullHandle;
                m_DrawOverlayUIPass.RenderOverlay(renderGraph, frameData, ref backBuffer, ref backBufferDepth);
            }
        }

        private static UniversalRenderPipelineAsset asset => UniversalRenderPipeline.asset;

        /// <summary>
        /// Depth is needed when the camera asks for it, for temporal AA and for depth of field;
        /// motion vectors for temporal AA and per-object motion blur.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private RenderPassInputSummary GetRenderPassInputs(bool cameraRequiresDepthTexture, bool isTemporalAAEnabled,
            bool postProcessingEnabled, bool isSceneViewCamera, bool depthOfFieldActive, bool objectMotionBlurActive)
        {
            bool postEffects = postProcessingEnabled && !isSceneViewCamera;
            var inputs = new RenderPassInputSummary
            {
                requiresDepthTexture = cameraRequiresDepthTexture || isTemporalAAEnabled || (postEffects && depthOfFieldActive),
                requiresMotionVectors = isTemporalAAEnabled || (postEffects && objectMotionBlurActive),
            };
            inputs.requiresDepthTextureEarliestEvent = !inputs.requiresDepthTexture
                ? RenderPassEvent.AfterRendering
                : cameraRequiresDepthTexture ? RenderPassEvent.AfterRenderingOpaques : RenderPassEvent.BeforeRenderingPostProcessing;
            return inputs;
        }

        private static TextureHandle CreateCameraTexture(RenderGraph renderGraph, RenderTextureDescriptor target,
            GraphicsFormat format, string name, Color clearColor)
        {
            var desc = new TextureDesc(target.width, target.height)
            {
                slices = target.volumeDepth,
                dimension = target.dimension,
                format = format,
                msaaSamples = GraphicsFormatUtility.IsDepthFormat(format) ? MSAASamples.None : (MSAASamples)Math.Max(1, target.msaaSamples),
                filterMode = GraphicsFormatUtility.IsDepthFormat(format) ? FilterMode.Point : FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                clearBuffer = true,
                clearColor = clearColor,
                name = name,
            };
            return renderGraph.CreateTexture(ref desc);
        }

        /// <summary>The camera's target texture, else the screen's back buffer (an eye-texture array in XR).</summary>
        private TextureHandle ImportBackBuffer(RenderGraph renderGraph, UniversalCameraData cameraData)
        {
            if (cameraData.targetTexture != null) return renderGraph.ImportTexture(RTHandles.Alloc(cameraData.targetTexture));
            int slices = cameraData.xr.viewCount;
            var key = (cameraData.pixelWidth, cameraData.pixelHeight, slices);
            if (!m_BackBuffers.TryGetValue(key, out RenderTexture backBuffer) || backBuffer == null)
            {
                // The screen is modelled as an 8-bit RGBA render texture without depth, kept per
                // size and view count and imported as the back buffer; URP imports the camera's
                // actual target instead.
                backBuffer = new RenderTexture(new RenderTextureDescriptor(key.pixelWidth, key.pixelHeight, GraphicsFormat.R8G8B8A8_UNorm, 0)
                {
                    volumeDepth = slices,
                    dimension = slices > 1 ? TextureDimension.Tex2DArray : TextureDimension.Tex2D,
                    vrUsage = slices > 1 ? VRTextureUsage.TwoEyes : VRTextureUsage.None,
                })
                { name = slices > 1 ? "XR Eye Textures" : "BackBuffer" };
                backBuffer.Create();
                m_BackBuffers[key] = backBuffer;
            }
            return renderGraph.ImportBackbuffer(backBuffer);
        }

        /// <summary>Fills the frame record once the graph ran.</summary>
        internal void Describe(CameraFrameRecord record, List<string> executed)
        {
            record.Passes = executed.ToArray();
            record.PostProcessingRecorded = m_PostProcessingRecorded;
            record.StockPostProcessingRan = m_PostProcessPass.m_StockBodyRan;
            TextureHandle uberTarget = m_PostProcessPass.m_UberDestination;
            record.UberPostWrotePostTarget = uberTarget.IsValid() && uberTarget == m_FinalSource &&
                executed.Contains(PostProcessPassRenderGraph.UberPassName);
        }

        internal void Cleanup()
        {
            foreach (RenderTexture backBuffer in m_BackBuffers.Values) Object.Destroy(backBuffer);
            m_BackBuffers.Clear();
        }
    }

    /// <summary>Draws the screen-space UI over the final image.</summary>
    public class DrawScreenSpaceUIPass : ScriptableRenderPass
    {
        internal DrawScreenSpaceUIPass()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderOverlay(RenderGraph renderGraph, ContextContainer frameData, ref TextureHandle colorBuffer, ref TextureHandle depthBuffer)
        {
            // No UI geometry is drawn here: with no material and load set, the pass leaves the
            // back buffer's contents as they are, while URP draws the overlay canvases' renderer
            // lists; frameData is ignored.
            FullscreenBlit.Record(renderGraph, "Draw Screen Space UI", TextureHandle.nullHandle, colorBuffer, null, depthBuffer, load: true);
        }
    }

    /// <summary>Names the stand-in's built-in shaders; each is registered the first time it is asked for.</summary>
    internal static class StandInShaders
    {
        internal static Material Material(string shaderName)
        {
            Shader shader = Shader.Find(shaderName) ?? new Shader(shaderName, Array.Empty<string>(), ("Default", (string)null));
            return new Material(shader) { name = shaderName, hideFlags = HideFlags.HideAndDontSave };
        }
    }

    internal sealed class BlitPassData
    {
        internal TextureHandle source;
        internal TextureHandle destination;
        internal TextureHandle depth;
        internal Material material;
        internal bool load;
    }

    /// <summary>
    /// A pass that reads its source (and any extra inputs) and draws a full-screen triangle with
    /// the material into the destination; without a material it only clears the destination.
    /// </summary>
    internal static class FullscreenBlit
    {
        private static readonly BaseRenderFunc<BlitPassData, UnsafeGraphContext> s_Execute =
            new Action<BlitPassData, UnsafeGraphContext>(Execute);
        private static Mesh s_Triangle;

        internal static Mesh Triangle
        {
            get
            {
                if (s_Triangle == null)
                {
                    s_Triangle = new Mesh
                    {
                        name = "FullscreenTriangle",
                        vertices = new Il2CppStructArray<Vector3>(new[] { new Vector3(-1f, -1f, 0f), new Vector3(-1f, 3f, 0f), new Vector3(3f, -1f, 0f) }),
                        triangles = new Il2CppStructArray<int>(new[] { 0, 1, 2 }),
                    };
                }
                return s_Triangle;
            }
        }

        internal static void Record(RenderGraph renderGraph, string name, TextureHandle source, TextureHandle destination,
            Material material, TextureHandle depth = default, bool load = false, params TextureHandle[] inputs)
        {
            IUnsafeRenderGraphBuilder builder = renderGraph.AddUnsafePass<BlitPassData>(name, out BlitPassData data);
            try
            {
                data.source = source;
                data.destination = destination;
                data.depth = depth;
                data.material = material;
                data.load = load;
                builder.UseTexture(ref source, AccessFlags.Read);
                foreach (TextureHandle input in inputs)
                {
                    TextureHandle read = input;
                    builder.UseTexture(ref read, AccessFlags.Read);
                }
                builder.UseTexture(ref destination, load ? AccessFlags.ReadWrite : AccessFlags.Write);
                builder.UseTexture(ref depth, AccessFlags.ReadWrite);
                builder.SetRenderFunc(s_Execute);
            }
            finally
            {
                builder.Dispose();
            }
        }

        private static void Execute(BlitPassData data, UnsafeGraphContext context)
        {
            CommandBuffer cmd = CommandBufferHelpers.GetNativeCommandBuffer(context.cmd);
            // Resolving the source checks that it exists while the graph executes.
            Texture source = data.source;
            if (data.depth.IsValid()) cmd.SetRenderTarget(data.destination, data.depth);
            else context.cmd.SetRenderTarget(data.destination, data.load ? RenderBufferLoadAction.Load : RenderBufferLoadAction.DontCare, RenderBufferStoreAction.Store);
            if (data.material == null)
            {
                if (!data.load) cmd.ClearRenderTarget(true, true, Color.black);
                return;
            }
            Draw(cmd, data.material);
        }

        internal static void Draw(CommandBuffer cmd, Material material) =>
            cmd.DrawMesh(Triangle, Matrix4x4.identity, material, 0, 0);
    }
}

namespace UnityEngine.Rendering.Universal.Internal
{
    /// <summary>Copies the final image to the camera's target.</summary>
    public class FinalBlitPass : ScriptableRenderPass
    {
        private readonly Material m_BlitMaterial = StandInShaders.Material("Hidden/Universal Render Pipeline/Blit");

        internal FinalBlitPass()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(RenderGraph renderGraph, ContextContainer frameData, UniversalCameraData cameraData,
            ref TextureHandle src, ref TextureHandle dest, TextureHandle overlayUITexture)
        {
            // Only the source is copied, through one blit material; cameraData and frameData are
            // ignored, so URP's per-camera handling such as the viewport rect and the sRGB
            // conversion keywords does not apply, and the overlay UI texture is only declared as
            // read.
            FullscreenBlit.Record(renderGraph, "Final Blit", src, dest, m_BlitMaterial, default, false, overlayUITexture);
        }
    }
}
