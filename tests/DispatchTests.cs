/*
 * Checks how MainClass picks a routine from the letter and how the equation parameter is used, by
 * rendering default Views (16 x 16 pixels around -0.5, scale 0.2, 50 iterations) and comparing
 * whole grids. The letters b, c, f, p, t and r must each give a grid unlike m's, and any other
 * letter must give m's grid exactly. Only r reacts to the equation parameter. For series, only r
 * and t have grids of their own.
 */
using System.Linq;
using Xunit;

namespace FraqcelLib.Tests
{
    public class DispatchTests
    {
        static readonly string[] OwnLetters = { "b", "c", "f", "p", "t", "r" };

        [Fact]
        public void EachLetterReachesItsOwnRoutineAndOthersFallBackToM()
        {
            var m = new View().Dbl();
            foreach (var letter in OwnLetters)
            {
                Assert.NotEqual(m, new View { Letter = letter }.Dbl());
                Assert.NotEqual(m, new View { Letter = letter }.Pert());
            }
            // Unlisted letters, including "M", the empty string and null, must reproduce the m
            // grid exactly.
            foreach (var letter in new[] { "x", "M", "", null })
            {
                Assert.Equal(m, new View { Letter = letter }.Dbl());
                // Perturbation grids are compared with m's perturbation grid rather than m's
                // direct one, because the perturbation routine leaves the centre pixel at 0 for
                // the host to fill.
                Assert.Equal(new View().Pert(), new View { Letter = letter }.Pert());
            }
        }

        [Fact]
        public void EqnParameterChangesOnlyR()
        {
            Assert.NotEqual(new View { Letter = "r" }.Dbl(), new View { Letter = "r", Eqn = 4 }.Dbl());
            Assert.NotEqual(new View { Letter = "r" }.Pert(), new View { Letter = "r", Eqn = 4 }.Pert());
            // Raising the parameter from 3 to 4 changes the rotation angle in r's orbit (2π/p) but
            // must leave every other letter, m included, unchanged.
            foreach (var letter in OwnLetters.Where(l => l != "r").Append("m"))
                Assert.Equal(new View { Letter = letter }.Dbl(), new View { Letter = letter, Eqn = 4 }.Dbl());
        }

        [Fact]
        public void SeriesHasOwnRoutinesForROrTAndUsesMForOtherLetters()
        {
            var m = new View().Series(0);
            Assert.NotEqual(m, new View { Letter = "r" }.Series(0));
            Assert.NotEqual(m, new View { Letter = "t" }.Series(0));
            // "x" is here too: an unknown letter also falls back to the m series routine, just as
            // Orbit then computes m's orbit.
            foreach (var letter in new[] { "b", "c", "f", "p", "x" })
                Assert.Equal(m, new View { Letter = letter }.Series(0));
        }

        [Theory]
        [InlineData("m")]
        [InlineData("r")]
        [InlineData("t")]
        public void EverySeriesOrderRunsAndMatchesTheDirectRender(string letter)
        {
            // The small scale keeps the block close to the reference, so each order, including -1,
            // must skip some iterations.
            var view = new View { Letter = letter, Cx = -0.5, Cy = 0.3, Scale = 1e-6, MaxIter = 200 };
            var direct = view.Dbl();
            foreach (int order in new[] { 3, 5, -1 })
            {
                // NumSkip is passed by ref, so it is reset before each order and the check below
                // applies to that call alone.
                view.NumSkip = 0;
                var series = view.Series(order);
                Assert.True(view.NumSkip > 0);
                series[view.RefIndex, view.RefIndex] = direct[view.RefIndex, view.RefIndex];
                Assert.Equal(direct, series);
                Assert.StartsWith("Calculating... 100%", View.Status);
            }
        }
    }
}
