/*
 * Checks the plugin's life cycle end to end: what Load installs and logs, and the settings file it
 * writes. It also checks that the plugin stays inactive under an unsupported API, a missing bridge
 * or a conflicting plugin, that stored and edited values are repaired, and that quit undoes its
 * changes once. Tests either start a fresh run, or prepare a folder with ExampleRun.NewGame, write
 * obbenex.bigscale.cfg into its BepInEx/config folder and run with ExampleRun.In. Assertions read
 * run.Output, run.Lines, run.Count and run.Config.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>Load, settings repair and change, Shutdown.</summary>
public class LoadSettingsShutdownTests
{
    [Fact]
    public void LoadInstallsEverythingAndWritesTheSettingsFile()
    {
        var run = ExampleRun.Start("frames 1");

        // Each count is installed/expected; 13/13 and 2/2 require every hook to have been found.
        Assert.Contains("settings panel hooks installed: 13/13.", run.Output);
        Assert.Contains("hold-TAB HUD hooks installed: 2/2.", run.Output);
        Assert.Contains("; ABI 5.", run.Lines("native bridge loaded from").Single());
        Assert.Contains("frame generation capture ready:", run.Output);
        Assert.Contains("XR render extent hook installed", run.Output);
        Assert.Contains("API Direct3D11", run.Lines("BigScale 1.0.0 ready: Unity ").Single());
        string config = run.Config;
        Assert.DoesNotContain("# Acceptable values", config);
        Assert.Contains("Upscaler = Dlss", config);
        // Section headers are the lines starting with '['. The last one must be [Diagnostics], so
        // that section is written at the end of the file.
        string[] sections = config.Split('\n').Where(line => line.StartsWith('[')).ToArray();
        Assert.Equal("[Diagnostics]", sections.Last().Trim());
    }

    [Fact]
    public void AnotherGraphicsApiLeavesBigScaleInactiveWithTheReasonOnTheHud()
    {
        // Under --api Vulkan the bridge must not load, yet the HUD still shows an UPSCALER row
        // carrying the reason.
        var run = ExampleRun.Start("frames 3; hold-tab; frames 2; hud", "--api", "Vulkan");

        Assert.Contains("BigScale inactive: graphics API is Vulkan", run.Output);
        Assert.DoesNotContain("native bridge loaded", run.Output);
        Assert.Contains("UPSCALER: NVIDIA DLSS - Unsupported: graphics API is Vulkan", run.Output);
    }

    [Fact]
    public void AMissingBridgeFileIsNamedAndTheUpscalingPageStillOpens()
    {
        var run = ExampleRun.Start(
            "frames 3; hold-tab; frames 2; hud; settings; frames 2; tab Upscaling; page; quit", "--no-bridge");

        Assert.Contains("BigScale.Native.dll does not exist.", run.Output);
        Assert.Contains("Unsupported: BigScale.Native.dll is missing from the plugin directory", run.Output);
        Assert.Contains("page BigScale.Settings\n  Enabled = On\n  Upscaler = NVIDIA DLSS", run.Output);
        Assert.Single(run.Lines("BigScale shut down: hooks removed"));
    }

    [Fact]
    public void AConflictingPluginTurnsTheMasterSwitchOffInTheFile()
    {
        // --conflict names the other plugin's id, and the master switch must be written false in
        // the file's [General] section.
        var run = ExampleRun.Start("frames 1", "--conflict", "local.bigwalk.native-dlss");

        Assert.Contains("Another upscaling renderer is active ('local.bigwalk.native-dlss')", run.Output);
        Assert.Contains("[General]", run.Config);
        // [^\[]* keeps the match inside [General] by stopping at the next section header.
        Assert.Matches(@"\[General\][^\[]*Enabled = false", run.Config);
        Assert.DoesNotContain("native bridge loaded", run.Output);
    }

    [Fact]
    public void StoredValuesAreRepairedSilentlyAndARunTimeEditIsReportedOnce()
    {
        string game = ExampleRun.NewGame();
        // Multiplier 9, Passes 0 and Strength nan are out of range or not numbers; loading must
        // repair them without an 'invalid' message.
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "obbenex.bigscale.cfg"),
            "[FrameGeneration]\nMultiplier = 9\n[DLSS5]\nPasses = 0\nStrength = nan\n");
        var run = ExampleRun.In(game,
            "frames 20; edit Upscaling.Mode Balanced; frames 1; edit FrameGeneration.Multiplier 9; frames 1");

        // Only the output before the run-time multiplier edit is checked, because that edit is
        // expected to report.
        Assert.DoesNotContain("invalid", run.Output.Substring(0, run.Output.IndexOf("> edit FrameGeneration")));
        Assert.Contains("Passes = 1", run.Config);
        Assert.Contains("Strength = 1", run.Config);
        // The same 9 entered at run time is reported once, replaced by 6, and the 6 is saved.
        Assert.Single(run.Lines("invalid frame-generation multiplier '9'; using 6."));
        Assert.Contains("Multiplier = 6", run.Config);
        // Load publishes the native-log switch once; each edit adds exactly one more.
        Assert.Equal(3, run.Count("native: native log 0"));
        // Balanced at a 1920x1080 output renders 1113x626, about 0.58 of each axis (1113/1920 ≈
        // 626/1080 ≈ 0.5797).
        Assert.Contains("NVIDIA DLSS Balanced: 1113x626 -> 1920x1080", run.Output);
    }

    [Fact]
    public void StoredUpscalerOffTurnsTheMasterSwitchOff()
    {
        string game = ExampleRun.NewGame();
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "obbenex.bigscale.cfg"),
            "[Upscaling]\nUpscaler = Off\n");
        var run = ExampleRun.In(game, "frames 20; camera");

        // A stored Upscaler Off is migrated with no log line: Upscaler goes back to Dlss and
        // General.Enabled becomes false, so the camera renders at full size.
        Assert.Empty(run.Lines("Upscaler Off disables master"));
        Assert.Contains("Upscaler = Dlss", run.Config);
        Assert.Matches(@"\[General\][^\[]*Enabled = false", run.Config);
        Assert.Contains("render 1920x1080, output 1920x1080", run.Output);
    }

    [Fact]
    public void QuitHandsEverythingBackOnceAndUnloadAddsNothing()
    {
        // After quit, the commands and the unload that follow must add no BigScale output and no
        // second shutdown.
        var run = ExampleRun.Start("frames 30; settings; frames 2; select Graphics; move Down; tabs; hold-tab; " +
            "frames 20; quit; frames 1; camera; hud; tabs; unload; select Graphics; move Down; tabs; " +
            "select Display; move Up; tabs");

        // Each shutdown line appears once, even though quit is followed by unload.
        Assert.Single(run.Lines("BigScale shut down: hooks removed"));
        Assert.Single(run.Lines("native: shutdown requested"));
        Assert.Single(run.Lines("native: FG shutdown"));
        Assert.Single(run.Lines("native: VRFG shutdown"));
        // The scale, MSAA and the camera's flags are the game's again.
        string camera = run.Lines("player camera:").Single();
        Assert.Contains("render 1920x1080", camera);
        Assert.Contains("stock post-processing True", camera);
        Assert.Contains("renderScale 1.0000, msaa 4", camera);
        string afterQuit = run.Output.Substring(run.Output.IndexOf("> quit"));
        // After quit no HUD row is drawn, and the tab list printed after quit has no Upscaling
        // tab.
        Assert.DoesNotContain("UPSCALER:", afterQuit);
        Assert.DoesNotContain("Upscaling", afterQuit.Substring(afterQuit.IndexOf("> tabs")));
        // The column leads through the Upscaling tab while it is there; the game's own navigation
        // of the stock tabs is back after the unload.
        Assert.Equal(new[] { "Upscaling", "Display", "Graphics" },
            run.Lines(" [selected]").Select(line => line.Split(" [")[0]));
    }
}
