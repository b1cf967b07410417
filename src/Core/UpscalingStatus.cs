/*
 * Builds the HUD lines for the upscaler and for frame generation. UpscalerHud reports sizes from
 * the first source that has them: a retired frame summary such as ViewHistory.TryGetRetiredFrame
 * fills, then the configured sizes, and otherwise "Unavailable". FrameGeneration formats a
 * provider, multiplier, state and optional reason into one line. Its state argument is compared
 * against FgOff, which also forces the provider label to Off and the multiplier to 1.
 */
namespace BigScale.Core;

using System;
using System.Text;

// HUD labels for the active upscaler and for frame generation.
public static class UpscalingStatus
{
    public const string StateOff = "Off";
    public const string StateWaiting = "Waiting";
    public const string StateActive = "Active";
    public const string StateUnsupported = "Unsupported";
    public const string StateFaulted = "Faulted";
    public const string FgOff = "Off";
    public const string FgWaiting = "Waiting";
    public const string FgActive = "Active";
    public const string FgSuspended = "Suspended";
    public const string FgUnsupported = "Unsupported";
    public const string FgFaulted = "Faulted";
    public const string FgRestart = "Restart required";
    public const string FgVrDisabled = "Disabled in VR";

    // A retirement belongs to the requested mode only when it took input under the
    // same upscaler and preset.
    public static bool Matches(RetiredFrameSummary summary, UpscalerKind upscaler, UpscalingPreset preset) =>
        summary != null && summary.EyeCount > 0 && summary.Upscaler == upscaler && summary.Preset == preset;

    // Prefers the sizes of the last retired frame, then the configured sizes, and
    // otherwise reports them as unavailable.
    public static string UpscalerHud(
        UpscalerKind provider, RetiredFrameSummary summary,
        int configuredWidth, int configuredHeight, int outputWidth, int outputHeight, int configuredEyes)
    {
        string name = provider == UpscalerKind.Off ? "Off" : UpscalingModes.ShortName(provider);
        if (summary != null && summary.EyeCount > 0)
        {
            RetiredEye first = summary.Eyes[0];
            // A lone retired eye is shown with no per-eye suffix, for example "UPSCALER: AMD FSR 3
            // - 1280x720 -> 2560x1440".
            if (summary.EyeCount == 1)
            {
                return $"UPSCALER: {name} - {Convert(first, " -> ")}";
            }

            // EyeCount is above one here, and the summary holds at most two eyes, so this is the
            // second and last entry.
            RetiredEye second = summary.Eyes[1];
            bool sameInput = first.InputWidth == second.InputWidth && first.InputHeight == second.InputHeight;
            bool sameOutput = first.OutputWidth == second.OutputWidth && first.OutputHeight == second.OutputHeight;
            // Matching eyes collapse to one size marked per eye. Otherwise both eyes are listed,
            // for example "L:1280x720/R:1296x720 -> L:2560x1440/R:2592x1440".
            return sameInput && sameOutput
                ? $"UPSCALER: {name} - {Convert(first, " -> ")} (per eye)"
                : $"UPSCALER: {name} - L:{Size(first.InputWidth, first.InputHeight)}/R:{Size(second.InputWidth, second.InputHeight)} -> L:{Size(first.OutputWidth, first.OutputHeight)}/R:{Size(second.OutputWidth, second.OutputHeight)}";
        }

        // All four sizes must be positive. A zero in any of them falls through to the unavailable
        // line.
        if (configuredWidth > 0 && configuredHeight > 0 && outputWidth > 0 && outputHeight > 0)
        {
            string suffix = configuredEyes > 1 ? " (per eye)" : "";
            return $"UPSCALER: {name} - Configured: {Size(configuredWidth, configuredHeight)} -> {Size(outputWidth, outputHeight)}{suffix}";
        }

        return $"UPSCALER: {name} - Unavailable -> Unavailable";
    }

    private static string Convert(RetiredEye eye, string arrow) =>
        Size(eye.InputWidth, eye.InputHeight) + arrow + Size(eye.OutputWidth, eye.OutputHeight);

    private static string Size(int width, int height) => width + "x" + height;

    public static string FrameGeneration(
        string state,
        FrameGenerationKind provider,
        int multiplier,
        string reason)
    {
        if (state == FgOff)
        {
            provider = FrameGenerationKind.Off;
        }

        // Off, or a multiplier below 1, shows as 1x. For example, state "Active" with multiplier 0
        // gives "- 1x - Active".
        int effective = state == FgOff || multiplier < 1 ? 1 : multiplier;
        var summary = new StringBuilder(96);
        summary.Append("FG: ").Append(UpscalingModes.Name(provider));
        summary.Append(" - ").Append(effective).Append("x - ").Append(state);
        if (!string.IsNullOrEmpty(reason))
        {
            summary.Append(": ");
            // Line breaks in the reason become spaces, so the whole status stays on one HUD line.
            foreach (char character in reason)
            {
                summary.Append(character is '\n' or '\r' ? ' ' : character);
            }
        }

        return summary.ToString();
    }
}
