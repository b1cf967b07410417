// Stand-in for the engine's player: runs frames (the player loop with script updates, camera
// rendering through the active render pipeline, end-of-frame destruction), quits, and takes key
// presses. Only the example and the tests drive it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal const int DisplayWidth = 1920;
        internal const int DisplayHeight = 1080;

        internal static readonly List<GameObject> s_GameObjects = new();
        internal static readonly List<MonoBehaviour> s_Behaviours = new();
        private static readonly List<Object> s_DestroyQueue = new();
        private static RenderPipelineAsset s_PipelineAsset;
        private static RenderPipeline s_Pipeline;

        /// <summary>The graphics API the device reports (SystemInfo.graphicsDeviceType).</summary>
        public static GraphicsDeviceType GraphicsApi { get; set; } = GraphicsDeviceType.Direct3D11;

        public static string DeviceName { get; set; } = "Stand-in GPU";

        /// <summary>What XRSettings.isDeviceActive reports.</summary>
        public static bool XrDeviceActive { get; set; }

        /// <summary>
        /// One frame: time advances, the player-loop systems run in order (scripts' Start and Update
        /// inside Update, every enabled camera rendered by the pipeline inside PostLateUpdate),
        /// then objects destroyed during the frame go.
        /// </summary>
        public static void RunFrame()
        {
            Time.BeginFrame();
            Input.BeginFrame();
            LowLevel.PlayerLoop.Run(LowLevel.PlayerLoop.Current);
            while (s_DestroyQueue.Count > 0)
            {
                Object obj = s_DestroyQueue[0];
                s_DestroyQueue.RemoveAt(0);
                obj.DestroyNow();
            }
            s_Behaviours.RemoveAll(behaviour => behaviour.m_Destroyed);
            Input.EndFrame();
        }

        /// <summary>Sends OnApplicationQuit to every live script.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
                if (!behaviour.m_Destroyed) behaviour.SendMessage("OnApplicationQuit");
        }

        /// <summary>Input.GetKeyDown(key) is true during the next frame.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        internal static void QueueDestroy(Object obj)
        {
            if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }

        internal static void RunBehaviourUpdate()
        {
            MonoBehaviour[] behaviours = s_Behaviours.ToArray();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.m_Started || !behaviour.isActiveAndEnabled) continue;
                behaviour.m_Started = true;
                behaviour.SendMessage("Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.m_Started && behaviour.isActiveAndEnabled) behaviour.SendMessage("Update");
        }

        /// <summary>Renders the enabled cameras, by depth, with the default pipeline in one context.</summary>
        internal static void RenderCameras()
        {
            RenderPipelineAsset asset = GraphicsSettings.defaultRenderPipeline;
            // A destroyed asset counts as none.
            if (asset == null) asset = null;
            if (!ReferenceEquals(asset, s_PipelineAsset) || s_Pipeline is { disposed: true })
            {
                s_Pipeline?.Dispose();
                s_PipelineAsset = asset;
                s_Pipeline = asset?.CreatePipeline();
                RenderPipelineManager.currentPipeline = s_Pipeline;
            }
            if (s_Pipeline == null) return;
            var cameras = new List<Camera>();
            foreach (GameObject go in s_GameObjects.ToArray())
                foreach (Component component in go.m_Components)
                    if (component is Camera { isActiveAndEnabled: true } camera) cameras.Add(camera);
            // A stable sort keeps creation order among cameras of equal depth.
            var ordered = new List<Camera>(cameras.Count);
            foreach (Camera camera in System.Linq.Enumerable.OrderBy(cameras, c => c.depth)) ordered.Add(camera);
            var context = new ScriptableRenderContext(true);
            s_Pipeline.Render(context, ordered);
            context.Submit();
        }

        /// <summary>The GameObject and its descendants, depth first.</summary>
        internal static void Collect(GameObject root, List<GameObject> into)
        {
            into.Add(root);
            foreach (Transform child in root.transform.m_Children) Collect(child.gameObject, into);
        }

        /// <summary>Brings every behaviour of the subtree up to date with its active state.</summary>
        internal static void RefreshTree(GameObject root)
        {
            var tree = new List<GameObject>();
            Collect(root, tree);
            foreach (GameObject go in tree)
                foreach (Component component in go.m_Components.ToArray())
                    if (component is Behaviour behaviour) behaviour.RefreshState();
        }
    }
}
