/*
 * Harmony-patches URP's render-graph post-processing method with a prefix, a postfix and a
 * finalizer, and patches its uber-post method with a postfix. Each hook hands the call to the
 * plugin's current coordinator. Install looks both methods up by name and checks their signatures
 * before patching either one. On any failure it leaves the reason in Status and returns false. The
 * static hooks reach the coordinator through Plugin.Instance and pass an int from the prefix to
 * the postfix and finalizer through Harmony's __state. Removal takes off only this class's
 * patches, one at a time.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using PostProcessPass = UnityEngine.Rendering.Universal.PostProcessPassRenderGraph;

namespace BigScale;

/// <summary>
/// Patches URP's render-graph post-processing entry points so the render coordinator can act before,
/// after and around them. Both target signatures are checked before anything is patched.
/// </summary>
internal sealed class UrpPostProcessHook
{
    private readonly RenderCoordinator _coordinator;
    private readonly Action<string> _log;
    /// <summary>
    /// Assigned only once patching starts, so UnpatchAll and Uninstall do nothing after an install
    /// that failed validation.
    /// </summary>
    private Harmony? _harmony;
    /// <summary>
    /// The resolved methods are kept for UnpatchAll and can be set even when Install returned
    /// false.
    /// </summary>
    private MethodInfo? _target;
    private MethodInfo? _uberPost;

    /// <summary>
    /// Holds the last outcome of Install or Uninstall for display; Install's failures are also sent
    /// to the log.
    /// </summary>
    internal string Status { get; private set; } = "not installed";

    internal UrpPostProcessHook(RenderCoordinator coordinator, Action<string> log)
    {
        _coordinator = coordinator;
        _log = log;
    }

    /// <summary>
    /// True once the chain has been patched.
    /// </summary>
    internal bool Installed { get; private set; }

    internal bool Install(Harmony harmony)
    {
        // Once patching has succeeded, further calls do nothing, so the same hooks are never added
        // twice.
        if (Installed)
        {
            return true;
        }

        // AccessTools.Method also finds non-public methods and returns null when the name is
        // absent.
        _target = AccessTools.Method(typeof(PostProcessPass), "RenderPostProcessingRenderGraph");
        if (_target is null)
        {
            Status = "PostProcessPassRenderGraph.RenderPostProcessingRenderGraph is missing";
            _log(Status);
            return false;
        }

        // A null result means the shape fits; otherwise the text is appended to Status as the
        // reason.
        var shapeError = ValidateOuter(_target);
        if (shapeError is not null)
        {
            Status = "RenderPostProcessingRenderGraph signature differs from the inspected build: " + shapeError;
            _log(Status);
            return false;
        }

        // There is no null check here because ValidateUberPost reports a missing method itself,
        // and any failure returns before anything is patched.
        _uberPost = AccessTools.Method(typeof(PostProcessPass), "RenderUberPost");
        var uberShapeError = ValidateUberPost(_uberPost);
        if (uberShapeError is not null)
        {
            Status = "PostProcessPassRenderGraph.RenderUberPost is unusable: " + uberShapeError;
            _log(Status);
            return false;
        }

        try
        {
            // This is stored before patching so that UnpatchAll in the catch can remove a patch
            // already applied, for example when the first Patch succeeds and the second throws.
            _harmony = harmony;
            harmony.Patch(
                _target,
                prefix: new HarmonyMethod(typeof(UrpPostProcessHook), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(UrpPostProcessHook), nameof(Postfix)),
                finalizer: new HarmonyMethod(typeof(UrpPostProcessHook), nameof(Finalizer)));
            // The null-forgiving operator holds because ValidateUberPost rejected a null method
            // above.
            harmony.Patch(_uberPost!, postfix: new HarmonyMethod(typeof(UrpPostProcessHook), nameof(UberPostPostfix)));
            Installed = true;
            Status = "post-processing hooks installed";
            return true;
        }
        catch (Exception ex)
        {
            UnpatchAll();
            Status = "could not patch the URP post-processing entry points: " + ex.Message;
            _log(Status);
            return false;
        }
    }

    internal void Uninstall()
    {
        if (_harmony is null)
        {
            return;
        }

        UnpatchAll();
        _harmony = null;
        Installed = false;
        Status = "uninstalled";
    }

    private void UnpatchAll()
    {
        if (_harmony is null)
        {
            return;
        }

        // Each patch is removed through its own hook method, so other patches on the same targets
        // stay in place; errors are swallowed so cleanup never throws.
        try
        {
            if (_target is not null)
            {
                _harmony.Unpatch(_target, AccessTools.Method(typeof(UrpPostProcessHook), nameof(Prefix)));
                _harmony.Unpatch(_target, AccessTools.Method(typeof(UrpPostProcessHook), nameof(Postfix)));
                _harmony.Unpatch(_target, AccessTools.Method(typeof(UrpPostProcessHook), nameof(Finalizer)));
            }

            if (_uberPost is not null)
            {
                _harmony.Unpatch(_uberPost, AccessTools.Method(typeof(UrpPostProcessHook), nameof(UberPostPostfix)));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only parameters 0, 1, 2, 5 and 6 of the nine are type-checked. The Prefix still binds the
    /// others by name, so a renamed parameter is not caught here.
    /// </summary>
    private static string? ValidateOuter(MethodInfo? method)
    {
        if (method is null)
        {
            return "the method does not exist in this build";
        }

        if (method.DeclaringType != typeof(PostProcessPass))
        {
            return "it is declared by " + (method.DeclaringType?.FullName ?? "?");
        }

        if (method.ReturnType != typeof(void))
        {
            return "it returns " + method.ReturnType.Name;
        }

        if (method.IsStatic)
        {
            return "it is static";
        }

        var parameters = method.GetParameters();
        if (parameters.Length != 9
            || parameters[0].ParameterType != typeof(RenderGraph)
            || parameters[1].ParameterType != typeof(ContextContainer)
            || parameters[2].ParameterType != typeof(TextureHandle).MakeByRefType()
            || parameters[5].ParameterType != typeof(TextureHandle).MakeByRefType()
            || parameters[6].ParameterType != typeof(bool))
        {
            return $"it takes {parameters.Length} parameters that do not match the inspected vector";
        }

        return null;
    }

    /// <summary>
    /// Unlike ValidateOuter, this checks all eleven parameter types in order and reports the first
    /// mismatch, for example "parameter 2 is X, not UniversalCameraData".
    /// </summary>
    private static string? ValidateUberPost(MethodInfo? method)
    {
        if (method is null)
        {
            return "the method does not exist in this build";
        }

        if (method.DeclaringType != typeof(PostProcessPass))
        {
            return "it is declared by " + (method.DeclaringType?.FullName ?? "?");
        }

        if (method.ReturnType != typeof(void))
        {
            return "it returns " + method.ReturnType.Name;
        }

        if (method.IsStatic)
        {
            return "it is static";
        }

        var parameters = method.GetParameters();
        if (parameters.Length != 11)
        {
            return $"it takes {parameters.Length} parameters, not 11";
        }

        var expected = new[]
        {
            typeof(RenderGraph),
            typeof(ContextContainer),
            typeof(UniversalCameraData),
            typeof(UniversalPostProcessingData),
            typeof(TextureHandle).MakeByRefType(),
            typeof(TextureHandle).MakeByRefType(),
            typeof(TextureHandle).MakeByRefType(),
            typeof(TextureHandle).MakeByRefType(),
            typeof(TextureHandle).MakeByRefType(),
            typeof(bool),
            typeof(bool),
        };

        for (var i = 0; i < expected.Length; i++)
        {
            var actual = parameters[i].ParameterType;
            if (actual != expected[i])
            {
                return $"parameter {i} is {actual.Name}, not {expected[i].Name}";
            }
        }

        return null;
    }

    // ---- hooks ------------------------------------------------------------------------------------

    private static bool Prefix(
        PostProcessPass __instance,
        RenderGraph renderGraph,
        ContextContainer frameData,
        ref TextureHandle activeCameraColorTexture,
        ref TextureHandle lutTexture,
        ref TextureHandle overlayUITexture,
        ref TextureHandle postProcessingTarget,
        bool hasFinalPass,
        bool resolveToDebugScreen,
        bool enableColorEndingIfNeeded,
        ref int __state)
    {
        // Harmony binds these parameters by name. __state is the int handed to Postfix and
        // Finalizer for the same call, and it stays 0 when no coordinator exists.
        var plugin = Plugin.Instance;
        var coordinator = plugin?.Coordinator;
        if (coordinator is null)
        {
            // Returning true lets the original run; on the normal path the coordinator's result
            // decides whether it is skipped.
            return true;
        }

        try
        {
            var run = coordinator.OnPostProcess(
                __instance, renderGraph, frameData,
                ref activeCameraColorTexture, ref lutTexture, ref overlayUITexture, ref postProcessingTarget,
                hasFinalPass, resolveToDebugScreen, enableColorEndingIfNeeded,
                out var state);
            __state = state;
            return run;
        }
        catch (Exception ex)
        {
            // Setting 0 here makes Postfix and Finalizer see the same value as when no coordinator
            // was present. plugin is non-null at this point because the coordinator came from it.
            __state = 0;
            plugin!.LogError("post-processing prefix failed; running the stock path: " + ex);
            return true;
        }
    }

    private static void Postfix(
        PostProcessPass __instance,
        RenderGraph renderGraph,
        ContextContainer frameData,
        ref TextureHandle postProcessingTarget,
        int __state)
    {
        // Harmony runs postfixes even when the prefix skipped the original, but not when the
        // original threw; the finalizer covers that case.
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator is null)
        {
            return;
        }

        try
        {
            coordinator.OnPostProcessReturned(__instance, renderGraph, frameData, ref postProcessingTarget, __state);
        }
        catch (Exception ex)
        {
            coordinator.ReportXrPostFailure(ex);
        }
    }

    private static void Finalizer(int __state)
    {
        // This runs after every call, including ones where the original threw. With a void return
        // any exception still propagates, and the catch keeps this hook from adding one of its
        // own.
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator is null)
        {
            return;
        }

        try
        {
            coordinator.OnPostProcessExited(__state);
        }
        catch
        {
        }
    }

    private static void UberPostPostfix(
        PostProcessPass __instance,
        RenderGraph __0,
        ContextContainer __1,
        UniversalCameraData __2)
    {
        // __0 to __2 bind by position to the first three RenderUberPost parameters, whose types
        // ValidateUberPost checked.
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator is null)
        {
            return;
        }

        try
        {
            coordinator.OnXrUberPostReturned(__instance, __0, __1, __2);
        }
        catch (Exception ex)
        {
            coordinator.ReportXrPostFailure(ex);
        }
    }
}
