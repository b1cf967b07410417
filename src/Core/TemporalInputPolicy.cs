namespace BigScale.Core;

/// <summary>
/// Coordinate and motion policy for the temporal upscalers, kept out of the frame
/// orchestration so it stays testable without Unity singletons.
/// </summary>
/// <remarks>
/// The motion scale ranges over the render resolution, and its Y sign depends on whether
/// the texture's first row is the image top or bottom.
/// </remarks>
public static class TemporalInputPolicy
{
    /// <summary>
    /// Scale applied to screen-space motion vectors before temporal evaluation.
    /// </summary>
    public static (float x, float y) MotionScale(int renderWidth, int renderHeight, bool uvStartsAtTop)
    {
        // A zero scale signals the caller to wait; it must not be used as a real scale.
        if (renderWidth <= 0 || renderHeight <= 0)
        {
            // The caller must defer rather than guess a scale.
            return (0f, 0f);
        }

        // Y is negated when row zero is the top. For example, 1920x1080 gives (-1920, -1080) with
        // a top origin and (-1920, 1080) without.
        return (-renderWidth, uvStartsAtTop ? -renderHeight : renderHeight);
    }

    /// <summary>
    /// Passes the signed jitter offsets through unchanged.
    /// </summary>
    public static (float x, float y) Jitter(float clipPixelX, float clipPixelY)
    {
        return (clipPixelX, clipPixelY);
    }
}
