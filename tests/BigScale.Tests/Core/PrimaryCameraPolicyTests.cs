using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class PrimaryCameraPolicyTests
{
    [Theory]
    [InlineData(1, true, 100L, 10, 0, 50L, 10, false)]   // no candidate
    [InlineData(1, true, 100L, 10, 2, 0L, 10, false)]    // candidate without area
    [InlineData(2, false, 100L, 0, 2, 500L, 10, false)]  // already the primary
    [InlineData(0, false, 0L, 0, 2, 50L, 10, true)]      // no primary recorded
    [InlineData(1, false, 100L, 10, 2, 50L, 10, true)]   // primary not live
    [InlineData(1, true, 100L, 8, 2, 50L, 10, true)]     // primary missed a frame
    [InlineData(1, true, 100L, 9, 2, 100L, 10, false)]   // equal area keeps the primary
    [InlineData(1, true, 100L, 9, 2, 101L, 10, true)]    // larger area wins
    public void PromotesOnlyWhenThePrimaryIsMissingStaleOrSmaller(
        int primary, bool live, long primaryArea, int lastSeen, int candidate, long candidateArea, int frame, bool promote)
        => Assert.Equal(promote, PrimaryCameraPolicy.ShouldPromote(primary, live, primaryArea, lastSeen, candidate, candidateArea, frame));
}
