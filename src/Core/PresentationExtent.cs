namespace BigScale.Core;

/// <summary>
/// Resolves how much of a colour texture is presented output rather than allocation slack.
/// </summary>
/// <remarks>
/// A reduced-resolution scaling mode renders to a dynamically sized target and writes a
/// smaller viewport into it. The colour and the motion vectors are then only valid inside
/// the camera's active extent, so the allocations are checked to contain that extent and to
/// share the output's aspect before the extent is used.
/// </remarks>
public readonly struct PresentationBounds
{
    public PresentationBounds(int activeWidth, int activeHeight)
    {
        ActiveWidth = activeWidth;
        ActiveHeight = activeHeight;
    }

    public int ActiveWidth { get; }
    public int ActiveHeight { get; }
}

public static class PresentationExtent
{
    public static bool TryResolve(
        int activeWidth,
        int activeHeight,
        int outputWidth,
        int outputHeight,
        int colorWidth,
        int colorHeight,
        int depthWidth,
        int depthHeight,
        int motionWidth,
        int motionHeight,
        int slices,
        int layout,
        InputSize[] eyes,
        out PresentationBounds bounds,
        out string reason)
    {
        bounds = default;
        reason = "";

        // Checks run in order and the first failure fills the reason, so diagnostics always name a
        // single cause.
        if (activeWidth <= 0 || activeHeight <= 0)
        {
            reason = $"the camera target descriptor reports no active extent ({activeWidth}x{activeHeight})";
            return false;
        }

        if (outputWidth <= 0 || outputHeight <= 0)
        {
            reason = $"the camera reports no output extent ({outputWidth}x{outputHeight})";
            return false;
        }

        if (eyes == null || eyes.Length == 0)
        {
            reason = "the resolved fit has no eyes";
            return false;
        }

        if (slices <= 0)
        {
            reason = $"the colour texture has no slices ({slices})";
            return false;
        }

        // On the packed layout each eye must fit the colour and depth allocations and
        // share the output's aspect.
        if (layout == ViewIdentity.LayoutPacked)
        {
            foreach (var eye in eyes)
            {
                if (eye.Width <= 0 || eye.Height <= 0)
                {
                    reason = $"the packed layout has an empty eye ({eye.Width}x{eye.Height})";
                    return false;
                }

                if (!Contains(colorWidth, colorHeight, eye.Width, eye.Height))
                {
                    reason = $"colour allocation {colorWidth}x{colorHeight} does not contain the {eye} eye";
                    return false;
                }

                if (!Contains(depthWidth, depthHeight, eye.Width, eye.Height))
                {
                    reason = $"depth allocation {depthWidth}x{depthHeight} does not contain the {eye} eye";
                    return false;
                }

                if (!SameAspect(eye.Width, eye.Height, outputWidth, outputHeight))
                {
                    reason = $"the {eye} eye and the {outputWidth}x{outputHeight} output have different aspects";
                    return false;
                }
            }
        }
        else
        {
            if (eyes.Length > slices)
            {
                reason = $"layout {layout} needs {eyes.Length} slices but the colour texture has {slices}";
                return false;
            }

            // Each eye must equal the active viewport, within one pixel of rounding.
            foreach (var eye in eyes)
            {
                // A one-pixel tolerance absorbs rounding of scaled sizes. For example, an eye of
                // 1279x720 still matches an active 1280x720.
                if (System.Math.Abs(eye.Width - activeWidth) > 1 || System.Math.Abs(eye.Height - activeHeight) > 1)
                {
                    reason = $"fit eye {eye} does not match the active {activeWidth}x{activeHeight} viewport";
                    return false;
                }
            }

            if (!Contains(colorWidth, colorHeight, activeWidth, activeHeight))
            {
                reason = $"colour allocation {colorWidth}x{colorHeight} does not contain the active {activeWidth}x{activeHeight} viewport";
                return false;
            }

            if (!Contains(depthWidth, depthHeight, activeWidth, activeHeight))
            {
                reason = $"depth allocation {depthWidth}x{depthHeight} does not contain the active {activeWidth}x{activeHeight} viewport";
                return false;
            }

            if (!SameAspect(activeWidth, activeHeight, outputWidth, outputHeight))
            {
                reason = $"the active {activeWidth}x{activeHeight} viewport and the {outputWidth}x{outputHeight} output have different aspects";
                return false;
            }
        }

        // Motion vectors are accepted at exactly half the active extent, or at any size that
        // contains it.
        if (motionWidth > 0 && motionHeight > 0
            && motionWidth * 2 == activeWidth && motionHeight * 2 == activeHeight)
        {
            bounds = new PresentationBounds(activeWidth, activeHeight);
            return true;
        }

        if (motionWidth >= activeWidth && motionHeight >= activeHeight)
        {
            bounds = new PresentationBounds(activeWidth, activeHeight);
            return true;
        }

        reason = $"motion vectors {motionWidth}x{motionHeight} are smaller than the active {activeWidth}x{activeHeight} extent and are not exactly half of it";
        return false;
    }

    /// <summary>
    /// Whether a target resolved below the requested output extent.
    /// </summary>
    public static bool IsReducedTarget(int targetWidth, int targetHeight, int outputWidth, int outputHeight)
        => targetWidth > 0 && targetHeight > 0 && outputWidth > 0 && outputHeight > 0
            && (targetWidth < outputWidth || targetHeight < outputHeight);

    public static bool IsFullTarget(int targetWidth, int targetHeight, int outputWidth, int outputHeight)
        => targetWidth > 0 && targetHeight > 0 && targetWidth == outputWidth && targetHeight == outputHeight;

    /// <summary>
    /// Whether the allocation can hold a non-empty extent at its origin.
    /// </summary>
    private static bool Contains(int allocationWidth, int allocationHeight, int width, int height)
        => width > 0 && height > 0 && allocationWidth >= width && allocationHeight >= height;

    /// <summary>
    /// Compares the per-axis scale to the output with a 0.5% relative tolerance. For example,
    /// 1280x720 against 1920x1080 gives 0.6667 on both axes and passes.
    /// </summary>
    private static bool SameAspect(int width, int height, int outputWidth, int outputHeight)
    {
        var a = (double)width / outputWidth;
        var b = (double)height / outputHeight;
        return System.Math.Abs(a - b) <= 0.005 * System.Math.Max(a, b);
    }
}
