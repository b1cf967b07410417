/*
 * Links the game's render pipeline to a native frame-generation plugin. On the main thread, Tick
 * turns settings, XR, menu and gameplay state into a native configuration, reads the native status
 * back, latches faults and builds the HUD line. Render callbacks from CaptureBegin to CaptureEnd
 * check each camera, hand any new render or output extent to the main thread for approval, and
 * record depth, motion vectors, matrices and jitter through FrameGenerationPass. Both sides share
 * the generation counter, the history epoch and the approved geometry, and failures and new
 * geometry cross threads through interlocked slots. Changing the provider, multiplier, gameplay
 * camera or extent starts a new generation, and the presenter stays hidden until that generation
 * is confirmed to produce generated frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BigScale.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace BigScale;

internal sealed class FrameGenerationCoordinator
{
    /// <summary>
    /// State codes compared against NativeFg.Status.State. Off (0) is also compared against
    /// provider values in this class, so zero there means no provider.
    /// </summary>
    internal static class NativeFgState
    {
        internal const int Off = 0;
        internal const int WaitingSwapchain = 1;
        internal const int WaitingWindow = 2;
        internal const int Initializing = 3;
        internal const int WaitingFirstGenerated = 4;
        internal const int Active = 5;
        internal const int Suspended = 6;
        internal const int Draining = 7;
        internal const int Faulted = 8;
        internal const int Unsupported = 9;
    }

    private readonly FrameGenerationPass _pass;
    private readonly Action<string> _log;
    /// <summary>
    /// When true, PollCaptureKey returns at once, so the diagnostics capture key is never read.
    /// </summary>
    private readonly bool _xrProof;
    /// <summary>
    /// Native render-event pointer handed to every recorded capture. While it is zero, Tick only
    /// builds the unavailable HUD line, and BeginFrame, EndSimulation and the capture entry points
    /// return early.
    /// </summary>
    private IntPtr _renderEvent;

    /// <summary>
    /// Setup failure text. Once it is non-null, Tick sends provider 0 and CaptureBegin refuses
    /// every camera. Nothing in this class sets it back to null.
    /// </summary>
    private string _unavailable;
    /// <summary>
    /// The first capture failure taken in Tick. Only InvalidateGeneration with clearFaults, or
    /// approval of a new extent, clears it.
    /// </summary>
    private string _captureFailure;
    private bool _sceneSuspended;
    /// <summary>
    /// Latched text of a native Faulted or Unsupported state. _nativeFaultUnsupported chooses which
    /// of those two HUD states Compose reports.
    /// </summary>
    private string _nativeFault;
    private bool _nativeFaultUnsupported;
    /// <summary>
    /// The last XR and menu flags sent to native, each 0 or 1. Tick reconfigures when either
    /// differs.
    /// </summary>
    private int _xr;
    private int _menu;
    /// <summary>
    /// These int.MinValue and uint.MaxValue sentinels never match the first real values, so the
    /// first Tick with a render event always sends a configuration.
    /// </summary>
    private int _provider = int.MinValue;
    private int _effectiveProvider = int.MinValue;
    private int _configuredMultiplier = int.MinValue;
    private uint _configuredGeneration = uint.MaxValue;
    /// <summary>
    /// Keys are "instanceId|message", used by LogCamera to log each refusal only once.
    /// </summary>
    private readonly HashSet<string> _cameraLog = new();

    // Generation runs only while the game shows the player's world. The
    // gameplay camera changes on each entry, so its instance ID identifies
    // "this is a different camera".
    private bool _gameplayActive;
    /// <summary>
    /// Zero whenever gameplay is not active; a live camera's instance ID replaces it.
    /// </summary>
    private int _gameplayCameraId;
    /// <summary>
    /// Set after the first gameplay-read exception so the error is logged once; reset once gameplay
    /// reads as active again.
    /// </summary>
    private bool _gameplayReadFailed;
    /// <summary>
    /// Set after the first capture-key read exception; reset by the next successful read.
    /// </summary>
    private bool _captureKeyFailed;
    /// <summary>
    /// Camera for which the player renderer inventory was last logged, so a new gameplay camera
    /// logs it again.
    /// </summary>
    private int _rendererInventoryCameraId;
    /// <summary>
    /// Values last written by LogDiagnostics. A status line is logged only when one of them
    /// changes.
    /// </summary>
    private int _loggedProvider = int.MinValue;
    private uint _loggedGeneration = uint.MaxValue;
    private int _loggedState = int.MinValue;
    private string _loggedReason = "";

    /// <summary>
    /// Camera and history epoch of the approved geometry, sent to native as the primary camera.
    /// _epoch grows only when a new extent is approved.
    /// </summary>
    private int _cameraId;
    private int _epoch;
    /// <summary>
    /// Native capture identity. It only grows, through InvalidateGeneration and
    /// ApprovePendingGeometry. A change differs from _configuredGeneration and so forces a
    /// reconfigure in the same Tick.
    /// </summary>
    private uint _generation;
    /// <summary>
    /// Set to 1 after a successful Record and to 0 by every gate or fault. Native sees it only
    /// through the next Configure call.
    /// </summary>
    private uint _captureReady;
    /// <summary>
    /// Written by SetReconstructionActive and read in CaptureEnd, possibly on another thread, so it
    /// is volatile.
    /// </summary>
    private volatile bool _reconstructionActive = true;
    /// <summary>
    /// Rebuilt by Tick and RefreshStatusLine. The default covers the time before the first Tick.
    /// </summary>
    internal string HudLine { get; private set; } = "FG: Off - 1x - Off";
    internal string CaptureHookStatus { get; set; } = "not installed";

    // Until a fresh generation has shown generated frames, the status is not
    // reported as active.
    private readonly BigScale.Core.FrameGenerationActivity _activity = new();
    private readonly BigScale.Core.HudTelemetry _presentedRate = new();

    /// <summary>
    /// Owns the FrameGenerationPass that records captures, and shares the log callback with it.
    /// </summary>
    internal FrameGenerationCoordinator(Action<string> log, bool xrProof)
    {
        _log = log;
        _xrProof = xrProof;
        _pass = new FrameGenerationPass(log);
    }

    // Whether the selected provider cannot follow the active one without
    // restarting the game.
    internal bool RestartRequiredFor(BigScale.Core.FrameGenerationKind requested) =>
        _hasStatus && _xr == 0 && !VrState.Active &&
        RestartFor(in _lastStatus, requested);

    /// <summary>
    /// Delegates to the core family rule using the process family from the last native status.
    /// </summary>
    private static bool RestartFor(in NativeFg.Status status, BigScale.Core.FrameGenerationKind requested) =>
        BigScale.Core.FrameGenerationFamily.RestartRequired(
            status.ProcessFamily, requested);

    // Exposed so the FPS HUD can account for frames the native frame generation
    // owns. Independent of whether generation is currently achievable.
    internal bool FpsDecorationActive => _lastRequestedKind != BigScale.Core.FrameGenerationKind.Off
        && _xr == 0 && !VrState.Active;

    // The largest multiplier each provider has reported as usable.
    private readonly int[] _providerMaximum = new int[] { 0, 0, 2, 0, 0, 0 };

    /// <summary>
    /// Off always yields 0. Any other kind indexes _providerMaximum by its enum value.
    /// </summary>
    internal int ReportedMaximumMultiplier(BigScale.Core.FrameGenerationKind provider) =>
        provider != BigScale.Core.FrameGenerationKind.Off ? _providerMaximum[(int)provider] : 0;

    /// <summary>
    /// Starts at 2, the lowest multiplier Tick ever chooses. It is replaced only when the durable
    /// multiplier changes, and each change starts a new generation.
    /// </summary>
    private int _effectiveMultiplier = 2;
    /// <summary>
    /// History from the last successful Record. Record submits these as the previous matrices
    /// unless the camera or epoch changed or _previousValid is false.
    /// </summary>
    private int _previousCameraId = -1;
    private int _previousEpoch = -1;
    private bool _previousValid;
    private Matrix4x4 _previousView;
    private Matrix4x4 _previousProjection;

    /// <summary>
    /// Set on every configure or new generation. Tick resets _activity only once native reports the
    /// matching generation.
    /// </summary>
    private bool _activityNeedsReset;
    private NativeFg.Status _lastStatus;
    private bool _hasStatus;
    private int _lastRequested;
    private BigScale.Core.FrameGenerationKind _lastRequestedKind;

    /// <summary>
    /// Hands back the status from the most recent successful GetStatus; false until one has
    /// succeeded or after one fails.
    /// </summary>
    internal bool TryGetStatus(out NativeFg.Status status)
    {
        status = _lastStatus;
        return _hasStatus;
    }

    internal string Unavailable => _unavailable;

    /// <summary>
    /// A zero pointer marks the feature unavailable instead of storing it, so _renderEvent stays
    /// zero and every capture path remains closed.
    /// </summary>
    internal void AttachNative(IntPtr renderEvent)
    {
        if (renderEvent == IntPtr.Zero)
        {
            SetUnavailable("the frame-generation render event is unavailable");
            return;
        }
        _renderEvent = renderEvent;
    }

    /// <summary>
    /// An empty reason gets a generic text. The open capture scope and the presented-rate telemetry
    /// are dropped at once.
    /// </summary>
    internal void SetUnavailable(string reason)
    {
        _unavailable = string.IsNullOrEmpty(reason) ? "frame generation could not be set up" : reason;
        _scope = false;
        _presentedRate.Reset();
    }

    /// <summary>
    /// Goes through the pending slot, so the failure only becomes _captureFailure on the next Tick,
    /// on the main thread.
    /// </summary>
    internal void ReportCaptureFailure(string reason) =>
        PublishFailure(string.IsNullOrEmpty(reason) ? "the frame-generation capture failed" : reason);

    // Failures and geometry are published from other threads and consumed on
    // the plugin main thread, so a compare-and-swap is all the synchronisation
    // needed.
    private string _pendingFailure;
    /// <summary>
    /// _pendingGeometry is written from CaptureBegin and taken in ApprovePendingGeometry.
    /// _approvedGeometry is what captures use. _suspendedGeometry keeps the last approved extent
    /// across a gameplay change so an identical extent does not start a new epoch.
    /// </summary>
    private GeometryCandidate _approvedGeometry;
    private GeometryCandidate _pendingGeometry;
    private GeometryCandidate _suspendedGeometry;

    /// <summary>
    /// Only the first failure since the last TakeFailure is kept; later ones are dropped while the
    /// slot is full.
    /// </summary>
    private void PublishFailure(string reason) =>
        Interlocked.CompareExchange(ref _pendingFailure, reason, null);

    /// <summary>
    /// Empties the slot and returns what it held, or null.
    /// </summary>
    private string TakeFailure() => Interlocked.Exchange(ref _pendingFailure, null);

    /// <summary>
    /// Advances _presentId only while native frame generation can run. Record stamps the same value
    /// into each captured frame.
    /// </summary>
    internal void BeginFrame()
    {
        if (_renderEvent == IntPtr.Zero || _nativeFault != null ||
            !_gameplayActive || _xr != 0 || VrState.Active ||
            _lastRequestedKind == BigScale.Core.FrameGenerationKind.Off) return;
        _presentId++;
        NativeFg.BeginFrame(_presentId);
    }

    /// <summary>
    /// Reports end of simulation for the present ID set by the last BeginFrame, under the same
    /// gates except the native-fault check.
    /// </summary>
    internal void EndSimulation()
    {
        if (_renderEvent == IntPtr.Zero || !_gameplayActive || _xr != 0 ||
            VrState.Active ||
            _lastRequestedKind == BigScale.Core.FrameGenerationKind.Off) return;
        NativeFg.EndSimulation(_presentId);
    }

    /// <summary>
    /// Main-thread step. It drains failures, updates gameplay and geometry, reconfigures native
    /// when inputs change, reads status, latches faults, sets presenter visibility and composes the
    /// HUD line. Geometry approval happens before the change check, so a new generation reaches
    /// native in the same Tick.
    /// </summary>
    internal void Tick(ModSettings settings, bool xrActive, bool menuVisible)
    {
        // Leases held longer than the pass allows are abandoned first, so any resulting failure is
        // taken in this same Tick.
        _pass.AbandonStaleLeases(Time.frameCount);

        // Pass failures are routed through the pending slot and then taken at once below.
        var captureAbandoned = _pass.TakeFailure();
        if (captureAbandoned != null) ReportCaptureFailure(captureAbandoned);

        var reported = TakeFailure();
        // Only the first failure latches; later ones are discarded until a new generation clears
        // _captureFailure.
        if (reported != null && _captureFailure == null)
        {
            _captureFailure = reported;
            // The fault reaches native through the next configure; gating capture
            // closes the window before that, so no new pair starts into it.
            _captureReady = 0;
            _scope = false;
            _log($"frame generation faulted: {reported}");
        }

        // A disabled mod requests Off whatever provider is selected.
        var requested = settings.Enabled.Value
            ? UpscalingModes.Selectable(settings.FrameGeneration.Value)
            : BigScale.Core.FrameGenerationKind.Off;
        var requestedValue = (int)requested;

        // Without a render event nothing native is called. The request is remembered so the HUD
        // and FpsDecorationActive still reflect the setting.
        if (_renderEvent == IntPtr.Zero)
        {
            _lastRequested = requestedValue;
            _lastRequestedKind = requested;
            HudLine = ComposeUnavailable(requested);
            return;
        }

        UpdateGameplayState();
        PollCaptureKey(settings);
        // The inventory is logged once per gameplay camera while diagnostics are on.
        if (settings.Diagnostics.Value && _gameplayActive && _gameplayCameraId != _rendererInventoryCameraId)
        {
            // Once per gameplay camera: the player's renderers can change on respawn.
            LogPlayerRenderers();
            _rendererInventoryCameraId = _gameplayCameraId;
        }
        ApprovePendingGeometry();

        var xrValue = xrActive ? 1 : 0;
        var menuValue = menuVisible ? 1 : 0;
        // A provider change starts a new generation and forgets the failed presenter attempt, so
        // CreatePresenterIfReady may try the same window again.
        if (requestedValue != _provider)
        {
            InvalidateGeneration();
            _presenterAttempt = IntPtr.Zero;
        }

        // Native is asked for provider 0 whenever any gate is closed, while the requested provider
        // is still tracked in _provider.
        var providerValue = _sceneSuspended || !_gameplayActive ||
                            _unavailable != null || _captureFailure != null ||
                            xrValue != 0
            ? 0
            : requestedValue;

        // The setting is clamped to 2..6. For example, 8 becomes 6.
        var requestedMultiplier = settings.FrameMultiplier.Value;
        if (requestedMultiplier < 2) requestedMultiplier = 2;
        if (requestedMultiplier > 6) requestedMultiplier = 6;
        // The maximum reported by this provider, capped by the selectable limit. A provider that
        // has reported nothing (0) falls back to 2. Example: requested 4 with a recorded maximum
        // of 2 gives 2, and requested 4 with a maximum of 0 also gives 2.
        var providerMaximum = requestedValue == 0 ? 0 : _providerMaximum[requestedValue];
        var selectableLimit = UpscalingModes.ProviderMultiplierLimit(requested);
        if (providerMaximum > selectableLimit) providerMaximum = selectableLimit;
        var durableMultiplier = providerMaximum > 0
            ? Math.Min(requestedMultiplier, providerMaximum)
            : 2;
        // A changed multiplier starts a new generation, which also changes _generation for the
        // check below.
        if (durableMultiplier != _effectiveMultiplier)
        {
            _effectiveMultiplier = durableMultiplier;
            InvalidateGeneration();
        }

        // A configuration is sent only when provider, XR, menu, effective provider, generation or
        // multiplier differs from what was last sent. _captureReady and the primary camera
        // therefore reach native only with such a change.
        if (requestedValue != _provider || xrValue != _xr || menuValue != _menu ||
            providerValue != _effectiveProvider ||
            _generation != _configuredGeneration ||
            durableMultiplier != _configuredMultiplier)
        {
            _provider = requestedValue;
            _xr = xrValue;
            _menu = menuValue;
            _effectiveProvider = providerValue;
            _configuredGeneration = _generation;
            _configuredMultiplier = durableMultiplier;

            var configuration = new NativeFg.Config
            {
                Abi = NativeFg.AbiVersion,
                Size = (uint)NativeFg.ConfigSize,
                Provider = providerValue,
                Generation = _generation,
                PrimaryCameraId = _cameraId,
                PrimaryHistoryEpoch = _epoch,
                CaptureReady = (int)_captureReady,
                XrActive = xrValue,
                MenuVisible = menuValue,
                Multiplier = (uint)durableMultiplier,
            };
            NativeFg.Configure(ref configuration);
            // After each configure, the activity tracker is reset once native reports this
            // generation.
            _activityNeedsReset = true;
        }

        // The presenter window is only tried while a provider is requested, gameplay is active and
        // no setup, capture or VR gate is closed.
        if (requestedValue != 0 && _gameplayActive && _unavailable == null
            && _captureFailure == null && xrValue == 0 && !VrState.Active)
            CreatePresenterIfReady();

        var status = default(NativeFg.Status);
        // A zero return means no status. The HUD then shows unsupported, and TryGetStatus reports
        // false until a later read succeeds.
        if (NativeFg.GetStatus(ref status) == 0)
        {
            _hasStatus = false;
            _lastRequested = requestedValue;
            _lastRequestedKind = requested;
            HudLine = UpscalingStatus.FrameGeneration(
                UpscalingStatus.FgUnsupported, requested, 1, "status unavailable");
            return;
        }
        _hasStatus = true;
        _lastStatus = status;
        _lastRequested = requestedValue;
        _lastRequestedKind = requested;
        // A provider's maximum is learned only from a status that matches the current provider and
        // generation, so a stale report cannot raise another provider's limit.
        if (requestedValue != 0 && providerValue != 0 &&
            status.RequestedProvider == providerValue && status.Generation == _generation &&
            status.MaxMultiplier > 0)
        {
            // Native's maximum is capped at 6 and then at the selectable limit. For example, a
            // report of 8 with limit 4 stores 4, and on the next Tick the durable multiplier can
            // rise to 4, starting a new generation. Values below 2 are never stored.
            var usable = (int)Math.Min(status.MaxMultiplier, 6u);
            usable = Math.Min(usable, UpscalingModes.ProviderMultiplierLimit(requested));
            if (usable >= 2 &&
                usable != _providerMaximum[requestedValue])
                _providerMaximum[requestedValue] = usable;
        }
        // Acknowledges up to the highest retired capture sequence in this status.
        if (status.RetirementCount > 0) NativeFg.AckCaptures(NewestRetirement(in status));

        // The reset waits until native reports the current generation, so generated presents from
        // the old generation are not counted.
        if (_activityNeedsReset && status.Generation == _generation)
        {
            _activity.Reset(_generation, requested, status.GeneratedPresents);
            _activityNeedsReset = false;
        }
        // Only the first terminal state is latched. It also closes capture until a new extent or
        // an InvalidateGeneration with clearFaults clears it.
        if (status.State is NativeFgState.Faulted or NativeFgState.Unsupported
            && _nativeFault == null)
        {
            _nativeFaultUnsupported = status.State == NativeFgState.Unsupported;
            _nativeFault = string.IsNullOrEmpty(status.ReasonText())
                ? "the frame-generation provider reported a terminal failure"
                : status.ReasonText();
            _captureReady = 0;
            _scope = false;
            _log($"frame generation faulted: {_nativeFault}");
        }
        // Fed every Tick. Confirmed depends on this history for the current generation and
        // requested kind.
        _activity.Observe(status.Generation,
            (BigScale.Core.FrameGenerationKind)status.ActiveProvider,
            status.State == NativeFgState.Active,
            status.GeneratedPresents);

        // The presenter is shown only with no failures, active gameplay, an Active native state
        // with at least one generated present, no XR or menu, and confirmed activity for this
        // generation.
        NativeFg.SetPresenterVisible(_unavailable == null && _captureFailure == null &&
            _gameplayActive &&
            status.State == NativeFgState.Active &&
            status.GeneratedPresents > 0 && xrValue == 0 && menuValue == 0 &&
            _activity.Confirmed(_generation, requested) ? 1 : 0);
        HudLine = Compose(status, requested, menuVisible);
        LogDiagnostics(settings, in status, requestedValue);
    }

    // The presented frame rate, measured only while generation is confirmed
    // active for the current generation.
    internal int? SamplePresentedFps(double nowSeconds)
    {
        // Any closed gate returns null and clears the telemetry, so a later measurement starts
        // fresh instead of spanning the gap.
        if (_xr != 0 || VrState.Active || _menu != 0 ||
            _effectiveProvider == NativeFgState.Off ||
            _unavailable != null || _captureFailure != null || _nativeFault != null ||
            _sceneSuspended || !_gameplayActive || !TryGetStatus(out var status))
        {
            _presentedRate.Reset();
            return null;
        }
        // A status from another generation or a provider-family restart is not measured.
        var restart = status.Generation != _generation ||
            RestartFor(in status, _lastRequestedKind);
        if (restart ||
            status.State is NativeFgState.Off or NativeFgState.Suspended
                or NativeFgState.Draining or NativeFgState.Faulted or NativeFgState.Unsupported)
        {
            _presentedRate.Reset();
            return null;
        }

        // Until the tracker confirms generated frames for this generation and kind, no rate is
        // reported.
        if (!_activity.Confirmed(_generation, _lastRequestedKind))
        {
            _presentedRate.Reset();
            return null;
        }

        // Without a current active provider, report the requested one.
        var measuredKind = status.ActiveProvider != NativeFgState.Off
            ? (BigScale.Core.FrameGenerationKind)status.ActiveProvider
            : _lastRequestedKind;
        // Native's multiplier is used once it is at least 2. Otherwise the effective multiplier is
        // used, floored at 2.
        var measuredMultiplier = status.ActiveMultiplier >= 2u
            ? (int)status.ActiveMultiplier
            : Math.Max(2, _effectiveMultiplier);
        // Telemetry may decline to report a sample, for example before enough time has passed;
        // that yields null.
        return _presentedRate.Observe(nowSeconds, status.Generation, measuredKind,
            measuredMultiplier, status.RenderedPresents, status.GeneratedPresents,
            out var presented)
            ? presented
            : null;
    }

    // Called while the pause menu is up, so "settings open" takes priority over
    // a running state.
    internal void RefreshStatusLine(bool settingsOpen)
    {
        // The presenter stays hidden while the settings are open.
        if (settingsOpen) NativeFg.SetPresenterVisible(0);
        // Without a status, the HUD line falls back to the unavailable form.
        if (!_hasStatus)
        {
            HudLine = ComposeUnavailable(_lastRequestedKind);
            return;
        }
        HudLine = Compose(_lastStatus, _lastRequestedKind, settingsOpen);
    }

    /// <summary>
    /// Closes capture and hides the presenter without starting a new generation. ResumeAfterScene
    /// only clears the flag, and gameplay or extent changes then decide whether a new generation
    /// follows.
    /// </summary>
    internal void SuspendForScene()
    {
        _sceneSuspended = true;
        _captureReady = 0;
        _scope = false;
        _presentedRate.Reset();
        NativeFg.SetPresenterVisible(0);
    }

    internal void ResumeAfterScene() => _sceneSuspended = false;

    // Starts a new native capture identity and retires the last capture
    // geometry. Called only from the plugin main thread.
    private void InvalidateGeneration(bool clearFaults = true)
    {
        // With clearFaults, every latched fault is dropped. Without it, as on a gameplay camera
        // change, faults stay and the last approved extent is kept in _suspendedGeometry for
        // comparison in ApprovePendingGeometry.
        if (clearFaults)
        {
            _nativeFault = null;
            _nativeFaultUnsupported = false;
            _captureFailure = null;
            _suspendedGeometry = null;
        }
        else _suspendedGeometry = _approvedGeometry ?? _suspendedGeometry;
        // Incrementing differs from _configuredGeneration, so the next Tick reconfigures native
        // with the new identity.
        _generation++;
        _presentedRate.Reset();
        _captureReady = 0;
        _previousValid = false;
        _scope = false;
        _approvedGeometry = null;
        // A candidate published for the old generation is discarded, so only captures made after
        // this point can be approved.
        Interlocked.Exchange(ref _pendingGeometry, null);
        _activityNeedsReset = true;
    }

    // An extent different from the one last armed becomes the new geometry only
    // here.
    private void ApprovePendingGeometry()
    {
        // Takes the newest candidate; earlier ones were overwritten in the slot by CaptureBegin.
        var candidate = Interlocked.Exchange(ref _pendingGeometry, null);
        if (candidate == null) return;
        // A capture from a previous camera is ignored.
        if (!_gameplayActive || candidate.CameraId != _gameplayCameraId) return;

        // Compares against the approved extent, or the one saved across a gameplay change. A new
        // camera ID, either size or depth direction counts as a new extent, because SameExtent
        // compares those fields.
        var current = _approvedGeometry ?? _suspendedGeometry;
        // A new extent starts a new generation and history epoch and clears latched faults.
        // Example: a change from 1280x720 to 1600x900 at the same output increments both counters,
        // so Record flags a history reset.
        if (current == null || !candidate.SameExtent(current))
        {
            _generation++;
            _epoch++;
            _cameraId = candidate.CameraId;
            _captureFailure = null;
            _nativeFault = null;
            _nativeFaultUnsupported = false;
            _captureReady = 0;
            _previousValid = false;
            _scope = false;
            _activityNeedsReset = true;
            _log($"frame generation camera accepted: id={candidate.CameraId} " +
                $"render={candidate.RenderWidth}x{candidate.RenderHeight} " +
                $"output={candidate.OutputWidth}x{candidate.OutputHeight} " +
                $"reversedDepth={candidate.ReversedDepth} overlay={candidate.RendersOverlay} " +
                $"generation={_generation} hook=[{CaptureHookStatus}].");
        }
        // An identical extent is re-approved under the current generation and epoch, with no log
        // and no new epoch.
        candidate.Generation = _generation;
        candidate.HistoryEpoch = _epoch;
        _approvedGeometry = candidate;
        _suspendedGeometry = null;
    }

    // Diagnostics capture key. Arms the next five eligible frame pairs.
    private void PollCaptureKey(ModSettings settings)
    {
        // Only read when diagnostics are on. KeyCode.None disables the key.
        if (!settings.Diagnostics.Value || _xrProof) return;
        bool pressed;
        try
        {
            var key = settings.FrameCaptureKey.Value;
            if (key == KeyCode.None) return;
            pressed = Input.GetKeyDown(key);
            _captureKeyFailed = false;
        }
        catch (Exception error)
        {
            // Read errors are logged once, until a read succeeds again.
            if (_captureKeyFailed) return;
            _captureKeyFailed = true;
            _log("frame-generation capture key could not be read: " + error.Message);
            return;
        }
        if (!pressed) return;
        if (!_gameplayActive)
        {
            _log("frame-generation capture ignored: not in gameplay.");
            return;
        }
        // RequestCapture returns 1 when it armed the five-pair capture; any other value is logged
        // as a refusal because one is in progress.
        _log(NativeFg.RequestCapture(5u) == 1
            ? "frame-generation capture armed: next 5 pairs."
            : "frame-generation capture refused: one is already in progress.");
    }

    // Which renderers the player has, their layers, and which camera sees them.
    private void LogPlayerRenderers()
    {
        try
        {
            // Diagnostics only; any missing object ends the inventory quietly.
            var world = WorldManager.instance;
            if (world == null) return;
            var player = WorldManager.localPlayerCharacter;
            if (player == null || player.gameObject == null) return;
            var refs = world.playerCameraReferences;
            var main = refs != null ? refs.playerCamera : null;
            // A disabled UI camera contributes no mask.
            var ui = refs != null &&
                refs.playerUICamera != null && refs.playerUICamera.enabled
                    ? refs.playerUICamera
                    : null;
            // A missing camera gives mask 0, so every layer test below reads false.
            var mainMask = main != null ? main.cullingMask : 0;
            var uiMask = ui != null ? ui.cullingMask : 0;
            _log($"player cameras: main mask=0x{mainMask:X8} " +
                $"ui={(uiMask != 0 ? "0x" + uiMask.ToString("X8") : "none")}");

            // Includes inactive children and logs at most 64 renderers.
            var renderers = player.gameObject.GetComponentsInChildren<Renderer>(true);
            var count = 0;
            foreach (var r in renderers)
            {
                if (count >= 64) break;
                count++;
                var gameObject = r.gameObject;
                var skinned = r.TryCast<SkinnedMeshRenderer>();
                var mat = r.sharedMaterial;
                var shader = mat != null && mat.shader != null ? mat.shader.name : "none";
                var hasPass = mat != null && mat.FindPass("MotionVectors") >= 0;
                var layer = gameObject.layer;
                // main and ui test the renderer's layer bit in each culling mask. For example,
                // layer 9 is visible to a mask of 0x00000200.
                _log($"player renderer: path={RendererPath(r.transform, player.transform)} " +
                    $"type={(skinned != null ? "SkinnedMeshRenderer" : r.GetType().Name)} " +
                    $"mesh={r.TryCast<MeshRenderer>() != null} " +
                    $"active={r.enabled && gameObject.activeInHierarchy} layer={layer} " +
                    $"mv={r.motionVectorGenerationMode} " +
                    $"skinnedMv={(skinned != null ? skinned.skinnedMotionVectors.ToString() : "n/a")} " +
                    $"shader={shader} mvPass={hasPass} " +
                    $"main={((mainMask >> layer) & 1) != 0} " +
                    $"ui={((uiMask >> layer) & 1) != 0}");
            }
        }
        catch (Exception error)
        {
            _log("player renderer inventory failed: " + error.Message);
        }
    }

    /// <summary>
    /// Names from the renderer up to but excluding the root, joined with "/". Body/Mesh under the
    /// player root gives "Body/Mesh". A transform outside the root is walked up to its top-level
    /// object.
    /// </summary>
    private static string RendererPath(Transform transform, Transform root)
    {
        var parts = new List<string>();
        for (var node = transform; node != null && node != root; node = node.parent)
            parts.Add(node.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    // Gameplay is active while the world has started, the local player is ready
    // and the player camera is live.
    private void UpdateGameplayState()
    {
        // Every condition must hold. Any miss leaves gameplay false with camera ID 0.
        var gameplay = false;
        var cameraId = 0;
        try
        {
            var world = WorldManager.instance;
            if (world != null && world.gameObject != null &&
                world.gameObject.activeInHierarchy && world.hasStarted &&
                world.localPlayerFullyReady)
            {
                var player = WorldManager.localPlayerCharacter;
                var refs = world.playerCameraReferences;
                if (player != null && player.gameObject != null &&
                    player.isActiveAndEnabled && refs != null &&
                    refs.gameObject != null)
                {
                    var camera = refs.playerCamera;
                    if (camera != null && camera.isActiveAndEnabled)
                    {
                        cameraId = camera.GetInstanceID();
                        gameplay = cameraId != 0;
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Never open the gate on a read failure.
            gameplay = false;
            cameraId = 0;
            if (!_gameplayReadFailed)
            {
                _gameplayReadFailed = true;
                _log("frame generation cannot read the game's gameplay state; " +
                     "generation stays suspended: " + error.Message);
            }
        }
        // A successful read re-enables the one-time error log.
        if (gameplay) _gameplayReadFailed = false;
        // Nothing happens unless the gameplay flag or camera instance changed.
        if (gameplay == _gameplayActive && cameraId == _gameplayCameraId) return;

        _gameplayActive = gameplay;
        _gameplayCameraId = cameraId;
        // Faults are kept across a camera change, but the new camera's geometry will differ by ID
        // and clear them when approved.
        InvalidateGeneration(clearFaults: false);
        NativeFg.SetPresenterVisible(0);
        _log(gameplay
            ? $"frame generation gameplay camera adopted: id={cameraId}; capture re-armed."
            : "frame generation suspended: waiting for gameplay.");
    }

    // A refusal is logged once per camera and message, not per frame; the set
    // is capped in case instance IDs are reused.
    private void LogCamera(Camera camera, string message)
    {
        // The same camera and message log only once. Once there are more than 32 entries, the
        // whole set is cleared, so earlier messages may log again.
        var key = camera.GetInstanceID() + "|" + message;
        if (!_cameraLog.Add(key)) return;
        _log($"frame generation camera {camera.GetInstanceID()}: {message} " +
            $"[hook: {CaptureHookStatus}].");
        if (_cameraLog.Count > 32) _cameraLog.Clear();
    }

    private float _diagnosticWindowStart;

    private void LogDiagnostics(ModSettings settings, in NativeFg.Status status, int requested)
    {
        // Turning diagnostics off resets the summary window, so re-enabling starts a new 10-second
        // window.
        if (!settings.Diagnostics.Value)
        {
            _diagnosticWindowStart = 0f;
            return;
        }
        var now = Time.realtimeSinceStartup;
        // Zero or less means no window has started yet.
        if (_diagnosticWindowStart <= 0f) _diagnosticWindowStart = now;

        var reason = status.ReasonText();

        // A status line is logged only when the requested provider, generation, state or reason
        // changes, with ordinal comparison of the reason.
        if (requested != _loggedProvider || status.Generation != _loggedGeneration ||
            status.State != _loggedState || !string.Equals(reason, _loggedReason, StringComparison.Ordinal))
        {
            _loggedProvider = requested;
            _loggedGeneration = status.Generation;
            _loggedState = status.State;
            _loggedReason = reason;
            _log($"FG status: requested={requested} active={status.ActiveProvider} " +
                $"generation={status.Generation} state={status.State} rendered={status.RenderedPresents} " +
                $"generated={status.GeneratedPresents} result=0x{status.LastResult:x8} reason={reason}");
        }

        // A summary is logged at most every 10 seconds of real time, measured from the window
        // start.
        if (now - _diagnosticWindowStart < 10f) return;
        _diagnosticWindowStart = now;
        _log($"FG summary: rendered={status.RenderedPresents} generated={status.GeneratedPresents} " +
            $"state={status.State} provider={requested} generation={status.Generation}.");
    }

    // The presenter window is created once per game window; a failed attempt
    // is not retried for the same window.
    private IntPtr _presenterParent;
    private IntPtr _presenterAttempt;

    // Advanced once per frame by BeginFrame.
    private ulong _presentId;

    private void CreatePresenterIfReady()
    {
        // No window means no attempt, so a later Tick tries again.
        var parent = NativeFg.GetGameWindow();
        if (parent == IntPtr.Zero) return;
        // A window that already has a presenter, or whose attempt failed, is skipped. Only a
        // provider change resets _presenterAttempt.
        if (parent == _presenterParent || parent == _presenterAttempt) return;
        _presenterAttempt = parent;
        // A failed creation becomes a latched capture failure on the next Tick.
        if (NativeFg.CreatePresenterWindow(parent) != 0)
        {
            _presenterParent = parent;
            _log("frame-generation presenter window created on the game window's thread.");
        }
        else ReportCaptureFailure("frame-generation presenter window could not be created");
    }

    // The newest retired capture sequence, acknowledged back to native.
    private static uint NewestRetirement(in NativeFg.Status status)
    {
        // Returns the largest sequence among the eight slots, or 0 if all are zero. For example,
        // slots holding 7, 12 and 9 give 12.
        var latest = 0u;
        if (status.Retirement0.Sequence > latest) latest = status.Retirement0.Sequence;
        if (status.Retirement1.Sequence > latest) latest = status.Retirement1.Sequence;
        if (status.Retirement2.Sequence > latest) latest = status.Retirement2.Sequence;
        if (status.Retirement3.Sequence > latest) latest = status.Retirement3.Sequence;
        if (status.Retirement4.Sequence > latest) latest = status.Retirement4.Sequence;
        if (status.Retirement5.Sequence > latest) latest = status.Retirement5.Sequence;
        if (status.Retirement6.Sequence > latest) latest = status.Retirement6.Sequence;
        if (status.Retirement7.Sequence > latest) latest = status.Retirement7.Sequence;
        return latest;
    }

    /// <summary>
    /// Priority is VR, then Off, then unsupported with the stored reason or a transport message.
    /// </summary>
    private string ComposeUnavailable(BigScale.Core.FrameGenerationKind requested)
    {
        if (_xr != 0 || VrState.Active)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgVrDisabled,
                BigScale.Core.FrameGenerationKind.Off, 1, "");
        if (requested == BigScale.Core.FrameGenerationKind.Off)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff,
                BigScale.Core.FrameGenerationKind.Off, 1, "");
        return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported, requested,
            Math.Max(2, _effectiveMultiplier),
            _unavailable ?? "the frame-generation transport is unavailable");
    }

    /// <summary>
    /// States are checked in priority order: VR, Off, provider-family restart, scene suspension,
    /// setup, capture and native faults, missing gameplay, native terminal states, settings open,
    /// then the native state itself.
    /// </summary>
    private string Compose(NativeFg.Status status, BigScale.Core.FrameGenerationKind requested, bool settingsOpen)
    {
        if (_xr != 0 || VrState.Active)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgVrDisabled,
                BigScale.Core.FrameGenerationKind.Off, 1, "");
        if (requested == BigScale.Core.FrameGenerationKind.Off)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff,
                BigScale.Core.FrameGenerationKind.Off, 1, "");
        // The multiplier Tick chose, floored at 2, shown while native has not reported its own.
        var effective = Math.Max(2, _effectiveMultiplier);
        // A family change requiring a restart outranks every fault and suspension.
        if (RestartFor(in status, requested))
            return UpscalingStatus.FrameGeneration(
                UpscalingStatus.FgRestart, requested, effective,
                "restart the game to switch between ANR and other frame-generation providers");
        if (_sceneSuspended)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgSuspended, requested, effective,
                "waiting for a new camera");
        if (_unavailable != null)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported, requested, effective, _unavailable);
        if (_captureFailure != null)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgFaulted, requested, effective, _captureFailure);
        if (_nativeFault != null)
            return UpscalingStatus.FrameGeneration(
                _nativeFaultUnsupported ? UpscalingStatus.FgUnsupported : UpscalingStatus.FgFaulted,
                requested, effective, _nativeFault);

        // Gameplay absence overrides the transport's own state.
        if (!_gameplayActive)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgSuspended, requested, effective,
                "waiting for gameplay");

        // The provider shown is the confirmed one when activity is confirmed, otherwise native's
        // active provider, otherwise the requested one.
        var reason = status.ReasonText();
        var confirmed = _activity.Confirmed(_generation, requested);
        var detail = confirmed
            ? _activity.ConfirmedProvider
            : status.ActiveProvider != NativeFgState.Off
                ? (BigScale.Core.FrameGenerationKind)status.ActiveProvider
                : requested;
        // Native's active multiplier wins once it generates (2 or more); otherwise the requested
        // value.
        var activeMultiplier = status.ActiveMultiplier >= 2u
            ? (int)status.ActiveMultiplier
            : effective;
        // Terminal states are reported ahead of the settings-open state.
        if (status.State == NativeFgState.Faulted)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgFaulted, detail, activeMultiplier, reason);
        if (status.State == NativeFgState.Unsupported)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported, detail, activeMultiplier, reason);

        if (settingsOpen)
            return UpscalingStatus.FrameGeneration(UpscalingStatus.FgSuspended, detail, activeMultiplier,
                "settings open");

        // An Active state still reads as waiting until the tracker confirms a generated frame for
        // this generation. States not listed, such as the startup states, show as waiting with
        // native's reason.
        switch (status.State)
        {
            case NativeFgState.Active:
                return confirmed
                    ? UpscalingStatus.FrameGeneration(UpscalingStatus.FgActive, detail, activeMultiplier, "")
                    : UpscalingStatus.FrameGeneration(UpscalingStatus.FgWaiting, requested, effective,
                        "waiting for a generated frame");
            case NativeFgState.Suspended:
                return UpscalingStatus.FrameGeneration(UpscalingStatus.FgSuspended, detail, activeMultiplier,
                    reason.Length > 0 ? reason : "suspended");
            case NativeFgState.Faulted:
                return UpscalingStatus.FrameGeneration(UpscalingStatus.FgFaulted, detail, activeMultiplier, reason);
            case NativeFgState.Unsupported:
                return UpscalingStatus.FrameGeneration(UpscalingStatus.FgUnsupported, detail, activeMultiplier, reason);
            case NativeFgState.Off:
                return UpscalingStatus.FrameGeneration(UpscalingStatus.FgOff,
                    BigScale.Core.FrameGenerationKind.Off, 1, "");
            default:
                return UpscalingStatus.FrameGeneration(UpscalingStatus.FgWaiting, detail, activeMultiplier, reason);
        }
    }

    // ------------------------------------------------------------ camera scope
    private bool _scope;
    /// <summary>
    /// Per-camera capture scope set by CaptureBegin and read by RequestCaptureInputs, the capture
    /// callbacks and CaptureEnd. _scopeRecorded makes sure at most one capture is recorded per
    /// scope.
    /// </summary>
    private bool _scopeRecorded;
    private bool _scopeNeedsHudless;
    private UniversalCameraData _scopeCamera;
    private Matrix4x4 _scopeJitter;
    private GeometryCandidate _scopeGeometry;
    private uint _scopeGeneration;
    private int _scopeEpoch;

    /// <summary>
    /// Opens a scope only for an eligible gameplay camera whose current extent matches the approved
    /// geometry. Otherwise it may queue the extent for approval and leave the scope closed.
    /// </summary>
    internal void CaptureBegin(UniversalRenderer renderer)
    {
        _scope = false;
        _scopeRecorded = false;
        _scopeGeometry = null;
        // Each early return leaves the scope closed because the reset above already ran.
        if (_renderEvent == IntPtr.Zero) return;
        if (_unavailable != null) return;
        if (_provider == int.MinValue || _provider == NativeFgState.Off) return;
        if (_xr != 0 || _menu != 0 || VrState.Active) return;
        if (!_gameplayActive) return;

        var data = renderer.frameData;
        if (data == null) return;
        UniversalCameraData cameraData;
        // A missing camera-data entry in the frame data ends the attempt silently.
        try { cameraData = data.Get<UniversalCameraData>(); } catch { return; }

        var camera = cameraData.camera;
        if (camera == null) return;
        // A refusal is logged once per camera and reason.
        if (!Eligible(cameraData, out var refusal)) { LogCamera(camera, refusal); return; }
        var geometry = Snapshot(cameraData);
        // A non-positive extent is a camera between states; it arms nothing.
        if (geometry == null)
        {
            LogCamera(camera, "the render or output extent is not positive");
            return;
        }

        // A new extent is handed to the main thread for approval first.
        if (_approvedGeometry == null || !geometry.SameExtent(_approvedGeometry))
        {
            // The candidate replaces any earlier one. This frame captures nothing; capture begins
            // only after Tick approves it and a later frame matches.
            Interlocked.Exchange(ref _pendingGeometry, geometry);
            return;
        }
        // A sticky fault suppresses capture only.
        if (_captureFailure != null || _nativeFault != null) return;

        // The approved geometry's generation and epoch are captured now, so a main-thread change
        // during rendering does not alter this frame's identity.
        _scopeCamera = cameraData;
        _scopeJitter = cameraData.m_JitterMatrix;
        _scopeGeometry = _approvedGeometry;
        _scopeGeneration = _approvedGeometry.Generation;
        _scopeEpoch = _approvedGeometry.HistoryEpoch;
        // FSR and XeSS kinds use a HUD-less image, so they capture from the color callbacks rather
        // than at CaptureEnd.
        _scopeNeedsHudless = _lastRequestedKind == BigScale.Core.FrameGenerationKind.Fsr ||
                             _lastRequestedKind == BigScale.Core.FrameGenerationKind.XeSs;
        _scope = true;
    }

    // Whether a camera is the live gameplay camera that frame generation may
    // capture; the decision itself is the policy's.
    private bool Eligible(UniversalCameraData cameraData, out string reason)
    {
        // Reads camera facts into the core input; the core policy decides and supplies the refusal
        // text.
        reason = "";
        var camera = cameraData.camera;
        try
        {
            var extra = camera.GetComponent<UniversalAdditionalCameraData>();
            var input = new BigScale.Core.FrameGenerationCameraInput
            {
                Live = camera.isActiveAndEnabled,
                GameCamera = cameraData.cameraType == CameraType.Game,
                GameplayActive = _gameplayActive && camera.GetInstanceID() == _gameplayCameraId,
                Preview = cameraData.isPreviewCamera,
                SceneView = cameraData.isSceneViewCamera,
                BaseCamera = cameraData.renderType == CameraRenderType.Base,
                CameraStackCount = extra != null ? extra.cameraStack.Count : 0,
                HasTargetTexture = cameraData.targetTexture != null,
                ResolveToScreen = cameraData.resolveToScreen,
                LastBaseCamera = cameraData.isLastBaseCamera,
                HdrDisplayOutput = cameraData.isHDROutputActive,
                XrEnabled = cameraData.xr != null && cameraData.xr.enabled,
                RenderWidth = cameraData.cameraTargetDescriptor.width,
                RenderHeight = cameraData.cameraTargetDescriptor.height,
                OutputWidth = cameraData.pixelWidth,
                OutputHeight = cameraData.pixelHeight,
            };
            // Any exception while reading counts as a refusal with the error text.
            return BigScale.Core.FrameGenerationCameraPolicy.Accept(in input, out reason);
        }
        catch (Exception error)
        {
            // No camera may reach capture through a read failure.
            reason = $"the camera data could not be read: {error.Message}";
            return false;
        }
    }

    // The internal render extent and the presenting output extent of a camera.
    private GeometryCandidate Snapshot(UniversalCameraData cameraData)
    {
        // Render extent comes from the target descriptor and output from the camera's pixel size.
        // Depth direction is the platform's reversed-Z setting.
        try
        {
            var desc = cameraData.cameraTargetDescriptor;
            var outputWidth = cameraData.pixelWidth;
            var outputHeight = cameraData.pixelHeight;
            // A zero or negative size gives null, and CaptureBegin logs it as a camera between
            // states.
            if (desc.width <= 0 || desc.height <= 0 || outputWidth <= 0 || outputHeight <= 0)
                return null;
            return new GeometryCandidate
            {
                CameraId = cameraData.camera.GetInstanceID(),
                RenderWidth = desc.width, RenderHeight = desc.height,
                OutputWidth = outputWidth, OutputHeight = outputHeight,
                ReversedDepth = SystemInfo.usesReversedZBuffer,
                RendersOverlay = cameraData.rendersOverlayUI
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Extent and identity of one camera. Generation and HistoryEpoch are stamped when the main
    /// thread approves it.
    /// </summary>
    private sealed class GeometryCandidate
    {
        internal int CameraId, RenderWidth, RenderHeight, OutputWidth, OutputHeight, HistoryEpoch;
        internal bool ReversedDepth, RendersOverlay;
        internal uint Generation;

        /// <summary>
        /// Overlay rendering, generation and epoch are not compared, so only camera, sizes and
        /// depth direction count as a new extent.
        /// </summary>
        internal bool SameExtent(GeometryCandidate other) =>
            other != null && CameraId == other.CameraId &&
            RenderWidth == other.RenderWidth && RenderHeight == other.RenderHeight &&
            OutputWidth == other.OutputWidth && OutputHeight == other.OutputHeight &&
            ReversedDepth == other.ReversedDepth;
    }

    /// <summary>
    /// Only an open scope changes the summary; every other camera keeps its own inputs.
    /// </summary>
    internal void RequestCaptureInputs(ref UniversalRenderer.RenderPassInputSummary summary)
    {
        if (!_scope) return;
        // The depth texture must exist before post-processing for the capture.
        if (!summary.requiresDepthTexture)
        {
            summary.requiresDepthTexture = true;
            summary.requiresDepthTextureEarliestEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        }
        else if (summary.requiresDepthTextureEarliestEvent > RenderPassEvent.BeforeRenderingPostProcessing)
            summary.requiresDepthTextureEarliestEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        // Motion vectors are always requested, because Record fails without them.
        summary.requiresMotionVectors = true;
    }

    /// <summary>
    /// Closes the scope without recording or reporting anything.
    /// </summary>
    internal void CaptureAbort() => _scope = false;

    /// <summary>
    /// Read by CaptureEnd to decide whether a missing HUD-less capture is retried or reported as a
    /// failure.
    /// </summary>
    internal void SetReconstructionActive(bool active) => _reconstructionActive = active;

    // ------------------------------------------------------ after-post capture
    // Providers that need a HUD-less image capture it before the UI is drawn.

    internal void CaptureBeforeUi(
        RenderGraph renderGraph,
        ContextContainer frameData,
        TextureHandle color)
    {
        // Only HUD-less providers use this path, and only once per scope.
        if (!_scope || !_scopeNeedsHudless || _scopeRecorded) return;
        var cameraData = _scopeCamera;
        if (cameraData == null || frameData == null) return;
        if (!color.IsValid()) return;

        // With no free lease, this frame records nothing and is not reported.
        if (!_pass.HasFreeLease) return;

        try
        {
            // Records the pre-overlay color. A false return or an exception is logged once, and
            // later graphs try again.
            if (Record(renderGraph, frameData, cameraData, color,
                HudlessRequirement.Overlay))
            {
                _scopeRecorded = true;
                return;
            }
            LogCamera(cameraData.camera, "the pre-overlay capture was not recorded; " +
                "the next eligible graph retries");
        }
        catch (Exception error)
        {
            LogCamera(cameraData.camera, "the pre-overlay capture failed (" + error.Message +
                "); the next eligible graph retries");
        }
    }

    /// <summary>
    /// Records the post-processing color for HUD-less providers, but only when it belongs to the
    /// scope's own camera.
    /// </summary>
    internal void CaptureAfterPostProcessing(
        RenderGraph renderGraph,
        ContextContainer frameData,
        int cameraId,
        TextureHandle color)
    {
        // The scope must be open for a HUD-less provider and not yet recorded in this scope.
        if (!_scope || !_scopeNeedsHudless || _scopeRecorded) return;
        var geometry = _scopeGeometry;
        if (geometry == null) return;
        // Only this camera's own upscaled image is captured.
        if (geometry.CameraId != cameraId)
        {
            var camera = _scopeCamera?.camera;
            if (camera != null) LogCamera(camera,
                $"the reconstruction published camera {cameraId}, not this camera; " +
                "frame generation waits for its own camera's upscaled image");
            return;
        }

        // An invalid color or no free lease skips this frame quietly.
        if (!color.IsValid() || !_pass.HasFreeLease) return;
        var cameraData = _scopeCamera;
        if (cameraData == null || frameData == null) return;

        // Success marks the scope recorded, so CaptureEnd neither retries nor reports a failure.
        if (Record(renderGraph, frameData, cameraData, color, HudlessRequirement.CameraColor))
            _scopeRecorded = true;
    }

    /// <summary>
    /// Closes the scope. For providers without the HUD-less requirement, it records depth and
    /// motion here. For HUD-less providers, a missed capture is either deferred or reported.
    /// </summary>
    internal void CaptureEnd(UniversalRenderer renderer, RenderGraph renderGraph)
    {
        if (!_scope) return;
        // The scope is cleared before any check, so no later callback in this frame can record
        // into it.
        _scope = false;
        if (_renderEvent == IntPtr.Zero) return;
        if (_unavailable != null || _captureFailure != null) return;
        var cameraData = _scopeCamera;
        var geometry = _scopeGeometry;
        if (cameraData == null || geometry == null) return;

        var data = renderer.frameData;
        if (data == null) return;

        // A capture already recorded by a color callback ends the scope.
        if (_scopeRecorded) return;

        if (_scopeNeedsHudless)
        {
            // While the upscaler is still running, a missed frame is retried;
            // otherwise the HUD-less image cannot be produced.
            if (_reconstructionActive)
            {
                LogCamera(cameraData.camera,
                    "this graph recorded no pre-overlay capture; the next eligible graph retries");
                return;
            }
            ReportCaptureFailure(
                "the frame-generation HUD-less image is unavailable; the upscaler must be producing frames");
            return;
        }

        // With no free lease, this frame goes without a capture and is not reported.
        if (!_pass.HasFreeLease) return;
        // No color is passed; only depth, motion and camera data are recorded.
        if (!Record(renderGraph, data, cameraData, TextureHandle.nullHandle,
            HudlessRequirement.None))
            LogCamera(cameraData.camera,
                "the capture was not recorded for this graph; the next graph retries");
    }

    /// <summary>
    /// Validates URP depth and motion, builds the native frame from the scope's geometry and
    /// camera, and hands it to the pass. History and _captureReady are updated only after the pass
    /// accepts it.
    /// </summary>
    private unsafe bool Record(RenderGraph renderGraph, ContextContainer frameData,
        UniversalCameraData cameraData, TextureHandle color,
        HudlessRequirement hudless)
    {
        var geometry = _scopeGeometry;
        if (geometry == null) return false;

        UniversalResourceData resources;
        try { resources = frameData.Get<UniversalResourceData>(); }
        catch
        {
            ReportCaptureFailure("the URP resource data is unavailable for frame generation");
            return false;
        }
        // Missing depth or motion is a latched failure, not a retry.
        var depth = resources.cameraDepthTexture;
        var motion = resources.motionVectorColor;
        if (!depth.IsValid() || !motion.IsValid())
        {
            ReportCaptureFailure("frame generation needs URP depth and motion vectors; this camera did not provide them");
            return false;
        }

        // The depth texture must contain the active render extent.
        var depthDescriptor = depth.GetDescriptor(renderGraph);
        // Example: a 1280x720 render extent passes with a 1920x1080 depth texture but fails with
        // 960x540.
        var motionDescriptor = motion.GetDescriptor(renderGraph);
        if (depthDescriptor.width < geometry.RenderWidth
            || depthDescriptor.height < geometry.RenderHeight)
        {
            ReportCaptureFailure("the URP depth texture does not contain the active render extent");
            return false;
        }

        var cameraId = geometry.CameraId;
        var epoch = geometry.HistoryEpoch;
        // The projection has no jitter and is converted to the GPU convention for a texture target
        // of false; jitter is sent separately.
        var view = cameraData.GetViewMatrix(0);
        var projection = GL.GetGPUProjectionMatrix(cameraData.GetProjectionMatrixNoJitter(0), false);
        // History is fresh on the first capture, on a different camera, or after a new epoch. The
        // frame is then flagged for reset.
        var freshHistory = !_previousValid || _previousCameraId != cameraId ||
                           _previousEpoch != epoch;

        // Jitter is converted from clip space to pixels as half the extent times the offset.
        // Example: m03 of 0.002 at width 1920 gives 1.92. Y is negated.
        var frame = new NativeFg.Frame
        {
            Abi = NativeFg.AbiVersion,
            Size = (uint)NativeFg.FrameSize,
            Generation = _scopeGeneration,
            CameraId = cameraId,
            HistoryEpoch = epoch,
            FrameIndex = Time.frameCount,
            RenderWidth = geometry.RenderWidth,
            RenderHeight = geometry.RenderHeight,
            OutputWidth = geometry.OutputWidth,
            OutputHeight = geometry.OutputHeight,
            MotionWidth = motionDescriptor.width,
            MotionHeight = motionDescriptor.height,
            PresentId = _presentId,
            Flags = (geometry.ReversedDepth ? NativeFg.FlagReversedDepth : 0u)
                  | (freshHistory ? NativeFg.FlagReset : 0u),
            JitterX = _scopeJitter.m03 * geometry.RenderWidth * 0.5f,
            JitterY = -_scopeJitter.m13 * geometry.RenderHeight * 0.5f,
            DeltaMilliseconds = Time.unscaledDeltaTime * 1000f,
            CameraNear = cameraData.camera.nearClipPlane,
            CameraFar = cameraData.camera.farClipPlane,
            VerticalFovRadians = VerticalFov(projection),
            Aspect = cameraData.camera.aspect,
        };
        // Camera frame, captured from the live transform.
        var transform = cameraData.camera.transform;
        // Each vector fills three consecutive floats of the native arrays.
        WriteVector(frame.CameraPosition, transform.position);
        WriteVector(frame.CameraUp, transform.up);
        WriteVector(frame.CameraRight, transform.right);
        WriteVector(frame.CameraForward, transform.forward);
        WriteRowMajor(frame.CurrentView, view);
        WriteRowMajor(frame.CurrentProjection, projection);
        // With fresh history, the current matrices are sent as previous, so the provider sees no
        // camera motion across the reset.
        if (freshHistory)
        {
            // A fresh camera or history epoch submits the current pair as previous.
            WriteRowMajor(frame.PreviousView, view);
            WriteRowMajor(frame.PreviousProjection, projection);
        }
        else
        {
            WriteRowMajor(frame.PreviousView, _previousView);
            WriteRowMajor(frame.PreviousProjection, _previousProjection);
        }

        // Marks a HUD-less color that is a built-in target or the back buffer itself, for the pass
        // to handle.
        var colorIsTarget = hudless != HudlessRequirement.None &&
                            (color.IsBuiltin() || color == resources.backBufferColor);
        // A refused record leaves history, camera and readiness unchanged, so the next capture
        // still compares against the last accepted frame.
        if (!_pass.Record(renderGraph, color, depth, motion, frame, _renderEvent,
            hudless, colorIsTarget))
            return false;

        _previousView = view;
        _previousProjection = projection;
        _previousCameraId = cameraId;
        _previousEpoch = epoch;
        _previousValid = true;
        // Readiness reaches native only with the next configuration Tick sends.
        _captureReady = 1;
        return true;
    }

    /// <summary>
    /// Recovers the vertical field of view from the projection's y scale, which is 1/tan(fov/2).
    /// Example: m11 of 1.732 gives 2·atan(0.577), about 60 degrees.
    /// </summary>
    private static float VerticalFov(Matrix4x4 projection)
    {
        // A scale near zero falls back to 60 degrees instead of dividing by it.
        var scale = Mathf.Abs(projection.m11);
        return scale > 1.0e-6f ? 2.0f * Mathf.Atan(1.0f / scale) : 60.0f * Mathf.Deg2Rad;
    }

    /// <summary>
    /// Writes x, y and z to the first three floats at the destination. The caller must supply room
    /// for three.
    /// </summary>
    private static unsafe void WriteVector(float* destination, Vector3 value)
    {
        *destination = value.x;
        destination[1] = value.y;
        destination[2] = value.z;
    }

    /// <summary>
    /// Writes 16 floats. Unity's indexer is [row, column], so destination[row*4+column] holds entry
    /// (column, row), and each group of four floats is one column of the matrix.
    /// </summary>
    private static unsafe void WriteRowMajor(float* destination, Matrix4x4 matrix)
    {
        for (var row = 0; row < 4; ++row)
            for (var column = 0; column < 4; ++column)
                destination[row * 4 + column] = matrix[column, row];
    }
}
