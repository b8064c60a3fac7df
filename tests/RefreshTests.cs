/*
 * Checks the refresh modes against old data prefilled with -1, so any pixel a routine leaves alone
 * still reads -1. Modes 1 and 3 must change nothing. Mode 2 must recompute only the pixels whose
 * old value equals PrevMaxIter. Mode -1 pans by R1 rows and C1 columns and keeps the pixels the
 * old view still covers. Every case runs over all routines. For perturbing methods the reference
 * pixel (9, 9) is skipped, because the host fills it.
 */
using Xunit;

namespace FraqcelLib.Tests
{
    public class RefreshTests
    {
        /// <summary>
        /// Row 0 and column 0 lie outside the sheet data but are filled too, so the whole array
        /// must come through unchanged.
        /// </summary>
        static double[,] Filled(int size, double value)
        {
            var d = new double[size + 1, size + 1];
            for (int i = 0; i <= size; i++)
                for (int j = 0; j <= size; j++)
                    d[i, j] = value;
            return d;
        }

        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void Types1And3LeaveTheDataAlone(string letter, string method)
        {
            var old = Filled(16, -1);
            Assert.Equal(old, new View { Letter = letter, Refresh = 1, Data = old }.Render(method));
            Assert.Equal(old, new View { Letter = letter, Refresh = 3, Data = old }.Render(method));
        }

        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void Type2RecomputesOnlyPixelsAtThePreviousMaxIter(string letter, string method)
        {
            // Pixels that hit the cap of 10 are marked 10 in the old data and all the others -1.
            // In the new render only the marked pixels should reach their 40-iteration values.
            var low = new View { Letter = letter, MaxIter = 10 }.Render(method);
            var high = new View { Letter = letter, MaxIter = 40 }.Render(method);
            var old = Filled(16, -1);
            int recomputed = 0;
            for (int i = 1; i <= 16; i++)
                for (int j = 1; j <= 16; j++)
                    if (low[i, j] == 10) { old[i, j] = 10; recomputed++; }

            var now = new View { Letter = letter, MaxIter = 40, Refresh = 2, PrevMaxIter = 10, Data = old }.Render(method);

            // At least 2 and at most 255 of the 256 pixels are marked, so both the recomputed and
            // the kept branch are tested.
            Assert.InRange(recomputed, 2, 255);
            for (int i = 1; i <= 16; i++)
                for (int j = 1; j <= 16; j++)
                    if (!(method != "dbl" && i == 9 && j == 9))
                        Assert.Equal(old[i, j] == 10 ? high[i, j] : -1, now[i, j]);
        }

        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void PanKeepsThePixelsTheOldViewStillCovers(string letter, string method)
        {
            var full = new View { Letter = letter }.Render(method);
            foreach (var (r1, c1) in new[] { (3, 2), (-3, 2), (3, -2), (-3, -2) })
            {
                // For example, with r1 = 3 rows 1 to 12 keep -1 and rows 13 to 16 are recomputed.
                // With r1 = -3 rows 4 to 16 keep -1 and rows 1 to 3 are recomputed.
                var now = new View { Letter = letter, Refresh = -1, R1 = r1, C1 = c1, Nav = 16, Data = Filled(16, -1) }.Render(method);

                // A pan by a non-negative offset keeps the first 16 - offset rows (or columns), a
                // pan by a negative one the rows past -offset.
                for (int i = 1; i <= 16; i++)
                    for (int j = 1; j <= 16; j++)
                        if (!(method != "dbl" && i == 9 && j == 9))
                            Assert.Equal((r1 >= 0 ? i < 16 - r1 : i > -r1) && (c1 >= 0 ? j < 16 - c1 : j > -c1) ? -1 : full[i, j], now[i, j]);
            }
        }
    }
}
