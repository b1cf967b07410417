/*
 * Binds the mod's BepInEx configuration entries, repairs stored values the mod does not accept,
 * and raises one Changed event after each outside edit. Bind must run first: it assigns every
 * entry, normalizes once without reports, saves once, and only then subscribes to the entries'
 * change notifications. After that, a write to a subscribed entry runs normalization again with
 * reports, passes the settings file path to SettingsFileText, and raises Changed. Writes made by
 * normalization itself are ignored through the _normalizing flag, so one outside write produces
 * one Changed. FrameCaptureKey, XrProof and Dx12Validation have no subscription, so editing them
 * raises no Changed.
 */
using BepInEx.Configuration;
using BigScale.Core;
using UnityEngine;

namespace BigScale;

/// <summary>
/// Every entry field stays null until Bind assigns it, so Normalize and the entries can only be
/// used after Bind.
/// </summary>
internal sealed class ModSettings
{
    internal ConfigEntry<bool> Enabled = null!;
    internal ConfigEntry<UpscalerKind> Upscaler = null!;
    internal ConfigEntry<UpscalingPreset> Preset = null!;
    /// <summary>
    /// Remembered desktop provider. <see cref="FrameGenerationKind.Streamline" />
    /// is not a selectable value: normalizing resets it to Off with one report.
    /// </summary>
    internal ConfigEntry<FrameGenerationKind> FrameGeneration = null!;
    /// <summary>
    /// Only Off and Fsr survive NormalizeCore; any other stored provider, including defined ones
    /// such as Streamline, is reset to Off.
    /// </summary>
    internal ConfigEntry<FrameGenerationKind> VrFrameGeneration = null!;
    /// <summary>
    /// NormalizeCore keeps this within 2..6: a stored 9 becomes 6, and a stored 0 becomes 2.
    /// </summary>
    internal ConfigEntry<int> FrameMultiplier = null!;
    internal ConfigEntry<bool> Diagnostics = null!;
    internal ConfigEntry<KeyCode> FrameCaptureKey = null!;
    internal ConfigEntry<bool> StageProbe = null!;
    internal ConfigEntry<bool> XrProof = null!;
    internal ConfigEntry<bool> Dx12Validation = null!;
    internal ConfigEntry<bool> NativeLog = null!;
    internal ConfigEntry<bool> DLSS5Enabled = null!;
    internal ConfigEntry<bool> DLSS5MasterEnabled = null!;
    internal ConfigEntry<NeuralRenderingStyle> DLSS5Preset = null!;
    internal ConfigEntry<NeuralRenderingTiming> DLSS5Timing = null!;
    internal ConfigEntry<float> DLSS5Strength = null!;
    internal ConfigEntry<float> DLSS5Detail = null!;
    internal ConfigEntry<float> DLSS5Tone = null!;
    /// <summary>
    /// NormalizeCore replaces the stored value with the result of NeuralRenderingModes.ClampPasses
    /// whenever the two differ.
    /// </summary>
    internal ConfigEntry<int> DLSS5Passes = null!;
    internal ConfigEntry<bool> DLSS5CharacterMask = null!;
    /// <summary>
    /// NormalizeCore rewrites this into a canonical list: entries are trimmed, empty entries are
    /// dropped, and the rest are joined with ", ".
    /// </summary>
    internal ConfigEntry<string> DLSS5CharacterMaskShaders = null!;
    /// <summary>
    /// Null until Bind; while it is null, NormalizeSettingsFile has no path and does nothing.
    /// </summary>
    private ConfigFile? _config;
    /// <summary>
    /// Null until Bind; Report uses a null-conditional call, so a report made before Bind is
    /// dropped.
    /// </summary>
    private System.Action<string> _log = null!;
    /// <summary>
    /// Backing delegate for Changed, invoked only from OnSettingChanged.
    /// </summary>
    private System.Action? _changed;
    /// <summary>
    /// Set only while NormalizeCore runs. Its writes still raise SettingChanged, and
    /// OnSettingChanged returns early on this flag, so normalization neither recurses nor raises
    /// Changed.
    /// </summary>
    private bool _normalizing;
    /// <summary>
    /// Set by the first failure of SettingsFileText.Normalize. From then on, the file pass is
    /// skipped for the life of this instance, so the failure is reported only once.
    /// </summary>
    private bool _normalizeReported;
    /// <summary>
    /// Makes the Streamline reset report once per instance, whether or not announce is set.
    /// </summary>
    private bool _streamlineReported;

