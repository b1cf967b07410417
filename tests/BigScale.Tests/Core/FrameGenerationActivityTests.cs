/*
 * Tests that FrameGenerationActivity confirms nothing until Reset sets a request number, kind and
 * baseline, and then confirms only an observation matching all three with a generated frame past
 * the baseline.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class FrameGenerationActivityTests
{
    [Fact]
    public void NothingIsConfirmedBeforeAReset()
    {
        var activity = new FrameGenerationActivity();
        activity.Observe(0, FrameGenerationKind.Off, true, 10);
        Assert.False(activity.Confirmed(0, FrameGenerationKind.Off));
        Assert.Equal(FrameGenerationKind.Off, activity.ConfirmedProvider);
    }

    [Fact]
    public void ConfirmsOnlyGeneratedPresentsPastTheBaselineOfTheRequest()
    {
        var activity = new FrameGenerationActivity();
        activity.Reset(3, FrameGenerationKind.Fsr, 100);
        // Each of these misses one condition: a count equal to the baseline, another request
        // number, another kind, or no generated frame.
        activity.Observe(3, FrameGenerationKind.Fsr, true, 100);
        activity.Observe(4, FrameGenerationKind.Fsr, true, 200);
        activity.Observe(3, FrameGenerationKind.Nvidia, true, 200);
        activity.Observe(3, FrameGenerationKind.Fsr, false, 200);
        Assert.False(activity.Confirmed(3, FrameGenerationKind.Fsr));

        // 101 is past the baseline of 100 and all else matches, so the request is confirmed for
        // that number and kind only.
        activity.Observe(3, FrameGenerationKind.Fsr, true, 101);
        Assert.True(activity.Confirmed(3, FrameGenerationKind.Fsr));
        Assert.False(activity.Confirmed(3, FrameGenerationKind.XeSs));
        Assert.False(activity.Confirmed(2, FrameGenerationKind.Fsr));
        Assert.Equal(FrameGenerationKind.Fsr, activity.ConfirmedProvider);

        // A later mismatched observation keeps the confirmation; a new request drops it.
        activity.Observe(3, FrameGenerationKind.Fsr, false, 0);
        Assert.True(activity.Confirmed(3, FrameGenerationKind.Fsr));
        activity.Reset(3, FrameGenerationKind.Fsr, 101);
        Assert.False(activity.Confirmed(3, FrameGenerationKind.Fsr));
        Assert.Equal(FrameGenerationKind.Off, activity.ConfirmedProvider);
    }
}
