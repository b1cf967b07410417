/*
 * Tests FramePolicy.Satisfied, which says whether an operation has its inputs and otherwise names
 * the first missing one; the output height is fixed at 100.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class FramePolicyTests
{
    [Theory]
    [InlineData(2, false, 0, false, false, false, "unknown operation 2")]
    [InlineData(FramePolicy.Shutdown, false, 0, false, false, false, "")]
    [InlineData(FramePolicy.Probe, false, 100, true, true, true, "colour")]
    [InlineData(FramePolicy.Probe, true, 0, true, true, true, "output extent 0x100")]
    [InlineData(FramePolicy.Probe, true, 100, false, false, false, "")]
    [InlineData(FramePolicy.Evaluate, true, 100, false, true, true, "depth")]
    [InlineData(FramePolicy.Evaluate, true, 100, true, false, true, "motion vectors")]
    [InlineData(FramePolicy.Evaluate, true, 100, true, true, false, "output target")]
    [InlineData(FramePolicy.Evaluate, true, 100, true, true, true, "")]
    public void NamesWhatTheOperationIsMissing(int operation, bool color, int width, bool depth, bool motion, bool output, string missing)
    {
        // Probe needs colour and a nonzero output extent but not depth, motion or output; Evaluate
        // needs depth, motion vectors and an output target; Shutdown needs nothing; an unknown
        // operation is named by number.
        var satisfied = FramePolicy.Satisfied(operation, color, width, 100, depth, motion, output, out var reason);
        Assert.Equal(missing, reason);
        // Success must coincide with an empty reason.
        Assert.Equal(missing.Length == 0, satisfied);
    }
}
