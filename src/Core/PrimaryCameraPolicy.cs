namespace BigScale.Core;

/// <summary>
/// Whether a per-frame camera candidate should replace the recorded primary camera.
/// </summary>
/// <remarks>
/// A candidate replaces the primary when no primary is recorded, when the primary is not
/// live, when the primary was not seen in the previous frame, or when the candidate covers
/// a larger area.
/// </remarks>
public static class PrimaryCameraPolicy
{
    public static bool ShouldPromote(
        int primaryId,
        bool primaryLive,
        long primaryArea,
        int primaryLastSeenFrame,
        int candidateId,
        long candidateArea,
        int frame)
    {
        // Id 0 means no camera, and a candidate with no area never wins.
        if (candidateId == 0 || candidateArea <= 0)
        {
            return false;
        }

        if (candidateId == primaryId)
        {
            return false;
        }

        if (primaryId == 0)
        {
            return true;
        }

        if (!primaryLive)
        {
            return true;
        }

        // A gap of more than one frame means the primary stopped rendering, so any candidate takes
        // over even when it is smaller.
        if (frame - primaryLastSeenFrame > 1)
        {
            return true;
        }

        // Strictly larger: on equal area the current primary is kept, so two cameras do not swap
        // every frame.
        return candidateArea > primaryArea;
    }
}
