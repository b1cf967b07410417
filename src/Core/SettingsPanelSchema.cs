namespace BigScale.Core;

public readonly struct SettingsPanelRow
{
    public SettingsPanelRow(string key, string caption)
    {
        Key = key;
        Caption = caption;
    }

    public string Key { get; }
    public string Caption { get; }
}

/// <summary>
/// Ordered setting contract for the in-game panel. The row keys are the exact
/// BepInEx config entry names, so the panel writes only user-facing settings.
/// </summary>
public static class SettingsPanelSchema
{
    public const string EnabledKey = "BigScale.Enabled";
    public const string UpscalerKey = "BigScale.Upscaler";
    public const string ModeKey = "BigScale.Mode";
    public const string FrameGenerationKey = "BigScale.FrameGeneration";
    public const string FrameMultiplierKey = "BigScale.FrameMultiplier";

    /// <summary>
    /// The array order is the panel's row order; each key must match a config entry name exactly.
    /// </summary>
    public static readonly SettingsPanelRow[] Rows =
    {
        new(EnabledKey, "Enabled"),
        new(UpscalerKey, "Upscaler"),
        new(ModeKey, "Mode"),
        new(FrameGenerationKey, "Frame Generation (Experimental)"),
        new(FrameMultiplierKey, "Frame Multiplier"),
    };
}
