namespace BigScale.Core;

/// <summary>
/// Decides what a frame is missing and whether an operation may run, before anything is
/// bound or dispatched.
/// </summary>
public static class FramePolicy
{
    /// <summary>
    /// Operation codes; 2 is not defined, so IsKnown rejects it along with anything outside 0..5.
    /// </summary>
    public const int Probe = 0;
    public const int Evaluate = 1;
    public const int Shutdown = 3;
    public const int Recovery = 4;
    public const int Switch = 5;

    public static bool IsKnown(int operation)
        => operation is Probe or Evaluate || (operation >= Shutdown && operation <= Switch);

    public static bool IsControl(int operation)
        => operation is Shutdown or Recovery or Switch;

    public static bool WritesOutput(int operation) => operation == Evaluate;

    /// <summary>True once every resource the operation needs is present and describable.</summary>
    public static bool Satisfied(
        int operation,
        bool hasColor,
        int outputWidth,
        int outputHeight,
        bool hasDepth,
        bool hasMotion,
        bool hasOutput,
        out string missing)
    {
        missing = "";

        if (!IsKnown(operation))
        {
            missing = "unknown operation " + operation;
            return false;
        }

        // Control operations need no frame resources and pass without any checks.
        if (IsControl(operation))
        {
            return true;
        }

        if (!hasColor)
        {
            missing = "colour";
            return false;
        }

        // An output extent is required even for a probe.
        if (outputWidth <= 0 || outputHeight <= 0)
        {
            missing = $"output extent {outputWidth}x{outputHeight}";
            return false;
        }

        // Only Evaluate writes output, so a probe needs just colour and an output extent, while
        // Evaluate also needs depth, motion and a target.
        if (!WritesOutput(operation))
        {
            return true;
        }

        if (!hasDepth)
        {
            missing = "depth";
            return false;
        }

        if (!hasMotion)
        {
            missing = "motion vectors";
            return false;
        }

        if (!hasOutput)
        {
            missing = "output target";
            return false;
        }

        return true;
    }
}
