using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class ViewIdentityTests
{
    [Theory]
    [InlineData(ViewIdentity.Layout2D, 1, 3, 0, 0, 1, false)]
    [InlineData(ViewIdentity.LayoutArray, 1, 0, 1, 1, 2, true)]
    [InlineData(ViewIdentity.LayoutPacked, 0, 1, 1, 0, 2, false)]
    [InlineData(ViewIdentity.LayoutPacked, 1, -1, 0, 0, 2, false)]
    [InlineData(9, 1, 1, 0, 0, 2, false)]
    public void EyeAndSliceFollowTheLayout(int layout, int slice, int multipassId, int eye, int packetSlice, int eyes, bool singlePass)
    {
        Assert.Equal(eye, ViewIdentity.EyeForPacket(layout, slice, multipassId));
        Assert.Equal(packetSlice, ViewIdentity.SliceForPacket(layout, slice));
        Assert.Equal(eyes, ViewIdentity.ExpectedEyes(layout));
        Assert.Equal(singlePass, ViewIdentity.IsSinglePassStereo(layout));
    }
}
