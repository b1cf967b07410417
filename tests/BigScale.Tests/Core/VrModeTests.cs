/*
 * Checks that VrMode.IsRequested reads the command line so that the last request or deny switch
 * wins, matched without regard to case. No arguments, or only other switches such as "-vr", mean
 * no request.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class VrModeTests
{
    [Fact]
    public void TheLastSwitchWinsIgnoringCase()
    {
        Assert.False(VrMode.IsRequested(null));
        Assert.False(VrMode.IsRequested(new[] { "-screen-fullscreen", "-vr" }));
        Assert.True(VrMode.IsRequested(new[] { "-BIGWALKVR-VR" }));
        Assert.False(VrMode.IsRequested(new[] { VrMode.RequestSwitch, VrMode.DenySwitch }));
        Assert.True(VrMode.IsRequested(new[] { VrMode.DenySwitch, VrMode.RequestSwitch }));
    }
}
