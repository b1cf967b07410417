// Stand-in for URP's pipeline (UniversalRenderPipelineAsset, UniversalRenderPipeline) and the
// per-camera frame data it fills. For each camera the pipeline raises beginCameraRendering, runs
// RenderCameraStack, which fills the camera data in UpdateCameraData (render size = pixel size x
// the asset's render scale), has the renderer record the render graph, executes the graph and
// its command buffer, and raises endCameraRendering. What each camera's last frame did is kept
// as plain data for the example and the tests (LastFrame).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.XR;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None = 0,
        SubpixelMorphologicalAntiAliasing = 2,
        TemporalAntiAliasing = 3,
    }

    public enum AntialiasingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    public enum CameraRenderType
    {
        Base = 0,
        Overlay = 1,
    }

    public enum UpscalingFilterSelection
    {
        Auto = 0,
        Linear = 1,
        Point = 2,
        FSR = 3,
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        private float m_RenderScale = 1f;

        /// <summary>Clamped to 0.1 .. 2, the range URP accepts.</summary>
        public float renderScale
        {
            get => m_RenderScale;
            set => m_RenderScale = Math.Clamp(value, 0.1f, 2f);
        }

        public int msaaSampleCount { get; set; } = 1;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
        public bool useFastSRGBLinearConversion { get; set; }
        public bool supportDataDrivenLensFlare { get; set; } = true;
        public bool supportScreenSpaceLensFlare { get; set; } = true;

        protected override RenderPipeline CreatePipeline() => new UniversalRenderPipeline(this);
    }

    /// <summary>URP's per-camera settings component.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        /// <summary>Overlay cameras render only inside a base camera's stack, which this stand-in does not draw.</summary>
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public Il2CppSystem.Collections.Generic.List<Camera> cameraStack { get; } = new();
        public bool renderPostProcessing { get; set; }
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
    }

    /// <summary>The XR views a camera renders: two eyes while an XR device is active, else none.</summary>
    public class XRPass
    {
        /// <summary>Distance between the eyes, in metres.</summary>
        private const float EyeSeparation = 0.064f;

        private readonly Camera m_Camera;

        internal XRPass(Camera camera, bool enabled)
        {
            m_Camera = camera;
            this.enabled = enabled;
            viewCount = enabled ? 2 : 1;
        }

        public bool enabled { get; }
        public int viewCount { get; }
        public bool singlePassEnabled => enabled && viewCount > 1;

        /// <summary>Which XR pass of the frame this is; both eyes render in one pass here.</summary>
        public int multipassId => 0;

        /// <summary>Eye 0 sits half the separation to the camera's left, eye 1 to its right.</summary>
        public Matrix4x4 GetViewMatrix(int viewIndex = 0)
        {
            Matrix4x4 view = m_Camera.worldToCameraMatrix;
            if (!enabled) return view;
            Matrix4x4 shift = Matrix4x4.identity;
            shift.m03 = (viewIndex == 0 ? 0.5f : -0.5f) * EyeSeparation;
            return shift * view;
        }

        public Matrix4x4 GetProjMatrix(int viewIndex = 0) => m_Camera.projectionMatrix;
    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public CameraType cameraType;
        public CameraRenderType renderType;
        public RenderTexture targetTexture;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public Rect pixelRect;
        public int pixelWidth;
        public int pixelHeight;
        public float renderScale = 1f;
        public bool postProcessEnabled;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality;
        public bool isStopNaNEnabled;
        public bool isDitheringEnabled;
        public bool isSceneViewCamera;
        public bool isPreviewCamera;
        public bool isAlphaOutputEnabled;
        public bool requireSrgbConversion;
        public bool isHDROutputActive;
        public HDROutputUtils.HDRDisplayInformation hdrDisplayInformation;
        public ColorGamut hdrDisplayColorGamut;
        public bool resolveToScreen;
        public bool rendersOverlayUI;
        public bool isLastBaseCamera;
        public XRPass xr;

        /// <summary>The sub-pixel offset of the projection; identity unless URP's temporal AA runs.</summary>
        public Matrix4x4 m_JitterMatrix = Matrix4x4.identity;

        internal UniversalAdditionalCameraData m_AdditionalData;

        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => xr.enabled ? xr.GetViewMatrix(viewIndex) : camera.worldToCameraMatrix;

        public Matrix4x4 GetProjectionMatrixNoJitter(int viewIndex = 0) => xr.enabled ? xr.GetProjMatrix(viewIndex) : camera.projectionMatrix;
    }

    public class UniversalResourceData : ContextItem
    {
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public TextureHandle cameraDepthTexture { get; set; }
        public TextureHandle motionVectorColor { get; set; }
        public TextureHandle backBufferColor { get; set; }
        public bool isActiveTargetBackBuffer { get; set; }
    }

    public class UniversalPostProcessingData : ContextItem
    {
        public bool useFastSRGBLinearConversion;
        public bool supportDataDrivenLensFlare;
        public bool supportScreenSpaceLensFlare;
    }

    /// <summary>What a camera's last rendered frame did (plain data for the example and the tests).</summary>
    public sealed class CameraFrameRecord
    {
        internal CameraFrameRecord()
        {
        }

        public int Frame { get; internal set; }
        public int RenderWidth { get; internal set; }
        public int RenderHeight { get; internal set; }
        public int OutputWidth { get; internal set; }
        public int OutputHeight { get; internal set; }
        public bool Xr { get; internal set; }
        /// <summary>RenderPostProcessingRenderGraph was called for the camera.</summary>
        public bool PostProcessingRecorded { get; internal set; }
        /// <summary>Its stock body ran (false when a prefix skipped it).</summary>
        public bool StockPostProcessingRan { get; internal set; }
        /// <summary>An executed uber pass wrote the target the final pass presented.</summary>
        public bool UberPostWrotePostTarget { get; internal set; }
        /// <summary>The executed passes, in order.</summary>
        public IReadOnlyList<string> Passes { get; internal set; } = Array.Empty<string>();
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        private static readonly Dictionary<int, CameraFrameRecord> s_LastFrames = new();

        private readonly UniversalRenderer m_Renderer;
        private readonly RenderGraph m_RenderGraph = new("URPRenderGraph");
        private readonly CommandBuffer m_CommandBuffer = new() { name = "URP Render Graph" };

        public UniversalRenderPipeline(UniversalRenderPipelineAsset asset)
        {
            m_Renderer = new UniversalRenderer();
        }

        /// <summary>The active URP asset (the render pipeline the graphics settings name), or null.</summary>
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        /// <summary>What the camera's last rendered frame did; null before its first frame.</summary>
        public static CameraFrameRecord LastFrame(Camera camera)
        {
            lock (s_LastFrames) return camera != null && s_LastFrames.TryGetValue(camera.GetInstanceID(), out CameraFrameRecord record) ? record : null;
        }

        protected override void Render(ScriptableRenderContext context, List<Camera> cameras)
        {
            var baseCameras = cameras.FindAll(camera =>
                camera.GetComponent<UniversalAdditionalCameraData>() is not { renderType: CameraRenderType.Overlay });
            for (int i = 0; i < baseCameras.Count; i++)
            {
                Camera camera = baseCameras[i];
                BeginCameraRendering(context, camera);
                RenderCameraStack(context, camera, i == baseCameras.Count - 1);
                EndCameraRendering(context, camera);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderCameraStack(ScriptableRenderContext context, Camera baseCamera, bool isLastBaseCamera)
        {
            ContextContainer frameData = m_Renderer.frameData;
            frameData.Clear();
            var cameraData = frameData.Create<UniversalCameraData>();
            cameraData.camera = baseCamera;
            cameraData.isLastBaseCamera = isLastBaseCamera;
            cameraData.m_AdditionalData = baseCamera.GetComponent<UniversalAdditionalCameraData>();
            frameData.Create<UniversalResourceData>();
            var postProcessingData = frameData.Create<UniversalPostProcessingData>();
            UniversalRenderPipelineAsset pipelineAsset = asset;
            postProcessingData.useFastSRGBLinearConversion = pipelineAsset.useFastSRGBLinearConversion;
            postProcessingData.supportDataDrivenLensFlare = pipelineAsset.supportDataDrivenLensFlare;
            postProcessingData.supportScreenSpaceLensFlare = pipelineAsset.supportScreenSpaceLensFlare;

            UpdateCameraData(cameraData, new XRPass(baseCamera, XRSettings.isDeviceActive));

            var record = new CameraFrameRecord { Frame = Time.frameCount };
            try
            {
                m_RenderGraph.BeginRecording();
                m_Renderer.BeginFrame();
                m_Renderer.OnRecordRenderGraph(m_RenderGraph, context);
                List<string> executed = m_RenderGraph.Execute(m_CommandBuffer);
                context.ExecuteCommandBuffer(m_CommandBuffer);
                context.Submit();
                m_Renderer.Describe(record, executed);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine($"Render Graph recording failed for camera {baseCamera.name}\n{error}");
            }
            finally
            {
                m_CommandBuffer.Clear();
                ScriptableRenderer.current = null;
            }
            record.RenderWidth = cameraData.cameraTargetDescriptor.width;
            record.RenderHeight = cameraData.cameraTargetDescriptor.height;
            record.OutputWidth = cameraData.pixelWidth;
            record.OutputHeight = cameraData.pixelHeight;
            record.Xr = cameraData.xr.enabled;
            lock (s_LastFrames) s_LastFrames[baseCamera.GetInstanceID()] = record;
        }

        /// <summary>
        /// Fills the camera data from the camera, its URP settings and the asset. The render size
        /// is the pixel size (per eye in XR) times the render scale, rounded to the nearest pixel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateCameraData(UniversalCameraData baseCameraData, XRPass xr)
        {
            Camera camera = baseCameraData.camera;
            UniversalAdditionalCameraData additional = baseCameraData.m_AdditionalData;
            UniversalRenderPipelineAsset pipelineAsset = asset;
            baseCameraData.xr = xr;
            baseCameraData.cameraType = camera.cameraType;
            baseCameraData.renderType = CameraRenderType.Base;
            baseCameraData.targetTexture = camera.targetTexture;
            baseCameraData.pixelRect = camera.pixelRect;
            baseCameraData.pixelWidth = camera.pixelWidth;
            baseCameraData.pixelHeight = camera.pixelHeight;
            baseCameraData.isSceneViewCamera = camera.cameraType == CameraType.SceneView;
            baseCameraData.isPreviewCamera = camera.cameraType == CameraType.Preview;
            baseCameraData.postProcessEnabled = additional != null && additional.renderPostProcessing;
            baseCameraData.antialiasing = additional != null ? additional.antialiasing : AntialiasingMode.None;
            baseCameraData.antialiasingQuality = additional != null ? additional.antialiasingQuality : AntialiasingQuality.High;
            baseCameraData.isStopNaNEnabled = baseCameraData.postProcessEnabled && additional.stopNaN;
            baseCameraData.isDitheringEnabled = baseCameraData.postProcessEnabled && additional.dithering;
            baseCameraData.resolveToScreen = camera.targetTexture == null &&
                (camera.cameraType == CameraType.Game || camera.cameraType == CameraType.VR);
            baseCameraData.rendersOverlayUI = baseCameraData.resolveToScreen;

            float scale = pipelineAsset.renderScale;
            baseCameraData.renderScale = scale;
            int width = Math.Max(1, (int)(camera.pixelWidth * scale + 0.5f));
            int height = Math.Max(1, (int)(camera.pixelHeight * scale + 0.5f));
            baseCameraData.cameraTargetDescriptor = new RenderTextureDescriptor(width, height, GraphicsFormat.R16G16B16A16_SFloat, 32)
            {
                msaaSamples = Math.Max(1, pipelineAsset.msaaSampleCount),
                dimension = xr.enabled ? TextureDimension.Tex2DArray : TextureDimension.Tex2D,
                volumeDepth = xr.viewCount,
                vrUsage = xr.enabled ? VRTextureUsage.TwoEyes : VRTextureUsage.None,
                autoGenerateMips = false,
            };
            baseCameraData.m_JitterMatrix = baseCameraData.antialiasing == AntialiasingMode.TemporalAntiAliasing
                ? TemporalJitter(Time.frameCount, width, height)
                : Matrix4x4.identity;
        }

        /// <summary>
        /// An 8-phase Halton (2, 3) sub-pixel offset in [-0.5, 0.5) pixels, as a clip-space
        /// translation of the projection.
        /// </summary>
        private static Matrix4x4 TemporalJitter(int frame, int width, int height)
        {
            int index = frame % 8 + 1;
            Matrix4x4 jitter = Matrix4x4.identity;
            jitter.m03 = 2f * (Halton(index, 2) - 0.5f) / width;
            jitter.m13 = 2f * (Halton(index, 3) - 0.5f) / height;
            return jitter;
        }

        private static float Halton(int index, int radix)
        {
            float result = 0f;
            float fraction = 1f / radix;
            for (; index > 0; index /= radix, fraction /= radix) result += index % radix * fraction;
            return result;
        }

        protected override void Dispose(bool disposing)
        {
            m_RenderGraph.Cleanup();
            m_Renderer.Cleanup();
        }
    }
}
