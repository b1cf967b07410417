using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BigScale;

/// <summary>
/// Explicit compatibility with the Big_Visuals companion.
///
/// Big_Visuals owns the shared Unity graphics quality state. Only its
/// resolution-scale, upscaler and post-process AA setters are deferred, at
/// those exact call boundaries, while BigScale applies its own values. Its
/// shadows, LOD, anisotropy and FOV are left alone. The companion's current
/// settings are replayed through its own setters when BigScale releases
/// rendering.
/// </summary>
internal sealed class BigVisualsCompatibility
{
    internal const string AssemblyName = "Big_Visuals";
    private const string SettingsTypeName = "Big_Visuals.Settings";
    private const int ScanIntervalFrames = 30;

    private static readonly ManualLogSource Log =
        BepInEx.Logging.Logger.CreateLogSource("BigScale.BigVisuals");

    // While set, Big_Visuals' resolution-scale and upscaler setters are skipped.
    // OwnedCamera is the camera whose post-process AA BigScale keeps for itself.
    internal static bool DeferScaleWrites;
    internal static Camera? OwnedCamera;

    private Harmony? _harmony;
    private Type? _settingsType;
    private MethodInfo? _setResolutionScale;
    private MethodInfo? _setUpscaler;
    private MethodInfo? _applyPostProcessAa;
    private MethodInfo? _setAllCameraSettings;
    private static object? _instance;
    private static bool _instanceResolved;
    private bool _resolutionFailed;
    private string _status = "Big Visuals not detected";
    private int _attempts;
    private int _nextAttemptFrame;

    internal bool Installed { get; private set; }
    internal bool IsReady => Installed || _resolutionFailed;

    /// <summary>
    /// Patches the Big_Visuals setters that conflict with BigScale. Missing
    /// or changed signatures are logged and left unpatched. The settings type is
    /// searched for every few frames and given up on after a bounded number of
    /// attempts.
    /// </summary>
    internal bool Initialize(Harmony harmony)
    {
        if (Installed)
            return true;
        // Until the settings type is found, lookups run only once every ScanIntervalFrames frames;
        // the next attempt frame is pushed forward before each scan.
        if (_settingsType is null && Time.frameCount < _nextAttemptFrame)
            return false;
        _nextAttemptFrame = Time.frameCount + ScanIntervalFrames;

        _settingsType ??= ResolveSettingsType();
        if (_settingsType is null)
        {
            // After 600 failed scans, about 18000 frames at 30 frames apart, IsReady turns true so
            // callers stop waiting on the companion.
            if (++_attempts > 600)
            {
                _resolutionFailed = true;
                _status = "Big Visuals not detected";
            }
            return false;
        }

        _setResolutionScale = _settingsType.GetMethod(
            "SetResolutionScale", BindingFlags.Instance | BindingFlags.Public);
        _setUpscaler = _settingsType.GetMethod(
            "SetUpscaler", BindingFlags.Instance | BindingFlags.Public);
        // Matched by exact parameter list so the prefix's Camera parameter binds to the first
        // argument; any other overload is left unpatched.
        _applyPostProcessAa = _settingsType.GetMethod(
            "ApplyPostProcessAA",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(Camera), typeof(string) },
            null);
        // Not patched; it is only resolved so Reapply can replay the companion's camera settings.
        _setAllCameraSettings = _settingsType.GetMethod(
            "SetAllCameraSettings",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        Log.LogInfo($"Big Visuals.Settings signatures: SetResolutionScale={Describe(_setResolutionScale)} " +
                    $"SetUpscaler={Describe(_setUpscaler)} ApplyPostProcessAA(Camera,string)={Describe(_applyPostProcessAa)}");

        var patched = 0;
        try
        {
            _harmony = harmony;
            if (_setResolutionScale is not null)
            {
                harmony.Patch(_setResolutionScale,
                    prefix: new HarmonyMethod(typeof(BigVisualsCompatibility),
                        nameof(PrefixSetResolutionScale)));
                patched++;
            }
            if (_setUpscaler is not null)
            {
                harmony.Patch(_setUpscaler,
                    prefix: new HarmonyMethod(typeof(BigVisualsCompatibility),
                        nameof(PrefixSetUpscaler)));
                patched++;
            }
            if (_applyPostProcessAa is not null)
            {
                harmony.Patch(_applyPostProcessAa,
                    prefix: new HarmonyMethod(typeof(BigVisualsCompatibility),
                        nameof(PrefixApplyPostProcessAa)));
                patched++;
            }
        }
        catch (Exception ex)
        {
            _status = $"Big Visuals compatibility interception unavailable: {ex.Message}";
            Log.LogWarning(_status);
            DeferScaleWrites = false;
            _resolutionFailed = true;
            return false;
        }

        // Installed needs at least one patched setter; with none, IsReady still turns true so
        // the lookups are not repeated.
        Installed = patched > 0;
        _resolutionFailed = !Installed;
        _status = Installed
            ? $"Big Visuals compatibility active ({patched} method(s) intercepted); " +
              "its shadows, LOD, anisotropy and FOV remain untouched."
            : "Big Visuals detected but its graphics setters differ in this build; " +
              "BigScale keeps its own requests at the camera boundary.";
        Log.LogInfo(_status);
        return Installed;
    }

