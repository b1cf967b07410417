/*
 * Checks how PlayerMotionPolicy.Classify treats a player renderer. A single opaque material
 * without a motion pass gets a motion material attached. A renderer whose materials all have a
 * motion pass is promoted, but only in camera mode. Anything else is left alone.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class PlayerMotionPolicyTests
{
    /// <summary>
    /// Baseline for the attach case: a visible mesh or skinned renderer with one material, one
    /// submesh, queue 2000 and no material with a motion pass.
    /// </summary>
    private static readonly PlayerRendererMotion Plain = new()
    {
        MeshOrSkinned = true, MaterialCount = 1, SubmeshCount = 1, MaxRenderQueue = 2000,
    };

    [Fact]
    public void AttachesAMotionMaterialToASingleOpaqueMaterialWithoutMotion()
        => Assert.Equal(PlayerMotionAction.AttachMotionMaterial, PlayerMotionPolicy.Classify(Plain));

    [Fact]
    public void PromotesAllMotionRenderersOnlyOnTheCameraModePath()
    {
        // Both materials carry a motion pass, so only the camera-mode flag decides between
        // promoting and doing nothing.
        var motion = Plain with { MaterialCount = 2, SubmeshCount = 2, MaterialsWithMotionPass = 2 };
        Assert.Equal(PlayerMotionAction.PromoteToObject, PlayerMotionPolicy.Classify(motion with { CameraMode = true }));
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(motion));
    }

    [Fact]
    public void LeavesRenderersThatFitNeitherPath()
    {
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(Plain with { Hidden = true }));
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(Plain with { MeshOrSkinned = false }));
        // A renderer with no materials is not attached to.
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(Plain with { MaterialCount = 0 }));
        // Transparency is judged first, even for a promotable renderer.
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(
            Plain with { MaxRenderQueue = 2501, MaterialsWithMotionPass = 1, CameraMode = true }));
        // Only one of two materials has a motion pass, so it is not promoted even in camera mode.
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(
            Plain with { MaterialCount = 2, SubmeshCount = 2, MaterialsWithMotionPass = 1, CameraMode = true }));
        // The attach path needs one material and one submesh together, so two of either gives
        // None.
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(Plain with { MaterialCount = 2 }));
        Assert.Equal(PlayerMotionAction.None, PlayerMotionPolicy.Classify(Plain with { SubmeshCount = 2 }));
    }
}
