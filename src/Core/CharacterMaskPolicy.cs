namespace BigScale.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Which renderers, shaders and passes make up the character mask, kept off the Unity
/// renderers and materials so the rules can be exercised without an Il2Cpp host.
/// </summary>
public static class CharacterMaskPolicy
{
    /// <summary>
    /// The game's player shaders all live under this name, the local nose included; a shader
    /// whose name starts with it is a character shader without any configured extra.
    /// </summary>
    public const string PlayerShaderPrefix = "househouse/Player";

    // URP's forward tags. An untagged pass runs as SRPDefaultUnlit.
    private const string ForwardMode = "UniversalForward";
    private const string ForwardOnlyMode = "UniversalForwardOnly";
    private const string UnlitMode = "SRPDefaultUnlit";

    /// <summary>
    /// Whether the camera would draw the renderer: its layer is in the culling mask, and it is
    /// enabled, active in the hierarchy, not forced off and not shadows-only.
    /// </summary>
    public static bool IsDrawnByCamera(
        int cullingMask,
        int layer,
        bool enabled,
        bool activeInHierarchy,
        bool forceRenderingOff,
        bool shadowsOnly)
    {
        // Unity has 32 layers; a value outside them has no bit in the mask.
        if (layer < 0 || layer > 31)
        {
            return false;
        }

        if ((cullingMask & (1 << layer)) == 0)
        {
            return false;
        }

        return enabled && activeInHierarchy && !forceRenderingOff && !shadowsOnly;
    }

    /// <summary>
    /// Whether the shader is a built-in player shader or contains one of the configured extra
    /// substrings. Both tests ignore case; an extra matches anywhere in the name.
    /// </summary>
    public static bool IsCharacterShader(string? shaderName, IReadOnlyList<string>? extras)
    {
        if (string.IsNullOrEmpty(shaderName))
        {
            return false;
        }

        if (shaderName.StartsWith(PlayerShaderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (extras == null)
        {
            return false;
        }

        foreach (string extra in extras)
        {
            // An empty extra would match every shader, so it is skipped rather than trusted.
            if (!string.IsNullOrEmpty(extra) && shaderName.IndexOf(extra, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The pass to draw the mask with: the first enabled UniversalForward or UniversalForwardOnly
    /// pass, else the first enabled untagged or SRPDefaultUnlit pass, else -1.
    /// </summary>
    /// <param name="modes">The LightMode tag per pass, null where the pass has none.</param>
    /// <param name="enabled">The material's enabled state per pass.</param>
    public static int SelectForwardPass(string[] modes, bool[] enabled)
    {
        // Arrays of different lengths do not describe one shader, so nothing is selected.
        if (modes == null || enabled == null || modes.Length != enabled.Length)
        {
            return -1;
        }

        // A lit forward pass wins over an unlit one wherever it sits, so an unlit outline pass
        // ahead of the lit body never draws the mask.
        var unlit = -1;
        for (var pass = 0; pass < modes.Length; pass++)
        {
            if (!enabled[pass])
            {
                continue;
            }

            string mode = modes[pass];
            if (mode == ForwardMode || mode == ForwardOnlyMode)
            {
                return pass;
            }

            if (unlit < 0 && (mode == null || mode == UnlitMode))
            {
                unlit = pass;
            }
        }

        // Shadow, depth, meta and motion passes never qualify.
        return unlit;
    }
}
