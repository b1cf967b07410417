namespace BigScale.Core;

/// <summary>
/// Mode names and the selection math shared by the in-game panel and its tests.
/// </summary>
/// <remarks>
/// Kept off the panel's Unity singletons so the cycling and clamping can be exercised
/// without an Il2Cpp host.
/// </remarks>
public static class NeuralRenderingModes
{
    public const int MinPasses = 1;
    public const int MaxPasses = 5;

    public static readonly NeuralRenderingStyle[] StyleOrder =
    {
        NeuralRenderingStyle.Default,
        NeuralRenderingStyle.Natural,
        NeuralRenderingStyle.Cinematic,
    };

    public static readonly NeuralRenderingTiming[] TimingOrder =
    {
        NeuralRenderingTiming.BeforeUpscaling,
        NeuralRenderingTiming.AfterUpscaling,
    };

    public static string Name(NeuralRenderingStyle style) => style switch
    {
        NeuralRenderingStyle.Natural => "Natural",
        NeuralRenderingStyle.Cinematic => "Cinematic",
        _ => "Default",
    };

    public static string Name(NeuralRenderingTiming timing) => timing switch
    {
        NeuralRenderingTiming.AfterUpscaling => "After Upscaling",
        _ => "Before Upscaling",
    };

    /// <summary>
    /// Reads a mode arriving as an integer, falling back to the default for any value the
    /// enumeration does not define.
    /// </summary>
    public static NeuralRenderingStyle StyleFromWire(int wire)
        => System.Enum.IsDefined(typeof(NeuralRenderingStyle), wire)
            ? (NeuralRenderingStyle)wire
            : NeuralRenderingStyle.Default;

    public static NeuralRenderingTiming TimingFromWire(int wire)
        => System.Enum.IsDefined(typeof(NeuralRenderingTiming), wire)
            ? (NeuralRenderingTiming)wire
            : NeuralRenderingTiming.BeforeUpscaling;

    public static int ClampPasses(int passes) => passes < MinPasses ? MinPasses : passes > MaxPasses ? MaxPasses : passes;

    /// <summary>
    /// Non-finite values fall back to the default and the result is clamped to 0..2.
    /// </summary>
    public static float ClampUnit(float value, float fallback = 1f)
    {
        // The fallback is itself checked afterwards, so a non-finite fallback also ends up as 1.
        if (!float.IsFinite(value))
        {
            value = fallback;
        }

        if (!float.IsFinite(value))
        {
            value = 1f;
        }

        // The range is 0..2, matching the slider bounds of the tuning page.
        if (value < 0f)
        {
            return 0f;
        }

        return value > 2f ? 2f : value;
    }

    public static NeuralRenderingStyle NextStyle(NeuralRenderingStyle current)
    {
        for (var i = 0; i < StyleOrder.Length; i++)
        {
            if (StyleOrder[i] == current)
            {
                // Wraps around, so the last style cycles back to the first.
                return StyleOrder[(i + 1) % StyleOrder.Length];
            }
        }

        // A value not in the order restarts the cycle at the first entry instead of throwing.
        return StyleOrder[0];
    }

    public static NeuralRenderingTiming NextTiming(NeuralRenderingTiming current)
    {
        for (var i = 0; i < TimingOrder.Length; i++)
        {
            if (TimingOrder[i] == current)
            {
                return TimingOrder[(i + 1) % TimingOrder.Length];
            }
        }

        return TimingOrder[0];
    }
}
