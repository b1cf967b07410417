using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BigScale.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace BigScale;

/// <summary>
/// Drives super resolution for the primary camera: it probes the native bridge for the upscaler's
/// input ranges, fits one input scale, takes the URP asset and the camera over at a camera
/// boundary, replaces URP's post-processing with the stock effects around one reconstruction per
/// frame, and hands everything back when the plan stops. Every decision goes through the Core
/// rules; this class only carries their answers to Unity and to the bridge.
/// </summary>
internal sealed class RenderCoordinator
{
    /// <summary>
    /// A probe whose answer has not arrived after this many frames is recorded again: its lease
    /// may have been abandoned before it executed.
    /// </summary>
    private const int ProbeRetryFrames = 60;

    /// <summary>
    /// Only Direct3D 11 is accepted (Plugin.ValidateEnvironment), where row zero of a texture is
    /// its top; the motion scale and the jitter's clip-space sign follow from that.
    /// </summary>
    private const bool UvStartsAtTop = true;

    // The post-processing state handed to the postfix and the finalizer: the low bits say what the
    // prefix did, the rest is a token that pairs the three calls of one post-processing call.
    private const int PostEntered = 1;
    private const int PostReplaced = 2;
    private const int PostFlagBits = 2;

    private const string DisabledReason = "disabled in the settings";

    private readonly ModSettings _settings;
    private readonly BigVisualsCompatibility _compatibility;
    private readonly Action<string> _log;
    private readonly Action<string> _error;

    private readonly TransitionPlan _plan = new();
    private readonly ViewHistory _history = new();
    private readonly RetiredFrameSummary _summary = new();
    private readonly GraphicsOwnership _graphics;
    private readonly OutputResources _output;
    private readonly UpscalingPass _upscaling;
    private readonly StockPostProcessing _stock;
    private readonly CharacterMaskSource _maskSource;
    private readonly CharacterMaskPass _maskPass;
    private readonly PlayerMotionVectors _motion;
    private readonly Native.Frame[] _frames = new Native.Frame[2];
    private readonly Native.Completion[] _completions = new Native.Completion[Native.CompletionCapacity];
    private readonly HashSet<string> _reported = new();

    // The bridge: attached once, or never when a support message says why.
    private IntPtr _renderEvent;
    private string _supportMessage;
    private Native.Status _status;
    private bool _hasStatus;
    private uint _ackedSequence;
    private uint _faultsSeen;
    private int _bridgeState;
    private Native.NeuralConfig _neuralConfig;
    private bool _neuralSent;
    private bool _neuralFailureReported;

    // The settings as last applied, so a change can tell what moved.
    private bool _enabled;
    private UpscalerKind _upscaler;
    private UpscalingPreset _preset;

    // Control packets waiting for the primary camera's next post-processing call.
    private bool _switchPending;
    private int _switchGeneration;
    private bool _recoveryPending;
    private int _probeFrame = -1;
    private uint _probeCountAtSend;
    private UpscalerKind _probeUpscaler;
    private int _probeWidth;
    private int _probeHeight;
    private int _probeEyes;

    // The bridge's ranges for one upscaler and output extent, and the fit drawn from them.
    private ModeRange[] _ranges;
    private UpscalerKind _rangesUpscaler;
    private int _rangesWidth;
    private int _rangesHeight;
    private int _rangesEyes;
    private SizeFit _fit;
    private int _commitFrame = -1;

    private Camera _primary;
    private int _primaryId;
    private long _primaryArea;
    private int _primaryLastSeen;
    private int _primaryScene;
    private int _unloadedScene;
    private int _appliedCameraId;
    private bool _bigVisualsDeferred;

    // VR: both hooks are needed before super resolution may run in a headset.
    private bool _xrExtentHook;
    private bool _vrJitterHook;
    private string _vrJitterReason = "the VR eye-matrix hook was never installed";
    private bool _vrBlocked;
    private readonly int[] _xrJitterFrame = { -1, -1 };
    private readonly int[] _xrVerifiedFrame = { -1, -1 };
    private readonly float[] _xrJitterX = new float[2];
    private readonly float[] _xrJitterY = new float[2];
    private readonly int[] _xrJitterBasisWidth = new int[2];
    private readonly int[] _xrJitterBasisHeight = new int[2];

    // The desktop jitter written into the camera data of the recording in progress.
    private bool _inputScope;
    private UniversalCameraData _jitterCameraData;
    private int _jitterFrame = -1;
    private int _jitterCameraId;
    private float _jitterX;
    private float _jitterY;

    // One post-processing call at a time; the uber post and the final pass are checked against it.
    private int _postToken;
    private int _openPost;
    private bool _openPostReturned;
    private bool _inReplacement;
    private bool _uberSeen;
    private bool _replacedThisCall;
    private bool _awaitFinal;
    private TextureHandle _writtenTarget;
    private int _reconstructedFrame = -1;
    private int _reconstructedEyes;

    internal RenderCoordinator(Plugin plugin, ModSettings settings, BigVisualsCompatibility compatibility)
    {
        _settings = settings;
        _compatibility = compatibility;
        _log = plugin.LogInfo;
        _error = plugin.LogError;
        _graphics = new GraphicsOwnership(_log);
        _output = new OutputResources();
        _upscaling = new UpscalingPass(_log, _output);
        _stock = new StockPostProcessing { Log = _log };
        _maskSource = new CharacterMaskSource(settings, _log);
        _maskPass = new CharacterMaskPass(_log);
        _motion = new PlayerMotionVectors(_log);
        // Created on every instance, also the inactive one: the capture hooks, the player loop and
        // the panel reach it without a null check.
        FrameGeneration = new FrameGenerationCoordinator(_log, settings.XrProof.Value);
        VrFrameGeneration = new VrFrameGenerationCoordinator(_log);
        _enabled = settings.Enabled.Value;
        _upscaler = settings.Upscaler.Value;
        _preset = settings.Preset.Value;
        if (!_enabled)
        {
            _plan.Disable(DisabledReason);
        }
    }

    internal FrameGenerationCoordinator FrameGeneration { get; }

    internal VrFrameGenerationCoordinator VrFrameGeneration { get; }

    /// <summary>
    /// The status row of the Neural Rendering page. With the master switch off no upscaler runs,
    /// so the row asks for one rather than showing the bridge's state.
    /// </summary>
    internal string NeuralRenderingStatusText => BigScale.Core.NeuralRenderingStatusText.For(
        _settings.DLSS5Enabled.Value,
        _settings.DLSS5MasterEnabled.Value,
        _settings.Enabled.Value ? _settings.Upscaler.Value : UpscalerKind.Off,
        _hasStatus ? _status.NeuralState : NeuralRenderingState.Off);

    /// <summary>
    /// Rendering is driven only with the bridge attached and nothing that made BigScale inactive.
    /// </summary>
    private bool Engaged => _renderEvent != IntPtr.Zero && _supportMessage == null;

    private bool Stopped => _plan.State is OwnershipState.Disabled or OwnershipState.Faulted
        or OwnershipState.Unsupported;

