/*
 * Patches four URP render-graph recording methods with Harmony postfixes that pass the graph, the
 * frame context and chosen texture handles to the render coordinator after each method has
 * recorded its passes. Install resolves every target by name and checks its exact parameter list,
 * and patches nothing unless all four resolve and match. Uninstall removes whatever was patched.
 * The postfixes are static and reach the coordinator through Plugin.Instance, so they do nothing
 * until one exists. Each postfix catches and logs its own exceptions, so a failure never escapes
 * into URP's recording.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace BigScale;

/// <summary>
/// Observes URP's uber post, post-processing, final pass and final blit through Harmony
/// postfixes and forwards their texture handles to the coordinator.
/// </summary>
internal sealed class UrpFinalPassHook
{
    /// <summary>
    /// Reflection reports ref parameters as by-reference types (TextureHandle&amp;), so the
    /// signature checks compare against this type and not typeof(TextureHandle).
    /// </summary>
    private static readonly System.Type RefTexture = typeof(TextureHandle).MakeByRefType();

    private readonly RenderCoordinator _coordinator;
    private readonly System.Action<string> _log;
    /// <summary>
    /// Kept from Install so Uninstall can unpatch. It stays null until Install gets past the
    /// Installed check, and Uninstall returns early while it is null.
    /// </summary>
    private Harmony _harmony;
    /// <summary>
    /// A target is added only after its Patch call returns, so Uninstall after a failed install
    /// touches only the targets that were actually patched.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Reflection.MethodInfo> _patched = new();

    internal bool Installed { get; private set; }

    internal string Status { get; private set; } = "not installed";

    internal UrpFinalPassHook(RenderCoordinator coordinator, System.Action<string> log)
    {
        _coordinator = coordinator;
        _log = log;
    }

    /// <summary>
    /// Patches the URP transfer methods after checking that their signatures are the
    /// expected ones.
    /// </summary>
    internal bool Install(Harmony harmony)
    {
        // Repeated calls succeed without patching a second time.
        if (Installed)
        {
            return true;
        }
        _harmony = harmony;

        var postProcessPass = typeof(PostProcessPassRenderGraph);
        var uber = AccessTools.Method(postProcessPass, "RenderUberPost");
        var postExit = AccessTools.Method(postProcessPass, "RenderPostProcessingRenderGraph");
        var finalPass = AccessTools.Method(postProcessPass, "RenderFinalPassRenderGraph");
        // FinalBlitPass is looked up by its full name in the assembly that holds
        // PostProcessPassRenderGraph. If the type is missing, finalBlit stays null and the check
        // below fails.
        var finalBlitType = postProcessPass.Assembly.GetType("UnityEngine.Rendering.Universal.Internal.FinalBlitPass");
        var finalBlit = finalBlitType == null ? null : AccessTools.Method(finalBlitType, "Render");

        if (uber == null || postExit == null || finalPass == null || finalBlit == null)
        {
            Status = "URP transfer methods are missing " +
                     $"(UberPost={uber != null} PostExit={postExit != null} " +
                     $"FinalPassGraph={finalPass != null} FinalBlit={finalBlit != null})";
            _log(Status);
            return false;
        }

        // Each check pins the exact parameter list because the postfixes pick parameters by
        // position (__0, __4 and so on), and a shifted list would hand them the wrong values.
        if (!Matches(uber, typeof(RenderGraph), typeof(ContextContainer), typeof(UniversalCameraData),
                typeof(UniversalPostProcessingData), RefTexture, RefTexture, RefTexture, RefTexture, RefTexture,
                typeof(bool), typeof(bool)))
        {
            return Reject("RenderUberPost");
        }
        if (!Matches(postExit, typeof(RenderGraph), typeof(ContextContainer), RefTexture, RefTexture,
                RefTexture, RefTexture, typeof(bool), typeof(bool), typeof(bool)))
        {
            return Reject("RenderPostProcessingRenderGraph");
        }
        if (!Matches(finalPass, typeof(RenderGraph), typeof(ContextContainer), RefTexture, RefTexture,
                RefTexture, typeof(bool)))
        {
            return Reject("RenderFinalPassRenderGraph");
        }
        // Two shapes of FinalBlitPass.Render are accepted: with and without a trailing bool.
        if (!Matches(finalBlit, typeof(RenderGraph), typeof(ContextContainer), typeof(UniversalCameraData),
                RefTexture, RefTexture, typeof(TextureHandle), typeof(bool)) &&
            !Matches(finalBlit, typeof(RenderGraph), typeof(ContextContainer), typeof(UniversalCameraData),
                RefTexture, RefTexture, typeof(TextureHandle)))
        {
            return Reject("FinalBlitPass.Render");
        }

        try
        {
            Patch(harmony, uber, nameof(AfterUberPost));
            Patch(harmony, postExit, nameof(AfterPostProcessing));
            Patch(harmony, finalPass, nameof(AfterFinalPassGraph));
            Patch(harmony, finalBlit, nameof(AfterFinalBlit));
            Installed = true;
            Status = "URP transfer observation installed";
            _log(Status);
            return true;
        }
        catch (System.Exception error)
        {
            var message = "could not observe the URP transfer: " + error.Message;
            // Uninstall runs before Status is assigned, so this message replaces the "uninstalled"
            // status that Uninstall sets.
            Uninstall();
            Status = message;
            _log(Status);
            return false;
        }
    }

    private bool Reject(string methodName)
    {
        Status = "URP transfer signature mismatch: " + methodName;
        _log(Status);
        return false;
    }

    private static bool Matches(System.Reflection.MethodInfo method, params System.Type[] parameters)
    {
        // Requires an instance method that returns void and whose parameter types equal the given
        // ones in order and count. A null method fails.
        return method != null && !method.IsStatic && method.ReturnType == typeof(void) &&
               method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameters);
    }

    private void Patch(Harmony harmony, System.Reflection.MethodInfo target, string postfix)
    {
        harmony.Patch(
            target,
            postfix: new HarmonyMethod(typeof(UrpFinalPassHook), postfix));
        _patched.Add(target);
    }

    internal void Uninstall()
    {
        if (_harmony == null)
        {
            return;
        }
        try
        {
            foreach (var target in _patched)
            {
                // Every recorded target is unpatched against all four postfixes, because _patched
                // does not remember which postfix went with which target.
                foreach (var postfix in new[]
                {
                    nameof(AfterUberPost),
                    nameof(AfterPostProcessing),
                    nameof(AfterFinalPassGraph),
                    nameof(AfterFinalBlit),
                })
                {
                    var patch = AccessTools.Method(typeof(UrpFinalPassHook), postfix);
                    if (patch != null)
                    {
                        _harmony.Unpatch(target, patch);
                    }
                }
            }
        }
        catch
        {
        }
        // The list and flags are reset even when an unpatch throws.
        _patched.Clear();
        Installed = false;
        Status = "uninstalled";
    }

    /// <summary>
    /// After the uber post pass is recorded; forwards its texture handles.
    /// </summary>
    private static void AfterUberPost(
        RenderGraph __0,
        ContextContainer __1,
        ref TextureHandle __4,
        ref TextureHandle __5)
    {
        // Harmony binds __N to the patched method's Nth parameter, so __4 and __5 are the first
        // two TextureHandle refs of RenderUberPost.
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
        {
            return;
        }
        try
        {
            coordinator.OnUrpUberPost(__0, __1, __4, __5);
        }
        catch (System.Exception error)
        {
            // Caught here so an exception from the coordinator does not propagate into URP's
            // render-graph recording.
            Plugin.Instance.LogError("uber post observation failed: " + error.Message);
        }
    }

    /// <summary>
    /// After post-processing is recorded.
    /// </summary>
    private static void AfterPostProcessing(RenderGraph __0, ContextContainer __1)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
        {
            return;
        }
        try
        {
            // Only the graph and context are forwarded. None of this method's texture handles are
            // passed on.
            coordinator.OnUrpPostExit(__0, __1);
        }
        catch (System.Exception error)
        {
            Plugin.Instance.LogError("post exit observation failed: " + error.Message);
        }
    }

    /// <summary>
    /// After the final pass is recorded; forwards its texture handles.
    /// </summary>
    private static void AfterFinalPassGraph(
        RenderGraph __0,
        ContextContainer __1,
        ref TextureHandle __2,
        ref TextureHandle __4)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
        {
            return;
        }
        try
        {
            // __2 and __4 are the first and third TextureHandle refs of
            // RenderFinalPassRenderGraph. The second ref is not forwarded.
            coordinator.OnUrpFinalPostGraph(__0, __1, __2, __4);
        }
        catch (System.Exception error)
        {
            Plugin.Instance.LogError("final pass observation failed: " + error.Message);
        }
    }

    /// <summary>
    /// After the final blit is recorded; forwards the source and destination handles.
    /// </summary>
    private static void AfterFinalBlit(
        RenderGraph __0,
        ContextContainer __1,
        ref TextureHandle __3,
        ref TextureHandle __4)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
        {
            return;
        }
        try
        {
            // __3 and __4 are the two TextureHandle refs of Render. The by-value handle after them
            // is not forwarded.
            coordinator.OnUrpFinalBlit(__0, __1, __3, __4);
        }
        catch (System.Exception error)
        {
            Plugin.Instance.LogError("final blit observation failed: " + error.Message);
        }
    }
}
