/*
 * Checks the HUD text of UpscalingStatus. Matches accepts a retired-frame summary only under the
 * current upscaler and preset and with at least one eye. The upscaler line prefers retired sizes,
 * falls back to configured sizes and then to Unavailable. The frame generation line shows a state,
 * provider, effective multiplier and a one-line reason.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class UpscalingStatusTests
{
    /// <summary>
    /// Builds an FSR 3 Balanced summary whose eyes all map 960x540 to 1920x1080. Eye 1's input
    /// width can be set to make the eyes differ.
    /// </summary>
    private static RetiredFrameSummary Summary(int eyes, int secondInputWidth = 960)
    {
        var summary = new RetiredFrameSummary { Upscaler = UpscalerKind.Fsr3, Preset = UpscalingPreset.Balanced };
        for (var eye = 0; eye < eyes; eye++)
        {
            // EyeCount++ fills the fixed Eyes array in order and keeps the count in step.
            summary.Eyes[summary.EyeCount++] = new RetiredEye
            {
                Eye = eye, InputWidth = eye == 1 ? secondInputWidth : 960, InputHeight = 540,
                OutputWidth = 1920, OutputHeight = 1080,
            };
        }

        return summary;
    }

    [Fact]
    public void MatchesOnlyARetirementUnderTheSameModeWithEyes()
    {
        // A different upscaler, a different preset, no eyes or a null summary each fail the match.
        Assert.True(UpscalingStatus.Matches(Summary(1), UpscalerKind.Fsr3, UpscalingPreset.Balanced));
        Assert.False(UpscalingStatus.Matches(Summary(1), UpscalerKind.Fsr2, UpscalingPreset.Balanced));
        Assert.False(UpscalingStatus.Matches(Summary(1), UpscalerKind.Fsr3, UpscalingPreset.Quality));
        Assert.False(UpscalingStatus.Matches(Summary(0), UpscalerKind.Fsr3, UpscalingPreset.Balanced));
        Assert.False(UpscalingStatus.Matches(null, UpscalerKind.Fsr3, UpscalingPreset.Balanced));
    }

    [Fact]
    public void UpscalerLinePrefersTheRetiredSizes()
    {
        // One retired eye wins over the configured 1280x720 input.
        Assert.Equal("UPSCALER: AMD FSR 3 - 960x540 -> 1920x1080",
            UpscalingStatus.UpscalerHud(UpscalerKind.Fsr3, Summary(1), 1280, 720, 1920, 1080, 1));
        // Two equal eyes are shown once and marked per eye.
        Assert.Equal("UPSCALER: NVIDIA DLSS L - 960x540 -> 1920x1080 (per eye)",
            UpscalingStatus.UpscalerHud(UpscalerKind.DlssPresetL, Summary(2), 0, 0, 0, 0, 2));
        // Eyes that differ are listed separately as L: and R:.
        Assert.Equal("UPSCALER: AMD FSR 3 - L:960x540/R:962x540 -> L:1920x1080/R:1920x1080",
            UpscalingStatus.UpscalerHud(UpscalerKind.Fsr3, Summary(2, 962), 0, 0, 0, 0, 2));
    }

    [Fact]
    public void UpscalerLineFallsBackToConfiguredThenUnavailable()
    {
        // A summary without eyes falls back to the configured sizes, marked per eye for two views.
        Assert.Equal("UPSCALER: Intel XeSS - Configured: 1280x720 -> 1920x1080 (per eye)",
            UpscalingStatus.UpscalerHud(UpscalerKind.XeSs, Summary(0), 1280, 720, 1920, 1080, 2));
        Assert.Equal("UPSCALER: Off - Configured: 1280x720 -> 1920x1080",
            UpscalingStatus.UpscalerHud(UpscalerKind.Off, null, 1280, 720, 1920, 1080, 1));
        // With a zero output height both sides read Unavailable.
        Assert.Equal("UPSCALER: Intel XeSS - Unavailable -> Unavailable",
            UpscalingStatus.UpscalerHud(UpscalerKind.XeSs, null, 1280, 720, 1920, 0, 1));
    }

    [Fact]
    public void FrameGenerationLineShowsTheEffectiveMultiplierAndAOneLineReason()
    {
        // The Off state shows Off and 1x whatever provider and multiplier are passed.
        Assert.Equal("FG: Off - 1x - Off",
            UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff, FrameGenerationKind.Fsr, 3, ""));
        // A multiplier of 0 is shown as 1x, and a null reason leaves only the state.
        Assert.Equal("FG: AMD FSR - 1x - Waiting",
            UpscalingStatus.FrameGeneration(UpscalingStatus.FgWaiting, FrameGenerationKind.Fsr, 0, null));
        // Carriage return and line feed each become a space, which leaves two spaces in the
        // reason.
        Assert.Equal("FG: NVIDIA - 3x - Faulted: device  lost",
            UpscalingStatus.FrameGeneration(UpscalingStatus.FgFaulted, FrameGenerationKind.Nvidia, 3, "device\r\nlost"));
    }
}
