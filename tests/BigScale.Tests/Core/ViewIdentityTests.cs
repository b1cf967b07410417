/*
 * Checks how ViewIdentity derives an eye and a slice from a packet's layout, slice and multipass
 * id, and how many eyes each layout expects.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class ViewIdentityTests
{
    /// <summary>
    /// 2D always gives eye 0, slice 0 and one eye. Array takes the eye and slice from the slice.
    /// Packed takes the eye from the multipass id, with -1 giving eye 0, and uses slice 0. Unknown
    /// layout 9 gives eye 0, slice 0 and two eyes.
    /// </summary>
    [Theory]
    [InlineData(ViewIdentity.Layout2D, 1, 3, 0, 0, 1)]
    [InlineData(ViewIdentity.LayoutArray, 1, 0, 1, 1, 2)]
    [InlineData(ViewIdentity.LayoutPacked, 0, 1, 1, 0, 2)]
    [InlineData(ViewIdentity.LayoutPacked, 1, -1, 0, 0, 2)]
    [InlineData(9, 1, 1, 0, 0, 2)]
    public void EyeAndSliceFollowTheLayout(int layout, int slice, int multipassId, int eye, int packetSlice, int eyes)
    {
        Assert.Equal(eye, ViewIdentity.EyeForPacket(layout, slice, multipassId));
        Assert.Equal(packetSlice, ViewIdentity.SliceForPacket(layout, slice));
        Assert.Equal(eyes, ViewIdentity.ExpectedEyes(layout));
    }
}
