/*
 * Checks UpscalingSizing.Fit, which picks the preset's entry from five per-eye SDK ranges and
 * takes its optimal input scale. For several eyes it clamps the mean scale into the range every
 * eye allows. Sizes are kept between the minimum and the output, and a Reason names each refusal.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class UpscalingSizingTests
{
    /// <summary>
    /// The leading true marks the entry as usable; a default ModeRange is not.
    /// </summary>
    private static ModeRange Range(int optW, int optH, int minW, int minH, int maxW, int maxH)
        => new(true, optW, optH, minW, minH, maxW, maxH);

    /// <summary>
    /// Five identical entries, one per preset.
    /// </summary>
    private static ModeRange[] Same(ModeRange range) => new[] { range, range, range, range, range };

    [Fact]
    public void RefusesInputsItCannotPairPerEye()
    {
        var ranges = Same(Range(50, 50, 0, 0, 100, 100));
        // Two widths against one height cannot be paired per eye.
        Assert.Equal("view count mismatch",
            UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 100, 100 }, new[] { 100 }, new[] { ranges, ranges }).Reason);
        Assert.Equal("invalid output size",
            UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 100 }, new[] { 0 }, new[] { ranges }).Reason);
        // Only four entries, one short of the five presets, so the fit is refused with no eyes.
        var short4 = new[] { ranges[0], ranges[0], ranges[0], ranges[0] };
        var refused = UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 100 }, new[] { 100 }, new[] { short4 });
        Assert.False(refused.Ok);
        Assert.Equal("missing SDK ranges", refused.Reason);
        Assert.Empty(refused.Eyes);
    }

    [Fact]
    public void TakesTheOptimalScaleOfThePresetsOwnEntry()
    {
        // Only the Performance entry (index 2) is usable; the others are unsupported.
        var ranges = new ModeRange[5];
        // Performance optimal 1000x500 on a 2000x1000 output gives scale 0.5, inside its range, so
        // nothing is clamped.
        ranges[2] = Range(1000, 500, 500, 250, 2000, 1000);
        var fit = UpscalingSizing.Fit(UpscalingPreset.Performance, new[] { 2000 }, new[] { 1000 }, new[] { ranges });
        Assert.True(fit.Ok);
        Assert.Equal(0.5f, fit.EffectiveScale);
        Assert.False(fit.Clamped);
        Assert.Equal((1000, 500), (fit.Eyes[0].Width, fit.Eyes[0].Height));
        // The Quality entry is left at its default, so that preset is refused.
        Assert.Equal("preset unsupported at this output size",
            UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 2000 }, new[] { 1000 }, new[] { ranges }).Reason);
    }

    [Fact]
    public void ClampsTheMeanOptimalScaleIntoTheScalesEveryEyeAllows()
    {
        // Missing minima fall back to the optimal sizes, so eye 1 allows nothing below 0.7 while
        // the mean optimal scale is 0.6.
        var eye0 = Same(Range(1000, 500, 0, 0, 2000, 1000));
        var eye1 = Same(Range(1400, 700, 0, 0, 2000, 1000));
        // Both eyes take 2000 * 0.7 = 1400 by 1000 * 0.7 = 700.
        var fit = UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 2000, 2000 }, new[] { 1000, 1000 }, new[] { eye0, eye1 });
        Assert.True(fit.Ok);
        Assert.True(fit.Clamped);
        Assert.Equal(0.7f, fit.EffectiveScale, 4);
        Assert.All(fit.Eyes, eye => Assert.Equal((1400, 700), (eye.Width, eye.Height)));
    }

    [Fact]
    public void RefusesEyesWhoseScaleRangesDoNotOverlap()
    {
        // Eye 0 allows scales 0.5 to 0.6 and eye 1 allows 0.75 to 1.0, so no scale fits both.
        var eye0 = Same(Range(1000, 500, 1000, 500, 1200, 600));
        var eye1 = Same(Range(1500, 750, 1500, 750, 2000, 1000));
        var fit = UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 2000, 2000 }, new[] { 1000, 1000 }, new[] { eye0, eye1 });
        Assert.False(fit.Ok);
        Assert.Equal("no common scale for every eye", fit.Reason);
    }

    [Fact]
    public void KeepsSizesWithinTheMinimumAndTheOutput()
    {
        // 100 * 0.53f truncates to 52, below the 53 minimum the scale was clamped to.
        var lifted = UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 100 }, new[] { 100 },
            new[] { Same(Range(40, 40, 53, 53, 100, 100)) });
        Assert.Equal((53, 53), (lifted.Eyes[0].Width, lifted.Eyes[0].Height));

        // An optimal size above the output is cut to the output.
        var capped = UpscalingSizing.Fit(UpscalingPreset.Quality, new[] { 200 }, new[] { 100 },
            new[] { Same(Range(240, 120, 100, 50, 400, 200)) });
        // The 240x120 optimum on a 200x100 output is cut to the output size.
        Assert.Equal((200, 100), (capped.Eyes[0].Width, capped.Eyes[0].Height));
    }
}
