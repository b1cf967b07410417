/*
 * Declares the renderer's upscaling states and the HudlessRequirement choices.
 */
namespace BigScale;

using BigScale.Core;

internal enum HudlessRequirement
{
    None,
    Overlay,
    CameraColor,
}

// The renderer's upscaling state.
internal enum RendererState
{
    Disabled,
    Waiting,
    Active,
    Unsupported,
    Faulted,
}