    private bool NeuralEnabled => _settings.DLSS5Enabled.Value && _settings.DLSS5MasterEnabled.Value
        && _settings.Enabled.Value && _settings.Upscaler.Value != UpscalerKind.Off;

    // ---- lifetime -------------------------------------------------------------------------------

    /// <summary>
    /// Marks the coordinator inactive; the reason is what the HUD shows instead of an upscaler.
    /// </summary>
    internal void SetSupportMessage(string reason)
    {
        _supportMessage = string.IsNullOrEmpty(reason) ? "BigScale is inactive" : reason;
    }

    /// <summary>
    /// Nothing native is called before this: until then the library may not even be loaded.
    /// </summary>
    internal void AttachNative(IntPtr renderEvent)
    {
        if (renderEvent == IntPtr.Zero)
        {
            SetSupportMessage("the native bridge has no render event");
            return;
        }
        _renderEvent = renderEvent;
        // Only logged here; a missing helper refuses the frames that need it in Prepare.
        _stock.EnsureHelpers(out _);
        SendNeuralConfiguration(force: true);
    }

    /// <summary>
    /// Hands rendering back to the game for good. The hooks are already gone when this runs.
    /// </summary>
    internal void Shutdown()
    {
        _motion.Shutdown();
        _maskSource.Dispose();
        _output.Release(true);
        bool owned = _graphics.Owned || _bigVisualsDeferred;
        _graphics.Restore();
        if (owned)
        {
            ReplayBigVisuals();
        }
    }

    internal void NotifySettingsChanged()
    {
        bool enabled = _settings.Enabled.Value;
        UpscalerKind upscaler = _settings.Upscaler.Value;
        UpscalingPreset preset = _settings.Preset.Value;
        bool turnedOn = enabled && !_enabled;
        bool upscalerChanged = upscaler != _upscaler;
        bool presetChanged = preset != _preset;
        _enabled = enabled;
        _upscaler = upscaler;
        _preset = preset;

        if (upscalerChanged)
        {
            // The bridge is told at the next post-processing call that records control packets,
            // after re-enabling when the switch happens while disabled, so it never evaluates
            // under an upscaler it was not switched to. The old upscaler's ranges say nothing
            // about the new one.
            _switchPending = true;
            ForgetRanges();
            _plan.Reacquire($"switching to {UpscalingModes.ShortName(upscaler)}; probing it");
            _log($"upscaler changed to {UpscalingModes.Name(upscaler)}; a switch and a new probe follow.");
        }

        if (!enabled)
        {
            if (_plan.State != OwnershipState.Disabled)
            {
                _plan.Disable(DisabledReason);
                _log("upscaling disabled; the game's renderer returns at the next camera boundary.");
            }
        }
        else if (turnedOn || upscalerChanged || presetChanged)
        {
            // A stop is left only through a change the player made; the same settings would stop
            // the same way again.
            if (Stopped)
            {
                bool faulted = _plan.Faulted;
                _plan.Enable("settings changed; waiting for the upscaler");
                if (faulted)
                {
                    // A faulted bridge is reset before it is probed again.
                    _recoveryPending = true;
                    ForgetRanges();
                }
            }
            Refit();
        }

        SendNeuralConfiguration(force: false);
    }

    // ---- per frame ------------------------------------------------------------------------------

    internal void Tick()
    {
        bool xr = VrState.Active;
        if (Engaged)
        {
            // Stale leases go first, so a switch they abandon is replayed and a failure they leave
            // is seen in this same tick.
            _upscaling.AbandonStaleLeases(Time.frameCount);
            ReplayAbandonedSwitch();
            string failure = _upscaling.TakeFailure();
            if (failure != null)
            {
                Fail(failure);
            }
            ReadBridge();
            GateVr(xr);
            _graphics.PruneDestroyed();
            _output.Collect();
            _maskSource.Tick();
            // The characters' own motion serves the no-residual (ANR) frame generation, which has
            // no residual to hide a missing one; outside it the game's motion setup is left.
            _motion.Tick(!xr && _enabled
                && UpscalingModes.Selectable(_settings.FrameGeneration.Value) == FrameGenerationKind.Anr);
        }

        FrameGeneration.SetReconstructionActive(_plan.OwnsRendering);
        FrameGeneration.Tick(_settings, xr, SettingsPanel.AnyVisible);
        VrFrameGeneration.Tick(_settings, xr, xr && _plan.OwnsRendering);
    }

    /// <summary>
    /// Called when Tick threw: the rendering path is disengaged first, and the reason is logged
    /// last, so a failing log cannot leave the game rendering through a broken path.
    /// </summary>
    internal void ReportTickFailure(Exception exception)
    {
        string reason = "the render tick failed: " + exception.Message;
        bool wasFaulted = _plan.Faulted;
        _plan.Fail(reason);
        Release();
        if (!wasFaulted)
        {
            _error("upscaling stopped: " + reason);
        }
    }

    private void ReplayAbandonedSwitch()
    {
        while (_upscaling.TakeAbandonedSwitch(out UpscalerKind upscaler, out int generation))
        {
            // Only the latest switch, and only while it is still the choice, matters; any older
            // one was superseded by it.
            if (generation == _switchGeneration && upscaler == _upscaler)
            {
                _switchPending = true;
                _log($"the switch to {UpscalingModes.Name(upscaler)} never executed; it is recorded again.");
            }
        }
    }

    private void ReadBridge()
    {
        var status = new Native.Status { Abi = Native.AbiVersion, Size = (uint)Native.StatusSize };
        if (Native.GetStatus(ref status) == 0)
        {
            return;
        }
        _status = status;
        _hasStatus = true;
        RetireCompletions();
        // The answer is fitted first, so a preset the ranges refuse stops with the fit's reason
        // rather than the bridge's summary of the same refusal.
        TakeProbeAnswer();
        WatchBridgeState();
    }

    /// <summary>
    /// New retirements are applied in sequence order, so each eye's history ends on its newest
    /// frame, and their output generations are released before the bridge may reuse the slots.
    /// </summary>
    private void RetireCompletions()
    {
        int count = 0;
        for (int i = 0; i < Native.CompletionCapacity; i++)
        {
            Native.Completion completion = _status.CompletionAt(i);
            if (completion.Kind != Native.CompletionRetired || completion.Sequence <= _ackedSequence)
            {
                continue;
            }
            int at = count++;
            while (at > 0 && _completions[at - 1].Sequence > completion.Sequence)
            {
                _completions[at] = _completions[at - 1];
                at--;
            }
            _completions[at] = completion;
        }

        for (int i = 0; i < count; i++)
        {
            Native.Completion completion = _completions[i];
            if (completion.Operation == Native.OperationEvaluate)
            {
                _history.RecordRetirement(
                    completion.CameraId, completion.Eye, completion.FrameIndex, completion.HistoryEpoch,
                    completion.Result == 0, (UpscalerKind)completion.Upscaler,
                    (UpscalingPreset)completion.Preset, completion.InputWidth, completion.InputHeight,
                    completion.OutputWidth, completion.OutputHeight);
            }
            _output.Completed(completion.ResourceTag);
        }

        if (count > 0)
        {
            _ackedSequence = _completions[count - 1].Sequence;
            Native.AckCompletions(_ackedSequence);
        }
    }

