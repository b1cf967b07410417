/*
 * Drives scripted runs through ExampleRun and checks frame generation from what each run prints:
 * the native bridge's FG lines, the presenter window, the hold-TAB HUD text and the shutdown
 * counters. Each test builds one script of semicolon-separated commands, often ending with the
 * shared Hud suffix so that the HUD text is printed. It then matches substrings in run.Output and
 * run.Lines, or parses numbers out of them. The tests share nothing but that constant suffix.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>Desktop frame generation and the hold-TAB HUD.</summary>
public class FrameGenerationTests
{
    /// <summary>
    /// Appended to scripts: it holds TAB, runs 60 frames and then issues hud, after which the HUD
    /// text is checked in the output.
    /// </summary>
    private const string Hud = "hold-tab; frames 60; hud";

    [Fact]
    public void GameplayFramesAreCapturedAndTheHudShowsTheGeneratedRate()
    {
        var run = ExampleRun.Start("edit FrameGeneration.Provider Nvidia; edit FrameGeneration.Multiplier 3; " +
            "frames 60; " + Hud + "; quit");

        // A multiplier of 3 on 60 rendered frames is why the FPS read-out checked below expects
        // 60/180, since 60 x 3 = 180.
        Assert.Contains(run.Lines("native: FG configure provider=1"), line => line.Contains("multiplier=3"));
        Assert.Contains("depth=1 motion=1 hudless=none", run.Lines("native: FG first present").Single());
        Assert.Contains("frame-generation presenter window created", run.Output);
        // Single rather than Contains: the presenter must be shown once for the whole run, not
        // once per frame.
        Assert.Single(run.Lines("native: FG presenter shown"));
        Assert.Contains("FG: NVIDIA - 3x - Active", run.Output);
        Assert.Contains("\"60/180 FPS\"", run.Output);
        // Every frame was submitted with its present id from the player-loop nodes.
        var shutdown = Regex.Match(run.Lines("native: FG shutdown").Single(),
            "rendered=(\\d+) generated=(\\d+) last-present=(\\d+)");
        // Group 1 is rendered, group 2 generated and group 3 last-present. The script runs 60 + 60
        // frames, so more than 60 rendered frames are expected, and more generated frames than
        // rendered ones.
        int rendered = int.Parse(shutdown.Groups[1].Value);
        Assert.True(rendered > 60);
        Assert.True(int.Parse(shutdown.Groups[2].Value) > rendered);
        Assert.True(int.Parse(shutdown.Groups[3].Value) > 60);
    }

    [Theory]
    // While upscaling runs, the HUD-less image is the upscaled one, captured after post-processing.
    [InlineData(null, "hudless=texture")]
    // Without upscaling, it is the colour bound before the UI overlay is drawn.
    [InlineData("lacks=1", "hudless=bound-target")]
    public void HudlessProvidersCaptureTheImageWithoutTheHud(string? device, string hudless)
    {
        // Both cases use the same script; only the device string changes which hudless capture the
        // first present reports.
        const string script = "edit FrameGeneration.Provider Fsr; frames 90";
        // A null device starts the default run; otherwise the run goes through OnDevice with that
        // device string.
        var run = device == null ? ExampleRun.Start(script) : ExampleRun.OnDevice(device, script);

        Assert.Contains(hudless, run.Lines("native: FG first present").Single());
    }

    [Fact]
    public void OutsideGameplayFrameGenerationWaitsAndTheBridgeIsConfiguredOnceEachWay()
    {
        var run = ExampleRun.Start("edit FrameGeneration.Provider Nvidia; frames 60; die; " + Hud +
            "; respawn; frames 30");

        Assert.Contains("frame generation suspended: waiting for gameplay.", run.Output);
        Assert.Contains("FG: NVIDIA - 2x - Suspended: waiting for gameplay", run.Output);
        // Slices the output at the echoed commands: suspended runs from '> die' to the end and
        // respawned from '> respawn' to the end. The die-to-respawn window is therefore the part
        // of suspended before '> respawn'.
        string suspended = run.Output.Substring(run.Output.IndexOf("> die"));
        string respawned = suspended.Substring(suspended.IndexOf("> respawn"));
        // Exactly one configure happens while waiting. After respawn there is exactly one
        // configure in total, and it is the provider=1 one.
        Assert.Single(Regex.Matches(suspended.Substring(0, suspended.IndexOf("> respawn")), "FG configure"));
        Assert.Single(Regex.Matches(respawned, "FG configure provider=1"));
        Assert.Single(Regex.Matches(respawned, "FG configure"));
    }

    [Fact]
    public void FramesTheFullQueueRefusesAreSkippedWithoutAReport()
    {
        // Without a DLSS runtime on the device, frame generation alone fills its one queue.
        var run = ExampleRun.OnDevice("lacks=1,queue-full-after=20",
            "edit FrameGeneration.Provider Nvidia; frames 60; " + Hud + "; quit");

        // The native layer reports the refusal, but the managed bridge must not log a rejection of
        // its own.
        Assert.Contains("native: FG frame rejected: the queue is full", run.Output);
        Assert.DoesNotContain("frame-generation bridge rejected", run.Output);
        // Frame generation stays on, but nothing more is generated once the queue is full.
        Assert.Contains("\"60/0 FPS\"", run.Output);
        Assert.Contains("FG: NVIDIA - 2x - Active", run.Output);
        // Both counters stop at 18, which is below the queue-full-after=20 given to the device.
        Assert.Contains("rendered=18 generated=18", run.Lines("native: FG shutdown").Single());
    }

    [Fact]
    public void AProviderOfTheOtherFamilyNeedsARestart()
    {
        var run = ExampleRun.Start("edit FrameGeneration.Provider Anr; frames 60; " +
            "edit FrameGeneration.Provider Nvidia; frames 30; " + Hud);

        // Anr and then Nvidia in one run: the HUD must show Restart required instead of switching
        // live.
        Assert.Contains("FG: NVIDIA - 2x - Restart required", run.Output);
    }

    [Fact]
    public void TheCaptureKeyArmsOneCaptureAtATime()
    {
        var run = ExampleRun.Start("edit Diagnostics.Enabled true; edit FrameGeneration.Provider Nvidia; " +
            "frames 60; key F9; frames 1; key F9; frames 1");

        // Two F9 presses one frame apart: the first arms a capture, and the second comes while
        // that capture is still running, so it is refused.
        Assert.Single(run.Lines("frame-generation capture armed: next 5 pairs."));
        Assert.Single(run.Lines("frame-generation capture refused: one is already in progress."));
    }

    [Fact]
    public void HoldingTabShowsTheStatusRowsUnderTheFpsReadOut()
    {
        var run = ExampleRun.Start("frames 30; " + Hud);

        Assert.Single(run.Lines("hold-TAB status rows placed:"));
        // Every placed text line contains '" at ('. Exactly two are expected: the FPS row at y 96
        // and the status block at y 24.
        string[] texts = run.Lines("\" at (");
        Assert.Equal(2, texts.Length);
        Assert.StartsWith("\"60 FPS\" at (24.0, 96.0)", texts[0]);
        Assert.StartsWith("\"UPSCALER: NVIDIA DLSS - 1280x720 -> 1920x1080\\nFG: Off - 1x - Off\" at (24.0, 24.0)",
            texts[1]);
    }

    [Fact]
    public void AnOverlayWithoutTheFpsReadOutKeepsTheStockHud()
    {
        // --no-fps-display removes the FPS read-out, so the overlay's hierarchy check fails once
        // and no UPSCALER row is added.
        var run = ExampleRun.Start("frames 30; " + Hud, "--no-fps-display");

        Assert.Single(run.Lines("the hold-TAB details overlay does not match the expected hierarchy"));
        Assert.DoesNotContain("UPSCALER:", run.Output);
    }
}
