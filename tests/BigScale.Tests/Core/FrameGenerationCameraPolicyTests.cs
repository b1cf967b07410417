/*
 * Tests FrameGenerationCameraPolicy.Accept, which gives true with an empty reason for a usable
 * camera, or false with a reason naming the first check that failed.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class FrameGenerationCameraPolicyTests
{
    /// <summary>
    /// Passes every check: a live base game camera in gameplay that resolves to the screen, is the
    /// last base camera and renders 1280x720 for a 1920x1080 output; all other fields keep their
    /// defaults.
    /// </summary>
    private static readonly FrameGenerationCameraInput Eligible = new()
    {
        Live = true, GameCamera = true, GameplayActive = true, BaseCamera = true, ResolveToScreen = true,
        LastBaseCamera = true, RenderWidth = 1280, RenderHeight = 720, OutputWidth = 1920, OutputHeight = 1080,
    };

    [Fact]
    public void AcceptsALoneBaseGameCameraPresentingToTheScreen()
    {
        Assert.True(FrameGenerationCameraPolicy.Accept(Eligible, out var reason));
        Assert.Equal("", reason);
    }

    [Theory]
    [InlineData("Live", "not live")]
    [InlineData("GameCamera", "not a game camera")]
    [InlineData("GameplayActive", "outside gameplay")]
    [InlineData("Preview", "preview camera")]
    [InlineData("SceneView", "scene view")]
    [InlineData("BaseCamera", "overlay camera")]
    [InlineData("CameraStackCount", "stack of 2 overlay")]
    [InlineData("XrEnabled", "XR views")]
    [InlineData("HasTargetTexture", "render texture")]
    [InlineData("ResolveToScreen", "does not resolve")]
    [InlineData("LastBaseCamera", "another base camera")]
    [InlineData("HdrDisplayOutput", "HDR output")]
    [InlineData("RenderWidth", "render extent is 0x720")]
    [InlineData("OutputHeight", "output extent is 1920x0")]
    public void RejectsWithTheReasonOfTheFailingCheck(string field, string expected)
    {
        // Each case copies Eligible with one field changed, so only that check can fail; the
        // reason must contain the fragment, and extent reasons quote the actual sizes, such as
        // 0x720.
        var camera = field switch
        {
            "Live" => Eligible with { Live = false },
            "GameCamera" => Eligible with { GameCamera = false },
            "GameplayActive" => Eligible with { GameplayActive = false },
            "Preview" => Eligible with { Preview = true },
            "SceneView" => Eligible with { SceneView = true },
            "BaseCamera" => Eligible with { BaseCamera = false },
            "CameraStackCount" => Eligible with { CameraStackCount = 2 },
            "XrEnabled" => Eligible with { XrEnabled = true },
            "HasTargetTexture" => Eligible with { HasTargetTexture = true },
            "ResolveToScreen" => Eligible with { ResolveToScreen = false },
            "LastBaseCamera" => Eligible with { LastBaseCamera = false },
            "HdrDisplayOutput" => Eligible with { HdrDisplayOutput = true },
            "RenderWidth" => Eligible with { RenderWidth = 0 },
            _ => Eligible with { OutputHeight = 0 },
        };
        Assert.False(FrameGenerationCameraPolicy.Accept(camera, out var reason));
        Assert.Contains(expected, reason);
    }

    [Fact]
    public void ReportsOnlyTheEarliestFailure()
    {
        // Three checks fail, but only gameplay is reported, so it runs before the XR and
        // render-extent checks.
        var camera = Eligible with { GameplayActive = false, XrEnabled = true, RenderWidth = 0 };
        Assert.False(FrameGenerationCameraPolicy.Accept(camera, out var reason));
        Assert.Equal("frame generation is suspended outside gameplay", reason);
    }
}