    /// <summary>
    /// Reacts to a fault or an unsupported answer once, when it appears; a state the bridge keeps
    /// reporting is not a new failure, so a recovered plan is not stopped again by an old one.
    /// </summary>
    private void WatchBridgeState()
    {
        int state = _status.State;
        bool newFault = _status.FaultCount > _faultsSeen
            || (state == Native.StateFaulted && _bridgeState != Native.StateFaulted);
        bool newUnsupported = state == Native.StateUnsupported && _bridgeState != Native.StateUnsupported;
        _faultsSeen = _status.FaultCount;
        _bridgeState = state;
        if (!_enabled || Stopped)
        {
            return;
        }
        string reason = _status.BackendReasonText();
        if (newFault)
        {
            Fail(reason.Length > 0 ? reason : "the native bridge reported a fault");
        }
        else if (newUnsupported)
        {
            Stop(reason.Length > 0 ? reason : "the native bridge does not support this upscaler");
        }
    }

    private void TakeProbeAnswer()
    {
        if (_probeFrame < 0 || _status.ProbeCount == _probeCountAtSend
            || _status.QueryUpscaler != (int)_probeUpscaler
            || _status.ModeCount < UpscalingSizing.ModeInfoCount)
        {
            return;
        }
        _probeFrame = -1;
        // An answer for an upscaler the player has since left is dropped; the next call probes.
        if (_probeUpscaler != _upscaler)
        {
            return;
        }

        var ranges = new ModeRange[UpscalingSizing.ModeInfoCount];
        for (int i = 0; i < ranges.Length; i++)
        {
            Native.ModeInfo mode = _status.ModeAt(i);
            ranges[i] = new ModeRange(mode.Supported != 0,
                (int)mode.OptimalWidth, (int)mode.OptimalHeight,
                (int)mode.MinWidth, (int)mode.MinHeight,
                (int)mode.MaxWidth, (int)mode.MaxHeight);
        }
        _ranges = ranges;
        _rangesUpscaler = _probeUpscaler;
        _rangesWidth = _probeWidth;
        _rangesHeight = _probeHeight;
        _rangesEyes = _probeEyes;
        _log($"{UpscalingModes.Name(_probeUpscaler)} answered the probe for {_probeWidth}x{_probeHeight}.");
        Refit();
    }

    /// <summary>
    /// Fits the preset to the known ranges: one scale for every eye, since both eyes share the
    /// preset and one history. A new input size is committed at the next camera boundary.
    /// </summary>
    private void Refit()
    {
        if (_ranges == null || !_enabled || Stopped)
        {
            return;
        }

        var widths = new int[_rangesEyes];
        var heights = new int[_rangesEyes];
        var perEye = new ModeRange[_rangesEyes][];
        for (int eye = 0; eye < _rangesEyes; eye++)
        {
            widths[eye] = _rangesWidth;
            heights[eye] = _rangesHeight;
            // The bridge reports one table per output extent; every eye shares it.
            perEye[eye] = _ranges;
        }
        SizeFit fit = UpscalingSizing.Fit(_preset, widths, heights, perEye);
        if (!fit.Ok)
        {
            _fit = null;
            Stop(fit.Reason);
            return;
        }

        bool sameInput = _fit != null && _fit.Eyes.Length == fit.Eyes.Length
            && _fit.Eyes[0].Width == fit.Eyes[0].Width && _fit.Eyes[0].Height == fit.Eyes[0].Height;
        _fit = fit;
        if (_plan.OwnsRendering)
        {
            if (sameInput)
            {
                return;
            }
            _plan.Reacquire("the input size changed; committing it at the next camera boundary");
        }
        _plan.RequestCommit();
        _log($"{UpscalingModes.Name(_upscaler)} {UpscalingModes.Name(_preset, _upscaler)}: " +
             $"{fit.Eyes[0]} -> {_rangesWidth}x{_rangesHeight}, scale {fit.EffectiveScale:F4}" +
             (fit.Clamped ? " (clamped into the supported range)" : "") +
             (fit.Eyes.Length > 1 ? " per eye." : "."));
    }

    private void ForgetRanges()
    {
        _ranges = null;
        _fit = null;
        _probeFrame = -1;
    }

    /// <summary>
    /// A headset needs both the eye-projection jitter and the render extent hook; without either,
    /// VR super resolution stays off and the game's renderer is kept. Leaving VR lifts this.
    /// </summary>
    private void GateVr(bool xr)
    {
        string blocked = null;
        if (xr && !_xrExtentHook)
        {
            blocked = "VR super resolution stays off: the XR render extent hook is unavailable";
        }
        else if (xr && !_vrJitterHook)
        {
            blocked = "VR super resolution stays off: " + _vrJitterReason;
        }

        if (blocked != null)
        {
            if (_enabled && _plan.State != OwnershipState.Unsupported)
            {
                _plan.Unsupported(blocked);
            }
            if (_reported.Add(blocked))
            {
                _log(blocked);
            }
        }
        else if (_vrBlocked && _enabled && _plan.State == OwnershipState.Unsupported)
        {
            _plan.Enable("left VR; waiting for the upscaler");
            Refit();
        }
        _vrBlocked = blocked != null;
    }

    private void Fail(string reason)
    {
        bool wasFaulted = _plan.Faulted;
        _plan.Fail(reason);
        if (!wasFaulted)
        {
            _error("upscaling stopped: " + reason.TrimEnd('.') + "; the game's renderer returns at the next camera boundary.");
        }
    }

    private void Stop(string reason)
    {
        _plan.Unsupported(reason);
        _log("upscaling unsupported: " + reason + "; the game's renderer is kept.");
    }

    /// <summary>
    /// Gives the asset and the cameras their own values back, and lets Big Visuals write its
    /// deferred ones again.
    /// </summary>
    private void Release()
    {
        bool owned = _graphics.Owned;
        _graphics.Restore();
        _appliedCameraId = 0;
        if (_bigVisualsDeferred)
        {
            ReplayBigVisuals();
        }
        if (owned)
        {
            _log("the game's renderer is restored.");
        }
    }

    private void ReplayBigVisuals()
    {
        _bigVisualsDeferred = false;
        // Cleared here as well: Reapply returns before clearing when the companion is absent.
        BigVisualsCompatibility.DeferScaleWrites = false;
        BigVisualsCompatibility.OwnedCamera = null;
        _compatibility?.Reapply();
    }

