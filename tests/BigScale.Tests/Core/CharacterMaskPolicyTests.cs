/*
 * Tests CharacterMaskPolicy's three checks: whether a camera draws a renderer, whether a shader
 * name counts as a character shader, and which pass index to use.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class CharacterMaskPolicyTests
{
    /// <summary>
    /// The layer's bit must be set in the culling mask; layer 32 lies outside an int's 32 bits, so
    /// even the all-bits mask -1 must not draw it, though a plain 1 &lt;&lt; 32 would wrap to 1. A
    /// disabled, inactive, forced-off or shadows-only renderer is not drawn.
    /// </summary>
    [Theory]
    [InlineData(1 << 8, 8, true, true, false, false, true)]
    [InlineData(1 << 8, 9, true, true, false, false, false)]
    [InlineData(-1, 31, true, true, false, false, true)]
    [InlineData(-1, 32, true, true, false, false, false)]
    [InlineData(-1, 0, false, true, false, false, false)]
    [InlineData(-1, 0, true, false, false, false, false)]
    [InlineData(-1, 0, true, true, true, false, false)]
    [InlineData(-1, 0, true, true, false, true, false)]
    public void DrawnOnlyWhenTheCameraWouldDrawIt(int mask, int layer, bool enabled, bool active, bool forcedOff, bool shadowsOnly, bool drawn)
        => Assert.Equal(drawn, CharacterMaskPolicy.IsDrawnByCamera(mask, layer, enabled, active, forcedOff, shadowsOnly));

    [Fact]
    public void CharacterShadersAreThePlayerShadersAndTheConfiguredExtras()
    {
        var extras = new[] { "", "Skin" };
        // Case is ignored, but the player path must begin the name: the same words after Custom/
        // do not match.
        Assert.True(CharacterMaskPolicy.IsCharacterShader("HOUSEHOUSE/playerBody", null));
        Assert.False(CharacterMaskPolicy.IsCharacterShader("Custom/househouse/Player", null));
        // An extra matches inside the name whatever its case.
        Assert.True(CharacterMaskPolicy.IsCharacterShader("Custom/CharacterSKIN", extras));
        Assert.False(CharacterMaskPolicy.IsCharacterShader("Universal Render Pipeline/Lit", extras));
        Assert.False(CharacterMaskPolicy.IsCharacterShader(null, extras));
    }

    [Fact]
    public void PrefersTheFirstEnabledLitForwardPass()
    {
        var modes = new[] { "ShadowCaster", null, "UniversalForward", "UniversalForwardOnly" };
        // The first enabled UniversalForward or UniversalForwardOnly pass wins; disabling index 2
        // moves the choice to 3.
        Assert.Equal(2, CharacterMaskPolicy.SelectForwardPass(modes, new[] { true, true, true, true }));
        Assert.Equal(3, CharacterMaskPolicy.SelectForwardPass(modes, new[] { true, true, false, true }));
    }

    [Fact]
    public void FallsBackToTheFirstEnabledUnlitPass()
    {
        var modes = new[] { "DepthOnly", "SRPDefaultUnlit", null, "UniversalForward" };
        // With no enabled lit forward pass, the first enabled SRPDefaultUnlit or null-tagged pass
        // is taken.
        Assert.Equal(1, CharacterMaskPolicy.SelectForwardPass(modes, new[] { true, true, true, false }));
        Assert.Equal(2, CharacterMaskPolicy.SelectForwardPass(modes, new[] { true, false, true, false }));
    }

    [Fact]
    public void SelectsNothingWithoutAUsablePass()
    {
        Assert.Equal(-1, CharacterMaskPolicy.SelectForwardPass(new[] { "ShadowCaster", "MotionVectors" }, new[] { true, true }));
        // Mode and enabled arrays of different lengths give -1, as does a null mode array.
        Assert.Equal(-1, CharacterMaskPolicy.SelectForwardPass(new[] { "UniversalForward" }, new[] { true, true }));
        Assert.Equal(-1, CharacterMaskPolicy.SelectForwardPass(null, new bool[0]));
    }
}
