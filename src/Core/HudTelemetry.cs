using System.Globalization;
using System.Text;

namespace BigScale.Core;

/// <summary>
/// The generated-frame HUD's rate measurement and line substitution, kept off the native
/// side and the Unity singletons that drive them.
/// </summary>
/// <remarks>
/// Total presentations per second is measured from the runtime's cumulative render and
/// generated counters: the per-second rate is their combined delta across one window
/// divided by its elapsed duration. A change of runtime identity, provider or multiplier
/// starts a fresh window and drops the previous rate.
/// </remarks>
public sealed class HudTelemetry
{
    /// <summary>
    /// Minimum seconds between total presentations per second updates.
    /// </summary>
    public const double MinimumIntervalSeconds = 0.5;

    private bool _hasIdentity;
    private uint _generation;
    private FrameGenerationKind _provider;
    private int _multiplier;

    private bool _seeded;
    private double _seedSeconds;
    private ulong _seedRendered;
    private ulong _seedGenerated;

    private bool _hasRate;
    private int _rate;

    /// <summary>Drops identity and any rate, so the next observation reads as not seeded.</summary>
    public void Reset()
    {
        _hasIdentity = false;
        _seeded = false;
        _hasRate = false;
        _rate = 0;
    }

    /// <summary>
    /// Observes the current runtime state and, when at least
    /// <see cref="MinimumIntervalSeconds"/> have passed since the open window opened,
    /// reports the rate averaged over that window.
    /// </summary>
    /// <param name="nowSeconds">Monotonic seconds.</param>
    /// <param name="generation">The installed runtime's identity, so a runtime swap closes the window.</param>
    /// <param name="multiplier">The runtime's frame multiplier.</param>
    /// <param name="totalFps">
    /// The rate computed this call, the previous rate while the window is still open, or 0
    /// when no rate is available.
    /// </param>
    /// <returns>
    /// True when <paramref name="totalFps"/> holds a rate; false on the seeding call, after a
    /// counter decrease, and while no rate has been measured yet.
    /// </returns>
    public bool Observe(
        double nowSeconds,
        uint generation,
        FrameGenerationKind provider,
        int multiplier,
        ulong rendered,
        ulong generated,
        out int totalFps)
    {
        totalFps = 0;

        if (!double.IsFinite(nowSeconds))
        {
            return false;
        }

        // A change of runtime, provider or multiplier invalidates the counters' meaning, so both
        // the window and the shown rate are dropped.
        if (!_hasIdentity || generation != _generation || provider != _provider || multiplier != _multiplier)
        {
            _hasIdentity = true;
            _generation = generation;
            _provider = provider;
            _multiplier = multiplier;
            _seeded = false;
            _hasRate = false;
        }

        // The first call after a reset only records a baseline; a rate needs two samples.
        if (!_seeded)
        {
            _seeded = true;
            _seedSeconds = nowSeconds;
            _seedRendered = rendered;
            _seedGenerated = generated;
            return false;
        }

        // The counters only grow; a decrease is a restart the identity comparison above did
        // not see, so a fresh window is taken rather than reporting a negative rate.
        if (rendered < _seedRendered || generated < _seedGenerated)
        {
            _seedSeconds = nowSeconds;
            _seedRendered = rendered;
            _seedGenerated = generated;
            _hasRate = false;
            return false;
        }

        var elapsed = nowSeconds - _seedSeconds;
        // Before half a second has passed, the window stays open and the last rate is repeated, so
        // the value does not flicker every frame.
        if (elapsed < MinimumIntervalSeconds)
        {
            totalFps = _hasRate ? _rate : 0;
            return _hasRate;
        }

        // Both deltas are non-negative because decreases were handled above. For example, 60
        // rendered and 60 generated over 0.5 s give 240.
        var presented = rendered - _seedRendered + (generated - _seedGenerated);
        totalFps = (int)System.Math.Round(presented / elapsed, System.MidpointRounding.AwayFromZero);

        // The window restarts at every report, so each rate covers only the most recent interval.
        _seedSeconds = nowSeconds;
        _seedRendered = rendered;
        _seedGenerated = generated;
        _hasRate = true;
        _rate = totalFps;
        return true;
    }

    /// <summary>
    /// Appends the total presentations per second after the single number in the game's
    /// render-rate text.
    /// </summary>
    /// <remarks>
    /// The number is found by locating its characters outside rich-text markup. Text that
    /// contains no number, or more than one, is returned unedited.
    /// </remarks>
    /// <param name="totalFps">The measured rate, or null when no rate is available yet.</param>
    /// <returns>
    /// The decorated text, or <paramref name="stockText"/> unchanged when it does not carry
    /// exactly one number.
    /// </returns>
    public static string DecorateFps(string stockText, int? totalFps)
    {
        if (string.IsNullOrEmpty(stockText))
        {
            return stockText;
        }

        // Tag contents are skipped when locating the number, so digits inside markup are
        // not counted as a value.
        var numberStart = -1;
        var numberLength = 0;
        var numbers = 0;
        var inMarkup = false;
        for (var i = 0; i < stockText.Length; i++)
        {
            var c = stockText[i];

            // Everything up to the next '>' is skipped; an unclosed '<' hides the rest of the
            // string.
            if (inMarkup)
            {
                if (c == '>')
                {
                    inMarkup = false;
                }

                continue;
            }

            if (c == '<')
            {
                inMarkup = true;
                continue;
            }

            if (!char.IsDigit(c))
            {
                continue;
            }

            var end = i;
            var decimalSeparatorSeen = false;
            // Digits and at most one '.' or ',' join into one number, so "59.8" counts as one
            // value and "1.2.3" as two.
            while (end + 1 < stockText.Length)
            {
                var next = stockText[end + 1];
                if (char.IsDigit(next))
                {
                    end++;
                    continue;
                }

                // Only one decimal separator continues the number; a second one ends it.
                if (!decimalSeparatorSeen && (next == '.' || next == ','))
                {
                    decimalSeparatorSeen = true;
                    end++;
                    continue;
                }

                break;
            }

            numbers++;
            numberStart = i;
            numberLength = end - i + 1;
            i = end;

            // With two numbers it is unclear which one is the rate.
            if (numbers > 1)
            {
                return stockText;
            }
        }

        if (numbers != 1 || numberStart < 0)
        {
            return stockText;
        }

        // A null or negative rate is shown as "--", so "60 FPS" becomes "60/-- FPS" until a rate
        // exists.
        var total = totalFps is >= 0 ? totalFps.Value.ToString(CultureInfo.InvariantCulture) : "--";

        var builder = new StringBuilder(stockText.Length + 8);
        builder.Append(stockText, 0, numberStart + numberLength);
        builder.Append('/').Append(total);
        builder.Append(stockText, numberStart + numberLength, stockText.Length - numberStart - numberLength);
        return builder.ToString();
    }
}
