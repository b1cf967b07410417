/*
 * Sets up a BepInEx IL2CPP plugin: it binds settings, installs Harmony hooks, loads a native
 * rendering bridge and wires a render coordinator, which a MonoBehaviour ticks every frame. Load
 * runs in stages and stops at the first fatal failure: conflicting plugin, wrong graphics API,
 * native bridge load or layout check, post-process hook. After a conflict the coordinator stays
 * null. After the other fatal failures the coordinator keeps a support message explaining why it
 * is inactive. Final-pass, VR frame generation, frame-generation capture and per-camera callbacks
 * are optional stages whose failures are only logged or recorded. The static Instance connects
 * PluginBehaviour to the plugin, and both Unload and application quit route to Shutdown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Rendering;

namespace BigScale
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(BigVisualsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BasePlugin
    {
        public const string PluginGuid = "obbenex.bigscale";
        public const string PluginName = "BigScale";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// FindConflict checks these GUIDs in order against the loaded plugin registry. The first
        /// one present turns the master switch off and ends Load.
        /// </summary>
        private static readonly string[] ConflictingGuids =
        {
            "local.bigwalk.native-dlss",
            "local.bigwalk.dlss",
        };

        private const string BigVisualsGuid = "Big_Visuals";

        /// <summary>
        /// Assigned first in Load and read by PluginBehaviour and TryRegister. Both check it for
        /// null before using it.
        /// </summary>
        internal static Plugin Instance;

        internal ManualLogSource Log;
        internal ModSettings Settings;
        internal RenderCoordinator Coordinator { get; private set; }
        internal BigVisualsCompatibility Compatibility;
        internal RenderingCallbacks Callbacks { get; private set; }
        internal HarmonyLib.Harmony Harmony;
        internal TabStatusHud Hud { get; private set; }

        private UrpPostProcessHook _hook;
        private UrpFinalPassHook _finalPassHook;
        private FrameGenerationCaptureHook _fgHook;
        private FrameGenerationPlayerLoop _fgLoop;
        /// <summary>
        /// Stays zero until NativeLibrary.Load succeeds. ApplyNativeLogSetting does nothing while
        /// it is zero, and the DllImport resolver hands this handle out.
        /// </summary>
        private IntPtr _nativeLibrary = IntPtr.Zero;
        private bool _shutdown;
        /// <summary>
        /// Latches after the first settings-hook report, so only one such warning is logged.
        /// </summary>
        private bool _settingsHookReported;
        /// <summary>
        /// Set when the bridge lacks the native-log entry point, so later settings changes stop
        /// calling it.
        /// </summary>
        private bool _nativeLogUnavailable;
        private bool _nativeLogFailureReported;

        public override void Load()
        {
            Instance = this;
            Log = base.Log;
            // Every assignment to a setting's Value is written straight to the config file,
            // including the forced Enabled = false on conflict.
            Config.SaveOnConfigSet = true;
            Settings = new ModSettings();
            Settings.Bind(Config, LogInfo);
            // Runs after Bind because it reads the bound XrProof and Dx12Validation values.
            ApplyNativeDiagnostics(Settings);
            // The handler tolerates a null Coordinator and an unloaded bridge, so it is safe to
            // subscribe before either exists.
            Settings.Changed += OnSettingsChanged;
            Compatibility = new BigVisualsCompatibility();
            // The injected types must be registered with IL2CPP before
            // AddComponent<PluginBehaviour> below can create the component.
            RegisterInjectedComponents();

            Harmony = new Harmony(PluginGuid);
            // Install returns how many hooks succeeded. Its failure callback logs only the first
            // message it receives.
            int settingsHooks = SettingsPanel.Patches.Install(Harmony, ReportSettingsHooks);
            Log.LogInfo($"settings panel hooks installed: {settingsHooks}/{SettingsPanel.Patches.HookCount}.");
            // The TAB HUD installs unconditionally, before any of the early returns below.
            Hud = new TabStatusHud(ReportHudHookFailure);
            TabStatusHud.Instance = Hud;
            int hudHooks = TabStatusHud.Patches.Install(Harmony, ReportHudHookFailure);
            Log.LogInfo($"hold-TAB HUD hooks installed: {hudHooks}/2.");
            // Added before the early returns, so the settings panel refresh and compatibility
            // initialisation still run every frame when rendering stays inactive.
            AddComponent<PluginBehaviour>();

            string conflict = FindConflict();
            if (conflict != null)
            {
                // One renderer owns the post-processing graph. Attaching a second switch would
                // produce two temporal passes competing for one camera, so the master switch
                // defaults off, but both provider selections are preserved untouched.
                Log.LogError(
                    $"Another upscaling renderer is active ('{conflict}'). Only one temporal " +
                    "renderer may own the post-processing graph, so the master switch stays " +
                    "disabled and both provider selections are preserved.");
                // With SaveOnConfigSet this choice is persisted. Coordinator is never created on
                // this path, so PluginBehaviour skips Tick.
                Settings.Enabled.Value = false;
                return;
            }

            string environmentFailure = ValidateEnvironment();
            if (environmentFailure != null)
            {
                Log.LogWarning($"BigScale inactive: {environmentFailure}");
                // Unlike the conflict path, a coordinator exists here. It carries the reason as
                // its support message and is still ticked.
                AddDisabledCoordinator(environmentFailure);
                return;
            }

            // Created before LoadNative because every failure branch there calls
            // Coordinator.SetSupportMessage.
            Coordinator = new RenderCoordinator(this, Settings, Compatibility);
            _hook = new UrpPostProcessHook(Coordinator, LogInfo);
            // LoadNative already sets the support message and logs its own error, so this branch
            // just returns.
            if (!LoadNative())
            {
                return;
            }

            if (!_hook.Install(Harmony))
            {
                Coordinator.SetSupportMessage(_hook.Status);
                Log.LogError($"BigScale inactive: {_hook.Status}");
                return;
            }

            // The native render event is attached only after the post-process hook is in place.
            Coordinator.AttachNative(Native.GetRenderEvent());
            // The run-to-final-target hook is a secondary path: failure is not fatal.
            _finalPassHook = new UrpFinalPassHook(Coordinator, LogInfo);
            if (!_finalPassHook.Install(Harmony))
            {
                Log.LogWarning(_finalPassHook.Status);
            }

            // A layout mismatch or missing native library marks VR frame generation
            // unavailable while 2D keeps its own answer untouched.
            string vrUnavailable;
            try
            {
                // A null result means the VR layout matches. An exception from the call is turned
                // into a "TypeName: message" string, and only VR frame generation is marked
                // unavailable.
                vrUnavailable = NativeVrFg.VerifyLayout();
            }
            catch (Exception ex)
            {
                vrUnavailable = $"{ex.GetType().Name}: {ex.Message}";
            }
            if (vrUnavailable != null)
            {
                Log.LogWarning($"VR frame generation unavailable: {vrUnavailable}");
                Coordinator.VrFrameGeneration.SetUnavailable(vrUnavailable);
            }

            _fgHook = new FrameGenerationCaptureHook(Coordinator.FrameGeneration, LogInfo);
            _fgLoop = new FrameGenerationPlayerLoop();
            string unavailable;
            try
            {
                Coordinator.FrameGeneration.AttachNative(NativeFg.GetRenderEvent());
                // The first non-null reason wins: the reason AttachNative left on FrameGeneration,
                // then the capture hook's status if Install fails, then the player loop's status
                // if its Install fails. For example, if AttachNative succeeds and the hook
                // installs but the loop does not, the reason is _fgLoop.Status.
                unavailable = Coordinator.FrameGeneration.Unavailable
                    ?? (_fgHook.Install(Harmony) ? null : _fgHook.Status);
                unavailable ??= _fgLoop.Install() ? null : _fgLoop.Status;
            }
            catch (Exception ex)
            {
                unavailable = "frame generation setup failed: " + ex;
            }
            if (unavailable != null)
            {
                Log.LogWarning($"frame generation unavailable: {unavailable}");
                Coordinator.FrameGeneration.SetUnavailable(unavailable);
                // Both parts are uninstalled and dropped together, so a half-installed pair is
                // never left active.
                _fgHook.Uninstall();
                _fgLoop.Uninstall();
                _fgHook = null;
                _fgLoop = null;
            }
            else
            {
                // Recorded only on success, so the coordinator can report which capture path is in
                // use.
                Coordinator.FrameGeneration.CaptureHookStatus = _fgHook.Status;
                Log.LogInfo(
                    $"frame generation capture ready: {_fgHook.Status}; {_fgLoop.Status}.");
            }

            // Installed last. A failure here is logged, but Load does not return early.
            Callbacks = new RenderingCallbacks(Coordinator, LogInfo);
            if (!Callbacks.Install(Harmony))
            {
                // The post-processing hook remains as the provider-specific path.
                Log.LogError("no per-camera entry point was available; BigScale keeps the game's renderer.");
            }
            Log.LogInfo(
                $"BigScale {PluginVersion} ready: Unity {Application.unityVersion}, game {Application.version}, " +
                $"API {SystemInfo.graphicsDeviceType}, GPU {SystemInfo.graphicsDeviceName}, {_hook.Status}.");
        }

        private void RegisterInjectedComponents()
        {
            TryRegister(typeof(PluginBehaviour));
            TryRegister(typeof(SettingsPanel.PanelHost));
        }

        private static void TryRegister(Type type)
        {
            try
            {
                // A failure here is logged at debug level and loading continues. Instance is
                // already set when Load calls this.
                ClassInjector.RegisterTypeInIl2Cpp(type);
            }
            catch (Exception ex)
            {
                Plugin p = Instance;
                if (p != null)
                {
                    p.Log.LogDebug($"component registration for {type.Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The native proof and Direct3D debug switches are read from the process environment,
        /// so the settings are published before the bridge loads.
        /// </summary>
        private void ApplyNativeDiagnostics(ModSettings settings)
        {
            try
            {
                // A null value removes the variable, so an off switch leaves it unset rather than
                // set to "0".
                Environment.SetEnvironmentVariable(
                    "BIGSCALE_XR_PROOF", settings.XrProof.Value ? "1" : null);
                Environment.SetEnvironmentVariable(
                    "BIGSCALE_DX12_VALIDATION", settings.Dx12Validation.Value ? "1" : null);
                // Both BWDLSS_ variables are removed from this process, so only the BIGSCALE_
                // switches above reach the bridge.
                Environment.SetEnvironmentVariable("BWDLSS_VERIFY_XR", null);
                Environment.SetEnvironmentVariable("BWDLSS_DX12_VALIDATION", null);
            }
            catch (Exception ex)
            {
                Log.LogWarning($"could not publish the native diagnostics switches: {ex.Message}");
            }
        }

        private void ReportSettingsHooks(string message)
        {
            if (_settingsHookReported)
            {
                return;
            }
            _settingsHookReported = true;
            Log.LogWarning(message);
        }

        private void ReportHudHookFailure(string message)
        {
            Log.LogWarning(message);
        }

        /// <summary>
        /// Publishes Diagnostics/NativeLog to the loaded bridge. A bridge that predates the
        /// option keeps writing its startup log, which is said once.
        /// </summary>
        private void ApplyNativeLogSetting()
        {
            // Skipped after shutdown, before the bridge is loaded, or once the entry point is
            // known to be missing.
            if (_shutdown || _nativeLibrary == IntPtr.Zero || _nativeLogUnavailable)
            {
                return;
            }
            bool enabled = Settings.NativeLog.Value;
            try
            {
                Native.SetNativeLog(enabled ? 1 : 0);
            }
            catch (EntryPointNotFoundException)
            {
                // The missing entry point is remembered, so later changes never retry. The warning
                // appears only when the log is being turned off, because an old bridge already
                // writes it.
                _nativeLogUnavailable = true;
                if (!enabled)
                {
                    Log.LogWarning(
                        "this BigScale.Native.dll predates Diagnostics/NativeLog, so it keeps " +
                        "writing BepInEx/BigScale/native.log. Replace the bridge with the one " +
                        "from this release to turn the file off.");
                }
            }
            catch (Exception ex)
            {
                // Other failures are warned about once. Later calls still try again.
                if (!_nativeLogFailureReported)
                {
                    _nativeLogFailureReported = true;
                    Log.LogWarning($"could not apply Diagnostics/NativeLog: {ex.Message}");
                }
            }
        }

        private void OnSettingsChanged()
        {
            // Pushes the log switch first. Coordinator is null after a conflict, which the ?.
            // covers.
            ApplyNativeLogSetting();
            try
            {
                Coordinator?.NotifySettingsChanged();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"applying a settings change failed: {ex.Message}");
            }
        }

        private void AddDisabledCoordinator(string reason)
        {
            Coordinator = new RenderCoordinator(this, Settings, Compatibility);
            Coordinator.SetSupportMessage(reason);
        }

        /// <summary>
        /// Passed to the hook objects as their logging callback.
        /// </summary>
        internal void LogInfo(string message) => Log.LogInfo(message);

        internal void LogError(string message) => Log.LogError(message);

        private static string ValidateEnvironment()
        {
            // Only Direct3D11 passes. For example, Direct3D12 yields "graphics API is Direct3D12;
            // ...", and no bridge is loaded.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D11)
            {
                return
                    $"graphics API is {SystemInfo.graphicsDeviceType}; upscaling requires the Direct3D 11 renderer.";
            }
            return null;
        }

        private static string FindConflict()
        {
            try
            {
                // The chainloader is found by reflection. A missing type or property, a
                // non-dictionary value or any thrown exception all count as "no conflict".
                var chainloader = Type.GetType("BepInEx.Bootstrap.Chainloader, BepInEx.Core");
                var plugins = chainloader?.GetProperty("PluginInfos", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null) as System.Collections.IDictionary;
                if (plugins == null)
                {
                    return null;
                }
                foreach (string guid in ConflictingGuids)
                {
                    if (plugins.Contains(guid))
                    {
                        return guid;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private bool LoadNative()
        {
            // The bridge is expected beside the plugin assembly. Diagnostics go to the BepInEx
            // root under a folder named after the plugin, which is created if missing.
            string pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string diagnosticsDirectory = Path.Combine(Paths.BepInExRootPath, PluginName);
            Directory.CreateDirectory(diagnosticsDirectory);
            string libraryPath = Path.Combine(pluginDirectory, "BigScale.Native.dll");
            if (!File.Exists(libraryPath))
            {
                Coordinator.SetSupportMessage("BigScale.Native.dll is missing from the plugin directory");
                Log.LogError($"BigScale inactive: {libraryPath} does not exist.");
                return false;
            }
            try
            {
                _nativeLibrary = NativeLibrary.Load(libraryPath);
                // Maps this assembly's "BigScale.Native" imports to the handle just loaded, so
                // P/Invoke binds to this exact file. Any other name returns zero and uses default
                // resolution.
                NativeLibrary.SetDllImportResolver(
                    typeof(Plugin).Assembly,
                    (name, _, __) => name == "BigScale.Native" ? _nativeLibrary : IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Coordinator.SetSupportMessage("could not load BigScale.Native.dll: " + ex.Message);
                Log.LogError("BigScale inactive: " + ex);
                return false;
            }

            // A null result means the managed and native layouts agree.
            string layoutMismatch = Native.VerifyLayout();
            if (layoutMismatch != null)
            {
                Coordinator.SetSupportMessage("native bridge ABI mismatch: " + layoutMismatch);
                Log.LogError("BigScale inactive: " + layoutMismatch);
                return false;
            }
            string frameLayoutMismatch;
            try
            {
                // Unlike the VR check in Load, a frame-generation layout failure here stops the
                // whole plugin.
                frameLayoutMismatch = NativeFg.VerifyLayout();
            }
            catch (Exception ex)
            {
                frameLayoutMismatch = ex.GetType().Name + ": " + ex.Message;
            }
            if (frameLayoutMismatch != null)
            {
                Coordinator.SetSupportMessage("frame-generation ABI mismatch: " + frameLayoutMismatch);
                Log.LogError("BigScale inactive: " + frameLayoutMismatch);
                return false;
            }

            // Published before Initialize so its startup lines are already gated by the setting.
            if (!Settings.NativeLog.Value)
            {
                // Nothing is sent when the log is enabled. Only a disabled log must reach the
                // bridge before Initialize.
                ApplyNativeLogSetting();
            }
            int initialized = Native.Initialize(pluginDirectory, diagnosticsDirectory);
            // A return of zero means the bridge refused to start, and the plugin stays inactive.
            if (initialized == 0)
            {
                Coordinator.SetSupportMessage(
                    "native bridge refused initialisation; see BepInEx/LogOutput.log; " +
                    "enable Diagnostics/NativeLog for BepInEx/BigScale/native.log");
                Log.LogError("BigScale inactive: BIGSCALE_Initialize returned 0.");
                return false;
            }
            // Sent only after a successful Initialize.
            Native.SetEngineVersion(Application.unityVersion);
            Log.LogInfo(
                $"native bridge loaded from {pluginDirectory}; ABI {Native.GetAbiVersion()}.");
            return true;
        }

        public override bool Unload()
        {
            // Reports success whatever Shutdown does internally.
            Shutdown();
            return true;
        }

        internal void ShutdownFromBehaviour() => Shutdown();
    }

    internal sealed class PluginBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Counts the frames left before the next panel refresh. Starting at 0, the first Update
        /// refreshes and sets 15, the next 15 Updates count down, and the 17th refreshes again, so
        /// the panel refreshes once every 16 frames.
        /// </summary>
        private int _refreshCountdown;
        /// <summary>
        /// Holds the signature of the last logged tick failure. A successful tick resets it to
        /// null, so a recurring failure is logged again after a clean frame.
        /// </summary>
        private string _lastTickFailure;

        private void Update()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null)
            {
                return;
            }
            RenderCoordinator coordinator = plugin.Coordinator;
            if (coordinator != null)
            {
                try
                {
                    coordinator.Tick();
                    _lastTickFailure = null;
                }
                catch (Exception ex)
                {
                    // Disengage BEFORE reporting: a log failure must never be able to skip the
                    // rendering path's own protection.
                    try
                    {
                        // This call's own exception is swallowed, so the logging below and the
                        // rest of Update still run.
                        coordinator.ReportTickFailure(ex);
                    }
                    catch
                    {
                    }
                    // For example, "InvalidOperationException: bad state". The same signature on
                    // consecutive frames is logged only once.
                    string signature = ex.GetType().Name + ": " + ex.Message;
                    if (_lastTickFailure != signature)
                    {
                        _lastTickFailure = signature;
                        plugin.LogError("the BigScale render tick failed: " + ex);
                    }
                }
            }
            // Runs whether or not a coordinator exists or the tick threw.
            RefreshVisiblePanel();
            if (!plugin.Compatibility.IsReady)
            {
                // Retried every frame until IsReady reports true.
                plugin.Compatibility.Initialize(plugin.Harmony);
            }
        }

        private void RefreshVisiblePanel()
        {
            if (_refreshCountdown > 0)
            {
                _refreshCountdown--;
                return;
            }

            _refreshCountdown = 15;
            SettingsPanel.RefreshVisible();
        }

        private void OnApplicationQuit()
        {
            // Instance may be null if Load never ran.
            Plugin.Instance?.ShutdownFromBehaviour();
        }
    }
}
