namespace BigScale;

using BigScale.Core;

internal enum HudlessRequirement
{
    /// <summary>
    /// Names the surface a hudless input has to come from.
    /// </summary>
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
