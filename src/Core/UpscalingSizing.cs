namespace BigScale.Core;

using System;

// The input size range one upscaler reports for a preset at one output size.
// A missing minimum falls back to the optimal size.
public readonly struct ModeRange
{
    public ModeRange(
        bool supported,
        int optimalWidth,
        int optimalHeight,
        int minWidth,
        int minHeight,
        int maxWidth,
        int maxHeight)
    {
        // A range with no optimal or no maximum size counts as unsupported, whatever the SDK flag
        // says.
        Supported = supported && optimalWidth > 0 && optimalHeight > 0 && maxWidth > 0 && maxHeight > 0;
        OptimalWidth = optimalWidth;
        OptimalHeight = optimalHeight;
        // Example: supported, min 0, optimal 1280 gives MinWidth 1280, so the preset cannot go
        // below optimal.
        MinWidth = supported && minWidth > 0 ? minWidth : optimalWidth;
        MinHeight = supported && minHeight > 0 ? minHeight : optimalHeight;
        MaxWidth = maxWidth;
        MaxHeight = maxHeight;
    }

    public bool Supported { get; }
    public int OptimalWidth { get; }
    public int OptimalHeight { get; }
    public int MinWidth { get; }
    public int MinHeight { get; }
    public int MaxWidth { get; }
    public int MaxHeight { get; }
}

// One eye's fed input.
public readonly struct InputSize
{
    public InputSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public override string ToString() => Width + "x" + Height;
}

// The fitted input scale for one preset, or the reason the preset cannot be used
// at this output size.
public sealed class SizeFit
{
    public bool Ok { get; init; }
    public string Reason { get; init; } = "";
    public UpscalingPreset Preset { get; init; }

    // Applied to every eye; meaningful only when Ok.
    public float EffectiveScale { get; init; }

    // Whether the optimal scale had to be clamped, for diagnostics.
    public bool Clamped { get; init; }
    public InputSize[] Eyes { get; init; } = Array.Empty<InputSize>();
}

// Fits one common input scale for every eye within the ranges the SDK reports.
public static class UpscalingSizing
{
    private readonly struct Interval
    {
        public Interval(float low, float high)
        {
            Low = low;
            High = high;
        }

        public float Low { get; }
        public float High { get; }
    }

    // Number of mode range entries each eye must supply, one per preset.
    public const int ModeInfoCount = 5;

    public static SizeFit Fit(
        UpscalingPreset preset,
        int[] outputWidths,
        int[] outputHeights,
        ModeRange[][] rangesPerEye)
    {
        // Each eye needs one width, one height and one range array; a count mismatch refuses
        // rather than guessing a pairing.
        if (outputWidths == null || outputHeights == null || rangesPerEye == null ||
            outputWidths.Length == 0 || outputWidths.Length != outputHeights.Length ||
            outputWidths.Length != rangesPerEye.Length)
        {
            return Fail(preset, "view count mismatch");
        }

        for (int eye = 0; eye < outputWidths.Length; eye++)
        {
            if (outputWidths[eye] <= 0 || outputHeights[eye] <= 0)
            {
                return Fail(preset, "invalid output size");
            }

            // Any shorter array would make the index lookup below throw, so it is refused here.
            if (rangesPerEye[eye] == null || rangesPerEye[eye].Length < ModeInfoCount)
            {
                return Fail(preset, "missing SDK ranges");
            }
        }

        int index = UpscalingModes.ModeInfoIndex(preset);

        // One common scale is required: all eyes share one preset, so intervals
        // that do not overlap are a refusal.
        Interval interval = CommonInterval(index, outputWidths, outputHeights, rangesPerEye, out bool supported);
        if (!supported)
        {
            return Fail(preset, "preset unsupported at this output size");
        }

        // Example: eye 0 allows 0.5 to 0.7 and eye 1 allows 0.75 to 1.0; low 0.75 exceeds high
        // 0.7, so there is no fit.
        if (interval.Low > interval.High)
        {
            return Fail(preset, "no common scale for every eye");
        }

        float optimal = OptimalScale(index, outputWidths, outputHeights, rangesPerEye);
        if (float.IsNaN(optimal))
        {
            return Fail(preset, "preset reports no optimal size");
        }

        // The optimal scale is the SDK's own request. When the common interval
        // excludes it, clamp to the nearest scale the interval allows.
        float scale = Math.Clamp(optimal, interval.Low, interval.High);
        InputSize[] eyes = BuildSizes(scale, outputWidths, outputHeights, index, rangesPerEye);
        if (eyes == null)
        {
            return Fail(preset, "no supported input size for every eye");
        }

        return new SizeFit
        {
            Ok = true,
            Preset = preset,
            EffectiveScale = scale,
            Clamped = Math.Abs(scale - optimal) > 0.0001f,
            Eyes = eyes,
        };
    }

