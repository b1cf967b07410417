namespace BigScale.Core;

/// <summary>
/// Corner placement for the generated-frame HUD, kept off the native side and the Unity
/// singletons it would otherwise force into a test reference.
/// </summary>
public static class HudPlacement
{
    /// <summary>
    /// The least safe-area gap trusted as a measurement. A smaller gap is treated as an
    /// unknown margin and replaced by the caller's fallback.
    /// </summary>
    public const float MinimumMeasurableInset = 4f;

    /// <summary>
    /// The inset suggested when no safe-area gap is usable.
    /// </summary>
    public const float FallbackInset = 16f;

    /// <summary>
    /// The smallest usable gap from an edge of the view, or the fallback when none is
    /// usable, capped at <paramref name="maximum"/>.
    /// </summary>
    /// <remarks>
    /// Returns false when <paramref name="fallback"/> or <paramref name="maximum"/> is not
    /// usable, so the caller can suppress the panel rather than place it arbitrarily.
    /// </remarks>
    public static bool TryResolveInset(
        float left,
        float right,
        float bottom,
        float top,
        float fallback,
        float maximum,
        out float inset)
    {
        // Inset stays 0 on every false return, so callers never get a partial value.
        inset = 0f;

        if (!IsFinite(fallback) || fallback <= 0f)
        {
            return false;
        }

        if (!IsFinite(maximum) || maximum <= 0f)
        {
            return false;
        }

        // Starts at infinity so a gap that is usable wins; if none is usable, the later finite
        // check falls back.
        var measured = float.PositiveInfinity;
        if (IsUsable(left) && left < measured)
        {
            measured = left;
        }

        if (IsUsable(right) && right < measured)
        {
            measured = right;
        }

        if (IsUsable(bottom) && bottom < measured)
        {
            measured = bottom;
        }

        if (IsUsable(top) && top < measured)
        {
            measured = top;
        }

        // A gap below 4 counts as unmeasured. For example, gaps of 2, 30, 0 and 50 all pass
        // IsUsable; the minimum is 0, which gives way to the fallback.
        if (!IsFinite(measured) || measured < MinimumMeasurableInset)
        {
            measured = fallback;
        }

        // The cap applies to the fallback as well, so fallback 16 with maximum 10 gives 10.
        inset = System.MathF.Min(measured, maximum);
        return IsFinite(inset) && inset > 0f;
    }

    /// <summary>
    /// The placement rectangle for a window anchored to the bottom-left, in the caller's
    /// measurement units.
    /// </summary>
    public static bool TryGetRows(
        float viewMinX,
        float viewMinY,
        float viewWidth,
        float viewHeight,
        float inset,
        int lineCount,
        float lineHeight,
        out float left,
        out float bottom,
        out float width,
        out float height)
    {
        left = 0f;
        bottom = 0f;
        width = 0f;
        height = 0f;

        if (!IsFinite(viewMinX) || !IsFinite(viewMinY) || !IsFinite(viewWidth) || !IsFinite(viewHeight))
        {
            return false;
        }

        if (viewWidth <= 0f || viewHeight <= 0f)
        {
            return false;
        }

        if (!IsFinite(inset) || inset < 0f)
        {
            return false;
        }

        if (lineCount <= 0 || !IsFinite(lineHeight) || lineHeight <= 0f)
        {
            return false;
        }

        var resolvedLeft = viewMinX + inset;
        var resolvedBottom = viewMinY + inset;
        // Width is clamped to at least 1, so an inset wider than half the view still gives a
        // positive rectangle. For example, a view 20 wide with inset 15 gives width 1.
        var resolvedWidth = System.MathF.Max(1f, viewWidth - inset * 2f);
        var resolvedHeight = System.MathF.Max(1f, lineHeight * lineCount);

        // Large finite inputs can still overflow to infinity in the sums and products above.
        if (!IsFinite(resolvedLeft) || !IsFinite(resolvedBottom) || !IsFinite(resolvedWidth) || !IsFinite(resolvedHeight))
        {
            return false;
        }

        left = resolvedLeft;
        bottom = resolvedBottom;
        width = resolvedWidth;
        height = resolvedHeight;
        return true;
    }

    private static bool IsUsable(float gap) => IsFinite(gap) && gap >= 0f;

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
