/*
 * Checks VR rendering with the BigWalkVR companion: per-eye reconstruction from one jitter, and
 * the projection offsets injected into each eye. It also checks VR frame generation and the
 * fall-back when the companion is absent. Vr holds the launch options that turn VR on and load the
 * companion.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BigScale.Tests.Jobs;

/// <summary>VR with the BigWalkVR companion.</summary>
public class VrTests
{
    private static readonly string[] Vr = { "-bigwalkvr-vr", "--companion", "BigWalkVR" };

    [Fact]
    public void EachEyeIsJitteredAndReconstructedFromOneFit()
    {
        var run = ExampleRun.Start("frames 40; eyes; hold-tab; frames 30; hud; camera", Vr);

        Assert.Contains("VR pose callback ordering preserved", run.Output);
        Assert.Contains("VR jitter injection installed on BigWalkVR.VrStereoShaderState.ReadEye", run.Output);
        // Takes the last two evaluate lines before '> eyes', which must be the eye 0 and eye 1
        // packets.
        string[] packets = run.Output.Substring(0, run.Output.IndexOf("> eyes")).Split('\n')
            .Where(line => line.StartsWith("native: evaluate")).TakeLast(2).ToArray();
        Assert.Contains("eye=0 slice=0 layout=1 input=1280x720 output=1920x1080", packets[0]);
        Assert.Contains("eye=1 slice=1 layout=1 input=1280x720 output=1920x1080", packets[1]);
        var jitter = Regex.Match(packets[0], "jitter=([-0-9.]+),([-0-9.]+)");
        // Both eyes must carry the same jitter value.
        Assert.Equal(jitter.Value, Regex.Match(packets[1], "jitter=[-0-9.]+,[-0-9.]+").Value);
        // The offset each packet claims is the one injected into the eye's projection.
        float pixelX = float.Parse(jitter.Groups[1].Value, CultureInfo.InvariantCulture);
        foreach (string eye in run.Lines("projection [0,2]="))
        {
            float entry = float.Parse(Regex.Match(eye, @"\[0,2\]=([-0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // The pixel jitter becomes the clip-space entry -2 * x / 1280. For x = 0.25 the entry
            // is -0.000390625, and it is compared to 5 decimals.
            Assert.Equal(-2f * pixelX / 1280f, entry, 5);
        }
        Assert.Contains("UPSCALER: NVIDIA DLSS - 1280x720 -> 1920x1080 (per eye)\\nFG: Off - 1x - Disabled in VR", run.Output);
        // The scale stays the scene's; the eye extent is reduced instead.
        Assert.Contains("render 1280x720, output 1920x1080, xr True", run.Output);
        Assert.Contains("renderScale 1.0000", run.Output);
    }

    [Fact]
    public void VrFrameGenerationRunsOnTheUpscaledFrames()
    {
        var run = ExampleRun.Start("edit FrameGeneration.VrProvider Fsr; frames 40; hold-tab; frames 30; hud", Vr);

        Assert.Contains("native: VRFG configure enabled=1", run.Output);
        int waiting = run.Output.IndexOf("VR frame generation: Waiting");
        // Waiting must be logged, and Active must come only after it.
        Assert.True(waiting >= 0);
        Assert.True(run.Output.IndexOf("VR frame generation: Active") > waiting);
        Assert.Contains("(per eye)\\nFG: AMD FSR - 2x - Active", run.Output);
    }

    [Fact]
    public void WithoutTheCompanionVrSuperResolutionStaysOff()
    {
        var run = ExampleRun.Start("frames 40; hold-tab; frames 30; hud; camera", "-bigwalkvr-vr");

        // With only -bigwalkvr-vr the companion type is missing, so no evaluations run and the
        // camera renders at full size.
        Assert.Single(run.Lines("] VR super resolution stays off: BigWalkVR.VrRenderer is not in a loaded assembly"));
        Assert.DoesNotContain("native: evaluate", run.Output);
        Assert.Contains("render 1920x1080, output 1920x1080, xr False, stock post-processing True", run.Output);
        Assert.Contains("UPSCALER: NVIDIA DLSS - Unsupported: VR super resolution stays off", run.Output);
    }
}
