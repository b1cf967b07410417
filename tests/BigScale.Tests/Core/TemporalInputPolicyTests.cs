/*
 * MotionScale returns the render size with x always negated and y negated only when the flag is
 * set. A zero dimension yields (0, 0).
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class TemporalInputPolicyTests
{
    [Fact]
    public void MotionScaleSpansTheRenderSizeWithTheRowOrderSign()
    {
        Assert.Equal((-1920f, -1080f), TemporalInputPolicy.MotionScale(1920, 1080, true));
        Assert.Equal((-1920f, 1080f), TemporalInputPolicy.MotionScale(1920, 1080, false));
        // No size means wait, never a scale.
        Assert.Equal((0f, 0f), TemporalInputPolicy.MotionScale(1920, 0, true));
    }
}
