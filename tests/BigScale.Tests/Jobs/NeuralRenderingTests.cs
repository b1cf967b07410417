/*
 * Checks neural rendering (the DLSS5 section) and player motion vectors through scripted runs. The
 * Run helper writes a [DLSS5] block with Enabled = true, plus any extra lines, into a new game's
 * config before starting, so the feature is on from load. StatusScript opens the Neural Rendering
 * page so its rows are printed. Assertions read the native 'neural' and 'evaluate' lines, the
 * character-mask log, the per-renderer 'players' lines and the player camera summary.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>Neural rendering with its character mask, and player motion vectors.</summary>
public class NeuralRenderingTests
{
    /// <summary>
    /// Opens settings, waits one frame, switches to the Neural Rendering tab and prints the page.
    /// </summary>
    private const string StatusScript = "settings; frames 1; tab Neural Rendering; page";

    [Fact]
    public void TheBridgeGetsTheNeuralConfigurationAndItsStateShowsOnTheStatusRow()
    {
        var run = Run("Preset = Cinematic\nPasses = 3\nTone = 0.25\n",
            $"frames 10; {StatusScript}; edit DLSS5.Strength 0.5; edit DLSS5.MasterEnabled false; frames 2; {StatusScript}");

        // There are three sends: one after load with the stored values and one for each edit. Only
        // the edited field changes, first strength to 0.50 and then enabled to 0.
        string[] sent = run.Lines("native: neural ");
        Assert.Equal(3, sent.Length);
        Assert.StartsWith("native: neural enabled=1 style=2 timing=0 passes=3 strength=1.00 detail=1.00 tone=0.25 mask=1", sent[0]);
        Assert.Contains("enabled=1 style=2 timing=0 passes=3 strength=0.50", sent[1]);
        Assert.Contains("enabled=0 style=2 timing=0 passes=3 strength=0.50", sent[2]);
        // The status row is printed twice, before and after the edits, and is locked both times.
        Assert.Equal(new[] { "  Status = Active (locked)", "  Status = Off (locked)" }, run.Lines("Status = "));
    }

    [Fact]
    public void ThePlayerCharactersAreDrawnIntoTheMaskTheReconstructionPacketCarries()
    {
        var run = Run("CharacterMaskShaders = Render Pipeline/Lit\n", "frames 10; camera");

        // The remote player's clothes come in through the extra shader name; the local player's
        // clothes as the local player's; its nose stays out.
        Assert.Contains("character mask: 7 renderer(s), 8 draw(s), local player 4", run.Output);
        Assert.Contains("househouse/PlayerNose excluded (local nose)", run.Output);
        // All 8 counted draws are drawn.
        Assert.Contains("character mask: drawing 8/8 draw(s)", run.Output);
        Assert.Contains("BigScale.CharacterMask, BigScale.Reconstruction", run.Lines("player camera:").Single());
        string[] evaluations = run.Lines("native: evaluate ");
        Assert.True(evaluations.Length > 5);
        // Every evaluate packet must carry the mask at the render size, 1280x720, not at the
        // output size.
        Assert.All(evaluations, line => Assert.Contains("input=1280x720 output=1920x1080 color=1 depth=1 motion=1 target=1 mask=1 maskSize=1280x720", line));
    }

    [Fact]
    public void PlayerRenderersGetObjectMotionForNoResidualFrameGenerationAndAreRestoredAfter()
    {
        var run = ExampleRun.Start("frames 5; players; edit FrameGeneration.Provider Anr; frames 5; players; " +
            "edit General.Enabled false; frames 2; players; edit General.Enabled true; frames 10; quit; players");

        // Body has no motion pass of its own, the clothes' URP Lit has one, the head has two
        // submeshes and the nose is hidden.
        Assert.Equal(new[]
        {
            "LocalPlayer/Body: Camera; LocalPlayer_Body_0",
            "LocalPlayer/Body: Object; LocalPlayer_Body_0, BigScale.ObjectMotion",
            "LocalPlayer/Body: Camera; LocalPlayer_Body_0",
            "LocalPlayer/Body: Camera; LocalPlayer_Body_0",
        }, run.Lines("LocalPlayer/Body:"));
        Assert.Equal(new[] { "Camera", "Object", "Camera", "Camera" }, run.Lines("RemotePlayer/Clothes:").Select(Mode));
        Assert.All(run.Lines("/Head:").Concat(run.Lines("/Nose:")), line => Assert.Equal("Camera", Mode(line)));
        // Disabling and unloading each restore the same 4 renderers.
        Assert.Contains("player motion vectors restored 4 renderer(s): disabled", run.Output);
        Assert.Contains("player motion vectors restored 4 renderer(s): unloaded", run.Output);
    }

    [Fact]
    public void ShadersTheGameWasBuiltWithoutAreReportedOnceAndTheFrameStillRenders()
    {
        // Two --without-shader options remove the mask shader and the URP motion-vector pass; over
        // 130 frames each must be reported only once.
        var run = Run("", "edit FrameGeneration.Provider Anr; frames 130; players; camera",
            "--without-shader", "Hidden/Internal-Colored", "--without-shader", "Universal Render Pipeline/Lit/MotionVectors");

        Assert.Single(run.Lines("Hidden/Internal-Colored is unavailable; character masking is unavailable"));
        Assert.Single(run.Lines("has no usable MotionVectors pass; player motion cannot be corrected"));
        // Evaluation goes on with the target but without a mask, which is sent as size 0x0.
        Assert.All(run.Lines("native: evaluate "), line => Assert.Contains("target=1 mask=0 maskSize=0x0", line));
        Assert.All(run.Lines("Player/"), line => Assert.DoesNotContain("BigScale.ObjectMotion", line));
        string camera = run.Lines("player camera:").Single();
        Assert.Contains("uber post wrote the target True", camera);
        Assert.DoesNotContain("BigScale.CharacterMask", camera);
    }

    // DLSS5 Enabled written before the start, with the other [DLSS5] lines given.
    private static ExampleRun Run(string dlss5, string script, params string[] options)
    {
        string game = ExampleRun.NewGame();
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "obbenex.bigscale.cfg"), "[DLSS5]\nEnabled = true\n" + dlss5);
        return ExampleRun.In(game, script, options);
    }

    /// <summary>
    /// Takes the text between ': ' and the first ';'. For example, 'LocalPlayer/Body: Object;
    /// LocalPlayer_Body_0' gives 'Object'.
    /// </summary>
    private static string Mode(string line) => line.Split(": ")[1].Split(';')[0];
}
