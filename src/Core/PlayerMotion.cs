namespace BigScale.Core;

/// <summary>
/// Classification of a character renderer for the no-residual motion path. Only visible,
/// opaque mesh or skinned renderers qualify; transparency is judged before any action.
/// </summary>
public readonly struct PlayerRendererMotion
{
    /// <summary>The renderer is a mesh or skinned renderer.</summary>
    public bool MeshOrSkinned { get; init; }

    /// <summary>
    /// The camera-mode path is in use; only there are renderers whose materials all carry a
    /// motion pass promoted to per-object motion.
    /// </summary>
    public bool CameraMode { get; init; }

    /// <summary>
    /// A hidden renderer never gets a motion pass.
    /// </summary>
    public bool Hidden { get; init; }

    /// <summary>The renderer's materials; a renderer with none is neither path's concern.</summary>
    public int MaterialCount { get; init; }

    /// <summary>
    /// Materials whose shader would run a per-object motion pass for this renderer. A
    /// mixed renderer gets no treatment of any kind.
    /// </summary>
    public int MaterialsWithMotionPass { get; init; }

    /// <summary>
    /// The largest render queue among the renderer's materials.
    /// </summary>
    public int MaxRenderQueue { get; init; }

    /// <summary>
    /// The renderer's submesh count. A motion material is attached only to a renderer with
    /// a single material and a single submesh.
    /// </summary>
    public int SubmeshCount { get; init; }
}

/// <summary>
/// Decides the motion treatment for one character renderer; it returns None unless the renderer
/// clearly fits one of the two paths.
/// </summary>
public static class PlayerMotionPolicy
{
    /// <summary>Unity's transparent queue boundary.</summary>
    public const int OpaqueQueueMax = 2500;

    public static PlayerMotionAction Classify(in PlayerRendererMotion renderer)
    {
        // Hidden first: a hidden mesh or skinned renderer must not promote the path.
        if (renderer.Hidden || !renderer.MeshOrSkinned)
        {
            return PlayerMotionAction.None;
        }

        // A renderer with no materials has nothing to promote or attach to.
        if (renderer.MaterialCount <= 0)
        {
            return PlayerMotionAction.None;
        }

        // Transparency is judged before the actions, on every path.
        if (renderer.MaxRenderQueue > OpaqueQueueMax)
        {
            return PlayerMotionAction.None;
        }

        // When every material already has a motion pass, the renderer is only promoted on the
        // camera-mode path; otherwise it is left as it is.
        if (renderer.MaterialsWithMotionPass == renderer.MaterialCount)
        {
            return renderer.CameraMode ? PlayerMotionAction.PromoteToObject : PlayerMotionAction.None;
        }

        // A mixed renderer is left out, because only some of its materials would move.
        if (renderer.MaterialsWithMotionPass != 0)
        {
            return PlayerMotionAction.None;
        }

        // Only a single-material, single-submesh renderer gets an attached motion material.
        if (renderer.MaterialCount != 1 || renderer.SubmeshCount != 1)
        {
            return PlayerMotionAction.None;
        }

        return PlayerMotionAction.AttachMotionMaterial;
    }
}
