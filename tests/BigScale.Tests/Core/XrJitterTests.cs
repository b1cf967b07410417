/*
 * Checks the XrJitter helpers. They give a Halton phase count that grows with the upscale ratio,
 * per-frame pixel offsets centred on the pixel, their clip-space form and frame problem
 * classification.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class XrJitterTests
{
    /// <summary>
    /// A ratio of 1 or a zero input gives 8. 1920 / 1280 = 1.5 gives 8 * 2.25 = 18. A ratio of 3
    /// gives 64 rather than 8 * 9 = 72.
    /// </summary>
    [Theory]
    [InlineData(0, 1920, 8)]
    [InlineData(1920, 1920, 8)]
    [InlineData(1280, 1920, 18)]
    [InlineData(640, 1920, 64)]
    public void PhaseCountGrowsWithTheSquareOfTheUpscale(int input, int output, int phases)
        => Assert.Equal(phases, XrJitter.PhaseCount(input, output));

    [Fact]
    public void PixelOffsetWalksTheHaltonSequenceCentredOnThePixel()
    {
        // Frame 0 uses Halton index 1: 1/2 and 1/3.
        var (x0, y0) = XrJitter.PixelOffset(0, 8);
        Assert.Equal(0f, x0, 5);
        Assert.Equal(1f / 3f - 0.5f, y0, 5);
        // Index 3: 0.75 in base 2, 1/9 in base 3.
        var (x2, y2) = XrJitter.PixelOffset(2, 8);
        Assert.Equal(0.25f, x2, 5);
        Assert.Equal(1f / 9f - 0.5f, y2, 5);
        // Frames wrap modulo the phase count, so 8 matches 0 and -1 matches 7. A phase count of 0
        // acts like 8.
        Assert.Equal(XrJitter.PixelOffset(0, 8), XrJitter.PixelOffset(8, 8));
        Assert.Equal(XrJitter.PixelOffset(7, 8), XrJitter.PixelOffset(-1, 8));
        Assert.Equal(XrJitter.PixelOffset(3, 8), XrJitter.PixelOffset(3, 0));
    }

    [Fact]
    public void ClipOffsetSpansTwoOverTheSizeAndFollowsTheRasterDirection()
    {
        // 2 * 0.5 / 100 = 0.01 and 2 * 0.25 / 50 = 0.01. The flag negates y, and a zero size
        // yields (0, 0).
        Assert.Equal((0.01f, -0.01f), XrJitter.ClipOffset(0.5f, 0.25f, 100, 50, true));
        Assert.Equal((0.01f, 0.01f), XrJitter.ClipOffset(0.5f, 0.25f, 100, 50, false));
        Assert.Equal((0f, 0f), XrJitter.ClipOffset(0.5f, 0.25f, 0, 50, false));
    }

    [Fact]
    public void ClassifiesFrameProblems()
    {
        // Both eyes sampled is fine, one is a half pair and neither is not sampled.
        Assert.Equal(JitterFrameProblem.None, XrJitter.PairProblem(true, true));
        Assert.Equal(JitterFrameProblem.HalfPair, XrJitter.PairProblem(false, true));
        Assert.Equal(JitterFrameProblem.NotSampled, XrJitter.PairProblem(false, false));
        // Differing extents mismatch, and a zero dimension in the second extent counts as not
        // sampled.
        Assert.Equal(JitterFrameProblem.None, XrJitter.ExtentProblem(960, 540, 960, 540));
        Assert.Equal(JitterFrameProblem.ExtentMismatch, XrJitter.ExtentProblem(960, 541, 960, 540));
        Assert.Equal(JitterFrameProblem.NotSampled, XrJitter.ExtentProblem(960, 540, 0, 540));
    }
}
