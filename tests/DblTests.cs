using Xunit;

// The routines share one status bar, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FraqcelLib.Tests
{
    public class DblTests
    {
        [Fact]
        public void MandelbrotViewGivesKnownCountsAndFullProgress()
        {
            // 7 x 5 pixels, 0.5 apart, upper left at -2 + 1i; sheet data starts at index 1.
            var data = new double[6, 8];
            new MainClass().fraqcelDbl(ref data, "m", 0, false, -1, -2, 1, 0.5, 1, 50, 0, 0, 0, 0, 0, 5, 7);

            Assert.Equal(50, data[3, 5]);   // c = 0 stays bounded
            Assert.Equal(2, data[3, 7]);    // c = 1: z1 = 1, z2 = 2, |z2|^2 = 4 escapes
            Assert.StartsWith("Calculating... 100%", View.Status);
        }
    }
}
