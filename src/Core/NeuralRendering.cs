/*
 * Declares neural rendering options: a style, whether it runs before or after upscaling, integer
 * state codes, and the kinds of settings rows.
 */
namespace BigScale.Core;

public enum NeuralRenderingStyle
{
    Default,
    Natural,
    Cinematic
}

public enum NeuralRenderingTiming
{
    BeforeUpscaling,
    AfterUpscaling
}

public static class NeuralRenderingState
{
    public const int Off = 0;
    public const int Waiting = 1;
    public const int Active = 2;
    public const int RuntimeMissing = 3;
    public const int Failed = 4;
    public const int Unsupported = 5;
}

public enum NeuralRenderingRowKind
{
    Toggle,
    Choice,
    Slider,
    Integer,
    Status,
}
