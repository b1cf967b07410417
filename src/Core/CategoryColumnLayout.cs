namespace BigScale.Core;

/// <summary>
/// Slot layout for the settings menu's category column, kept off the panel's Unity
/// transforms so the arithmetic can be exercised without an Il2Cpp host.
/// </summary>
/// <remarks>
/// The column's vertical bounds are split into equal slots, one per tab, top to bottom. A
/// tab keeps its height when it fits its slot and is shrunk to the slot otherwise, and it is
/// centred in the slot. Heights and centres are in the column's space; mapping converts
/// them back into the tab's own rect, which may be scaled, rotated or flipped.
/// </remarks>
public static class CategoryColumnLayout
{
    /// <summary>
    /// The least vertical component of a tab's up axis that can be resized along. A tab seen
    /// edge-on has no height to give in the column.
    /// </summary>
    public const float MinimumAxis = 1e-4f;

    /// <summary>
    /// The height and centre, in column space, of slot <paramref name="index"/> of
    /// <paramref name="count"/> for a tab whose column-space box is <paramref name="tabHeight"/> high.
    /// </summary>
    /// <returns>False when the bounds, the height, the count or the index is not usable.</returns>
    public static bool TryGetSlot(
        float top,
        float bottom,
        float tabHeight,
        int count,
        int index,
        out float slotHeight,
        out float slotCenterY)
    {
        // Both outputs stay 0 on every false return, so callers never get a partial slot.
        slotHeight = 0f;
        slotCenterY = 0f;

        if (!IsFinite(top) || !IsFinite(bottom) || top <= bottom)
        {
            return false;
        }

        if (!IsFinite(tabHeight) || tabHeight <= 0f)
        {
            return false;
        }

        if (count <= 0 || index < 0 || index >= count)
        {
            return false;
        }

        // Slot 0 is the top one. For example, a column from 100 down to -100 holding 4 tabs has
        // slots 50 high; slot 1 is centred at 100 - 50 * 1.5 = 25.
        var pitch = (top - bottom) / count;
        var height = System.MathF.Min(tabHeight, pitch);
        var center = top - pitch * (index + 0.5f);

        // A span of two huge finite bounds can still overflow to infinity.
        if (!IsFinite(pitch) || !IsFinite(center) || height <= 0f)
        {
            return false;
        }

        slotHeight = height;
        slotCenterY = center;
        return true;
    }

    /// <summary>
    /// Maps a column-space slot onto a tab: the tab's new local height, and the vertical
    /// shift in column space that centres it in the slot once it is resized.
    /// </summary>
    /// <param name="centerY">The tab's centre in column space.</param>
    /// <param name="localHeight">The tab's rect height in its own space.</param>
    /// <param name="pivotY">The tab's vertical pivot; resizing keeps the pivot in place.</param>
    /// <param name="verticalAxisY">The y of the tab's local up axis in column space, signed.</param>
    /// <param name="horizontalSpanY">How far the tab's width leans vertically in column space, non-negative.</param>
    /// <param name="shiftY">
    /// The y to add to the tab's position after resizing; it includes the move of the centre
    /// that resizing around a pivot other than 0.5 causes.
    /// </param>
    /// <returns>False when an input is not usable or the slot is too low for the tab's lean.</returns>
    public static bool TryMapSlot(
        float centerY,
        float localHeight,
        float pivotY,
        float verticalAxisY,
        float horizontalSpanY,
        float slotHeight,
        float slotCenterY,
        out float targetLocalHeight,
        out float shiftY)
    {
        targetLocalHeight = 0f;
        shiftY = 0f;

        if (!IsFinite(centerY) || !IsFinite(pivotY) || !IsFinite(slotCenterY))
        {
            return false;
        }

        if (!IsFinite(localHeight) || localHeight <= 0f || !IsFinite(slotHeight) || slotHeight <= 0f)
        {
            return false;
        }

        if (!IsFinite(horizontalSpanY) || horizontalSpanY < 0f)
        {
            return false;
        }

        if (!IsFinite(verticalAxisY) || System.MathF.Abs(verticalAxisY) < MinimumAxis)
        {
            return false;
        }

        // The column-space box of the tab is |axisY| * height + span high, so the height part
        // gets whatever the lean leaves of the slot. A lean filling the whole slot leaves none.
        var height = (slotHeight - horizontalSpanY) / System.MathF.Abs(verticalAxisY);
        if (!IsFinite(height) || height <= 0f)
        {
            return false;
        }

        // Resizing moves the centre by (new - old) * (0.5 - pivot) along the up axis; its y part
        // is taken off the move to the slot centre. For example, a 40-high unscaled tab with
        // pivot 0 grown to 50 rises by 5, so it is moved 5 less.
        var pivotShift = verticalAxisY * (height - localHeight) * (0.5f - pivotY);
        var shift = slotCenterY - centerY - pivotShift;
        if (!IsFinite(shift))
        {
            return false;
        }

        targetLocalHeight = height;
        shiftY = shift;
        return true;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
