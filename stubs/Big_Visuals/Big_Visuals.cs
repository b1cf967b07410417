// Stand-in for the Big Visuals companion mod: a loader plug-in that owns the game's graphics
// quality settings (render scale, upscaling filter, per-camera post-process anti-aliasing) from
// its config and applies them again every 60 frames, printing one line whenever a setter runs.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Big_Visuals
{
    [BepInPlugin("Big_Visuals", "Big Visuals", "1.0.0")]
    public class BigVisualsPlugin : BasePlugin
    {
        public override void Load()
        {
            Settings.Instance = new Settings(Config);
            AddComponent<SettingsApplier>();
        }
    }

    /// <summary>Applies the settings again every 60 frames, as the game resets some of them.</summary>
    public class SettingsApplier : MonoBehaviour
    {
        private const int IntervalFrames = 60;

        private void Update()
        {
            if (Time.frameCount % IntervalFrames != 0 || Settings.Instance == null) return;
            Settings.Instance.SetResolutionScale();
            Settings.Instance.SetUpscaler();
            Settings.Instance.SetAllCameraSettings();
        }
    }

    public class Settings
    {
        public static Settings Instance;

        private readonly ConfigEntry<float> m_ResolutionScale;
        private readonly ConfigEntry<string> m_Upscaler;
        private readonly ConfigEntry<string> m_AntiAliasing;

        public Settings(ConfigFile config)
        {
            m_ResolutionScale = config.Bind("Graphics", "ResolutionScale", 0.8f, "Render scale of the game's cameras.");
            m_Upscaler = config.Bind("Graphics", "Upscaler", "FSR", "Upscaling filter: Auto, Linear, Point or FSR.");
            m_AntiAliasing = config.Bind("Graphics", "AntiAliasing", "SMAA", "Post-process anti-aliasing: None, SMAA or TAA.");
        }

        private static UniversalRenderPipelineAsset Asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetResolutionScale()
        {
            UniversalRenderPipelineAsset asset = Asset;
            if (asset == null) return;
            asset.renderScale = m_ResolutionScale.Value;
            Print($"resolution scale {asset.renderScale.ToString("F2", CultureInfo.InvariantCulture)} applied");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetUpscaler()
        {
            UniversalRenderPipelineAsset asset = Asset;
            if (asset == null || !Enum.TryParse(m_Upscaler.Value, true, out UpscalingFilterSelection filter)) return;
            asset.upscalingFilter = filter;
            Print($"upscaler {filter} applied");
        }

        /// <summary>The player's cameras get the configured anti-aliasing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAllCameraSettings()
        {
            PlayerCameraReferences cameras = WorldManager.instance != null ? WorldManager.instance.playerCameraReferences : null;
            if (cameras == null) return;
            ApplyPostProcessAA(cameras.playerCamera, m_AntiAliasing.Value);
            ApplyPostProcessAA(cameras.playerUICamera, m_AntiAliasing.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPostProcessAA(Camera camera, string mode)
        {
            UniversalAdditionalCameraData data = camera != null ? camera.GetComponent<UniversalAdditionalCameraData>() : null;
            if (data == null) return;
            data.antialiasing = mode?.ToUpperInvariant() switch
            {
                "SMAA" => AntialiasingMode.SubpixelMorphologicalAntiAliasing,
                "TAA" => AntialiasingMode.TemporalAntiAliasing,
                _ => AntialiasingMode.None,
            };
            Print($"{camera.name} anti-aliasing {data.antialiasing} applied");
        }

        private static void Print(string message)
        {
            Console.Out.WriteLine("Big_Visuals: " + message);
            Console.Out.Flush();
        }
    }
}
