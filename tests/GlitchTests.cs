/*
 * Covers the glitch flag grid, the correction pass over previously flagged pixels and the
 * parallelism message, for each routine that perturbs. Perturbing pairs each letter with "pert",
 * and m, r and t with "0", which View.Render parses as series order 0.
 */
using System;
using Xunit;

namespace FraqcelLib.Tests
{
    public class GlitchTests
    {
        // Every routine that perturbs: the seven letters' own, then the three series letters.
        public static TheoryData<string, string> Perturbing()
        {
            var data = new TheoryData<string, string>();
            foreach (var letter in new[] { "m", "b", "c", "f", "r", "t", "p" })
                data.Add(letter, "pert");
            foreach (var letter in new[] { "m", "r", "t" })
                data.Add(letter, "0");
            return data;
        }

        [Theory]
        [MemberData(nameof(Perturbing))]
        public void PixelsBelowGlitchDetectAreFlagged(string letter, string method)
        {
            // A tolerance of 1e12 makes glitchDetect (|Z|^2 times the tolerance) far larger than
            // any pixel's value, so every pixel is flagged except the reference at data (9, 9).
            // Glitch indices run one higher than data indices.
            var view = new View { Letter = letter, Tolerance = 1e12 };
            view.Render(method);

            Assert.True(view.FlagGlitch);
            for (int i = 1; i <= 16; i++)
                for (int j = 1; j <= 16; j++)
                    Assert.Equal(i == 9 && j == 9 ? 0 : 1, view.Glitch[i + 1, j + 1]);
        }

        [Theory]
        [MemberData(nameof(Perturbing))]
        public void CorrectionPassRecomputesOnlyFlaggedPixels(string letter, string method)
        {
            var direct = new View { Letter = letter }.Dbl();
            var old = new double[17, 17];
            old[3, 5] = old[12, 14] = -1;
            var flags = new int[18, 18];
            flags[4, 6] = 1;
            // Flag (4, 6) marks data pixel (3, 5), which must come out equal to the direct render.
            // Unflagged (12, 14) must keep -1 and (4, 4) must keep 0.
            var view = new View { Letter = letter, NumPointsMP = 2, PrevGlitchFlag = flags, Data = old };

            var now = view.Render(method);

            Assert.Equal(direct[3, 5], now[3, 5]);
            Assert.Equal(-1, now[12, 14]);
            Assert.Equal(0, now[4, 4]);
            Assert.StartsWith("Correcting initial results (2)... 100%", View.Status);
        }

        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void LeavingProcessorsUnusedLimitsParallelism(string letter, string method)
        {
            // Leaving ProcessorCount - 1 processors unused must cap the degree of parallelism at 1
            // and add a note at the end of the status bar.
            new View { Letter = letter, Dll = Environment.ProcessorCount - 1 }.Render(method);

            Assert.StartsWith("Calculating... 100%", View.Status);
            Assert.EndsWith("      Degree of parallelism limited to 1.", View.Status);
        }
    }
}
