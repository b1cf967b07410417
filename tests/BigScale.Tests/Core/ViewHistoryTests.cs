/*
 * Checks ViewHistory per camera. Epoch changes are consumed once each. Retirements for the eyes of
 * one frame are gathered into a summary, and Forget clears a camera's history.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class ViewHistoryTests
{
    /// <summary>
    /// Every call uses this one camera id.
    /// </summary>
    private const int Cam = 7;

    /// <summary>
    /// Records a Balanced retirement with a 540 input height and a 1920x1080 output; the eye,
    /// frame, epoch, success, upscaler and input width can vary.
    /// </summary>
    private static void Retire(ViewHistory history, int eye, int frame, int epoch, bool ok = true,
        UpscalerKind upscaler = UpscalerKind.Dlss, int inputWidth = 960)
        => history.RecordRetirement(Cam, eye, frame, epoch, ok, upscaler, UpscalingPreset.Balanced,
            inputWidth, 540, 1920, 1080);

    [Fact]
    public void AnEpochIsConsumedOncePerEye()
    {
        var history = new ViewHistory();
        // Each distinct pair of the last two arguments is reported as a change only the first
        // time.
        Assert.True(history.ConsumeEpochChange(Cam, 0, 0));
        Assert.False(history.ConsumeEpochChange(Cam, 0, 0));
        Assert.True(history.ConsumeEpochChange(Cam, 1, 0));
        Assert.True(history.ConsumeEpochChange(Cam, 0, 1));
    }

    [Fact]
    public void RetiredFrameSummaryListsEyesInOrderUnderOneMode()
    {
        var history = new ViewHistory();
        var summary = new RetiredFrameSummary();
        // Eyes are retired out of order with different input widths, so the summary shows the
        // sorting.
        Retire(history, 1, 8, 0, inputWidth: 800);
        Retire(history, 0, 8, 0, inputWidth: 900);
        Assert.True(history.TryGetRetiredFrame(Cam, summary));
        Assert.Equal(8, summary.FrameIndex);
        Assert.Equal(UpscalingPreset.Balanced, summary.Preset);
        Assert.Equal(2, summary.EyeCount);
        Assert.Equal((0, 900), (summary.Eyes[0].Eye, summary.Eyes[0].InputWidth));
        Assert.Equal((1, 800), (summary.Eyes[1].Eye, summary.Eyes[1].InputWidth));

        // Eyes retired under different upscalers are not one frame.
        Retire(history, 1, 8, 0, upscaler: UpscalerKind.Fsr3);
        Assert.False(history.TryGetRetiredFrame(Cam, summary));
        Assert.Equal(0, summary.EyeCount);
    }

    [Fact]
    public void RetiredFrameSummaryRefusesEyesOutsideTheStereoPair()
    {
        var history = new ViewHistory();
        var summary = new RetiredFrameSummary();
        // Eye 2 is outside the stereo pair, and the frame stays refused even after eyes 0 and 1
        // are added.
        Retire(history, 2, 8, 0);
        Assert.False(history.TryGetRetiredFrame(Cam, summary));

        Retire(history, 0, 8, 0);
        Retire(history, 1, 8, 0);
        Assert.False(history.TryGetRetiredFrame(Cam, summary));
    }

    [Fact]
    public void ForgetDropsTheCamerasHistory()
    {
        var history = new ViewHistory();
        history.AdvanceGeneration(Cam);
        Retire(history, 0, 1, 1);
        // After Forget, the expected eyes and generation read 0 and the last fully retired frame
        // reads -1.
        history.Forget(Cam);
        Assert.Equal(0, history.ExpectedEyes(Cam));
        Assert.Equal(0, history.Generation(Cam));
        Assert.Equal(-1, history.LastFullyRetiredFrame(Cam));
    }
}
