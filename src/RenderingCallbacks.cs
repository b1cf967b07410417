/*
 * Connects a RenderCoordinator to the render loop by telling it when each camera is about to
 * render, has finished rendering, or when a scene unloads. Install puts prefixes on two URP camera
 * methods and subscribes to the pipeline's begin and end camera events and to sceneUnloaded. It
 * then looks for a loaded BigWalkVR assembly; if found, it adds a postfix after the VR pose update
 * and rewrites ReadEye so each eye projection passes through the coordinator. The static patch
 * methods have no instance, so they reach the live coordinator and callbacks through
 * Plugin.Instance. Each hook catches and logs its own exceptions, so one failed path leaves
 * rendering running without it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace BigScale;

/// <summary>
/// Entry points for the camera-preparation work.
///
/// Every available entry point drives the same coordinator, which takes whichever camera state
/// applies for the frame being rendered.
/// </summary>
internal sealed class RenderingCallbacks
{
    private readonly RenderCoordinator _coordinator;
    private readonly Action<string> _log;
    private bool _installed;
    /// <summary>
    /// Guards TryInstallVrOrdering so the BigWalkVR lookup and patching run at most once for this
    /// instance, even if Install is called again after reporting nothing installed.
    /// </summary>
    private bool _vrPatchAttempted;
    private bool _beginEventSubscribed;
    /// <summary>
    /// The delegate fields keep the exact handlers that were added, so Uninstall can remove them.
    /// Each paired flag records whether that add succeeded.
    /// </summary>
    private Action<ScriptableRenderContext, Camera> _beginHandler;
    private bool _endEventSubscribed;
    private Action<ScriptableRenderContext, Camera> _endHandler;
    private bool _sceneSubscribed;
    private Action<Scene> _sceneHandler;

    internal RenderingCallbacks(RenderCoordinator coordinator, Action<string> log)
    {
        _coordinator = coordinator;
        _log = log;
    }

    internal bool Installed { get { return _installed; } }

    internal bool Install(Harmony harmony)
    {
        // A repeated call returns at once, so it never adds a second prefix or a duplicate event
        // handler.
        if (_installed)
        {
            return true;
        }

        // Counts the per-camera entry points that took hold: two prefixes plus two events, so it
        // ranges from 0 to 4. For example, if RenderSingleCamera is missing but everything else
        // works, the count is 3 and Install still succeeds. The scene subscription and the XR
        // extent hook are not counted.
        var patched = 0;
        patched += Patch(harmony, typeof(UniversalRenderPipeline), "RenderCameraStack", nameof(BeforeCameraStack),
            new[] { typeof(ScriptableRenderContext), typeof(Camera), typeof(bool) });
        patched += Patch(harmony, typeof(UniversalRenderPipeline), "RenderSingleCamera", nameof(BeforeRenderCamera),
            new[] { typeof(ScriptableRenderContext), typeof(Camera) });

        // This hook does not affect the result. It reports its success to the coordinator through
        // MarkXrExtentHook.
        PatchXrExtent(harmony);

        try
        {
            _beginHandler = OnBeginCameraRendering;
            RenderPipelineManager.beginCameraRendering += _beginHandler;
            _beginEventSubscribed = true;
            patched++;
        }
        catch (Exception exception)
        {
            _log("could not subscribe to RenderPipelineManager.beginCameraRendering (continuing with the pipeline prefixes): " + exception.Message);
            // Clearing the handler, with the flag still false, keeps Uninstall from trying to
            // remove a subscription that never happened.
            _beginHandler = null;
        }

        try
        {
            _endHandler = OnEndCameraRendering;
            RenderPipelineManager.endCameraRendering += _endHandler;
            _endEventSubscribed = true;
            patched++;
        }
        catch (Exception exception)
        {
            _log("could not subscribe to RenderPipelineManager.endCameraRendering (continuing with the pipeline prefixes): " + exception.Message);
            _endHandler = null;
        }

        // Hooking the scene unload lets the coordinator drop state tied to the unloaded scene
        // (see RenderCoordinator.OnPrimarySceneUnloaded).
        try
        {
            _sceneHandler = OnSceneUnloaded;
            SceneManager.sceneUnloaded += _sceneHandler;
            _sceneSubscribed = true;
        }
        catch (Exception exception)
        {
            _log("could not subscribe to SceneManager.sceneUnloaded: " + exception.Message);
            _sceneHandler = null;
        }

        // Any single entry point is enough to count as installed.
        _installed = patched > 0;
        if (!_installed)
        {
            _log("no per-camera preparation entry point was available; the scene scale cannot be committed before URP creates its camera data.");
        }

        // Runs whether or not the URP hooks succeeded. Its outcome is reported through
        // VrJitterInstalled, not through the return value.
        TryInstallVrOrdering(harmony);
        return _installed;
    }

    /// <summary>
    /// Applies BigScale requests after BigWalkVR's VrRenderer.UpdateCameraBeforeRender, so the
    /// VR pose callback ordering is preserved.
    /// </summary>
    private void TryInstallVrOrdering(Harmony harmony)
    {
        if (_vrPatchAttempted)
        {
            return;
        }

        // The flag is set before the try, so a lookup that fails or throws is not retried on a
        // later call.
        _vrPatchAttempted = true;
        try
        {
            var vrType = ResolveVrType();
            if (vrType == null)
            {
                Unavailable("BigWalkVR.VrRenderer is not in a loaded assembly");
                _log("BigWalkVR.VrRenderer not found in the loaded BigWalkVR assembly; using the pipeline ordering.");
                return;
            }

            var method = AccessTools.Method(vrType, "UpdateCameraBeforeRender");
            if (method == null)
            {
                Unavailable("BigWalkVR.VrRenderer.UpdateCameraBeforeRender is missing");
                _log("BigWalkVR.VrRenderer.UpdateCameraBeforeRender not found; using the pipeline ordering.");
                return;
            }

            var parameters = method.GetParameters();
            // AfterVrCamera binds __0 and __1 by position as ScriptableRenderContext and Camera,
            // so only this exact two-parameter shape is patched.
            if (parameters.Length != 2
                || parameters[0].ParameterType != typeof(ScriptableRenderContext)
                || parameters[1].ParameterType != typeof(Camera))
            {
                // Builds a comma-separated list of parameter type names for the log, such as
                // "System.Int32, UnityEngine.Camera".
                var signature = "";
                foreach (var parameter in parameters)
                {
                    if (signature.Length > 0)
                    {
                        signature += ", ";
                    }
                    signature += parameter.ParameterType.FullName;
                }
                Unavailable("UpdateCameraBeforeRender has an unexpected signature: " + signature);
                _log("BigWalkVR.VrRenderer.UpdateCameraBeforeRender has an unexpected signature (" + signature + "); using the pipeline ordering.");
                return;
            }

            harmony.Patch(method, postfix: new HarmonyMethod(typeof(RenderingCallbacks), nameof(AfterVrCamera)));
            _log("VR pose callback ordering preserved: BigScale requests are applied after VrRenderer.UpdateCameraBeforeRender.");
            // The jitter hook is attempted only after the ordering postfix is in place. Any
            // earlier return leaves the jitter state at "unavailable".
            InstallVrJitter(harmony);
        }
        catch (Exception exception)
        {
            Unavailable("the VR pose callback could not be patched: " + exception.Message);
            _log("could not patch the VR pose callback (continuing without it): " + exception.Message);
        }
    }

    /// <summary>
    /// Updates both the coordinator and the local state, so VrJitterInstalled and the coordinator's
    /// view of the hook agree.
    /// </summary>
    private void Unavailable(string reason)
    {
        _coordinator.MarkVrJitterHook(false, reason);
        _jitterState = "unavailable";
        _jitterReason = reason;
    }

    internal bool VrJitterInstalled { get { return _jitterState == "installed"; } }

    /// <summary>
    /// The reason is empty while installed. Otherwise it holds the last failure, or the default set
    /// below.
    /// </summary>
    internal string VrJitterReason { get { return _jitterState == "installed" ? "" : _jitterReason; } }

    /// <summary>
    /// The state stays "unavailable" with this default reason until InstallVrJitter completes its
    /// Patch call.
    /// </summary>
    private string _jitterState = "unavailable";
    private string _jitterReason = "the VR eye-matrix hook was never installed";

    // The result of the single GL.GetGPUProjectionMatrix call in ReadEye is passed through here,
    // together with the eye index and the camera, so the coordinator can swap in the jittered
    // projection.
    internal static Matrix4x4 ApplyXrProjection(Matrix4x4 gpuProjection, int eye, Camera camera)
    {
        // If there is no coordinator, or it throws, the unchanged GPU projection is returned, so
        // ReadEye still stores a usable matrix.
        try
        {
            var coordinator = Plugin.Instance?.Coordinator;
            return coordinator != null ? coordinator.ApplyXrProjection(gpuProjection, eye, camera) : gpuProjection;
        }
        catch (Exception exception)
        {
            Plugin.Instance?.LogError("VR jitter injection failed: " + exception.Message);
            return gpuProjection;
        }
    }

    private static IEnumerable<CodeInstruction> InjectXrProjection(IEnumerable<CodeInstruction> instructions)
    {
        // The instructions are copied into a list so new instructions can be inserted by index.
        var list = new List<CodeInstruction>(instructions);
        var count = 0;
        var callIndex = -1;
        for (var index = 0; index < list.Count; index++)
        {
            // Skips any instruction whose operand is not a method named GetGPUProjectionMatrix.
            // Among the matches, only calls declared on UnityEngine.GL are counted.
            if (list[index].operand is not MethodInfo method || method.Name != "GetGPUProjectionMatrix")
            {
                continue;
            }
            if (method.DeclaringType?.FullName == "UnityEngine.GL")
            {
                count++;
                callIndex = index;
            }
        }
        // Zero matches, or more than one, throws. The exception leaves harmony.Patch and is caught
        // in InstallVrJitter, which marks jitter unavailable, so ReadEye is never left partly
        // rewritten.
        if (count != 1)
        {
            throw new InvalidOperationException($"ReadEye contains {count} GPU projection calls, expected exactly one");
        }

        var apply = AccessTools.Method(typeof(RenderingCallbacks), nameof(ApplyXrProjection));
        // The unchanged GPU projection is already on the stack after the GL call; loading argument
        // 1 (eye index) and argument 2 (camera) of the instance method ReadEye, then calling
        // ApplyXrProjection, replaces it with the returned matrix before the original code stores
        // it. This relies on ReadEye being an instance method, so argument 0 is the stereo state
        // and the int eye and camera follow in the order the signature check in InstallVrJitter
        // requires.
        list.Insert(callIndex + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1));
        // For example, with the GL call at index 10, the instructions go in at 11, 12 and 13, and
        // the original next instruction moves to 14, so it consumes the substituted matrix.
        list.Insert(callIndex + 2, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_2));
        list.Insert(callIndex + 3, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, apply));
        return list;
    }

    /// <summary>
    /// A Harmony postfix. It is skipped when ReadEye returned false. The ___eyeMatrices parameter
    /// receives the instance field eyeMatrices, which the coordinator checks against the projection
    /// it supplied.
    /// </summary>
    private static void AfterReadEyeVerify(int __0, Camera __1, bool __result, float[] ___eyeMatrices)
    {
        if (!__result)
        {
            return;
        }
        try
        {
            var coordinator = Plugin.Instance?.Coordinator;
            coordinator?.VerifyXrEyeMatrices(__0, __1, ___eyeMatrices);
        }
        catch (Exception exception)
        {
            Plugin.Instance?.LogError("XR projection verification failed: " + exception.Message);
        }
    }

    private void InstallVrJitter(Harmony harmony)
    {
        try
        {
            Type stereo = null;
            // Examines only the first assembly named BigWalkVR and stops there, whether or not the
            // type is present, just as ResolveVrType does.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!string.Equals(assembly.GetName().Name, "BigWalkVR", StringComparison.Ordinal))
                {
                    continue;
                }
                try { stereo = assembly.GetType("BigWalkVR.VrStereoShaderState", false); }
                catch { stereo = null; }
                break;
            }
            if (stereo == null)
            {
                Unavailable("BigWalkVR.VrStereoShaderState is missing");
                _log("VR jitter injection unavailable (BigWalkVR.VrStereoShaderState not found); VR super resolution stays off rather than running without a jittered history.");
                return;
            }
            var readEye = AccessTools.Method(stereo, "ReadEye");
            if (readEye == null)
            {
                Unavailable("VrStereoShaderState.ReadEye is missing");
                _log("VR jitter injection unavailable (VrStereoShaderState.ReadEye not found); VR super resolution stays off rather than running without a jittered history.");
                return;
            }
            // The transpiler's Ldarg_1 and Ldarg_2 and the postfix's __0, __1 and __result all
            // depend on this exact shape: int, Camera, ref Matrix4x4, ref Vector3, returning bool.
            var expected = new[] { typeof(int), typeof(Camera), typeof(Matrix4x4).MakeByRefType(), typeof(Vector3).MakeByRefType() };
            var parameters = readEye.GetParameters();
            var signatureMatches = parameters.Length == expected.Length;
            for (var index = 0; signatureMatches && index < expected.Length; index++)
            {
                signatureMatches = parameters[index].ParameterType == expected[index];
            }
            // The return type is checked separately because the postfix reads __result as bool.
            signatureMatches &= readEye.ReturnType == typeof(bool);
            if (!signatureMatches)
            {
                var signature = "";
                foreach (var parameter in parameters)
                {
                    if (signature.Length > 0)
                    {
                        signature += ", ";
                    }
                    signature += parameter.ParameterType.FullName;
                }
                Unavailable("ReadEye has an unexpected signature: " + signature);
                _log("VR jitter injection unavailable (VrStereoShaderState.ReadEye has an unexpected signature (" + signature + ")); VR super resolution stays off rather than running without a jittered history.");
                return;
            }
            // The transpiler and the verifying postfix are applied in one Patch call.
            harmony.Patch(
                readEye,
                transpiler: new HarmonyMethod(typeof(RenderingCallbacks), nameof(InjectXrProjection)),
                postfix: new HarmonyMethod(typeof(RenderingCallbacks), nameof(AfterReadEyeVerify)));
            // Marked as installed only after Patch returns, so a transpiler exception never
            // reaches this line.
            _coordinator.MarkVrJitterHook(true, "");
            _jitterState = "installed";
            _log("VR jitter injection installed on BigWalkVR.VrStereoShaderState.ReadEye (source projection).");
        }
        catch (Exception exception)
        {
            // The exception message becomes the reason reported through VrJitterReason.
            Unavailable(exception.Message);
            _log("VR jitter injection unavailable (" + exception.Message + "); VR super resolution stays off rather than running without a jittered history.");
        }
    }

    /// <summary>
    /// Hooks the universal pipeline's UpdateCameraData to observe the XR render extent.
    /// </summary>
    private void PatchXrExtent(Harmony harmony)
    {
        try
        {
            var updateCameraData = AccessTools.Method(typeof(UniversalRenderPipeline), "UpdateCameraData");
            if (updateCameraData == null)
            {
                _log("XR render extent hook unavailable: UniversalRenderPipeline.UpdateCameraData is missing in this build; super resolution stays off in VR.");
                return;
            }
            var parameters = updateCameraData.GetParameters();
            // Only the first parameter's type is checked, because the postfix reads just __0 as
            // UniversalCameraData. The second parameter's type is not checked.
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(UniversalCameraData))
            {
                _log($"XR render extent hook unavailable: UpdateCameraData has {parameters.Length} parameter(s) " +
                    "and an unexpected first parameter; super resolution stays off in VR.");
                return;
            }
            harmony.Patch(updateCameraData, postfix: new HarmonyMethod(typeof(RenderingCallbacks), nameof(AfterUpdateCameraData)));
            // The coordinator is told only about success. Each failure path logs and returns
            // without calling MarkXrExtentHook.
            _coordinator.MarkXrExtentHook(true);
            _log("XR render extent hook installed on UniversalRenderPipeline.UpdateCameraData.");
        }
        catch (Exception exception)
        {
            _log("XR render extent hook unavailable: " + exception.Message + "; super resolution stays off in VR.");
        }
    }

    /// <summary>
    /// A Harmony postfix, so it runs after URP has filled the camera data. The static context
    /// reaches the coordinator through Plugin.Instance.
    /// </summary>
    private static void AfterUpdateCameraData(UniversalCameraData __0)
    {
        RenderCoordinator coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
        {
            return;
        }
        try
        {
            coordinator.OnXrCameraData(__0);
        }
        catch (Exception exception)
        {
            Plugin.Instance.LogError("XR render extent handler failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Returns null when no BigWalkVR assembly is loaded, when the type is absent, or when GetType
    /// throws. Only the first matching assembly is examined.
    /// </summary>
    private static Type ResolveVrType()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!string.Equals(assembly.GetName().Name, "BigWalkVR", StringComparison.Ordinal))
            {
                continue;
            }
            try { return assembly.GetType("BigWalkVR.VrRenderer", false); }
            catch { return null; }
        }
        return null;
    }

    private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // Goes through the same Prepare path as the pipeline prefixes. The source label tells the
        // coordinator which entry point fired.
        Prepare(camera, "beginCameraRendering");
    }

    private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
    {
        // Passes straight to the coordinator with the render context. Unlike Prepare, it has no
        // null-camera check.
        _coordinator.OnEndCameraRendering(context, camera);
    }

    private void OnSceneUnloaded(Scene scene)
    {
        try
        {
            // The handle is passed so the coordinator can match it against the scene it treats as
            // primary.
            _coordinator.OnPrimarySceneUnloaded(scene.handle);
        }
        catch (Exception exception)
        {
            _log("scene-unloaded handling failed: " + exception.Message);
        }
    }

    /// <summary>
    /// A Harmony prefix that returns void, so the original RenderCameraStack always runs after it.
    /// Parameters bind by position as __0, __1 and __2.
    /// </summary>
    private static void BeforeCameraStack(ScriptableRenderContext __0, Camera __1, bool __2)
    {
        var callbacks = Plugin.Instance?.Callbacks;
        if (callbacks == null)
        {
            return;
        }
        try
        {
            callbacks.Prepare(__1, "URP camera stack");
        }
        catch (Exception exception)
        {
            Plugin.Instance.LogError("per-camera preparation failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Same pattern as BeforeCameraStack, with its own source label.
    /// </summary>
    private static void BeforeRenderCamera(ScriptableRenderContext __0, Camera __1)
    {
        var callbacks = Plugin.Instance?.Callbacks;
        if (callbacks == null)
        {
            return;
        }
        try
        {
            callbacks.Prepare(__1, "URP standalone camera entry");
        }
        catch (Exception exception)
        {
            Plugin.Instance.LogError("per-camera preparation failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs after VrRenderer.UpdateCameraBeforeRender.
    /// </summary>
    private static void AfterVrCamera(ScriptableRenderContext __0, Camera __1)
    {
        // Callbacks is null until the plugin has set it, and then the hook does nothing.
        var callbacks = Plugin.Instance?.Callbacks;
        if (callbacks == null)
        {
            return;
        }
        try
        {
            // Camera preparation comes first, and the VR-rendered notification second. Both run
            // after VrRenderer has updated the camera pose.
            callbacks.Prepare(__1, "after VrRenderer.UpdateCameraBeforeRender");
            Plugin.Instance.Coordinator?.OnVrCameraRendered(__0, __1);
        }
        catch (Exception exception)
        {
            Plugin.Instance.LogError("VR ordering handler failed: " + exception.Message);
        }
    }

    internal void Prepare(Camera camera, string source)
    {
        // A null camera is ignored, so no entry point can pass one to the coordinator.
        if (camera == null)
        {
            return;
        }
        _coordinator.OnCameraBoundary(camera, source);
    }

    internal void Uninstall(Harmony harmony)
    {
        // When Install reported nothing, this returns without touching any subscription.
        if (!_installed)
        {
            return;
        }
        try
        {
            // Each removal also requires a stored handler, so a failed subscribe is never removed.
            if (_beginEventSubscribed && _beginHandler != null)
            {
                RenderPipelineManager.beginCameraRendering -= _beginHandler;
                _beginEventSubscribed = false;
            }
            if (_endEventSubscribed && _endHandler != null)
            {
                RenderPipelineManager.endCameraRendering -= _endHandler;
                _endEventSubscribed = false;
            }
            if (_sceneSubscribed && _sceneHandler != null)
            {
                SceneManager.sceneUnloaded -= _sceneHandler;
                _sceneSubscribed = false;
            }
        }
        catch
        {
            // The subscription may already have been released during runtime teardown.
        }

        try
        {
            // Methods are looked up with the same signatures used in Install. Unpatch then removes
            // only this class's prefix from each one, leaving any other patches on it.
            var cameraStack = AccessTools.Method(typeof(UniversalRenderPipeline), "RenderCameraStack",
                new[] { typeof(ScriptableRenderContext), typeof(Camera), typeof(bool) });
            if (cameraStack != null)
            {
                harmony.Unpatch(cameraStack, AccessTools.Method(typeof(RenderingCallbacks), nameof(BeforeCameraStack)));
            }

            var single = AccessTools.Method(typeof(UniversalRenderPipeline), "RenderSingleCamera",
                new[] { typeof(ScriptableRenderContext), typeof(Camera) });
            if (single != null)
            {
                harmony.Unpatch(single, AccessTools.Method(typeof(RenderingCallbacks), nameof(BeforeRenderCamera)));
            }
        }
        catch
        {
            // Patch removal is best-effort during runtime teardown.
        }
        // Cleared even if removal threw, so a later Install starts a fresh attempt.
        _installed = false;
    }

    /// <summary>
    /// Returns 1 or 0 so Install can add up the entry points that took hold. Failures are logged,
    /// not thrown.
    /// </summary>
    private int Patch(Harmony harmony, Type type, string method, string prefix, Type[] signature)
    {
        try
        {
            // Matching by exact parameter types keeps an overload with a different signature from
            // being patched.
            var original = AccessTools.Method(type, method, signature);
            if (original == null)
            {
                _log(type.Name + "." + method + ": not found in this build; another per-camera entry point covers it.");
                return 0;
            }
            // The prefix is given by name and resolved as a method on RenderingCallbacks.
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(RenderingCallbacks), prefix));
            return 1;
        }
        catch (Exception exception)
        {
            _log(type.Name + "." + method + ": could not be patched (" + exception.GetType().Name +
                "); another per-camera entry point covers it.");
            return 0;
        }
    }
}