    /// <summary>
    /// Subscribers run after normalization has finished, so they see values that are already
    /// repaired.
    /// </summary>
    internal event System.Action? Changed
    {
        add { _changed += value; }
        remove { _changed -= value; }
    }

    /// <summary>
    /// The order matters: entries are bound, repaired silently and saved in one write, the file
    /// text pass runs, and the handlers are attached last.
    /// </summary>
    internal void Bind(ConfigFile config, System.Action<string> log)
    {
        _log = log;
        _config = config;
        // Saved so the finally block can restore the caller's setting even if a bind throws.
        bool oldSaveOnConfigSet = config.SaveOnConfigSet;
        // With this off, a single Save writes all the binds and repairs below, instead of one save
        // per entry write.
        config.SaveOnConfigSet = false;
        try
        {
            // Drop the obsolete UI/MenuKey entry.
            ConfigEntry<string> menuKey = config.Bind("UI", "MenuKey", string.Empty);
            // The Bind call above creates or finds the entry so that its definition can be handed
            // to Remove.
            config.Remove(menuKey.Definition);
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch for super resolution and frame generation. Disabling restores the " +
                "game's own renderer without rewriting either selection.");
            Upscaler = config.Bind("Upscaling", "Upscaler", UpscalerKind.Dlss,
                "Remembered reconstruction backend. Edit it in the in-game Upscaling category.");
            Preset = config.Bind("Upscaling", "Mode", UpscalingPreset.Quality,
                "Quality preset. Edit it in the in-game Upscaling category.");
            FrameGeneration = config.Bind("FrameGeneration", "Provider", FrameGenerationKind.Off,
                "Experimental desktop frame generation. Independent of the upscaler; disabled " +
                "during VR.");
            VrFrameGeneration = config.Bind("FrameGeneration", "VrProvider", FrameGenerationKind.Off,
                "VR-only frame generation. Currently experimental and not working reliably; use Off " +
                "unless you are developing it.");
            FrameMultiplier = config.Bind("FrameGeneration", "Multiplier", 2,
                "Remembered total presented frames per source frame, 2-6. The provider clamps the " +
                "effective value; this remembered choice is never rewritten by that clamp.");
            Diagnostics = config.Bind("Diagnostics", "Enabled", false,
                "Development only. Aggregate per-eye counters, history and result codes, plus one " +
                "centre-texel sample read back from the native bridge. Never writes an image and " +
                "never changes a pixel.");
            FrameCaptureKey = config.Bind("Diagnostics", "FrameCaptureKey", KeyCode.F9,
                "Development only. With Diagnostics on, captures the next five frame-generation " +
                "pairs under BepInEx/BigScale/fg-capture/. Use None to disable.");
            StageProbe = config.Bind("Diagnostics", "StageProbe", false,
                "Development only. Writes the 256x256 input/output hashes, BMP pairs at evaluations " +
                "120 and 600, and the 8x8 guide sample under BepInEx/BigScale. Adds GPU readbacks; " +
                "changes no pixel.");
            XrProof = config.Bind("Diagnostics", "XrProof", false,
                "Development only. Restart required. Starts the bounded presentation proof with " +
                "FrameCaptureKey once a warm stereo history exists: identity band, late-pass removal " +
                "and the xr-proof/xr-tap/sr-probe BMPs.");
            Dx12Validation = config.Bind("Diagnostics", "Dx12Validation", false,
                "Development only. Restart required. Enables the D3D12 debug layer for the shared " +
                "interop device. Very slow; validation messages go to native.log when " +
                "Diagnostics/NativeLog is on.");
            NativeLog = config.Bind("Diagnostics", "NativeLog", false,
                "Writes BepInEx/BigScale/native.log for the native bridge. Off by default; enable it " +
                "when reporting a backend problem. The managed BepInEx log is always written. A " +
                "change made in the file applies on the next launch.");
            DLSS5Enabled = config.Bind("DLSS5", "Enabled", false,
                "Exposes the experimental Neural Rendering settings categories when the settings " +
                "page is built. Independent of MasterEnabled, which is never changed by this gate.");
            DLSS5MasterEnabled = config.Bind("DLSS5", "MasterEnabled", true,
                "In-game Neural Rendering switch. Effective only while the category gate is on and an " +
                "upscaler other than Off is selected.");
            DLSS5Preset = config.Bind("DLSS5", "Preset", NeuralRenderingStyle.Default,
                "Neural Rendering look: Default, Natural or Cinematic.");
            DLSS5Timing = config.Bind("DLSS5", "Timing", NeuralRenderingTiming.BeforeUpscaling,
                "Run Neural Rendering before or after super resolution; always before frame generation.");
            DLSS5Strength = config.Bind("DLSS5", "Strength", 1f,
                "Overall Neural Rendering mix, 0.0-2.0. 1.0 is the reference; non-finite repairs to 1.0.");
            DLSS5Detail = config.Bind("DLSS5", "Detail", 1f,
                "Local structure and skin detail strength, 0.0-2.0. Non-finite repairs to 1.0.");
            DLSS5Tone = config.Bind("DLSS5", "Tone", 1f,
                "Local tone strength, 0.0-2.0. Later passes always evaluate with tone off, whatever this value is.");
            DLSS5Passes = config.Bind("DLSS5", "Passes", 1,
                "Sequential Neural Rendering layers, 1-5. Each layer is a full evaluation; out-of-range values are clamped.");
            DLSS5CharacterMask = config.Bind("DLSS5", "CharacterMask", true,
                "Keep the mod's character mask out of Neural Rendering edits.");
            DLSS5CharacterMaskShaders = config.Bind("DLSS5", "CharacterMaskShaders", string.Empty,
                "Optional comma-separated shader-name substrings added to the built-in character mask. " +
                "Empty means the built-in player shaders only.");
            // announce is false, so startup repairs are silent; the only exception is the one-time
            // Streamline report.
            Normalize(announce: false);
            // Writes defaults for new keys and any repaired values in one pass.
            config.Save();
        }
        finally { config.SaveOnConfigSet = oldSaveOnConfigSet; }
        // Runs after Save and after SaveOnConfigSet is restored, so it works on the file that was
        // just written.
        NormalizeSettingsFile();
        // The handlers are attached after normalization, so the writes Bind makes never reach
        // OnSettingChanged.
        Enabled.SettingChanged += (_, _) => OnSettingChanged();
        Upscaler.SettingChanged += (_, _) => OnSettingChanged();
        Preset.SettingChanged += (_, _) => OnSettingChanged();
        FrameGeneration.SettingChanged += (_, _) => OnSettingChanged();
        VrFrameGeneration.SettingChanged += (_, _) => OnSettingChanged();
        FrameMultiplier.SettingChanged += (_, _) => OnSettingChanged();
        Diagnostics.SettingChanged += (_, _) => OnSettingChanged();
        StageProbe.SettingChanged += (_, _) => OnSettingChanged();
        NativeLog.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Enabled.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5MasterEnabled.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Preset.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Timing.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Strength.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Detail.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Tone.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5Passes.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5CharacterMask.SettingChanged += (_, _) => OnSettingChanged();
        DLSS5CharacterMaskShaders.SettingChanged += (_, _) => OnSettingChanged();
    }

    /// <summary>
    /// Handles one outside write: it repairs all entries with reports, runs the file text pass,
    /// then notifies Changed subscribers.
    /// </summary>
    private void OnSettingChanged()
    {
        // Writes made by NormalizeCore land here too; returning early stops recursion and prevents
        // extra Changed events.
        if (_normalizing) return;
        Normalize(announce: true);
        NormalizeSettingsFile();
        if (!_normalizing) _changed?.Invoke();
    }

    /// <summary>
    /// Does nothing when the path is missing or after an earlier failure, and reports the first
    /// exception instead of throwing it.
    /// </summary>
    private void NormalizeSettingsFile()
    {
        string? path = _config?.ConfigFilePath;
        if (string.IsNullOrEmpty(path) || _normalizeReported) return;
        try
        {
            SettingsFileText.Normalize(path);
        }
        catch (System.Exception error)
        {
            _normalizeReported = true;
            Report("could not simplify the settings file: " + error.Message);
        }
    }

    /// <summary>
    /// Reports each repair. Because its writes are ignored by OnSettingChanged, calling it neither
    /// raises Changed nor runs the file text pass.
    /// </summary>
    internal void Normalize() { Normalize(announce: true); }

    private void Normalize(bool announce)
    {
        _normalizing = true;
        // The finally block clears the flag even if a repair throws, so later outside edits are
        // still handled.
        try { NormalizeCore(announce); }
        finally { _normalizing = false; }
    }

    private void NormalizeCore(bool announce)
    {
        // An undefined Upscaler and a stored Off are repaired the same way: Enabled is set to
        // false and Dlss is remembered.
        if (!System.Enum.IsDefined(typeof(UpscalerKind), Upscaler.Value))
        {
            if (announce) Report($"invalid Upscaler '{Upscaler.Value}'; using Dlss with master disabled.");
            SetWithoutNotify(Enabled, false);
            SetWithoutNotify(Upscaler, UpscalerKind.Dlss);
        }
        else if (Upscaler.Value == UpscalerKind.Off)
        {
            // Off is not stored: turn the master switch off and remember DLSS.
            if (announce) Report("Upscaler Off disables master and remembers DLSS.");
            // The master switch is turned off before the upscaler is rewritten, so any reader that
            // sees Dlss again also sees Enabled as false.
            SetWithoutNotify(Enabled, false);
            SetWithoutNotify(Upscaler, UpscalerKind.Dlss);
        }
        // Any numeric value outside the enum's defined members, such as one cast from an edited
        // file, falls back to Quality.
        if (!System.Enum.IsDefined(typeof(UpscalingPreset), Preset.Value))
        {
            if (announce) Report($"invalid preset '{Preset.Value}'; using Quality.");
            SetWithoutNotify(Preset, UpscalingPreset.Quality);
        }

        FrameGenerationKind provider = FrameGeneration.Value;
        if (!System.Enum.IsDefined(typeof(FrameGenerationKind), provider))
        {
            if (announce) Report($"invalid frame-generation provider '{provider}'; using Off.");
            SetWithoutNotify(FrameGeneration, FrameGenerationKind.Off);
        }
        else if (provider == FrameGenerationKind.Streamline)
        {
            // The Streamline provider is not selectable: report once, then reset to Off.
            if (!_streamlineReported)
            {
                // This report ignores announce, so it can appear once during Bind.
                _streamlineReported = true;
                Report("frame generation: the Streamline provider is work in progress (MFG " +
                       "unlock for Ada) and not selectable; the stored choice was reset to Off.");
            }
            SetWithoutNotify(FrameGeneration, FrameGenerationKind.Off);
        }
        FrameGenerationKind vrProvider = VrFrameGeneration.Value;
        // Only Off and Fsr are accepted for VR; every other value, defined or not, is reset to
        // Off.
        switch (vrProvider)
        {
            case FrameGenerationKind.Off:
            case FrameGenerationKind.Fsr:
                break;
            default:
                if (announce) Report($"invalid VR frame-generation provider '{vrProvider}'; using Off.");
                SetWithoutNotify(VrFrameGeneration, FrameGenerationKind.Off);
                break;
        }
        // The multiplier is clamped to 2..6 in a local copy and written back only if it changed;
        // for example, a stored 1 is reported and stored as 2.
        int multiplier = FrameMultiplier.Value;
        if (multiplier < 2) multiplier = 2;
        else if (multiplier > 6) multiplier = 6;
        if (multiplier != FrameMultiplier.Value)
        {
            if (announce) Report($"invalid frame-generation multiplier '{FrameMultiplier.Value}'; using {multiplier}.");
            SetWithoutNotify(FrameMultiplier, multiplier);
        }
        if (!System.Enum.IsDefined(typeof(NeuralRenderingStyle), DLSS5Preset.Value))
        {
            if (announce) Report($"invalid Neural Rendering preset '{DLSS5Preset.Value}'; using Default.");
            SetWithoutNotify(DLSS5Preset, NeuralRenderingStyle.Default);
        }
        if (!System.Enum.IsDefined(typeof(NeuralRenderingTiming), DLSS5Timing.Value))
        {
            if (announce) Report($"invalid Neural Rendering timing '{DLSS5Timing.Value}'; using BeforeUpscaling.");
            SetWithoutNotify(DLSS5Timing, NeuralRenderingTiming.BeforeUpscaling);
        }
        // The clamp itself lives in NeuralRenderingModes; this code only writes back and reports a
        // value that differs.
        int passes = NeuralRenderingModes.ClampPasses(DLSS5Passes.Value);
        if (passes != DLSS5Passes.Value)
        {
            if (announce) Report($"invalid Neural Rendering pass count '{DLSS5Passes.Value}'; using {passes}.");
            SetWithoutNotify(DLSS5Passes, passes);
        }
        // Each of the three floats is repaired through ClampUnit, with 1 passed as the fallback.
        NormalizeUnit(DLSS5Strength, "Strength", announce);
        NormalizeUnit(DLSS5Detail, "Detail", announce);
        NormalizeUnit(DLSS5Tone, "Tone", announce);
        // A null stored value is treated as empty for the list pass but compared as null, so it is
        // rewritten to the empty string.
        string? storedShaders = DLSS5CharacterMaskShaders.Value;
        string shaders = storedShaders ?? string.Empty;
        string normalizedShaders = NormalizeShaderList(shaders);
        // The comparison is ordinal, and NormalizeShaderList applied to its own output returns the
        // same text, so a list already in canonical form is never rewritten.
        if (!string.Equals(storedShaders, normalizedShaders, System.StringComparison.Ordinal))
        {
            if (announce) Report($"Neural Rendering character mask shaders '{shaders}' normalized to '{normalizedShaders}'.");
            SetWithoutNotify(DLSS5CharacterMaskShaders, normalizedShaders);
        }
    }

    /// <summary>
    /// Writes back and reports only when ClampUnit returns something different from the stored
    /// value.
    /// </summary>
    private void NormalizeUnit(ConfigEntry<float> entry, string name, bool announce)
    {
        float repaired = NeuralRenderingModes.ClampUnit(entry.Value, 1f);
        // Equals is used instead of ==, so two NaN values count as equal here.
        if (repaired.Equals(entry.Value)) return;
        if (announce) Report($"invalid Neural Rendering {name} '{entry.Value}'; using {repaired}.");
        SetWithoutNotify(entry, repaired);
    }

    /// <summary>
    /// For example, " Foo,,Bar , " splits into " Foo", "", "Bar ", " " and gives "Foo, Bar".
    /// Duplicate names are kept, and empty input gives "".
    /// </summary>
    private static string NormalizeShaderList(string value)
    {
        string[] parts = value.Split(',');
        var kept = new System.Collections.Generic.List<string>(parts.Length);
        foreach (string part in parts)
        {
            string trimmed = part.Trim();
            if (trimmed.Length > 0) kept.Add(trimmed);
        }
        return string.Join(", ", kept);
    }

    /// <summary>
    /// Skips the write when the value is unchanged, so no SettingChanged is raised. A real change
    /// still raises SettingChanged; only the _normalizing check in OnSettingChanged keeps it from
    /// acting.
    /// </summary>
    private static void SetWithoutNotify<T>(ConfigEntry<T> entry, T value)
    {
        // object.Equals compares the boxed enums and numbers by value.
        if (object.Equals(entry.Value, value)) return;
        entry.Value = value;
    }

    /// <summary>
    /// Every message goes to the logger given to Bind; there is no other output.
    /// </summary>
    private void Report(string message)
    {
        _log?.Invoke(message);
    }
}
