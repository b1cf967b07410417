/*
 * Tests CategoryColumnLayout's two steps: TryGetSlot splits a column between a top and a bottom
 * edge into equal slots and gives one tab's height and centre, and TryMapSlot turns a slot into
 * the tab's own height and the shift to apply, allowing for pivot, scale and lean.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class CategoryColumnLayoutTests
{
    [Fact]
    public void SlotsSplitTheColumnTopDownAndShrinkOnlyTabsThatDoNotFit()
    {
        // A column from 100 down to -100 holding four tabs has slots 50 high.
        Assert.True(CategoryColumnLayout.TryGetSlot(100, -100, 40, 4, 1, out var height, out var center));
        // Slot 1 spans 50 down to 0, so its centre is 25; the 40-high tab fits and keeps its
        // height.
        Assert.Equal((40f, 25f), (height, center));
        Assert.True(CategoryColumnLayout.TryGetSlot(100, -100, 60, 4, 3, out height, out center));
        // Slot 3 spans -50 to -100, centre -75; the 60-high tab is too tall and is cut to the
        // slot's 50.
        Assert.Equal((50f, -75f), (height, center));
    }

    [Fact]
    public void SlotsRefuseUnusableColumnsTabsAndIndices()
    {
        // Refused in turn: top below bottom, a NaN edge, a zero tab height, no tabs, and indices 4
        // and -1, outside 0 to 3.
        Assert.False(CategoryColumnLayout.TryGetSlot(-100, 100, 40, 4, 0, out var height, out var center));
        Assert.False(CategoryColumnLayout.TryGetSlot(float.NaN, -100, 40, 4, 0, out height, out center));
        Assert.False(CategoryColumnLayout.TryGetSlot(100, -100, 0, 4, 0, out height, out center));
        Assert.False(CategoryColumnLayout.TryGetSlot(100, -100, 40, 0, 0, out height, out center));
        Assert.False(CategoryColumnLayout.TryGetSlot(100, -100, 40, 4, 4, out height, out center));
        Assert.False(CategoryColumnLayout.TryGetSlot(100, -100, 40, 4, -1, out height, out center));
        // 3e38 minus -3e38 is past float's range, so this column is refused too, and its outputs
        // must come back as zero.
        Assert.False(CategoryColumnLayout.TryGetSlot(3e38f, -3e38f, 40, 4, 0, out height, out center));
        Assert.Equal((0f, 0f), (height, center));
    }

    [Fact]
    public void MappingTakesTheResizeAroundThePivotOffTheShift()
    {
        // Grown from 40 to 50 around its bottom edge, the centre rises 5, so the tab moves 5 less.
        Assert.True(CategoryColumnLayout.TryMapSlot(0, 40, 0, 1, 0, 50, 0, out var height, out var shift));
        // The slot centre 0, less the 5 that the centre rose, gives a shift of -5.
        Assert.Equal((50f, -5f), (height, shift));
        // Flipped, the same growth lowers the centre.
        CategoryColumnLayout.TryMapSlot(0, 40, 0, -1, 0, 50, 0, out _, out shift);
        // A scale of -1 turns the rise of 5 into a drop, so the shift becomes +5.
        Assert.Equal(5f, shift);
    }

    [Fact]
    public void MappingConvertsTheSlotIntoTheTabsOwnScaleAndLean()
    {
        // Drawn twice as tall, a 100-high slot is 50 local units.
        CategoryColumnLayout.TryMapSlot(0, 50, 0.5f, 2, 0, 100, 0, out var height, out _);
        Assert.Equal(50f, height);
        // A width leaning 10 high leaves 40 of a 50-high slot for the height.
        CategoryColumnLayout.TryMapSlot(0, 50, 0.5f, 1, 10, 50, 0, out height, out _);
        Assert.Equal(40f, height);
    }

    [Fact]
    public void MappingRefusesTabsThatCannotTakeTheSlot()
    {
        // Refused one per call: a lean of 50 that uses the whole 50-high slot, a zero scale, a
        // zero height, a negative lean and a NaN position.
        Assert.False(CategoryColumnLayout.TryMapSlot(0, 40, 0.5f, 1, 50, 50, 0, out var height, out var shift));
        Assert.False(CategoryColumnLayout.TryMapSlot(0, 40, 0.5f, 0, 0, 50, 0, out height, out shift));
        Assert.False(CategoryColumnLayout.TryMapSlot(0, 0, 0.5f, 1, 0, 50, 0, out height, out shift));
        Assert.False(CategoryColumnLayout.TryMapSlot(0, 40, 0.5f, 1, -1, 50, 0, out height, out shift));
        Assert.False(CategoryColumnLayout.TryMapSlot(float.NaN, 40, 0.5f, 1, 0, 50, 0, out height, out shift));
        // Positions 3e38 and -3e38 lie 6e38 apart, past float's range; the refusal must zero both
        // outputs.
        Assert.False(CategoryColumnLayout.TryMapSlot(3e38f, 40, 0.5f, 1, 0, 50, -3e38f, out height, out shift));
        Assert.Equal((0f, 0f), (height, shift));
    }
}
