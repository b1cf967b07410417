/*
 * Checks that NeuralRenderingStatusText.For judges the two switches and the chosen upscaler before
 * the native state.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class NeuralRenderingStatusTextTests
{
    /// <summary>
    /// Either switch off gives Off, and with both on an Off upscaler asks for a selection. Only
    /// then does the state choose the text, and the native Off state reads as Waiting.
    /// </summary>
    [Theory]
    [InlineData(false, true, UpscalerKind.Dlss, NeuralRenderingState.Active, "Off")]
    [InlineData(true, false, UpscalerKind.Dlss, NeuralRenderingState.Active, "Off")]
    [InlineData(true, true, UpscalerKind.Off, NeuralRenderingState.Active, "Select an Upscaler")]
    [InlineData(true, true, UpscalerKind.Dlss, NeuralRenderingState.Active, "Active")]
    [InlineData(true, true, UpscalerKind.Dlss, NeuralRenderingState.RuntimeMissing, "Runtime missing")]
    [InlineData(true, true, UpscalerKind.Dlss, NeuralRenderingState.Failed, "Failed")]
    [InlineData(true, true, UpscalerKind.Dlss, NeuralRenderingState.Unsupported, "Unsupported (desktop only)")]
    [InlineData(true, true, UpscalerKind.Dlss, NeuralRenderingState.Off, "Waiting")]
    public void TextFollowsTheSwitchesThenTheNativeState(bool gate, bool master, UpscalerKind upscaler, int state, string text)
        => Assert.Equal(text, NeuralRenderingStatusText.For(gate, master, upscaler, state));
}
