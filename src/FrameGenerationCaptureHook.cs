/*
 * Patches URP through Harmony so a frame-generation coordinator can capture each frame: it
 * brackets render-graph recording with begin, end and abort calls, adds its inputs to the
 * pass-input summary, and grabs the color buffer just before the screen-space UI overlay draws.
 * Install resolves three URP methods by reflection and checks their shapes before patching
 * anything; a mismatch sets Status, logs it and returns false. The static patch methods look up
 * Plugin.Instance's coordinator on every call and do nothing when it is null. The render-graph
 * prefix hands an int state to the finalizer, so reconstruction inputs are ended only when the
 * prefix got far enough to need it.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace BigScale;

/// <summary>
/// Patches URP's render-graph recording, its pass-input summary and the screen-space UI overlay pass so
/// the frame-generation coordinator can capture each frame's source textures.
/// </summary>
internal sealed class FrameGenerationCaptureHook
{
    private readonly FrameGenerationCoordinator _coordinator;
    private readonly Action<string> _log;
    /// <summary>
    /// Assigned just before patching starts, so Uninstall can still remove any patches applied
    /// before a later Patch call threw.
    /// </summary>
    private Harmony? _harmony;
    /// <summary>
    /// The resolved targets are kept so Uninstall unpatches exactly the methods Install patched.
    /// </summary>
    private MethodInfo? _onRecordRenderGraph;
    private MethodInfo? _getRenderPassInputs;
    private MethodInfo? _renderOverlay;

    internal FrameGenerationCaptureHook(FrameGenerationCoordinator coordinator, Action<string> log)
    {
        _coordinator = coordinator;
        _log = log;
    }

    internal bool Installed { get; private set; }

    internal string Status { get; private set; } = "not installed";

    internal bool Install(Harmony harmony)
    {
        // Repeated calls are no-ops once patching succeeded; a failed attempt may be retried.
        if (Installed)
            return true;

        _onRecordRenderGraph = AccessTools.Method(typeof(UniversalRenderer), "OnRecordRenderGraph",
            new[] { typeof(RenderGraph), typeof(ScriptableRenderContext) });
        if (_onRecordRenderGraph == null)
        {
            Status = "UniversalRenderer.OnRecordRenderGraph(RenderGraph, ScriptableRenderContext) is missing";
            _log(Status);
            return false;
        }

        _getRenderPassInputs = AccessTools.Method(typeof(UniversalRenderer), "GetRenderPassInputs");
        // The parameter count is the only shape check for this target, since the postfix touches
        // only its result.
        if (_getRenderPassInputs == null || _getRenderPassInputs.GetParameters().Length != 6)
        {
            Status = "UniversalRenderer.GetRenderPassInputs does not match the inspected build";
            _log(Status);
            return false;
        }

        // The ref parameters must be looked up as by-ref types; a plain TextureHandle array would
        // not match the ref overload.
        var refTexture = typeof(TextureHandle).MakeByRefType();
        var overlayParameters = new[] { typeof(RenderGraph), typeof(ContextContainer), refTexture, refTexture };
        var renderOverlay = AccessTools.Method(typeof(DrawScreenSpaceUIPass), "RenderOverlay", overlayParameters);
        // The pattern binds the non-null failure reason; null means the overload passed every
        // check.
        if (ValidateOverlay(renderOverlay, overlayParameters) is { } why)
        {
            Status = "DrawScreenSpaceUIPass.RenderOverlay(RenderGraph, ContextContainer, ref TextureHandle, " +
                "ref TextureHandle) is unusable: " + why;
            _log(Status);
            return false;
        }

        // Stored before patching so a partial failure below still leaves Uninstall able to remove
        // this prefix.
        _renderOverlay = renderOverlay;
        try
        {
            _harmony = harmony;
            harmony.Patch(_onRecordRenderGraph,
                prefix: new HarmonyMethod(typeof(FrameGenerationCaptureHook), nameof(RenderGraphPrefix)),
                postfix: new HarmonyMethod(typeof(FrameGenerationCaptureHook), nameof(RenderGraphPostfix)),
                finalizer: new HarmonyMethod(typeof(FrameGenerationCaptureHook), nameof(RenderGraphFinalizer)));
            harmony.Patch(_getRenderPassInputs, postfix: new HarmonyMethod(typeof(FrameGenerationCaptureHook), nameof(InputsPostfix)));
            harmony.Patch(renderOverlay,
                prefix: new HarmonyMethod(typeof(FrameGenerationCaptureHook), nameof(OverlayPrefix)));
            Installed = true;
            Status = "frame-generation capture hooks installed";
            _log("frame-generation capture hooks installed; overlay prefix on the " +
                (renderOverlay!.IsStatic ? "static" : "instance") + " overload " +
                Describe(renderOverlay) + "; render-graph prefix on " + Describe(_onRecordRenderGraph) + ".");
            return true;
        }
        catch (Exception e)
        {
            Status = "could not patch the URP frame-generation entry points: " + e.Message;
            _log(Status);
            return false;
        }
    }

    internal void Uninstall()
    {
        if (_harmony == null)
            return;
        // Unpatch failures are swallowed so the hook always ends in the uninstalled state.
        try
        {
            if (_onRecordRenderGraph != null)
            {
                _harmony.Unpatch(_onRecordRenderGraph, AccessTools.Method(typeof(FrameGenerationCaptureHook), nameof(RenderGraphPrefix)));
                _harmony.Unpatch(_onRecordRenderGraph, AccessTools.Method(typeof(FrameGenerationCaptureHook), nameof(RenderGraphPostfix)));
                _harmony.Unpatch(_onRecordRenderGraph, AccessTools.Method(typeof(FrameGenerationCaptureHook), nameof(RenderGraphFinalizer)));
            }
            if (_getRenderPassInputs != null)
                _harmony.Unpatch(_getRenderPassInputs, AccessTools.Method(typeof(FrameGenerationCaptureHook), nameof(InputsPostfix)));
            if (_renderOverlay != null)
                _harmony.Unpatch(_renderOverlay, AccessTools.Method(typeof(FrameGenerationCaptureHook), nameof(OverlayPrefix)));
        }
        catch
        {
        }

        _harmony = null;
        Installed = false;
        Status = "uninstalled";
    }

    /// <summary>
    /// Returns the reason <paramref name="method"/> can't be patched, null when it can.
    /// </summary>
    private static string? ValidateOverlay(MethodInfo? method, Type[] expected)
    {
        if (method == null)
            return "the method does not exist in this build";
        // AccessTools can find a method on a base type, so one declared anywhere but
        // DrawScreenSpaceUIPass is rejected.
        if (method.DeclaringType != typeof(DrawScreenSpaceUIPass))
            return "it is declared by " + (method.DeclaringType?.FullName ?? "?");
        if (method.ReturnType != typeof(void))
            return "it returns " + method.ReturnType.Name;
        var actual = method.GetParameters();
        if (actual.Length != expected.Length)
            return $"it takes {actual.Length} parameters, not {expected.Length}";
        for (var i = 0; i < expected.Length; i++)
        {
            var type = actual[i].ParameterType;
            if (type != expected[i])
                return $"parameter {i} is {type.Name}, not {expected[i].Name}";
            // Parameters 2 and 3 are the color and depth style texture handles that must arrive by
            // reference.
            if (i >= 2 && !type.IsByRef)
                return $"parameter {i} is not passed by reference";
        }
        return null;
    }

    /// <summary>
    /// Produces text like "Type.Method(ParamType paramName, ...)" for the install log, or
    /// "&lt;null&gt;" when no method was found.
    /// </summary>
    private static string Describe(MethodInfo? method)
    {
        if (method == null)
            return "<null>";
        var parameters = method.GetParameters();
        var names = new string[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            names[i] = parameters[i].ParameterType.Name + " " + parameters[i].Name;
        return (method.DeclaringType?.Name ?? "?") + "." + method.Name + "(" + string.Join(", ", names) + ")";
    }

    /// <summary>
    /// Runs before URP records the frame's render graph: begins the reconstruction inputs and the
    /// frame-generation capture.
    /// </summary>
    private static void RenderGraphPrefix(UniversalRenderer __instance, ref int __state)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
            return;
        try
        {
            // 2 = begun, 1 = release still needed, 0 = nothing to release.
            __state = coordinator.BeginXrReconstructionInputs(__instance) ? 2 : 1;
        }
        catch (Exception e)
        {
            // A throwing Begin still counts as needing release, so the finalizer calls
            // EndXrReconstructionInputs(false).
            __state = 1;
            coordinator.ReportXrInputFailure(e);
        }

        var frameGeneration = coordinator.FrameGeneration;
        try
        {
            frameGeneration.CaptureBegin(__instance);
        }
        catch (Exception e)
        {
            // The capture is aborted on failure so a half-begun capture is not carried into the
            // postfix or overlay prefix.
            frameGeneration.CaptureAbort();
            frameGeneration.ReportCaptureFailure("frame-generation capture prefix failed: " + e);
        }
    }

    /// <summary>Runs at the end of URP's render-graph recording.</summary>
    private static void RenderGraphPostfix(UniversalRenderer __instance, RenderGraph renderGraph)
    {
        var frameGeneration = Plugin.Instance?.Coordinator?.FrameGeneration;
        if (frameGeneration == null)
            return;
        try
        {
            // Harmony skips postfixes when the original throws, so this runs only after recording
            // finished normally.
            frameGeneration.CaptureEnd(__instance, renderGraph);
        }
        catch (Exception e)
        {
            frameGeneration.CaptureAbort();
            frameGeneration.ReportCaptureFailure("frame-generation capture postfix failed: " + e);
        }
    }

    /// <summary>
    /// Runs after URP's graph recording returned or threw: aborts any unfinished capture and ends the
    /// reconstruction inputs begun by <see cref="RenderGraphPrefix"/>.
    /// </summary>
    private static void RenderGraphFinalizer(int __state)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
            return;
        // CaptureAbort is called unconditionally to cover a throwing recording whose postfix never
        // ran. Then state 2 (Begin returned true) ends with true, state 1 (false or threw) ends
        // with false, and 0, left when the prefix saw no coordinator, skips the call.
        coordinator.FrameGeneration.CaptureAbort();
        if (__state != 0)
            coordinator.EndXrReconstructionInputs(__state == 2);
    }

    /// <summary>Captures the color buffer before the screen-space UI overlay is drawn.</summary>
    private static void OverlayPrefix(RenderGraph renderGraph, ContextContainer frameData,
        ref TextureHandle colorBuffer)
    {
        var frameGeneration = Plugin.Instance?.Coordinator?.FrameGeneration;
        if (frameGeneration == null)
            return;
        try
        {
            // The handle is only read here; it is declared ref just to match the patched
            // overload's signature.
            frameGeneration.CaptureBeforeUi(renderGraph, frameData, colorBuffer);
        }
        catch (Exception e)
        {
            frameGeneration.ReportCaptureFailure("pre-overlay frame-generation capture failed: " + e);
        }
    }

    /// <summary>
    /// Adds the reconstruction and frame-generation inputs to the pass-input summary URP just built.
    /// </summary>
    private static void InputsPostfix(ref UniversalRenderer.RenderPassInputSummary __result)
    {
        var coordinator = Plugin.Instance?.Coordinator;
        if (coordinator == null)
            return;
        try
        {
            // The two requests sit in separate try blocks so a failing reconstruction request
            // still lets frame generation add its inputs.
            coordinator.RequestXrReconstructionInputs(ref __result);
        }
        catch (Exception e)
        {
            coordinator.ReportXrInputFailure(e);
        }

        var frameGeneration = coordinator.FrameGeneration;
        try
        {
            frameGeneration.RequestCaptureInputs(ref __result);
        }
        catch (Exception e)
        {
            // A failed input request aborts the capture, since the frame would lack the textures
            // it needs.
            frameGeneration.CaptureAbort();
            frameGeneration.ReportCaptureFailure("frame-generation input request failed: " + e);
        }
    }
}
