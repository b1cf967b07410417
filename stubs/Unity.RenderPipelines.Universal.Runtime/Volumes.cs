// Stand-in for the volume framework of Unity's Scriptable Render Pipeline core and URP's
// post-processing volume components: the volume stack holds one component of each type (made
// when first asked for), every parameter at its default value, so each effect is inactive until
// someone sets its parameters (the game's stand-in may, through the public setters).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public VolumeParameter(T value)
        {
            this.value = value;
        }

        public T value { get; set; }

        public override string ToString() => $"{value}";
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public virtual bool IsActive() => active;
    }

    public sealed class VolumeStack
    {
        private readonly Dictionary<Type, VolumeComponent> m_Components = new();

        internal VolumeStack()
        {
        }

        /// <summary>The stack's component of type T, with its parameters at their defaults when new.</summary>
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!m_Components.TryGetValue(typeof(T), out VolumeComponent component))
            {
                component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
                component.name = typeof(T).Name;
                m_Components[typeof(T)] = component;
            }
            return (T)component;
        }
    }

    public sealed class VolumeManager
    {
        private static VolumeManager s_Instance;

        private VolumeManager()
        {
        }

        public static VolumeManager instance => s_Instance ??= new VolumeManager();

        /// <summary>
        /// Nothing blends scene volumes into this stack, as VolumeManager.Update does in Unity;
        /// values change only when set directly.
        /// </summary>
        public VolumeStack stack { get; } = new();
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode
    {
        Off = 0,
        Gaussian = 1,
        Bokeh = 2,
    }

    public enum MotionBlurMode
    {
        CameraOnly = 0,
        CameraAndObjects = 1,
    }

    public enum TonemappingMode
    {
        None = 0,
        Neutral = 1,
        ACES = 2,
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> threshold = new(0.9f);
        public VolumeParameter<float> intensity = new(0f);
        public VolumeParameter<float> scatter = new(0.7f);
        public VolumeParameter<bool> highQualityFiltering = new(false);

        public override bool IsActive() => active && intensity.value > 0f;
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new(DepthOfFieldMode.Off);
        public VolumeParameter<float> gaussianStart = new(10f);
        public VolumeParameter<float> gaussianEnd = new(30f);
        public VolumeParameter<float> gaussianMaxRadius = new(1f);
        public VolumeParameter<bool> highQualitySampling = new(false);

        public override bool IsActive() => active && mode.value != DepthOfFieldMode.Off;
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public VolumeParameter<MotionBlurMode> mode = new(MotionBlurMode.CameraOnly);
        public VolumeParameter<float> intensity = new(0f);

        public override bool IsActive() => active && intensity.value > 0f;
    }

    public sealed class PaniniProjection : VolumeComponent
    {
        public VolumeParameter<float> distance = new(0f);

        public override bool IsActive() => active && distance.value > 0f;
    }

    public sealed class ScreenSpaceLensFlare : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);

        public override bool IsActive() => active && intensity.value > 0f;
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);

        public override bool IsActive() => active && Math.Abs(intensity.value) > 0f;
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);

        public override bool IsActive() => active && intensity.value > 0f;
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);
        public VolumeParameter<float> smoothness = new(0.2f);

        public override bool IsActive() => active && intensity.value > 0f;
    }

    /// <summary>
    /// With no lookup texture, contribution or IsActive override, this component reports active
    /// from the start, whereas URP's ColorLookup is inactive until it has a valid lookup texture.
    /// </summary>
    public sealed class ColorLookup : VolumeComponent
    {
    }

    /// <summary>
    /// Also active by default here, since IsActive is not overridden; URP's ColorAdjustments is
    /// active only when one of its settings differs from neutral.
    /// </summary>
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new(0f);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new(TonemappingMode.None);

        public override bool IsActive() => active && mode.value != TonemappingMode.None;
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);

        public override bool IsActive() => active && intensity.value > 0f;
    }
}
