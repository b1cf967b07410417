using System;

namespace BigScale
{
    public sealed partial class Plugin
    {
        /// <summary>
        /// Hands rendering back to the game and releases everything Load attached. Reached from
        /// Unload and from quit, so only the first call does the work.
        /// </summary>
        private void Shutdown()
        {
            if (_shutdown)
            {
                return;
            }
            // Set first, so the native-log switch and any later call stop here.
            _shutdown = true;
            if (Settings != null)
            {
                Settings.Changed -= OnSettingsChanged;
            }

            // The hooks go before the coordinator lets go, so no frame reaches a coordinator that
            // has already handed rendering back.
            TryStep("the post-processing hook", () => _hook?.Uninstall());
            TryStep("the final-pass hook", () => _finalPassHook?.Uninstall());
            TryStep("the frame-generation capture hook", () => _fgHook?.Uninstall());
            TryStep("the frame-generation player loop", () => _fgLoop?.Uninstall());
            TryStep("the camera callbacks", () => Callbacks?.Uninstall(Harmony));
            TryStep("the render coordinator", () => Coordinator?.Shutdown());
            Coordinator = null;

            // The bridge is only told to stop when it was loaded; each entry point is tried on its
            // own, so a bridge without VR frame generation still shuts the others down.
            if (_nativeLibrary != IntPtr.Zero)
            {
                TryStep("the native bridge", Native.RequestShutdown);
                TryStep("native frame generation", NativeFg.Shutdown);
                TryStep("native VR frame generation", NativeVrFg.Shutdown);
            }

            TryStep("the Big Visuals compatibility", () => Compatibility?.Dispose());
            TryStep("the settings panels", () =>
            {
                SettingsPanel.HideAll();
                SettingsPanel.DisposeAll();
            });
            TryStep("the hold-TAB HUD", () => Hud?.Dispose());
            TabStatusHud.Instance = null;
            Log.LogInfo("BigScale shut down: hooks removed, the game's renderer restored.");
            // The behaviour and the remaining static hooks find no instance from here on.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void TryStep(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Log.LogWarning($"shutting down {what} failed: {ex.Message}");
            }
        }
    }
}
