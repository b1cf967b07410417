/*
 * Checks that NeuralRenderingModes holds pass counts to 1 through 5 and repairs unit values before
 * holding them to 0 through 2.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class NeuralRenderingModesTests
{
    [Theory]
    [InlineData(0, 1)]
    [InlineData(3, 3)]
    [InlineData(9, 5)]
    public void PassesAreClampedToOneThroughFive(int passes, int clamped)
        => Assert.Equal(clamped, NeuralRenderingModes.ClampPasses(passes));

    /// <summary>
    /// NaN takes the fallback. Infinity with a NaN fallback yields 1. Values outside 0 to 2 clamp
    /// to the nearer end.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 0.5f, 0.5f)]
    [InlineData(float.PositiveInfinity, float.NaN, 1f)]
    [InlineData(-0.1f, 1f, 0f)]
    [InlineData(2.5f, 1f, 2f)]
    [InlineData(1.25f, 1f, 1.25f)]
    public void UnitValuesRepairToTheFallbackAndClampToZeroThroughTwo(float value, float fallback, float expected)
        => Assert.Equal(expected, NeuralRenderingModes.ClampUnit(value, fallback));
}
