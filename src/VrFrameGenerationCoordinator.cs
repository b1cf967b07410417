/*
 * Turns the VR frame generation setting into enable or disable calls on the native provider and
 * builds the HUD line from the provider's reported state. Tick runs once per frame: it works out
 * whether FSR frame generation is wanted and calls Apply on each change. While the feature stays
 * wanted, it repeats the enable call at most once a second, then composes the HUD line and logs
 * status changes. Once a reason is stored in _unavailable, no further Configure call is made.
 */
using System;
using BigScale.Core;
using UnityEngine;

namespace BigScale;

/// <summary>
/// Bridges <see cref="ModSettings.VrFrameGeneration"/> to the native frame generation provider.
///
/// Managed code here only states a request, enabled or not, and reads back the provider's state for
/// the HUD.
/// </summary>
internal sealed class VrFrameGenerationCoordinator
{
    private readonly Action<string> _log;
    /// <summary>
    /// _status means something only while _hasStatus is true, and RefreshStatus rewrites it.
    /// </summary>
    private NativeVrFg.Status _status;
    private bool _hasStatus;

    /// <summary>
    /// _configured holds the last state passed to Apply, or false after SetUnavailable. Tick
    /// compares it with the wanted state to detect transitions.
    /// </summary>
    private bool _configured;
    private string? _unavailable;

    // How often the native configuration is re-applied while it is wanted.
    private const double ConfigureRetrySeconds = 1;
    /// <summary>
    /// Starting at -1 makes the first retry check pass at once.
    /// </summary>
    private double _lastConfigure = -1;

    // ---- HUD --------------------------------------------------------------------------------------

    private const string OffHudLine = "FG: Off - 1x - Off";

    /// <summary>
    /// LogTransition compares each status it reads against these starting values and the last
    /// logged pair.
    /// </summary>
    private int _lastLoggedState = -1;
    private string _lastLoggedReason = "";

    internal string HudLine { get; private set; } = OffHudLine;

    internal VrFrameGenerationCoordinator(Action<string> log)
    {
        _log = log;
    }

    /// <summary>Records why the provider cannot be driven at all. The HUD then says so rather than Waiting.</summary>
    internal void SetUnavailable(string reason)
    {
        _unavailable = reason;
        // Clearing _configured means Tick sees no later transition, because wanted stays false
        // while _unavailable is set.
        _configured = false;
    }

    /// <summary>
    /// Called once per rendered frame.
    ///
    /// Configuration is applied when the wanted state changes, and re-applied at most once per
    /// <see cref="ConfigureRetrySeconds"/> while it stays wanted.
    /// </summary>
    internal void Tick(ModSettings settings, bool xrActive, bool upscalerActive)
    {
        // When not in VR with nothing configured or failed, there is nothing to release, so the
        // HUD is forced off without calling the provider.
        if (!xrActive && !_configured && _unavailable is null)
        {
            HudLine = VrFrameGenerationCoordinator.OffHudLine;
            LogTransition();
            return;
        }

        // The master Enabled switch overrides the VR choice.
        var mode = settings.Enabled.Value ? settings.VrFrameGeneration.Value : FrameGenerationKind.Off;
        var wanted = xrActive && _unavailable is null
            && mode == FrameGenerationKind.Fsr
            && upscalerActive;

        var now = Time.realtimeSinceStartup;
        // Example: FSR selected, XR and upscaler active, _configured false gives wanted true, so
        // Apply(true) runs once and logs the request.
        if (wanted != _configured)
        {
            _configured = wanted;
            if (wanted)
            {
                _log("VR frame generation requested: AMD FSR frame generation at 2x.");
            }
            Apply(wanted, now);
            if (!wanted)
            {
                _log("VR frame generation released.");
            }
        }
        else if (wanted && now - _lastConfigure >= ConfigureRetrySeconds)
        {
            Apply(true, now);
        }

        HudLine = Compose(settings, xrActive, upscalerActive, mode);
        LogTransition();
    }

    private void Apply(bool wanted, double now)
    {
        _lastConfigure = now;
        try
        {
            NativeVrFg.Configure(wanted ? 1 : 0);
        }
        catch (Exception ex)
        {
            // A throwing native call marks the feature unavailable, so Tick stops calling
            // Configure.
            SetUnavailable("VR frame generation could not be configured: " + ex.Message);
            _log("VR frame generation unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the provider's state.
    /// </summary>
    internal void RefreshStatus()
    {
        _hasStatus = false;
        if (_unavailable is not null)
        {
            return;
        }

        try
        {
            _status = default;
            // Abi and Size are filled in before the call, and only a 0 result counts as a valid
            // status.
            _status.Abi = NativeVrFg.AbiVersion;
            _status.Size = (uint)NativeVrFg.StatusSize;
            _hasStatus = NativeVrFg.GetStatus(ref _status) == 0;
        }
        catch
        {
            _hasStatus = false;
        }
    }

    private string Compose(ModSettings settings, bool xrActive, bool upscalerActive, FrameGenerationKind provider)
    {
        // The checks run in priority order: no XR, a non-FSR mode, a stored failure, an idle
        // upscaler, then the native state. Only the last path reads the provider.
        if (!xrActive)
        {
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff, FrameGenerationKind.Off, 1, "");
        }

        if (provider != FrameGenerationKind.Fsr)
        {
            // A provider choice that VR does not drive leaves the frame generation line at its inert state.
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff, FrameGenerationKind.Off, 1, "");
        }

        if (_unavailable is not null)
        {
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported,
                FrameGenerationKind.Fsr, 2, _unavailable);
        }

        if (!upscalerActive)
        {
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgWaiting, FrameGenerationKind.Fsr,
                2,
                "VR frame generation needs the upscaler to be producing frames");
        }

        RefreshStatus();
        if (!_hasStatus)
        {
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported,
                FrameGenerationKind.Fsr, 2, "status unavailable");
        }

        var text = _status.ReasonText();
        // Any unrecognised state falls back to the Off line.
        return _status.State switch
        {
            NativeVrFg.StateActive => UpscalingStatus.FrameGeneration(UpscalingStatus.FgActive,
                FrameGenerationKind.Fsr, 2, text),
            NativeVrFg.StateWaiting => UpscalingStatus.FrameGeneration(UpscalingStatus.FgWaiting,
                FrameGenerationKind.Fsr, 2, text),
            NativeVrFg.StateUnsupported => UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported,
                FrameGenerationKind.Fsr, 2, text),
            NativeVrFg.StateFaulted => UpscalingStatus.FrameGeneration(UpscalingStatus.FgFaulted,
                FrameGenerationKind.Fsr, 2, text),
            _ => UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff,
                FrameGenerationKind.Off, 1, ""),
        };
    }

    private void LogTransition()
    {
        // Each change of state or reason is logged once. For example, Waiting then Active yields
        // one "VR frame generation: Active." line, with ": reason" added when the reason is
        // non-empty.
        if (!_hasStatus)
        {
            return;
        }

        var reason = _status.ReasonText();
        if (_status.State == _lastLoggedState && reason == _lastLoggedReason)
        {
            return;
        }

        _lastLoggedState = _status.State;
        _lastLoggedReason = reason;

        string name = _status.State switch
        {
            NativeVrFg.StateActive => "Active",
            NativeVrFg.StateWaiting => "Waiting",
            NativeVrFg.StateUnsupported => "Unsupported",
            NativeVrFg.StateFaulted => "Faulted",
            _ => "Off",
        };
        _log("VR frame generation: " + name + (reason.Length > 0 ? ": " + reason : "") + ".");
    }
}
