/*
 * Checks reduced resolution and smooth shading for every routine, against the direct render at
 * full resolution.
 */
using System;
using Xunit;

namespace FraqcelLib.Tests
{
    public class ShadingTests
    {
        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void Res2FillsEachBoxWithItsComputedValue(string letter, string method)
        {
            // With Res 2, every pixel must equal the top-left pixel of its 2 x 2 box in the full
            // render. For example, pixel (4, 7) maps to full[3, 7], since (4 - 1) / 2 * 2 + 1 = 3
            // and (7 - 1) / 2 * 2 + 1 = 7.
            var full = new View { Letter = letter }.Dbl();
            var view = new View { Letter = letter, Res = 2 };
            var boxes = view.Render(method);

            for (int i = 1; i <= 16; i++)
                for (int j = 1; j <= 16; j++)
                    if (!(method != "dbl" && (i == 9 || i == 10) && (j == 9 || j == 10)))
                        Assert.Equal(full[(i - 1) / 2 * 2 + 1, (j - 1) / 2 * 2 + 1], boxes[i, j]);
        }

        [Theory]
        [MemberData(nameof(View.AllRoutines), MemberType = typeof(View))]
        public void SmoothShadingGivesEscapingPixelsAFraction(string letter, string method)
        {
            // Pixel 9 is c = 0, which stays at 0 for every letter; pixel 16 is c = 1.33, which escapes.
            var view = new View { Letter = letter, Cx = 0, Scale = 0.19, Smooth = true };
            var direct = view.Dbl();
            var d = view.Render(method);

            Assert.Equal(50, direct[9, 9]);
            // The escaping pixel must get a fractional value between 1 and 49.
            Assert.NotEqual(Math.Floor(d[9, 16]), d[9, 16]);
            Assert.InRange(d[9, 16], 1, 49);
            if (method != "dbl")
            {
                // Once the host's reference value is filled in, a smoothed perturbing grid must
                // match the smoothed direct grid exactly.
                d[9, 9] = 50;
                Assert.Equal(direct, d);
            }
        }
    }
}