    private void SendNeuralConfiguration(bool force)
    {
        if (!Engaged)
        {
            return;
        }
        var config = new Native.NeuralConfig
        {
            Abi = Native.NeuralAbiVersion,
            Size = (uint)Marshal.SizeOf<Native.NeuralConfig>(),
            Enabled = NeuralEnabled ? 1 : 0,
            Style = (int)_settings.DLSS5Preset.Value,
            Timing = (int)_settings.DLSS5Timing.Value,
            Passes = NeuralRenderingModes.ClampPasses(_settings.DLSS5Passes.Value),
            Strength = NeuralRenderingModes.ClampUnit(_settings.DLSS5Strength.Value),
            Detail = NeuralRenderingModes.ClampUnit(_settings.DLSS5Detail.Value),
            Tone = NeuralRenderingModes.ClampUnit(_settings.DLSS5Tone.Value),
            CharacterMask = _settings.DLSS5CharacterMask.Value ? 1 : 0,
        };
        // Most settings changes are not neural ones; the bridge hears only about those that are.
        if (!force && _neuralSent && config.Equals(_neuralConfig))
        {
            return;
        }
        try
        {
            int result = Native.ConfigureNeuralRendering(ref config);
            _neuralConfig = config;
            _neuralSent = true;
            _log($"neural rendering configured: enabled={config.Enabled} style={config.Style} " +
                 $"timing={config.Timing} passes={config.Passes} strength={config.Strength:F2} " +
                 $"detail={config.Detail:F2} tone={config.Tone:F2} mask={config.CharacterMask} (result {result}).");
        }
        catch (Exception ex)
        {
            // A bridge without the entry point keeps upscaling; the status row then stays Waiting.
            if (!_neuralFailureReported)
            {
                _neuralFailureReported = true;
                _log("neural rendering could not be configured: " + ex.Message);
            }
        }
    }

    // ---- camera boundaries ----------------------------------------------------------------------

    /// <summary>
    /// Runs before URP builds the camera's data, so a scale written here is the one the camera
    /// renders at in this same frame. Any camera's boundary carries out a pending restore.
    /// </summary>
    internal void OnCameraBoundary(Camera camera, string source)
    {
        if (!Engaged)
        {
            return;
        }
        int frame = Time.frameCount;
        ConsiderPrimary(camera, frame, source);
        if (_plan.OnBoundary() == BoundaryAction.Restore)
        {
            Release();
        }
        if (camera.GetInstanceID() != _primaryId)
        {
            return;
        }
        _primaryLastSeen = frame;
        if (_plan.CommitPending && _fit != null)
        {
            if (_plan.TryBeginCommit())
            {
                Commit(camera, frame, source);
            }
        }
        else if (_plan.OwnsRendering)
        {
            Reassert(camera);
        }
    }

    private void ConsiderPrimary(Camera camera, int frame, string source)
    {
        // Only base game cameras presenting to the screen are candidates; overlays, previews and
        // cameras drawing into textures never own the upscale stage.
        if (camera.cameraType != CameraType.Game || camera.targetTexture != null || !camera.isActiveAndEnabled)
        {
            return;
        }
        var additional = camera.GetComponent<UniversalAdditionalCameraData>();
        if (additional == null || additional.renderType != CameraRenderType.Base)
        {
            return;
        }
        // A camera of the scene just unloaded still renders until it is destroyed; taking it back
        // would end the wait for its replacement.
        if (_unloadedScene != 0 && camera.gameObject.scene.handle == _unloadedScene)
        {
            return;
        }
        int id = camera.GetInstanceID();
        long area = (long)camera.pixelWidth * camera.pixelHeight;
        if (id == _primaryId)
        {
            _primaryArea = area;
            return;
        }
        bool live = _primary != null && _primary.isActiveAndEnabled;
        if (!PrimaryCameraPolicy.ShouldPromote(_primaryId, live, _primaryArea, _primaryLastSeen, id, area, frame))
        {
            return;
        }

        // The previous primary keeps no owned flags once it is no longer reconstructed.
        if (_primary != null)
        {
            _graphics.Forget(_primary);
        }
        _primary = camera;
        _primaryId = id;
        _primaryArea = area;
        _primaryLastSeen = frame;
        _primaryScene = camera.gameObject.scene.handle;
        _appliedCameraId = 0;
        FrameGeneration.ResumeAfterScene();
        _log($"primary camera: {camera.name} id={id} {camera.pixelWidth}x{camera.pixelHeight} ({source}).");
    }

    private void Commit(Camera camera, int frame, string source)
    {
        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
        var additional = camera.GetComponent<UniversalAdditionalCameraData>();
        if (asset == null || additional == null)
        {
            Stop(asset == null ? "the active render pipeline is not URP" : "the camera has no URP camera data");
            return;
        }
        bool xr = VrState.Active;
        try
        {
            // In a headset the scale stays the scene's; the eye extent is set per camera instead.
            _graphics.Acquire(asset, camera, additional, _fit.EffectiveScale, !xr, false);
        }
        catch (Exception ex)
        {
            Fail("taking over the camera failed: " + ex.Message);
            Release();
            return;
        }
        _appliedCameraId = camera.GetInstanceID();
        _bigVisualsDeferred = true;
        BigVisualsCompatibility.DeferScaleWrites = true;
        BigVisualsCompatibility.OwnedCamera = camera;
        // A new ownership starts a new history, so the first packet of every eye resets it.
        _history.AdvanceGeneration(_appliedCameraId);
        _commitFrame = frame;
        _plan.CommitDone();
        _log($"committed {UpscalingModes.Name(_upscaler)} at the {source} boundary: " +
             $"{_fit.Eyes[0]} -> {_rangesWidth}x{_rangesHeight}" + (xr ? " per eye." : $", scale {_fit.EffectiveScale:F4}."));
    }

    /// <summary>
    /// Keeps the owned values in place against the game or a companion writing them back, and
    /// takes a newly promoted primary camera over.
    /// </summary>
    private void Reassert(Camera camera)
    {
        UniversalRenderPipelineAsset asset = UniversalRenderPipeline.asset;
        var additional = camera.GetComponent<UniversalAdditionalCameraData>();
        if (asset == null || additional == null || _fit == null)
        {
            return;
        }
        bool xr = VrState.Active;
        int id = camera.GetInstanceID();
        if (_appliedCameraId != id)
        {
            // EnsureApplied looks only for drift on cameras it has seen; a new one is applied.
            _graphics.Apply(asset, camera, additional, _fit.EffectiveScale, !xr, false);
            _appliedCameraId = id;
            BigVisualsCompatibility.OwnedCamera = camera;
            return;
        }
        _graphics.EnsureApplied(asset, camera, additional, _fit.EffectiveScale, !xr, false);
    }

    internal void OnVrCameraRendered(ScriptableRenderContext context, Camera camera)
    {
        // The companion has read both eyes by now. A frame committed at this boundary read them
        // before ownership, so only later frames are held to the pair.
        if (camera == null || camera.GetInstanceID() != _primaryId || !_plan.MayReplace
            || Time.frameCount <= _commitFrame)
        {
            return;
        }
        int frame = Time.frameCount;
        JitterFrameProblem problem = XrJitter.PairProblem(_xrVerifiedFrame[0] == frame, _xrVerifiedFrame[1] == frame);
        if (problem != JitterFrameProblem.None)
        {
            LogOnce($"VR jitter check: {problem}; each eye's packet carries the offset it was rendered with.");
        }
    }

