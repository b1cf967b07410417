/*
 * Tests HudPlacement: TryResolveInset picks an inset from four measured gaps, a fallback and a
 * maximum, and TryGetRows places a stack of rows inset from a rectangle's bottom-left corner.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class HudPlacementTests
{
    [Fact]
    public void InsetIsTheSmallestMeasurableGapCapped()
    {
        // The NaN and negative gaps are skipped, leaving 20 as the smallest.
        Assert.True(HudPlacement.TryResolveInset(30, 20, float.NaN, -5, 16, 64, out var inset));
        Assert.Equal(20f, inset);
        // The smallest gap, 20, is cut to the maximum of 10.
        HudPlacement.TryResolveInset(30, 20, 50, 40, 16, 10, out inset);
        Assert.Equal(10f, inset);
    }

    [Fact]
    public void UnmeasurableGapsGiveWayToTheCappedFallback()
    {
        // A gap of 2, under the fallback of 16, yields the fallback instead.
        HudPlacement.TryResolveInset(2, 30, 50, 40, 16, 64, out var inset);
        Assert.Equal(16f, inset);
        // No gap is measurable, so the fallback 16 is used and capped to 10.
        HudPlacement.TryResolveInset(float.NaN, -1, float.PositiveInfinity, -3, 16, 10, out inset);
        Assert.Equal(10f, inset);
    }

    [Fact]
    public void RefusesAnUnusableFallbackOrMaximum()
    {
        Assert.False(HudPlacement.TryResolveInset(20, 20, 20, 20, 0, 64, out var inset));
        Assert.Equal(0f, inset);
        Assert.False(HudPlacement.TryResolveInset(20, 20, 20, 20, 16, float.NaN, out inset));
        Assert.Equal(0f, inset);
    }

    [Fact]
    public void RowsSitInsetFromTheBottomLeft()
    {
        Assert.True(HudPlacement.TryGetRows(100, 50, 800, 600, 16, 3, 20, out var left, out var bottom, out var width, out var height));
        // Left 100 + 16, bottom 50 + 16, width 800 less 16 on each side, height 3 rows of 20.
        Assert.Equal((116f, 66f, 768f, 60f), (left, bottom, width, height));
        // 20 less 2 × 15 would be negative, so the width is held at 1.
        HudPlacement.TryGetRows(0, 0, 20, 600, 15, 1, 20, out _, out _, out width, out _);
        Assert.Equal(1f, width);
    }

    [Fact]
    public void RowsRefuseUnusableOrOverflowingGeometry()
    {
        Assert.False(HudPlacement.TryGetRows(float.NaN, 0, 800, 600, 16, 3, 20, out var left, out _, out _, out _));
        Assert.False(HudPlacement.TryGetRows(0, 0, 0, 600, 16, 3, 20, out left, out _, out _, out _));
        Assert.False(HudPlacement.TryGetRows(0, 0, 800, 600, -1, 3, 20, out left, out _, out _, out _));
        Assert.False(HudPlacement.TryGetRows(0, 0, 800, 600, 16, 0, 20, out left, out _, out _, out _));
        // Three rows of float.MaxValue overflow, so the call is refused; the last refusal must
        // zero its outputs.
        Assert.False(HudPlacement.TryGetRows(0, 0, 800, 600, 16, 3, float.MaxValue, out left, out _, out _, out var height));
        Assert.Equal((0f, 0f), (left, height));
    }
}
