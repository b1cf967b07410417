/*
 * Checks case by case whether a requested frame-generation kind needs a restart given the bound
 * family number: an Off request and family 0 need none, and family 1 takes Fsr but not Streamline.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class FrameGenerationFamilyTests
{
    [Theory]
    [InlineData(2u, FrameGenerationKind.Off, false)]
    [InlineData(0u, FrameGenerationKind.Streamline, false)]
    [InlineData(1u, FrameGenerationKind.Anr, false)]
    [InlineData(3u, FrameGenerationKind.Anr, true)]
    [InlineData(1u, FrameGenerationKind.Streamline, true)]
    [InlineData(3u, FrameGenerationKind.Streamline, false)]
    [InlineData(1u, FrameGenerationKind.Fsr, false)]
    [InlineData(2u, FrameGenerationKind.Nvidia, true)]
    public void RestartsOnlyOutsideTheBoundFamily(uint family, FrameGenerationKind requested, bool restart)
        => Assert.Equal(restart, FrameGenerationFamily.RestartRequired(family, requested));
}