    /// <summary>
    /// Runs for every camera, without a wrapper around it, so nothing here may throw.
    /// </summary>
    internal void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // A transfer check not met by a final pass or blit of this camera has nothing to compare.
        _awaitFinal = false;
        _inputScope = false;
    }

    /// <summary>
    /// The primary camera goes with its scene: its history and its owned flags are dropped, and
    /// frame generation waits for the camera that replaces it.
    /// </summary>
    internal void OnPrimarySceneUnloaded(int sceneHandle)
    {
        if (_primaryId == 0 || sceneHandle != _primaryScene)
        {
            return;
        }
        _log("the primary camera's scene was unloaded; its history is dropped.");
        _history.Forget(_primaryId);
        if (_primary != null)
        {
            _graphics.Forget(_primary);
        }
        _unloadedScene = sceneHandle;
        _primary = null;
        _primaryId = 0;
        _primaryArea = 0;
        _appliedCameraId = 0;
        BigVisualsCompatibility.OwnedCamera = null;
        _maskSource.Invalidate();
        FrameGeneration.SuspendForScene();
    }

    // ---- VR -------------------------------------------------------------------------------------

    internal void MarkXrExtentHook(bool installed)
    {
        _xrExtentHook = installed;
    }

    internal void MarkVrJitterHook(bool installed, string reason)
    {
        _vrJitterHook = installed;
        _vrJitterReason = installed ? "" : reason;
    }

    /// <summary>
    /// In a headset the render scale stays the scene's, so the eye extent the fit needs is set on
    /// the camera data URP just built, before it sizes the camera's textures.
    /// </summary>
    internal void OnXrCameraData(UniversalCameraData cameraData)
    {
        if (!Engaged || !_xrExtentHook || cameraData == null || cameraData.xr == null || !cameraData.xr.enabled)
        {
            return;
        }
        Camera camera = cameraData.camera;
        if (camera == null || camera.GetInstanceID() != _primaryId || !_plan.MayReplace || _fit == null)
        {
            return;
        }
        InputSize eye = _fit.Eyes[0];
        RenderTextureDescriptor descriptor = cameraData.cameraTargetDescriptor;
        if (descriptor.width != eye.Width || descriptor.height != eye.Height)
        {
            descriptor.width = eye.Width;
            descriptor.height = eye.Height;
            cameraData.cameraTargetDescriptor = descriptor;
        }
    }

    /// <summary>
    /// Jitters the eye's projection by this frame's Halton offset. Both eyes take the same offset,
    /// so the two histories sample the same sub-pixel pattern.
    /// </summary>
    internal Matrix4x4 ApplyXrProjection(Matrix4x4 gpuProjection, int eye, Camera camera)
    {
        if (!Engaged || camera == null || eye < 0 || eye > 1 || camera.GetInstanceID() != _primaryId
            || !_plan.MayReplace || _fit == null)
        {
            return gpuProjection;
        }
        int frame = Time.frameCount;
        InputSize input = _fit.Eyes[Math.Min(eye, _fit.Eyes.Length - 1)];
        var (pixelX, pixelY) = XrJitter.PixelOffset(frame, XrJitter.PhaseCount(input.Width, _rangesWidth));
        // The GPU projection already flips y for the eye texture, so the offset is taken without
        // the flip: the raster then moves by the same pixels as the desktop path's jitter matrix,
        // which is applied before that flip.
        var (clipX, clipY) = XrJitter.ClipOffset(pixelX, pixelY, input.Width, input.Height, false);
        _xrJitterFrame[eye] = frame;
        _xrJitterX[eye] = pixelX;
        _xrJitterY[eye] = pixelY;
        _xrJitterBasisWidth[eye] = input.Width;
        _xrJitterBasisHeight[eye] = input.Height;
        return Translation(clipX, clipY) * gpuProjection;
    }

    /// <summary>
    /// The companion produced this eye's matrices from the projection handed back above; the eye
    /// counts as jittered for the frame only when that projection carried this frame's offset.
    /// </summary>
    internal void VerifyXrEyeMatrices(int eye, Camera camera, float[] eyeMatrices)
    {
        if (camera == null || eye < 0 || eye > 1 || camera.GetInstanceID() != _primaryId)
        {
            return;
        }
        int frame = Time.frameCount;
        if (eyeMatrices != null && eyeMatrices.Length > 0 && _xrJitterFrame[eye] == frame)
        {
            _xrVerifiedFrame[eye] = frame;
        }
    }

    // ---- render-graph recording -----------------------------------------------------------------

    /// <summary>
    /// Arms the reconstruction inputs for the primary camera's recording and writes the desktop
    /// jitter into its camera data, before frame generation reads the same matrix.
    /// </summary>
    internal bool BeginXrReconstructionInputs(UniversalRenderer renderer)
    {
        _inputScope = false;
        if (!Engaged || !_plan.MayReplace || _fit == null)
        {
            return false;
        }
        ContextContainer frameData = renderer.frameData;
        if (frameData == null)
        {
            return false;
        }
        var cameraData = frameData.Get<UniversalCameraData>();
        Camera camera = cameraData.camera;
        if (camera == null || camera.GetInstanceID() != _primaryId)
        {
            return false;
        }
        _inputScope = true;
        if (cameraData.xr == null || !cameraData.xr.enabled)
        {
            RenderTextureDescriptor raster = cameraData.cameraTargetDescriptor;
            int frame = Time.frameCount;
            var (pixelX, pixelY) = XrJitter.PixelOffset(frame, XrJitter.PhaseCount(raster.width, cameraData.pixelWidth));
            var (clipX, clipY) = XrJitter.ClipOffset(pixelX, pixelY, raster.width, raster.height, UvStartsAtTop);
            _jitterCameraData = cameraData;
            cameraData.m_JitterMatrix = Translation(clipX, clipY);
            // Recorded only once the matrix is in place, so a packet never claims a jitter the
            // frame was not rendered with.
            _jitterFrame = frame;
            _jitterCameraId = _primaryId;
            _jitterX = pixelX;
            _jitterY = pixelY;
        }
        return true;
    }

    /// <summary>
    /// The jitter is taken off the camera data once the recording is over: URP may hand the same
    /// object to a later recording that is not reconstructed.
    /// </summary>
    internal void EndXrReconstructionInputs(bool begun)
    {
        _inputScope = false;
        if (_jitterCameraData != null)
        {
            _jitterCameraData.m_JitterMatrix = Matrix4x4.identity;
            _jitterCameraData = null;
        }
        // A begin that did not finish has no packet its jitter could belong to.
        if (!begun)
        {
            _jitterFrame = -1;
        }
    }

    /// <summary>
    /// The reconstruction reads depth and motion vectors before post-processing; an earlier
    /// request is kept as it is.
    /// </summary>
    internal void RequestXrReconstructionInputs(ref UniversalRenderer.RenderPassInputSummary summary)
    {
        if (!_inputScope)
        {
            return;
        }
        if (!summary.requiresDepthTexture)
        {
            summary.requiresDepthTexture = true;
            summary.requiresDepthTextureEarliestEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        }
        else if (summary.requiresDepthTextureEarliestEvent > RenderPassEvent.BeforeRenderingPostProcessing)
        {
            summary.requiresDepthTextureEarliestEvent = RenderPassEvent.BeforeRenderingPostProcessing;
        }
        summary.requiresMotionVectors = true;
    }

    internal void ReportXrInputFailure(Exception exception)
    {
        Fail("the reconstruction inputs failed: " + exception.Message);
    }

    internal void ReportXrPostFailure(Exception exception)
    {
        Fail("the reconstructed post-processing failed: " + exception.Message);
    }

    /// <summary>
    /// The primary camera's post-processing: control packets and the probe ride a stock call; once
    /// the plan owns rendering, the call is replaced by the stock effects around one
    /// reconstruction into a full-size image. Returns whether URP's own post-processing runs.
    /// </summary>
    internal bool OnPostProcess(
        PostProcessPassRenderGraph pass,
        RenderGraph renderGraph,
        ContextContainer frameData,
        ref TextureHandle activeCameraColorTexture,
        ref TextureHandle lutTexture,
        ref TextureHandle overlayUITexture,
        ref TextureHandle postProcessingTarget,
        bool hasFinalPass,
        bool resolveToDebugScreen,
        bool enableColorEndingIfNeeded,
        out int state)
    {
        state = 0;
        _replacedThisCall = false;
        if (!Engaged)
        {
            return true;
        }
        var cameraData = frameData.Get<UniversalCameraData>();
        Camera camera = cameraData.camera;
        if (camera == null || camera.GetInstanceID() != _primaryId)
        {
            return true;
        }
        int token = ++_postToken & (int.MaxValue >> PostFlagBits);
        _openPost = token;
        _openPostReturned = false;
        state = (token << PostFlagBits) | PostEntered;
        if (!_enabled || Stopped)
        {
            return true;
        }

        int frame = Time.frameCount;
        int outputWidth = cameraData.pixelWidth;
        int outputHeight = cameraData.pixelHeight;
        bool xr = cameraData.xr != null && cameraData.xr.enabled;
        int eyes = xr ? 2 : 1;
        RecordControlPackets(renderGraph, cameraData, activeCameraColorTexture);

        if (_ranges == null || _rangesUpscaler != _upscaler || _rangesWidth != outputWidth
            || _rangesHeight != outputHeight || _rangesEyes != eyes)
        {
            if (_ranges != null)
            {
                // The ranges belong to an output extent this camera no longer has.
                ForgetRanges();
                _plan.Reacquire($"the output changed to {outputWidth}x{outputHeight}; probing again");
            }
            RecordProbe(renderGraph, cameraData, activeCameraColorTexture, frame, outputWidth, outputHeight, eyes);
            return true;
        }
        if (!_plan.MayReplace || _fit == null)
        {
            return true;
        }

        if (!Replace(pass, renderGraph, frameData, cameraData, frame, xr,
                ref activeCameraColorTexture, ref lutTexture, ref overlayUITexture, ref postProcessingTarget,
                hasFinalPass, resolveToDebugScreen, enableColorEndingIfNeeded))
        {
            return true;
        }
        state |= PostReplaced;
        _replacedThisCall = true;
        return false;
    }

    private void RecordControlPackets(RenderGraph renderGraph, UniversalCameraData cameraData, TextureHandle color)
    {
        if (_recoveryPending && _upscaling.RecordRecovery(renderGraph, cameraData, color, _renderEvent))
        {
            _recoveryPending = false;
            _log("recovery packet recorded for the faulted bridge.");
        }
        if (_switchPending
            && _upscaling.RecordSwitch(renderGraph, cameraData, color, _renderEvent, _upscaler, out int generation))
        {
            _switchPending = false;
            _switchGeneration = generation;
            _log($"switch to {UpscalingModes.Name(_upscaler)} recorded.");
        }
    }

    private void RecordProbe(RenderGraph renderGraph, UniversalCameraData cameraData, TextureHandle color,
        int frame, int outputWidth, int outputHeight, int eyes)
    {
        if (_probeFrame >= 0 && frame - _probeFrame <= ProbeRetryFrames)
        {
            return;
        }
        Camera camera = cameraData.camera;
        if (!_upscaling.RecordProbe(renderGraph, cameraData, color, _renderEvent, _upscaler, _preset,
                camera.nearClipPlane, camera.farClipPlane, camera.fieldOfView * Mathf.Deg2Rad))
        {
            return;
        }
        _probeFrame = frame;
        // The answer is told apart from older ones by the probe count moving past this.
        _probeCountAtSend = _hasStatus ? _status.ProbeCount : 0;
        _probeUpscaler = _upscaler;
        _probeWidth = outputWidth;
        _probeHeight = outputHeight;
        _probeEyes = eyes;
    }

    private bool Replace(
        PostProcessPassRenderGraph pass,
        RenderGraph renderGraph,
        ContextContainer frameData,
        UniversalCameraData cameraData,
        int frame,
        bool xr,
        ref TextureHandle activeCameraColorTexture,
        ref TextureHandle lutTexture,
        ref TextureHandle overlayUITexture,
        ref TextureHandle postProcessingTarget,
        bool hasFinalPass,
        bool resolveToDebugScreen,
        bool enableColorEndingIfNeeded)
    {
        int cameraId = _primaryId;
        int outputWidth = cameraData.pixelWidth;
        int outputHeight = cameraData.pixelHeight;
        int layout = !xr ? ViewIdentity.Layout2D
            : cameraData.xr.singlePassEnabled ? ViewIdentity.LayoutArray : ViewIdentity.LayoutPacked;
        int slices = layout == ViewIdentity.LayoutArray ? 2 : 1;
        // Multipass renders one eye per call; the other layouts carry every eye in one call.
        int count = layout == ViewIdentity.LayoutPacked ? 1 : ViewIdentity.ExpectedEyes(layout);
        int multipassId = layout == ViewIdentity.LayoutPacked ? cameraData.xr.multipassId : -1;
        int eyeMask = 0;
        for (int i = 0; i < count; i++)
        {
            eyeMask |= 1 << ViewIdentity.EyeForPacket(layout, i, multipassId);
        }
        // One reconstruction per eye and frame: a second call would feed the history twice.
        if (_reconstructedFrame == frame && (_reconstructedEyes & eyeMask) != 0)
        {
            return false;
        }

        var resources = frameData.Get<UniversalResourceData>();
        TextureHandle depth = resources.cameraDepthTexture;
        TextureHandle motion = resources.motionVectorColor;
        if (!depth.IsValid() || !motion.IsValid())
        {
            LogOnce("the reconstruction waits: URP produced no depth or motion vectors for the primary camera.");
            return false;
        }
        TextureDesc colorDesc = activeCameraColorTexture.GetDescriptor(renderGraph);
        TextureDesc depthDesc = depth.GetDescriptor(renderGraph);
        TextureDesc motionDesc = motion.GetDescriptor(renderGraph);
        RenderTextureDescriptor raster = cameraData.cameraTargetDescriptor;
        if (!PresentationExtent.TryResolve(raster.width, raster.height, outputWidth, outputHeight,
                colorDesc.width, colorDesc.height, depthDesc.width, depthDesc.height,
                motionDesc.width, motionDesc.height, slices, layout, _fit.Eyes,
                out PresentationBounds bounds, out string extentReason))
        {
            LogOnce("the reconstruction waits: " + extentReason + ".");
            return false;
        }
        if (xr)
        {
            // An eye jittered for another pixel grid would feed the history a wrong offset.
            for (int i = 0; i < count; i++)
            {
                int eye = ViewIdentity.EyeForPacket(layout, i, multipassId);
                if (_xrVerifiedFrame[eye] == frame && XrJitter.ExtentProblem(bounds.ActiveWidth, bounds.ActiveHeight,
                        _xrJitterBasisWidth[eye], _xrJitterBasisHeight[eye]) != JitterFrameProblem.None)
                {
                    LogOnce("the reconstruction skips a frame whose eye jitter was computed for another extent.");
                    return false;
                }
            }
        }

        // A frame either gets every stock effect around the reconstruction or none of them.
        if (!_stock.Prepare(pass, frameData, cameraData, hasFinalPass, enableColorEndingIfNeeded,
                lutTexture.IsValid(), out string refusal))
        {
            Fail(refusal ?? "the stock post-processing could not be prepared");
            return false;
        }

        var dimension = slices > 1 ? TextureDimension.Tex2DArray : TextureDimension.Tex2D;
        var vrUsage = slices > 1 ? VRTextureUsage.TwoEyes : VRTextureUsage.None;
        if (!_output.Ensure(outputWidth, outputHeight, slices, dimension, vrUsage, out string error) && error != null)
        {
            Fail("the reconstruction output could not be created: " + error);
            return false;
        }
        TextureHandle output = renderGraph.ImportTexture(_output.Handle);

        // The uber post writes URP's target; a target sized for the reduced render gets a
        // full-size stand-in, which URP's later passes then read in its place.
        TextureHandle target = postProcessingTarget;
        bool fullTarget = false;
        if (target.IsValid())
        {
            TextureDesc targetDesc = target.GetDescriptor(renderGraph);
            fullTarget = PresentationExtent.IsFullTarget(targetDesc.width, targetDesc.height, outputWidth, outputHeight);
        }
        if (!fullTarget)
        {
            if (!_output.EnsurePostTarget(outputWidth, outputHeight, slices, dimension, vrUsage,
                    GraphicsFormat.None, out error) && error != null)
            {
                Fail("the full-size post-processing target could not be created: " + error);
                return false;
            }
            target = renderGraph.ImportTexture(_output.PostHandle);
        }

        TextureHandle color = activeCameraColorTexture;
        StockPostProcessing.RecordProjectionSetup(renderGraph);
        _stock.BeforeReconstruction(pass, renderGraph, resources, cameraData, ref color);
        TextureHandle mask = RecordMask(renderGraph, cameraData, xr, bounds, outputWidth, outputHeight);

        FillFrames(cameraData, cameraId, frame, layout, slices, count, multipassId, bounds,
            outputWidth, outputHeight, motionDesc);
        uint tag = _output.Tag;
        // Reserved before recording so the generation cannot be destroyed while a packet that
        // names it is queued; the retirement releases it again.
        _output.Reserve(tag, count);
        if (!_upscaling.RecordReconstruction(renderGraph, color, depth, motion, output, mask,
                _frames, count, _renderEvent, tag))
        {
            _output.Rollback(tag, count);
            return false;
        }
        if (_reconstructedFrame != frame)
        {
            _reconstructedFrame = frame;
            _reconstructedEyes = 0;
        }
        _reconstructedEyes |= eyeMask;

        _inReplacement = true;
        _uberSeen = false;
        _writtenTarget = TextureHandle.nullHandle;
        try
        {
            _stock.AfterReconstruction(pass, renderGraph, frameData, resources, cameraData, resolveToDebugScreen,
                ref output, ref target, ref lutTexture, ref overlayUITexture);
        }
        finally
        {
            _inReplacement = false;
        }
        // Without the uber post the target was never written; the stock call writes it instead.
        if (!_uberSeen)
        {
            Fail("URP's uber post did not run for the reconstructed frame");
            return false;
        }
        postProcessingTarget = target;
        return true;
    }

    private void FillFrames(UniversalCameraData cameraData, int cameraId, int frame, int layout, int slices,
        int count, int multipassId, PresentationBounds bounds, int outputWidth, int outputHeight,
        TextureDesc motionDesc)
    {
        Camera camera = cameraData.camera;
        for (int eye = 0; eye < ViewIdentity.ExpectedEyes(layout); eye++)
        {
            // Both eyes are expected before a frame counts as retired, also in multipass where
            // each call brings only one of them.
            _history.ObserveEye(cameraId, eye);
        }
        int epoch = _history.Generation(cameraId);
        var (motionX, motionY) = TemporalInputPolicy.MotionScale(bounds.ActiveWidth, bounds.ActiveHeight, UvStartsAtTop);
        int baseFlags = (SystemInfo.usesReversedZBuffer ? Native.FlagReversedDepth : 0)
            | (_settings.StageProbe.Value ? Native.FlagStageProbe : 0);
        for (int i = 0; i < count; i++)
        {
            int eye = ViewIdentity.EyeForPacket(layout, i, multipassId);
            float pixelX = 0f;
            float pixelY = 0f;
            // Each packet carries the offset its eye was actually rendered with, none if none.
            if (layout == ViewIdentity.Layout2D)
            {
                if (_jitterFrame == frame && _jitterCameraId == cameraId)
                {
                    pixelX = _jitterX;
                    pixelY = _jitterY;
                }
            }
            else if (_xrVerifiedFrame[eye] == frame)
            {
                pixelX = _xrJitterX[eye];
                pixelY = _xrJitterY[eye];
            }
            var (jitterX, jitterY) = TemporalInputPolicy.Jitter(pixelX, pixelY);
            bool reset = _history.ConsumeEpochChange(cameraId, eye, epoch);
            _frames[i] = new Native.Frame
            {
                Abi = Native.AbiVersion,
                Size = (uint)Native.FrameSize,
                CameraId = cameraId,
                Eye = eye,
                FrameIndex = frame,
                HistoryEpoch = epoch,
                Operation = Native.OperationEvaluate,
                Preset = (int)_preset,
                InputWidth = bounds.ActiveWidth,
                InputHeight = bounds.ActiveHeight,
                OutputWidth = outputWidth,
                OutputHeight = outputHeight,
                Slice = ViewIdentity.SliceForPacket(layout, i),
                SliceCount = slices,
                Flags = baseFlags | (reset ? Native.FlagReset : 0),
                Layout = layout,
                JitterX = jitterX,
                JitterY = jitterY,
                MotionScaleX = motionX,
                MotionScaleY = motionY,
                DeltaMilliseconds = Time.unscaledDeltaTime * 1000f,
                MotionWidth = motionDesc.width,
                MotionHeight = motionDesc.height,
                ResourceTag = _output.Tag,
                Upscaler = (int)_upscaler,
                CameraNear = camera.nearClipPlane,
                CameraFar = camera.farClipPlane,
                VerticalFovRadians = camera.fieldOfView * Mathf.Deg2Rad,
                PreExposure = 1f,
            };
        }
    }

    /// <summary>
    /// The characters' mask keeps Neural Rendering's edits off them. It is drawn at the extent the
    /// neural stage sees: the render extent before upscaling, the output after.
    /// </summary>
    private TextureHandle RecordMask(RenderGraph renderGraph, UniversalCameraData cameraData, bool xr,
        PresentationBounds bounds, int outputWidth, int outputHeight)
    {
        // Neural Rendering is desktop only.
        if (xr || !NeuralEnabled || !_settings.DLSS5CharacterMask.Value)
        {
            return TextureHandle.nullHandle;
        }
        bool after = _settings.DLSS5Timing.Value == NeuralRenderingTiming.AfterUpscaling;
        return _maskPass.Record(renderGraph, cameraData, _maskSource.Draws, _maskSource.Material,
            _maskSource.FillMesh, after ? outputWidth : bounds.ActiveWidth, after ? outputHeight : bounds.ActiveHeight);
    }

    internal void OnPostProcessReturned(
        PostProcessPassRenderGraph pass,
        RenderGraph renderGraph,
        ContextContainer frameData,
        ref TextureHandle postProcessingTarget,
        int state)
    {
        if (state == 0 || state >> PostFlagBits != _openPost)
        {
            return;
        }
        _openPostReturned = true;
        if ((state & PostReplaced) == 0)
        {
            return;
        }
        try
        {
            // Frame generation's HUD-less image is this camera's own upscaled, post-processed one.
            FrameGeneration.CaptureAfterPostProcessing(renderGraph, frameData, _primaryId, postProcessingTarget);
        }
        catch (Exception ex)
        {
            // A capture failure is frame generation's to report; the reconstructed frame stands.
            FrameGeneration.ReportCaptureFailure("the post-processed frame-generation capture failed: " + ex);
        }
    }

    /// <summary>
    /// Closes the call the prefix opened. A replaced call that never returned left URP's target
    /// to a chain that threw, so the game's renderer is taken back.
    /// </summary>
    internal void OnPostProcessExited(int state)
    {
        if (state == 0 || state >> PostFlagBits != _openPost)
        {
            return;
        }
        bool returned = _openPostReturned;
        _openPost = 0;
        if ((state & PostReplaced) != 0 && !returned)
        {
            Fail("URP's post-processing threw after the reconstruction was recorded");
        }
    }

    /// <summary>
    /// Fires for URP's own uber post and for the one the replacement records; only the latter is
    /// counted, as proof that the full-size target was written.
    /// </summary>
    internal void OnXrUberPostReturned(PostProcessPassRenderGraph pass, RenderGraph renderGraph,
        ContextContainer frameData, UniversalCameraData cameraData)
    {
        if (_inReplacement)
        {
            _uberSeen = true;
        }
    }

    // ---- URP transfer observation (optional hook) -----------------------------------------------

    internal void OnUrpUberPost(RenderGraph renderGraph, ContextContainer frameData, TextureHandle source,
        TextureHandle destination)
    {
        if (_inReplacement)
        {
            _writtenTarget = destination;
        }
    }

    internal void OnUrpPostExit(RenderGraph renderGraph, ContextContainer frameData)
    {
        // The final pass or blit that follows a replaced call must present what the uber wrote.
        _awaitFinal = _replacedThisCall && _writtenTarget.IsValid();
        _replacedThisCall = false;
    }

    internal void OnUrpFinalPostGraph(RenderGraph renderGraph, ContextContainer frameData, TextureHandle source,
        TextureHandle destination)
    {
        CheckFinalSource(source, "final post pass");
    }

    internal void OnUrpFinalBlit(RenderGraph renderGraph, ContextContainer frameData, TextureHandle source,
        TextureHandle destination)
    {
        CheckFinalSource(source, "final blit");
    }

    private void CheckFinalSource(TextureHandle source, string what)
    {
        if (!_awaitFinal)
        {
            return;
        }
        _awaitFinal = false;
        if (source != _writtenTarget)
        {
            LogOnce($"URP's {what} reads another texture than the reconstructed image; the upscaled frame may not reach the screen.");
        }
    }

    // ---- HUD and panel --------------------------------------------------------------------------

    internal void BuildHudText(out string hold, out string console)
    {
        hold = UpscalerLine();
        // In a headset the desktop line only says it is disabled there; the VR provider's line
        // speaks for frame generation once it is chosen.
        bool vrProvider = VrState.Active && _settings.Enabled.Value
            && _settings.VrFrameGeneration.Value == FrameGenerationKind.Fsr;
        console = vrProvider ? VrFrameGeneration.HudLine : FrameGeneration.HudLine;
    }

    internal string DecorateStockFps(string text)
    {
        if (!FrameGeneration.FpsDecorationActive)
        {
            return text;
        }
        return HudTelemetry.DecorateFps(text, FrameGeneration.SamplePresentedFps(Time.realtimeSinceStartup));
    }

    internal void RefreshFrameGenerationStatus(bool settingsOpen)
    {
        // Without the bridge there is no presenter to hide, and nothing native may be called.
        FrameGeneration.RefreshStatusLine(settingsOpen && _renderEvent != IntPtr.Zero);
    }

    private RendererState CurrentState()
    {
        if (_supportMessage != null)
        {
            return RendererState.Unsupported;
        }
        if (!_enabled || _plan.State == OwnershipState.Disabled)
        {
            return RendererState.Disabled;
        }
        return _plan.State switch
        {
            OwnershipState.Owned => RendererState.Active,
            OwnershipState.Faulted => RendererState.Faulted,
            OwnershipState.Unsupported => RendererState.Unsupported,
            _ => RendererState.Waiting,
        };
    }

    private string UpscalerLine()
    {
        RendererState state = CurrentState();
        string name = UpscalingModes.ShortName(_upscaler);
        switch (state)
        {
            case RendererState.Disabled:
                return $"UPSCALER: Off - {UpscalingStatus.StateOff}";
            case RendererState.Active:
                // Retired sizes are shown only when they were taken under the current choice;
                // until then the fit's configured sizes stand in.
                bool retired = _history.TryGetRetiredFrame(_primaryId, _summary)
                    && UpscalingStatus.Matches(_summary, _upscaler, _preset);
                return UpscalingStatus.UpscalerHud(_upscaler, retired ? _summary : null,
                    _fit?.Eyes[0].Width ?? 0, _fit?.Eyes[0].Height ?? 0, _rangesWidth, _rangesHeight,
                    _fit?.Eyes.Length ?? 1);
        }
        string label = state switch
        {
            RendererState.Faulted => UpscalingStatus.StateFaulted,
            RendererState.Unsupported => UpscalingStatus.StateUnsupported,
            _ => UpscalingStatus.StateWaiting,
        };
        string reason = _supportMessage ?? (Engaged ? _plan.Reason : "the native bridge is not attached");
        return $"UPSCALER: {name} - {label}: {reason}";
    }

    // ---- helpers --------------------------------------------------------------------------------

    private static Matrix4x4 Translation(float x, float y)
    {
        Matrix4x4 matrix = Matrix4x4.identity;
        matrix.m03 = x;
        matrix.m13 = y;
        return matrix;
    }

    private void LogOnce(string message)
    {
        if (_reported.Add(message))
        {
            _log(message);
        }
    }
}
