namespace BigScale.Core;

using System;

// Exactly one temporal upscaler owns rendering at a time. `Off` is a valid mode,
// not the same state as a missing capability.
public enum UpscalerKind
{
    Off,
    Dlss,
    Fsr2,
    Fsr3,
    Fsr4,
    XeSs,
    DlssPresetL,
}

public enum UpscalingPreset
{
    Quality = 1,
    Balanced = 2,
    Performance = 3,
    UltraPerformance = 4,
    NativeAA = 5,
}

// Generated frames are independent of the upscale mode.
public enum FrameGenerationKind
{
    Off,
    Nvidia,
    Fsr,
    XeSs,
    Anr,

    // Legacy configuration decoding only; never offered for selection.
    Streamline
}

// Pure identifier/label conversions, kept free of native and Unity types.
public static class UpscalingModes
{
    // The order the mode cycle walks the upscalers.
    public static readonly UpscalerKind[] UpscalerOrder =
    {
        UpscalerKind.Dlss,
        UpscalerKind.DlssPresetL,
        UpscalerKind.Fsr2,
        UpscalerKind.Fsr3,
        UpscalerKind.Fsr4,
        UpscalerKind.XeSs,
    };

    /// <summary>
    /// Declared order matches ModeInfoIndex, so position i here is range entry i.
    /// </summary>
    public static readonly UpscalingPreset[] PresetOrder =
    {
        UpscalingPreset.Quality,
        UpscalingPreset.Balanced,
        UpscalingPreset.Performance,
        UpscalingPreset.UltraPerformance,
        UpscalingPreset.NativeAA,
    };

    public static readonly FrameGenerationKind[] FrameGenerationOrder =
    {
        FrameGenerationKind.Off,
        FrameGenerationKind.Nvidia,
        FrameGenerationKind.Fsr,
        FrameGenerationKind.XeSs,
        FrameGenerationKind.Anr,
    };

    // Modes the operator may choose. Streamline is not selectable and maps to Off.
    public static FrameGenerationKind Selectable(FrameGenerationKind kind) =>
        kind == FrameGenerationKind.Streamline ? FrameGenerationKind.Off : kind;

    public static string Name(UpscalerKind kind) => kind switch
    {
        UpscalerKind.Dlss => "NVIDIA DLSS",
        UpscalerKind.DlssPresetL => "NVIDIA DLSS (Preset L)",
        UpscalerKind.Fsr2 => "AMD FSR 2",
        UpscalerKind.Fsr3 => "AMD FSR 3",
        UpscalerKind.Fsr4 => "AMD FSR 4 (Experimental)",
        UpscalerKind.XeSs => "Intel XeSS",
        _ => "Off",
    };

    // The preset label depends on the upscaler because NVIDIA names native
    // anti-aliasing DLAA.
    public static string Name(UpscalingPreset preset, UpscalerKind upscaler) => preset switch
    {
        UpscalingPreset.Quality => "Quality",
        UpscalingPreset.Balanced => "Balanced",
        UpscalingPreset.Performance => "Performance",
        UpscalingPreset.UltraPerformance => "Ultra Performance",
        UpscalingPreset.NativeAA => upscaler is UpscalerKind.Dlss or UpscalerKind.DlssPresetL ? "DLAA" : "Native AA",
        _ => "Quality",
    };

    public static string Name(FrameGenerationKind kind) => kind switch
    {
        FrameGenerationKind.Nvidia => "NVIDIA",
        FrameGenerationKind.Fsr => "AMD FSR",
        FrameGenerationKind.XeSs => "Intel XeSS",
        FrameGenerationKind.Anr => "ANR",
        FrameGenerationKind.Streamline => "NVIDIA (Streamline)",
        _ => "Off",
    };

    public const int AnrMaxMultiplier = 2;

    /// <summary>
    /// Any provider but ANR is capped at six generated-frame multiples.
    /// </summary>
    public static int ProviderMultiplierLimit(FrameGenerationKind provider) =>
        provider == FrameGenerationKind.Anr ? AnrMaxMultiplier : 6;

    // A reported maximum below two still yields the two-frame mode, bounded by the
    // provider's own limit.
    public static int FrameMultiplierCeiling(FrameGenerationKind provider, int reportedMaximum)
    {
        // Off reports 0, not 1, so callers can tell no generation apart from a single frame.
        if (provider == FrameGenerationKind.Off)
        {
            return 0;
        }

        int providerLimit = ProviderMultiplierLimit(provider);
        if (reportedMaximum < 2)
        {
            // Example: ANR reporting 1 gives min(2, 2) = 2; any other provider reporting 0 also
            // gives 2.
            return Math.Min(2, providerLimit);
        }

        // Example: a reported 8 is cut to 6, or to 2 for ANR.
        return Math.Min(reportedMaximum, providerLimit);
    }

    // The label shown next to the active upscaler in the HUD.
    public static string ShortName(UpscalerKind kind) => kind switch
    {
        UpscalerKind.Dlss => "NVIDIA DLSS",
        UpscalerKind.DlssPresetL => "NVIDIA DLSS L",
        UpscalerKind.Fsr2 => "AMD FSR 2",
        UpscalerKind.Fsr3 => "AMD FSR 3",
        UpscalerKind.Fsr4 => "AMD FSR 4",
        UpscalerKind.XeSs => "Intel XeSS",
        _ => "Off",
    };

    // Zero-based index of a preset in the per-eye mode range arrays.
    public static int ModeInfoIndex(UpscalingPreset preset) => preset switch
    {
        UpscalingPreset.Quality => 0,
        UpscalingPreset.Balanced => 1,
        UpscalingPreset.Performance => 2,
        UpscalingPreset.UltraPerformance => 3,
        UpscalingPreset.NativeAA => 4,
        _ => 0,
    };
}
