/*
 * Checks PresentationExtent.TryResolve, which accepts an active viewport with its eyes inside the
 * colour, depth and motion allocations or fails with a reason naming the first failing check. It
 * also checks IsFullTarget, which compares a target with the output extent.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class PresentationExtentTests
{
    /// <summary>
    /// Each height is derived as width * 9 / 16, so every extent is 16:9 unless an eye says
    /// otherwise; with the defaults the active extent is 1280x720 and the output 1920x1080. The
    /// default eye is 1279 wide, one pixel short of the active width, and still passes.
    /// </summary>
    private static bool Resolve(out PresentationBounds bounds, out string reason,
        int active = 1280, int color = 1920, int depth = 1920, int motion = 1280, int slices = 1, int layout = 0,
        InputSize[] eyes = null, int outputWidth = 1920)
        => PresentationExtent.TryResolve(active, active * 9 / 16, outputWidth, 1080, color, color * 9 / 16,
            depth, depth * 9 / 16, motion, motion * 9 / 16, slices, layout,
            eyes ?? new[] { new InputSize(1279, 720) }, out bounds, out reason);

    [Fact]
    public void AcceptsAnActiveViewportInsideLargerAllocations()
    {
        Assert.True(Resolve(out var bounds, out _));
        Assert.Equal((1280, 720), (bounds.ActiveWidth, bounds.ActiveHeight));
        // Motion at exactly half the active extent is accepted too.
        Assert.True(Resolve(out _, out _, motion: 640));
    }

    [Fact]
    public void NamesTheFirstFailingCheck()
    {
        // With the active width at 0 the height is 0 too, and that check comes before all others.
        Assert.False(Resolve(out _, out var reason, active: 0, color: 0));
        Assert.Contains("no active extent", reason);
        Assert.False(Resolve(out _, out reason, outputWidth: 0));
        Assert.Contains("no output extent", reason);
        Assert.False(Resolve(out _, out reason, eyes: new InputSize[0]));
        Assert.Contains("no eyes", reason);
        Assert.False(Resolve(out _, out reason, slices: 0));
        Assert.Contains("no slices", reason);
        // Two eyes in layout 1 need two slices, but only one is given.
        Assert.False(Resolve(out _, out reason, slices: 1, layout: 1,
            eyes: new[] { new InputSize(1280, 720), new InputSize(1280, 720) }));
        Assert.Contains("needs 2 slices", reason);
        // An eye 1278 wide, two pixels short of the active width, no longer matches it.
        Assert.False(Resolve(out _, out reason, eyes: new[] { new InputSize(1278, 720) }));
        Assert.Contains("does not match the active", reason);
        // Colour at 1024x576 is smaller than the 1280x720 active extent.
        Assert.False(Resolve(out _, out reason, color: 1024));
        Assert.StartsWith("colour allocation", reason);
        Assert.False(Resolve(out _, out reason, depth: 1024));
        Assert.StartsWith("depth allocation", reason);
        // Motion at 1000x562 is neither the active extent nor half of it.
        Assert.False(Resolve(out _, out reason, motion: 1000));
        Assert.StartsWith("motion vectors", reason);
    }

    [Fact]
    public void RefusesAViewportOfAnotherAspect()
    {
        // The 2560x1080 output no longer has the 16:9 aspect of the active extent.
        Assert.False(Resolve(out _, out var reason, outputWidth: 2560));
        Assert.Contains("different aspects", reason);
    }

    [Fact]
    public void PackedLayoutChecksEachEyeAgainstTheAllocations()
    {
        var eyes = new[] { new InputSize(1280, 720), new InputSize(1280, 720) };
        // Two eyes in one slice are fine when the layout is packed.
        Assert.True(Resolve(out _, out _, layout: 2, eyes: eyes));
        // In the packed layout each eye is checked on its own: a zero width is empty.
        Assert.False(Resolve(out _, out var reason, layout: 2, eyes: new[] { new InputSize(0, 720) }));
        Assert.Contains("empty eye", reason);
        // The 2000x1125 eye exceeds the 1920x1080 colour allocation.
        Assert.False(Resolve(out _, out reason, layout: 2, eyes: new[] { new InputSize(2000, 1125) }));
        Assert.StartsWith("colour allocation", reason);
        Assert.False(Resolve(out _, out reason, layout: 2, depth: 1024, eyes: eyes));
        Assert.StartsWith("depth allocation", reason);
        // A 1280x600 eye no longer has the output's aspect.
        Assert.False(Resolve(out _, out reason, layout: 2, eyes: new[] { new InputSize(1280, 600) }));
        Assert.Contains("different aspects", reason);
    }

    [Fact]
    public void ClassifiesTargetsAgainstTheOutput()
    {
        // Only a target equal to the output counts as full, and a zero output never does.
        Assert.True(PresentationExtent.IsFullTarget(1920, 1080, 1920, 1080));
        Assert.False(PresentationExtent.IsFullTarget(1920, 1000, 1920, 1080));
        Assert.False(PresentationExtent.IsFullTarget(0, 0, 0, 0));
    }
}
