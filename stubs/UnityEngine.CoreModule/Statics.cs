// Stand-in for Unity's static engine services: Time (advanced by EngineLoop, 60 frames a
// second), Input (keys pressed through EngineLoop.PressKey), SystemInfo, Application, GL and the
// XR settings, plus KeyCode.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Time
    {
        internal const float FrameSeconds = 1f / 60f;

        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        // The player's clock is the frame clock: fixed 60 Hz steps.
        public static float realtimeSinceStartup => unscaledTime;

        internal static void BeginFrame()
        {
            frameCount++;
            unscaledDeltaTime = FrameSeconds;
            unscaledTime = frameCount * FrameSeconds;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Pressed = new();
        private static readonly HashSet<KeyCode> s_Down = new();

        /// <summary>True during the frame that follows EngineLoop.PressKey.</summary>
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);

        internal static void Press(KeyCode key) => s_Pressed.Add(key);

        internal static void BeginFrame()
        {
            s_Down.UnionWith(s_Pressed);
            s_Pressed.Clear();
        }

        internal static void EndFrame() => s_Down.Clear();
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => EngineLoop.GraphicsApi;
        public static string graphicsDeviceName => EngineLoop.DeviceName;

        public static bool usesReversedZBuffer =>
            EngineLoop.GraphicsApi != GraphicsDeviceType.OpenGLCore;
    }

    public static class Application
    {
        public static string unityVersion => "6000.0.40f1";
        public static string version => "1.0";
        public static bool isPlaying => true;
    }

    public static class GL
    {
        /// <summary>
        /// Converts an OpenGL-convention projection to the device's: on the Direct3D-like APIs
        /// depth goes to 0..1 (reversed, near = 1, when the API reverses Z) and y flips when
        /// rendering into a texture. OpenGL gets the matrix back unchanged.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            GraphicsDeviceType api = EngineLoop.GraphicsApi;
            if (api == GraphicsDeviceType.OpenGLCore) return proj;
            bool reversed = SystemInfo.usesReversedZBuffer;
            for (int c = 0; c < 4; c++)
            {
                if (renderIntoTexture) proj[1, c] = -proj[1, c];
                float z = proj[2, c], w = proj[3, c];
                proj[2, c] = reversed ? 0.5f * (w - z) : 0.5f * (z + w);
            }
            return proj;
        }
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool isDeviceActive => EngineLoop.XrDeviceActive;
    }
}
