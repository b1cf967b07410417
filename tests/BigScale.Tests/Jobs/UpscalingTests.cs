/*
 * Checks upscaling from start to finish: the reduced player-camera render and the per-frame
 * evaluate packets sent to the native bridge. It also covers switching and disabling upscalers,
 * the Big_Visuals companion's deferral, and the fall-back to the game's renderer when the device
 * cannot upscale. Each test runs a script, then reads the camera summary and the HUD text printed
 * after holding TAB.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>Upscaling end to end, and the Big Visuals companion.</summary>
public class UpscalingTests
{
    /// <summary>
    /// Holds TAB, runs 20 frames, then prints the HUD and the player camera summary.
    /// </summary>
    private const string HudScript = "hold-tab; frames 20; hud; camera";

    [Fact]
    public void ThePlayerCameraRendersReducedAndTheBridgeReconstructsEveryFrame()
    {
        var run = ExampleRun.Start("frames 30; " + HudScript);

        // The first line carrying this upscaler, preset and output must be the probe.
        Assert.Contains("native: probe camera=", run.Lines("upscaler=1 preset=1 output=1920x1080").First());
        // Quality renders at 1280/1920 = 0.6667 of each axis; 720/1080 gives the same ratio.
        Assert.Contains("NVIDIA DLSS Quality: 1280x720 -> 1920x1080, scale 0.6667.", run.Output);
        string camera = run.Lines("player camera:").Single();
        Assert.Contains("render 1280x720, output 1920x1080", camera);
        // MSAA is 1 while reconstruction runs; disabling brings back 4, as the next test shows.
        Assert.Contains("renderScale 0.6667, msaa 1", camera);
        // The stock post-processing is replaced: its effects run around the reconstruction, and
        // the uber post writes the full-size target.
        Assert.Contains("stock post-processing False, uber post wrote the target True", camera);
        Assert.Contains("BigScale.PostFXSetup, Stop NaNs, Gaussian Depth of Field, BigScale.Reconstruction, " +
            "Motion Blur, Bloom, Uber Post, Final Blit", camera);
        string[] evaluations = run.Lines("native: evaluate ");
        Assert.True(evaluations.Length > 20);
        Assert.All(evaluations, line => Assert.Contains(
            "layout=0 input=1280x720 output=1920x1080 color=1 depth=1 motion=1 target=1", line));
        // motionScale is the render size negated: -1280,-720.
        Assert.All(evaluations, line => Assert.Contains("motionScale=-1280,-720 upscaler=1 preset=1", line));
        // Zip pairs packet n with packet n+1, so no two consecutive packets may share a jitter.
        var jitters = evaluations.Select(line => Regex.Match(line, "jitter=([^ ]+)").Groups[1].Value).ToArray();
        Assert.All(jitters.Zip(jitters.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        // The HUD shows the sizes of the retired frames.
        Assert.Contains("UPSCALER: NVIDIA DLSS - 1280x720 -> 1920x1080", run.Output);
    }

    [Fact]
    public void AnotherUpscalerIsSwitchedToAndDisablingHandsRenderingBack()
    {
        var run = ExampleRun.Start("frames 30; edit Upscaling.Upscaler Fsr3; frames 30; hold-tab; frames 20; hud; " +
            "edit General.Enabled false; frames 20; hud; camera");

        // There is exactly one switch line, and it carries upscaler=3 from the Fsr3 edit.
        Assert.Single(run.Lines("native: switch camera="));
        Assert.Contains("upscaler=3", run.Lines("native: switch camera=").Single());
        Assert.Contains("UPSCALER: AMD FSR 3 - 1280x720 -> 1920x1080", run.Output);
        Assert.Contains("UPSCALER: Off - Off", run.Output);
        string camera = run.Lines("player camera:").Single();
        Assert.Contains("render 1920x1080", camera);
        Assert.Contains("renderScale 1.0000, msaa 4", camera);
        // The camera's own anti-aliasing and post-processing are back.
        Assert.Contains("stock post-processing True", camera);
        Assert.Contains("Stop NaNs, SMAA, Gaussian Depth of Field, Motion Blur, Bloom, Uber Post, Final Blit", camera);
    }

    [Fact]
    public void BigVisualsWaitsWhileBigScaleOwnsRenderingAndIsReplayedAfter()
    {
        var run = ExampleRun.Start("frames 130; edit General.Enabled false; frames 2", "--companion", "Big_Visuals");

        // owned spans from the DLSS commit to the first echoed edit. There, Big_Visuals must hold
        // back its resolution, upscaler and PlayerCamera changes, but may still touch the
        // UICamera.
        string owned = Between(run.Output, "committed NVIDIA DLSS", "> edit");
        Assert.DoesNotContain("Big_Visuals: resolution scale", owned);
        Assert.DoesNotContain("Big_Visuals: upscaler", owned);
        Assert.DoesNotContain("Big_Visuals: PlayerCamera anti-aliasing", owned);
        Assert.Contains("Big_Visuals: UICamera anti-aliasing", owned);
        string released = run.Output.Substring(run.Output.IndexOf("> edit"));
        // After General.Enabled false, its resolution scale of 0.80 is applied.
        Assert.Contains("Big_Visuals: resolution scale 0.80 applied", released);
        Assert.Contains("Big_Visuals: PlayerCamera anti-aliasing", released);
    }

    /// <summary>
    /// Each device string makes the bridge fail in a different way. The HUD must name the reason,
    /// and the camera must fall back to full size with MSAA 4.
    /// </summary>
    [Theory]
    [InlineData("lacks=1", "Unsupported: preset unsupported at this output size")]
    [InlineData("fault-after=10", "Faulted: the GPU device was removed during evaluation 10")]
    [InlineData("queue-full-after=10", "Faulted: the native bridge rejected eye 0")]
    public void ABridgeThatCannotUpscaleLeavesTheGameRendererWithTheReason(string device, string hud)
    {
        var run = ExampleRun.OnDevice(device, "frames 30; " + HudScript);

        Assert.Contains("UPSCALER: NVIDIA DLSS - " + hud, run.Output);
        Assert.DoesNotContain(".;", run.Output);
        string camera = run.Lines("player camera:").Single();
        Assert.Contains("render 1920x1080", camera);
        Assert.Contains("renderScale 1.0000, msaa 4", camera);
    }

    private static string Between(string text, string start, string end)
    {
        int from = text.IndexOf(start);
        // Returns the text from start up to, but not including, the first end found after it.
        return text.Substring(from, text.IndexOf(end, from) - from);
    }
}
