namespace BigScale.Core;

public readonly struct FrameGenerationCameraInput
{
    public bool Live { get; init; }
    public bool GameCamera { get; init; }
    /// <summary>
    /// The game has an active focused window and is running. Frame generation must be
    /// off whenever this is false, so that it cannot run while the game is minimised or
    /// unfocused.
    /// </summary>
    public bool GameplayActive { get; init; }
    public bool Preview { get; init; }
    public bool SceneView { get; init; }
    public bool BaseCamera { get; init; }
    public int CameraStackCount { get; init; }
    public bool HasTargetTexture { get; init; }
    public bool ResolveToScreen { get; init; }
    public bool LastBaseCamera { get; init; }
    public bool HdrDisplayOutput { get; init; }
    public bool XrEnabled { get; init; }
    public int RenderWidth { get; init; }
    public int RenderHeight { get; init; }
    public int OutputWidth { get; init; }
    public int OutputHeight { get; init; }
}

/// <summary>
/// Decides whether a camera is an eligible candidate for frame generation. The decision is
/// explicit and reasoned rather than an accumulation of boolean tests, so the diagnostics
/// can say why a camera was rejected.
/// </summary>
public static class FrameGenerationCameraPolicy
{
    public static bool Accept(in FrameGenerationCameraInput camera, out string reason)
    {
        reason = "";

        // The checks run in a fixed order and the first failure sets the reason, so a camera
        // failing several checks reports only the earliest one.
        if (!camera.Live)
        {
            reason = "the camera is not live and enabled";
            return false;
        }

        if (!camera.GameCamera)
        {
            reason = "the camera is not a game camera";
            return false;
        }

        if (!camera.GameplayActive)
        {
            reason = "frame generation is suspended outside gameplay";
            return false;
        }

        if (camera.Preview)
        {
            reason = "the camera is a preview camera";
            return false;
        }

        if (camera.SceneView)
        {
            reason = "the camera is the scene view";
            return false;
        }

        if (!camera.BaseCamera)
        {
            reason = "the camera is an overlay camera in a stack";
            return false;
        }

        // A base camera that owns overlays is rejected too, so only a lone base camera with an
        // empty stack passes.
        if (camera.CameraStackCount > 0)
        {
            reason = $"the camera owns a stack of {camera.CameraStackCount} overlay camera(s)";
            return false;
        }

        if (camera.XrEnabled)
        {
            reason = "the camera renders XR views; frame generation stays suspended in VR";
            return false;
        }

        if (camera.HasTargetTexture)
        {
            reason = "the camera renders into its own render texture instead of the screen";
            return false;
        }

        if (!camera.ResolveToScreen)
        {
            reason = "the camera does not resolve its final target to the screen";
            return false;
        }

        if (!camera.LastBaseCamera)
        {
            reason = "another base camera renders after this one";
            return false;
        }

        if (camera.HdrDisplayOutput)
        {
            reason = "the camera presents HDR output to the display";
            return false;
        }

        // Zero or negative extents are rejected here so later stages never divide by, or allocate,
        // an empty size.
        if (camera.RenderWidth <= 0 || camera.RenderHeight <= 0)
        {
            reason = $"the render extent is {camera.RenderWidth}x{camera.RenderHeight}";
            return false;
        }

        if (camera.OutputWidth <= 0 || camera.OutputHeight <= 0)
        {
            reason = $"the output extent is {camera.OutputWidth}x{camera.OutputHeight}";
            return false;
        }

        return true;
    }
}
