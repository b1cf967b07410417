/*
 * Checks the Upscaling and neural tabs added to the game's settings column by reading the printed
 * tab list and page rows. After cuts out the output of one echoed action, at its first or last
 * occurrence, up to the next '\n> ' prompt. Tabs turns the output of the first '> tabs' into tab
 * names. Both work on the output with carriage returns removed.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>The Upscaling category in the game's settings menu.</summary>
public class SettingsCategoryTests
{
    [Fact]
    public void TheUpscalingTabFollowsGraphicsAndItsArrowsSaveTheValue()
    {
        // The page is printed before and after the Mode left press, so After with last: true sees
        // the wrapped value.
        var run = ExampleRun.Start("settings; frames 2; tabs; tab Upscaling; page; press Mode left; page");

        Assert.Equal(new[] { "General", "Interface", "Audio", "Microphone", "Graphics", "Upscaling", "Display",
            "Controls", "Rebind" }, Tabs(run));
        string page = After(run, "> page");
        Assert.Contains("Enabled = On\n", page);
        Assert.Contains("Upscaler = NVIDIA DLSS\n", page);
        Assert.Contains("Mode = Quality\n", page);
        Assert.Contains("Frame Generation (Experimental) = Off\n", page);
        Assert.Contains("Frame Multiplier = Off (locked)\n", page);
        // Left of Quality wraps to native anti-aliasing, which NVIDIA calls DLAA.
        Assert.Contains("Mode = DLAA\n", After(run, "> page", last: true));
        // The file stores the name NativeAA, while the page shows DLAA.
        Assert.Contains("Mode = NativeAA", run.Config);
    }

    [Fact]
    public void TheNeuralPagesStepTheirRowsAndASliderSavesOnlyWhenLetGo()
    {
        string game = ExampleRun.NewGame();
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "obbenex.bigscale.cfg"), "[DLSS5]\nEnabled = true\n");
        // The slider is held at 1.5, then the page and the file are printed before the slider is
        // released.
        var run = ExampleRun.In(game, "settings; frames 20; tabs; tab Neural Rendering; press Passes left; page; " +
            "tab Neural Tuning; hold-slider Strength 1.5; page; cfg; release-slider");

        // Skip(4).Take(5) starts at Graphics, the fifth tab, and shows the two neural tabs
        // inserted after Upscaling.
        Assert.Equal(new[] { "Graphics", "Upscaling", "Neural Rendering", "Neural Tuning", "Display" },
            Tabs(run).Skip(4).Take(5));
        string neural = After(run, "> page");
        // Passes wraps from 1 to 5; the status row shows the coordinator's text.
        Assert.Contains("Passes = 5\n", neural);
        Assert.Contains("Status = Active", neural);
        // While held, the row previews the value and the file keeps the stored one.
        Assert.Contains("Strength = 1.50\n", After(run, "> page", last: true));
        Assert.Contains("\nStrength = 1\n", After(run, "> cfg"));
        // Carriage returns are removed so the match holds whichever line ending the file uses;
        // after release the file has 1.5.
        Assert.Contains("Strength = 1.5\n", run.Config.Replace("\r", ""));
        Assert.Contains("Passes = 5", run.Config);
    }

    [Fact]
    public void AShortGraphicsPageIsRefusedOnceAndTheStockColumnStays()
    {
        var run = ExampleRun.Start("settings; frames 2; tabs; tab Graphics; page", "--short-graphics");

        // --short-graphics gives a Graphics category with 3 rows. Building is refused once, and
        // the column keeps its stock layout, with Display right after Graphics.
        Assert.Single(run.Lines("Could not build the Upscaling settings category: the graphics category has 3 rows"));
        Assert.Contains("Graphics (600.0..550.0)\nDisplay (540.0..490.0)\n", After(run, "> tabs"));
        Assert.DoesNotContain("Upscaling", After(run, "> tabs"));
        Assert.Contains("page Graphics\n", After(run, "> page"));
    }

    // The output of the first (or last) action that starts with this text, up to the next action.
    private static string After(ExampleRun run, string action, bool last = false)
    {
        string output = run.Output.Replace("\r", "");
        int from = last ? output.LastIndexOf(action) : output.IndexOf(action);
        // The next prompt is searched for only past the action text, so the action's own '> ' does
        // not end the slice. With no later prompt, the rest of the output is returned.
        int end = output.IndexOf("\n> ", from + action.Length);
        return end < 0 ? output.Substring(from) : output.Substring(from, end - from);
    }

    /// <summary>
    /// Skips the echoed command line and keeps lines containing ' (' cut before it. For example,
    /// 'Graphics (600.0..550.0)' gives 'Graphics'.
    /// </summary>
    private static string[] Tabs(ExampleRun run) =>
        After(run, "> tabs").Split('\n').Skip(1).Where(line => line.Contains(" ("))
            .Select(line => line.Substring(0, line.IndexOf(" ("))).ToArray();
}
