// Stand-in for the BigWalkVR companion mod: a loader plug-in that puts the game into VR when it
// is started with the game's VR switch, and before each XR camera renders reads both eyes' poses
// (the eyes half the interpupillary distance either side of the camera, seeing through its
// lens), keeps their GPU projections for its stereo shaders and publishes each eye's view and
// projection as global shader matrices.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.XR;

namespace BigWalkVR
{
    [BepInPlugin("local.bigwalk.vr", "BigWalkVR", "1.0.0")]
    public class BigWalkVRPlugin : BasePlugin
    {
        private const string VrSwitch = "-bigwalkvr-vr";

        public override void Load()
        {
            // The switch starts the headset's XR display (the engine then reports the device active).
            if (Array.IndexOf(Environment.GetCommandLineArgs(), VrSwitch) >= 0) EngineLoop.XrDeviceActive = true;
            var renderer = new VrRenderer();
            RenderPipelineManager.beginCameraRendering += renderer.OnBeginCameraRendering;
            Log.LogInfo("VR renderer ready" + (XRSettings.isDeviceActive ? " (XR display active)." : " (no XR display)."));
        }
    }

    public class VrRenderer
    {
        private static readonly int[] ViewIds =
            { Shader.PropertyToID("bigwalkvr_StereoMatrixV0"), Shader.PropertyToID("bigwalkvr_StereoMatrixV1") };
        private static readonly int[] ProjectionIds =
            { Shader.PropertyToID("bigwalkvr_StereoMatrixP0"), Shader.PropertyToID("bigwalkvr_StereoMatrixP1") };

        private readonly VrStereoShaderState m_Stereo = new();
        private readonly CommandBuffer m_Commands = new() { name = "BigWalkVR eye poses" };

        // The headset shows what the game cameras render to the display.
        internal void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (!XRSettings.isDeviceActive || camera.cameraType != CameraType.Game || camera.targetTexture != null) return;
            UpdateCameraBeforeRender(context, camera);
        }

        /// <summary>Reads both eyes and writes their view and projection matrices for this camera's render.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateCameraBeforeRender(ScriptableRenderContext context, Camera camera)
        {
            Vector3 center = camera.transform.position;
            for (int eye = 0; eye < VrStereoShaderState.EyeCount; eye++)
            {
                Matrix4x4 projection = Matrix4x4.identity;
                Vector3 position = center;
                if (!m_Stereo.ReadEye(eye, camera, ref projection, ref position)) continue;
                // The eye's view is the camera's, moved by the eye's offset.
                Matrix4x4 view = camera.worldToCameraMatrix;
                Vector3 offset = position - center;
                for (int row = 0; row < 3; row++)
                    view[row, 3] -= view[row, 0] * offset.x + view[row, 1] * offset.y + view[row, 2] * offset.z;
                m_Commands.SetGlobalMatrix(ViewIds[eye], view);
                m_Commands.SetGlobalMatrix(ProjectionIds[eye], projection);
            }
            context.ExecuteCommandBuffer(m_Commands);
            m_Commands.Clear();
        }
    }

    public class VrStereoShaderState
    {
        internal const int EyeCount = 2;

        /// <summary>Metres between the eyes.</summary>
        public float interpupillaryDistance = 0.064f;

        // Each eye's GPU projection, 16 floats in column-major order, as the stereo shaders take it.
        private readonly float[] eyeMatrices = new float[EyeCount * 16];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReadEye(int eye, Camera camera, ref Matrix4x4 projection, ref Vector3 position)
        {
            if (camera == null || eye < 0 || eye >= EyeCount) return false;
            position = camera.transform.position + camera.transform.right * ((eye == 0 ? -0.5f : 0.5f) * interpupillaryDistance);
            Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
            for (int i = 0; i < 16; i++) eyeMatrices[eye * 16 + i] = gpuProjection[i % 4, i / 4];
            projection = gpuProjection;
            return true;
        }
    }
}
