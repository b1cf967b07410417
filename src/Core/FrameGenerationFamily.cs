namespace BigScale.Core;

/// <summary>
/// Same-generation frame-generation selection.
/// </summary>
/// <remarks>
/// A runtime binds process-wide at initialisation, so a restart is only required when the
/// requested kind is outside the bound process family. An unbound process or a request to
/// turn generation off never requires one.
/// </remarks>
public static class FrameGenerationFamily
{
    /// <summary>True when the wanted generation is outside the bound process family.</summary>
    public static bool RestartRequired(uint processFamily, FrameGenerationKind requested)
    {
        // Family 0 means no runtime has been bound yet, so any request can still bind without a
        // restart.
        if (requested == FrameGenerationKind.Off || processFamily == 0u)
        {
            return false;
        }

        // No Residual is also accepted under the first bound family.
        if (requested == FrameGenerationKind.Anr && processFamily == 1u)
        {
            return false;
        }

        // Kind to family: Anr maps to 2, Streamline to 3, every other non-off kind to 1. For
        // example, Streamline with family 1 bound needs a restart.
        var wanted = requested switch
        {
            FrameGenerationKind.Anr => 2u,
            FrameGenerationKind.Streamline => 3u,
            _ => 1u,
        };

        return processFamily != wanted;
    }
}
