/*
 * Holds one renderer draw for the character mask, which the mask pass draws with Material, Submesh
 * and Pass, skipping it when any reference is null.
 */
using UnityEngine;

namespace BigScale;

internal readonly struct CharacterMaskDraw
{
    internal readonly Renderer Renderer;
    /// <summary>
    /// The owner's layer and hierarchy activity, not the renderer's, decide whether the camera
    /// counts it as drawn.
    /// </summary>
    internal readonly GameObject Owner;
    internal readonly Material Material;
    internal readonly int Submesh;
    internal readonly int Pass;

    internal CharacterMaskDraw(
        Renderer renderer,
        GameObject owner,
        Material material,
        int submesh,
        int pass)
    {
        Renderer = renderer;
        Owner = owner;
        Material = material;
        Submesh = submesh;
        Pass = pass;
    }
}
