/*
 * Describes the neural-rendering settings screen as plain data: two pages, each with a label, two
 * object names and an array of rows, where each row pairs a config key with a caption, a row kind
 * and, for slider rows, value bounds. The key constants are declared once and reused in the page
 * definitions, so any code that looks up a row by key uses the same strings the pages carry.
 */
namespace BigScale.Core;

public readonly struct NeuralRenderingRow
{
    /// <summary>
    /// Min and max default to 0, so every non-slider row carries an empty 0..0 range; only the
    /// slider rows below pass real bounds.
    /// </summary>
    public NeuralRenderingRow(string key, string caption, NeuralRenderingRowKind kind, float min = 0f, float max = 0f)
    {
        Key = key;
        Caption = caption;
        Kind = kind;
        Min = min;
        Max = max;
    }

    public string Key { get; }
    public string Caption { get; }
    public NeuralRenderingRowKind Kind { get; }

    /// <summary>Value bounds for slider rows.</summary>
    public float Min { get; }
    public float Max { get; }
}

public readonly struct NeuralRenderingPage
{
    /// <summary>
    /// The rows array is stored by reference, so the page exposes the same array instance it was
    /// built with.
    /// </summary>
    public NeuralRenderingPage(string label, string settingsObjectName, string categoryObjectName, NeuralRenderingRow[] rows)
    {
        Label = label;
        SettingsObjectName = settingsObjectName;
        CategoryObjectName = categoryObjectName;
        Rows = rows;
    }

    public string Label { get; }
    public string SettingsObjectName { get; }
    public string CategoryObjectName { get; }
    public NeuralRenderingRow[] Rows { get; }
}

/// <summary>
/// The two pages the settings screen presents: the operation itself and the look it
/// produces.
/// </summary>
public static class NeuralRenderingSchema
{
    public const string CategoryLabel = "Neural Rendering";
    public const string TuningLabel = "Neural Tuning";

    /// <summary>
    /// Every key shares the "BigScale.Neural." prefix; the status key names a read-only status row
    /// rather than a value the player edits.
    /// </summary>
    public const string EnabledKey = "BigScale.Neural.Enabled";
    public const string PresetKey = "BigScale.Neural.Preset";
    public const string TimingKey = "BigScale.Neural.Timing";
    public const string StrengthKey = "BigScale.Neural.Strength";
    public const string DetailKey = "BigScale.Neural.Detail";
    public const string ToneKey = "BigScale.Neural.Tone";
    public const string PassesKey = "BigScale.Neural.Passes";
    public const string CharacterMaskKey = "BigScale.Neural.CharacterMask";
    public const string StatusKey = "BigScale.Neural.Status";

    /// <summary>
    /// The first page groups the on/off toggle, the two choice rows, the integer pass count and the
    /// status row; the second groups the three 0..2 sliders and the character-masking toggle. Each
    /// page has its own pair of object names, so the two can be told apart by name as well as by
    /// label.
    /// </summary>
    public static readonly NeuralRenderingPage[] Pages =
    {
        new(
            CategoryLabel,
            "BigScale.NeuralSettings",
            "BigScale.NeuralCategory",
            new[]
            {
                new NeuralRenderingRow(EnabledKey, "Enabled", NeuralRenderingRowKind.Toggle),
                new NeuralRenderingRow(PresetKey, "Preset", NeuralRenderingRowKind.Choice),
                new NeuralRenderingRow(TimingKey, "Timing", NeuralRenderingRowKind.Choice),
                new NeuralRenderingRow(PassesKey, "Passes", NeuralRenderingRowKind.Integer),
                new NeuralRenderingRow(StatusKey, "Status", NeuralRenderingRowKind.Status),
            }),
        new(
            TuningLabel,
            "BigScale.NeuralTuningSettings",
            "BigScale.NeuralTuningCategory",
            new[]
            {
                // Slider bounds match the 0..2 clamp applied to these values.
                new NeuralRenderingRow(StrengthKey, "Strength", NeuralRenderingRowKind.Slider, 0f, 2f),
                new NeuralRenderingRow(DetailKey, "Detail", NeuralRenderingRowKind.Slider, 0f, 2f),
                new NeuralRenderingRow(ToneKey, "Tone", NeuralRenderingRowKind.Slider, 0f, 2f),
                new NeuralRenderingRow(CharacterMaskKey, "Character Masking", NeuralRenderingRowKind.Toggle),
            }),
    };
}
