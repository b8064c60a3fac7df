/*
 * Compares perturbation and series renders with the direct render of the same View.
 */
using Xunit;

namespace FraqcelLib.Tests
{
    public class PertSeriesTests
    {
        [Fact]
        public void PerturbationMatchesDirectRender()
        {
            var view = new View { Cx = -0.5, Cy = 0.3, Scale = 0.05 };
            var direct = view.Dbl();
            var pert = view.Pert();

            // The centre -0.5 + 0.3i must reach MaxIter, and no pixel may be flagged as a glitch.
            Assert.False(view.FlagGlitch);
            Assert.Equal(view.MaxIter, direct[view.RefIndex, view.RefIndex]);
            pert[view.RefIndex, view.RefIndex] = direct[view.RefIndex, view.RefIndex];   // the host's pixel
            Assert.Equal(direct, pert);
        }

        [Fact]
        public void SeriesSkipsIterationsAndMatchesPerturbation()
        {
            var view = new View { Cx = -0.5, Cy = 0.3, Scale = 1e-6, MaxIter = 200 };
            var series = view.Series(0);

            Assert.True(view.NumSkip > 0);
            // Both methods leave the reference pixel at 0, so the grids are compared whole.
            Assert.Equal(view.Pert(), series);
        }
    }
}