    private static SizeFit Fail(UpscalingPreset preset, string reason) => new()
    {
        Ok = false,
        Preset = preset,
        EffectiveScale = 0f,
        Clamped = false,
        Eyes = Array.Empty<InputSize>(),
        Reason = reason,
    };

    // The intersection, across eyes, of the scales every eye's supported range
    // allows. Reports unsupported when any eye cannot take this preset at all.
    private static Interval CommonInterval(
        int index, int[] widths, int[] heights, ModeRange[][] ranges, out bool supported)
    {
        supported = false;
        // Starts at 0 and float.MaxValue so the first eye sets both bounds.
        float low = 0f;
        float high = float.MaxValue;
        for (int eye = 0; eye < widths.Length; eye++)
        {
            ModeRange range = ranges[eye][index];
            if (!range.Supported)
            {
                supported = false;
                return default;
            }

            supported = true;

            // Both axes are scaled together by one factor, so the binding bound is
            // the larger of the per-axis minima and the smaller of the maxima.
            float minScale = Math.Max(
                range.MinWidth / (float)widths[eye],
                range.MinHeight / (float)heights[eye]);
            float maxScale = Math.Min(
                range.MaxWidth / (float)widths[eye],
                range.MaxHeight / (float)heights[eye]);
            if (minScale > low)
            {
                low = minScale;
            }

            if (maxScale < high)
            {
                high = maxScale;
            }
        }

        return new Interval(low, high);
    }

    private static float OptimalScale(int index, int[] widths, int[] heights, ModeRange[][] ranges)
    {
        float sum = 0f;
        for (int eye = 0; eye < widths.Length; eye++)
        {
            ModeRange range = ranges[eye][index];
            if (!range.Supported)
            {
                return float.NaN;
            }

            // Each eye's optimal scale is the mean of its two axis ratios. Example: 1280/2000 and
            // 720/1000 give (0.64 + 0.72) / 2 = 0.68.
            sum += (range.OptimalWidth / (float)widths[eye] + range.OptimalHeight / (float)heights[eye]) * 0.5f;
        }

        // Mean of the per-eye optimal scales.
        return sum / widths.Length;
    }

    private static InputSize[] BuildSizes(
        float scale, int[] widths, int[] heights, int index, ModeRange[][] ranges)
    {
        var sizes = new InputSize[widths.Length];
        for (int eye = 0; eye < widths.Length; eye++)
        {
            ModeRange range = ranges[eye][index];
            if (!range.Supported)
            {
                return null;
            }

            // Truncation: 2000 * 0.6667 gives 1333, not 1334.
            int width = (int)(widths[eye] * scale);
            int height = (int)(heights[eye] * scale);

            // Clearing the bound is not enough: truncation can land just below it.
            width = Math.Clamp(width, Math.Max(1, range.MinWidth), Math.Max(1, range.MaxWidth));
            height = Math.Clamp(height, Math.Max(1, range.MinHeight), Math.Max(1, range.MaxHeight));

            // The input never exceeds the output size.
            width = Math.Min(width, widths[eye]);
            height = Math.Min(height, heights[eye]);
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            sizes[eye] = new InputSize(width, height);
        }

        return sizes;
    }
}