    /// <summary>
    /// Clears the deferral state and replays Big_Visuals' resolution scale,
    /// upscaler and camera settings through its own setters. No-op when its
    /// settings type or singleton cannot be found.
    /// </summary>
    internal void Reapply()
    {
        if (_settingsType is null)
            return;
        // Deferral is cleared first, otherwise the replayed SetResolutionScale and SetUpscaler
        // calls would be skipped by our own prefixes.
        DeferScaleWrites = false;
        OwnedCamera = null;
        try
        {
            var instance = GetInstance();
            if (instance is null)
                return;
            // These are invoked with no arguments; a setter that takes parameters throws here and
            // the remaining replays are skipped.
            _setResolutionScale?.Invoke(instance, null);
            _setUpscaler?.Invoke(instance, null);
            _setAllCameraSettings?.Invoke(instance, null);
            Log.LogInfo("Big Visuals values reapplied after BigScale released rendering.");
        }
        catch (Exception ex)
        {
            Log.LogWarning("Could not reapply Big Visuals values: " + ex.Message);
        }
    }

    /// <summary>
    /// The singleton is looked up once: the first static field or parameterless property of the
    /// settings type holding a non-null value. A miss is cached too, so later calls return null
    /// without scanning again.
    /// </summary>
    private object? GetInstance()
    {
        if (_instanceResolved)
            return _instance;
        _instanceResolved = true;

        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                                   BindingFlags.Static;
        // GetTypes can throw when a type fails to load; Reapply's catch absorbs that, and the
        // cached miss stands.
        foreach (var t in _settingsType!.Assembly.GetTypes())
        {
            foreach (var field in t.GetFields(flags))
            {
                if (field.FieldType != _settingsType)
                    continue;
                _instance = field.GetValue(null);
                if (_instance is not null)
                    return _instance;
            }
            foreach (var property in t.GetProperties(flags))
            {
                if (property.PropertyType != _settingsType
                    || property.GetIndexParameters().Length != 0)
                    continue;
                _instance = property.GetValue(null);
                if (_instance is not null)
                    return _instance;
            }
        }
        return _instance;
    }

    private static string Describe(MethodInfo? method)
        => method is null ? "missing" : (method.IsStatic ? "static" : "instance");

    // Searches the already-loaded assemblies for Big_Visuals' settings type.
    // Initialize keeps retrying until the assembly has been loaded.
    private static Type? ResolveSettingsType()
    {
        // Only assemblies already loaded are searched; Initialize retries until the companion's
        // assembly appears.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (assembly.GetName().Name == AssemblyName)
            {
                try
                {
                    return assembly.GetType(SettingsTypeName, throwOnError: false);
                }
                catch
                {
                    return null;
                }
            }
        return null;
    }

    /// <summary>
    /// Decline a conflicting wrapper invocation; a declined call does not
    /// execute its original body.
    /// </summary>
    private static bool PrefixSetResolutionScale() => !DeferScaleWrites;

    private static bool PrefixSetUpscaler() => !DeferScaleWrites;

    /// <summary>
    /// Returning false skips the companion's AA setup only for the camera BigScale owns; null
    /// cameras and any other camera run the original.
    /// </summary>
    private static bool PrefixApplyPostProcessAa(Camera camera)
        => camera == null
           || OwnedCamera == null
           || camera.GetInstanceID() != OwnedCamera.GetInstanceID();

    internal void Dispose()
    {
        try
        {
            // Without a recorded Harmony instance nothing was patched, but the deferral state
            // below is still reset.
            if (_harmony is null)
                return;
            if (_setResolutionScale is not null)
                _harmony.Unpatch(_setResolutionScale,
                    AccessTools.Method(typeof(BigVisualsCompatibility),
                        nameof(PrefixSetResolutionScale)));
            if (_setUpscaler is not null)
                _harmony.Unpatch(_setUpscaler,
                    AccessTools.Method(typeof(BigVisualsCompatibility),
                        nameof(PrefixSetUpscaler)));
            if (_applyPostProcessAa is not null)
                _harmony.Unpatch(_applyPostProcessAa,
                    AccessTools.Method(typeof(BigVisualsCompatibility),
                        nameof(PrefixApplyPostProcessAa)));
        }
        catch
        {
            // Plugin unload must remain best-effort even during process teardown.
        }
        Installed = false;
        DeferScaleWrites = false;
        OwnedCamera = null;
    }
}
