/*
 * Checks the UpscalingModes helpers. Streamline is mapped to Off and kept out of the frame
 * generation order. NativeAA is named by upscaler. The frame multiplier ceiling is bounded by the
 * provider.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class UpscalingModesTests
{
    [Fact]
    public void StreamlineIsNeverSelectable()
    {
        // Any other provider, such as Anr, comes back unchanged.
        Assert.Equal(FrameGenerationKind.Off, UpscalingModes.Selectable(FrameGenerationKind.Streamline));
        Assert.Equal(FrameGenerationKind.Anr, UpscalingModes.Selectable(FrameGenerationKind.Anr));
        Assert.DoesNotContain(FrameGenerationKind.Streamline, UpscalingModes.FrameGenerationOrder);
    }

    [Fact]
    public void NativeAntiAliasingIsCalledDlaaOnlyForNvidia()
    {
        // DlssPresetL gives DLAA, while Fsr4 gives the generic "Native AA"; preset 0 is named
        // Quality.
        Assert.Equal("DLAA", UpscalingModes.Name(UpscalingPreset.NativeAA, UpscalerKind.DlssPresetL));
        Assert.Equal("Native AA", UpscalingModes.Name(UpscalingPreset.NativeAA, UpscalerKind.Fsr4));
        Assert.Equal("Quality", UpscalingModes.Name((UpscalingPreset)0, UpscalerKind.Dlss));
    }

    /// <summary>
    /// Off gives 0. Anr gives 2 whether 1 or 4 is reported. Nvidia reporting 8 is held to 6. XeSs
    /// keeps its reported 3.
    /// </summary>
    [Theory]
    [InlineData(FrameGenerationKind.Off, 4, 0)]
    [InlineData(FrameGenerationKind.Anr, 1, 2)]
    [InlineData(FrameGenerationKind.Nvidia, 8, 6)]
    [InlineData(FrameGenerationKind.Anr, 4, 2)]
    [InlineData(FrameGenerationKind.XeSs, 3, 3)]
    public void MultiplierCeilingIsBoundedByTheProvider(FrameGenerationKind provider, int reported, int ceiling)
        => Assert.Equal(ceiling, UpscalingModes.FrameMultiplierCeiling(provider, reported));
}
