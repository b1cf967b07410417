/*
 * Feeds HudTelemetry cumulative rendered and generated frame counters at timestamps and reads back
 * a rate of rendered plus generated frames per second, reported at the end of each measuring
 * window. Observe returns true once it has a rate to show. A new identity, a falling counter,
 * Reset or a NaN time each start the measurement again. DecorateFps appends a total to the lone
 * number of a stock FPS label.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class HudTelemetryTests
{
    /// <summary>
    /// Fixes generation 1, FSR and multiplier 2, so a test changes the identity only by passing
    /// another multiplier.
    /// </summary>
    private static bool Observe(HudTelemetry telemetry, double now, ulong rendered, ulong generated, out int fps,
        uint generation = 1, int multiplier = 2)
        => telemetry.Observe(now, generation, FrameGenerationKind.Fsr, multiplier, rendered, generated, out fps);

    [Fact]
    public void MeasuresCombinedPresentsOverEachWindow()
    {
        var telemetry = new HudTelemetry();
        // The first sample only sets the baseline, and 0.2 s later there is still no rate to
        // report.
        Assert.False(Observe(telemetry, 10.0, 1000, 1000, out var fps));
        Assert.False(Observe(telemetry, 10.2, 1020, 1020, out fps));
        Assert.Equal(0, fps);
        // (1060 + 1060) - (1000 + 1000) = 120 presents over 0.5 s gives 240.
        Assert.True(Observe(telemetry, 10.5, 1060, 1060, out fps));
        Assert.Equal(240, fps);

        // Inside the next window the last rate is repeated; the window restarts at each report.
        Assert.True(Observe(telemetry, 10.7, 1100, 1100, out fps));
        Assert.Equal(240, fps);
        // Measured from the 10.5 report, not from 10.7: 2210 - 2120 = 90 presents over 1.0 s gives
        // 90.
        Assert.True(Observe(telemetry, 11.5, 1105, 1105, out fps));
        Assert.Equal(90, fps);
    }

    [Fact]
    public void StartsOverOnANewIdentityACounterDropOrAReset()
    {
        var telemetry = new HudTelemetry();
        Observe(telemetry, 0.0, 0, 0, out _);
        Observe(telemetry, 1.0, 60, 60, out _);

        // The multiplier moves from 2 to 3, so this sample is only a new baseline.
        Assert.False(Observe(telemetry, 2.0, 120, 120, out var fps, multiplier: 3));
        // Rendered falls from 120 to 60, which restarts the measurement too.
        Assert.False(Observe(telemetry, 3.0, 60, 200, out fps, multiplier: 3));
        Assert.Equal(0, fps);
        // From the 3.0 baseline, 380 - 260 = 120 presents over 1.0 s gives 120.
        Assert.True(Observe(telemetry, 4.0, 120, 260, out fps, multiplier: 3));
        Assert.Equal(120, fps);

        telemetry.Reset();
        Assert.False(Observe(telemetry, 5.0, 180, 320, out _, multiplier: 3));
        Assert.False(Observe(telemetry, double.NaN, 240, 380, out _, multiplier: 3));
    }

    [Fact]
    public void RoundsHalfRatesAwayFromZero()
    {
        var telemetry = new HudTelemetry();
        Observe(telemetry, 0.0, 0, 0, out _);
        // 121 presents over 2.0 s is 60.5, which rounds up to 61.
        Observe(telemetry, 2.0, 121, 0, out var fps);
        Assert.Equal(61, fps);
    }

    /// <summary>
    /// A null total shows as --, and markup around the number is kept. A number with two dots, an
    /// unclosed tag or an empty label comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("60 FPS", null, "60/-- FPS")]
    [InlineData("<size=20>59.8</size> FPS", 120, "<size=20>59.8/120</size> FPS")]
    [InlineData("1.2.3 FPS", 120, "1.2.3 FPS")]
    [InlineData("FPS <b 60", 120, "FPS <b 60")]
    [InlineData("", 120, "")]
    public void DecoratesOnlyASingleNumberOutsideMarkup(string stock, int? total, string expected)
        => Assert.Equal(expected, HudTelemetry.DecorateFps(stock, total));
}
