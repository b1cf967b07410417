/*
 * Computes sub-pixel camera jitter for temporal upscaling and checks that it was applied
 * consistently. PhaseCount sizes the jitter sequence from the output-to-input width ratio.
 * PixelOffset picks a Halton (2,3) point for a frame within that sequence, and ClipOffset converts
 * it to clip-space units. PairProblem and ExtentProblem classify a frame's jitter as a
 * JitterFrameProblem.
 */
namespace BigScale.Core;

using System;

public enum JitterFrameProblem
{
    None,
    NotSampled,
    HalfPair,
    ExtentMismatch,
}

public static class XrJitter
{
    private const int MinimumPhases = 8;
    private const int MaximumPhases = 64;

    public static int PhaseCount(int inputWidth, int outputWidth)
    {
        if (inputWidth <= 0 || outputWidth <= 0)
        {
            return MinimumPhases;
        }

        double scale = outputWidth / (double)inputWidth;
        return PhaseCount(scale);
    }

    private static int PhaseCount(double scale)
    {
        if (scale <= 1.0)
        {
            return MinimumPhases;
        }

        // The phase count grows with the square of the linear upscale factor.
        int phases = (int)Math.Ceiling(MinimumPhases * scale * scale);
        if (phases < MinimumPhases)
        {
            return MinimumPhases;
        }

        // For example, 1280 to 2560 gives scale 2 and ceil(8*2*2) = 32 phases. A scale of 3 gives
        // 72, which is capped at 64.
        return phases > MaximumPhases ? MaximumPhases : phases;
    }

    // Halton (2,3) offset for a frame, centred on the pixel, in pixels.
    public static (float, float) PixelOffset(int frameIndex, int phaseCount)
    {
        if (phaseCount <= 0)
        {
            phaseCount = MinimumPhases;
        }

        // The double modulo keeps negative frame indices in range, and the +1 skips Halton index
        // 0, which would be (0,0). For example, frame -1 with 8 phases maps to index 8.
        int index = (frameIndex % phaseCount + phaseCount) % phaseCount + 1;
        return (Halton(index, 2) - 0.5f, Halton(index, 3) - 0.5f);
    }

    // Converts a pixel offset into clip-space units of the input size.
    public static (float, float) ClipOffset(float pixelX, float pixelY, int inputWidth, int inputHeight, bool uvStartsAtTop)
    {
        if (inputWidth <= 0 || inputHeight <= 0)
        {
            return (0f, 0f);
        }

        // Clip space spans two units across the input, so one pixel is 2/size. Y is negated when
        // UV starts at the top.
        float clipY = 2f * pixelY / inputHeight;
        return (2f * pixelX / inputWidth, uvStartsAtTop ? -clipY : clipY);
    }

    public static JitterFrameProblem PairProblem(bool eye0Applied, bool eye1Applied)
    {
        // One eye jittered without the other is a half pair. Neither eye jittered means the frame
        // was not sampled.
        if (eye0Applied != eye1Applied)
        {
            return JitterFrameProblem.HalfPair;
        }

        return eye0Applied ? JitterFrameProblem.None : JitterFrameProblem.NotSampled;
    }

    public static JitterFrameProblem ExtentProblem(int rasterWidth, int rasterHeight, int basisWidth, int basisHeight)
    {
        // A missing basis size counts as not sampled rather than as a mismatch.
        if (basisWidth <= 0 || basisHeight <= 0)
        {
            return JitterFrameProblem.NotSampled;
        }

        if (rasterWidth != basisWidth || rasterHeight != basisHeight)
        {
            return JitterFrameProblem.ExtentMismatch;
        }

        return JitterFrameProblem.None;
    }

    private static float Halton(int index, int radix)
    {
        float result = 0f;
        float fraction = 1f / radix;
        int remaining = index;
        while (remaining > 0)
        {
            // Mirrors the index's digits around the radix point. For example, Halton(3, 2) is 0.5
            // + 0.25 = 0.75.
            result += remaining % radix * fraction;
            remaining /= radix;
            fraction /= radix;
        }

        return result;
    }
}
