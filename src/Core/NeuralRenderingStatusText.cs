namespace BigScale.Core;

/// <summary>
/// The status row's text for a master/gate/lifecycle combination, shared by the panel and
/// its tests.
/// </summary>
/// <remarks>
/// Kept off the panel's Unity singletons so every combination can be exercised without an
/// Il2Cpp host.
/// </remarks>
public static class NeuralRenderingStatusText
{
    public static string For(bool gate, bool master, UpscalerKind upscaler, int nativeState)
    {
        // The gate and master switches take priority, so Off shows whatever the upscaler or native
        // state is.
        if (!gate || !master)
        {
            return "Off";
        }

        if (upscaler == UpscalerKind.Off)
        {
            return "Select an Upscaler";
        }

        // Native codes 2 to 5 map to fixed texts; every other value, including 0 and 1, reads
        // Waiting.
        return nativeState switch
        {
            NeuralRenderingState.Active => "Active",
            NeuralRenderingState.RuntimeMissing => "Runtime missing",
            NeuralRenderingState.Failed => "Failed",
            NeuralRenderingState.Unsupported => "Unsupported (desktop only)",
            _ => "Waiting",
        };
    }
}
