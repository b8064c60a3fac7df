/*
 * Computes escape-time values for one block of pixels (rows rr1..rr2 and columns cc1..cc2, sampled
 * every res pixels) under the map z → z² + c·e^{iθn}, by perturbation around a reference orbit
 * held in xMP and yMP. Reference-orbit values first feed a degree-5 two-variable series for the
 * pixel delta. The exact delta orbits of the block's four corners then test that series, which
 * fixes how many iterations every pixel may skip. Rows are then computed in parallel in chunks,
 * with the Excel status bar updated between chunks, and pixels whose orbit trips glitchDetect are
 * flagged. All results go to cloned arrays that are copied back at the end, along with flagGlitch
 * and, in single-point mode, numSkip.
 */
using FraqcelLib;
using System;
using Microsoft.Office.Interop.Excel;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace FraqcelLib
{
    public partial class CLoop
    {
        /// <summary>
        /// Outputs are imageData, glitchFlag, flagGlitch and numSkip. xMP, yMP and glitchDetect are
        /// read only in column 1, at first-dimension indices up to iteration, so that dimension
        /// must reach index iteration. imageData is addressed at [rRef - 1 + row, cRef - 1 + col]
        /// and the glitch arrays at [rRef + row, cRef + col], where row and col are offsets from
        /// the reference pixel. A refreshType of 1, or anything above 2, leaves every pixel
        /// untouched.
        /// </summary>
        public static void rSeries5(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, double eqnParameter, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {
            // Complex-plane distance between neighbouring sampled pixels. For example, scaleTerm
            // 0.001 with res 2 gives 0.002.
            double pixelStepP = scaleTerm * res;
            // Number of sampled rows, counted by ri from 0 to r - 1. For example, rr1 = -100, rr2
            // = 100 and res = 2 give 200 / 2 + 1 = 101. Integer division drops a trailing partial
            // step.
            int r = ((rr2 - rr1) / res) + 1;
            /// Start this at the top left corner of the quadrant
            double zrP = x0 + (scaleTerm * cc1);
            // Rows grow downward while the imaginary axis grows upward, so row offsets are
            // subtracted here and in cImag below.
            double ziP = y0 - (scaleTerm * rr1);
            // Once this is true, every pixel starts its perturbation at reference index 1 and the
            // series is not used. It is set when there are too few reference iterations, when
            // coefficients overflow early, or when any corner fails the test.
            bool skipSeriesFlag = false; ///Test flag for series skipping skips
            // Reference index at which pixels start: the smallest validTerms over the four
            // corners, or 0 when the series is skipped.
            int skipNumber = 0;
            /// Coefficient terms for series calculation.  Could go to iteration - 1 below, but leaving it as is for now because no harm
            double[] A1r = new double[iteration];
            double[] A2r = new double[iteration];
            double[] A1i = new double[iteration];
            double[] A2i = new double[iteration];
            double[] B1r = new double[iteration];
            double[] B2r = new double[iteration];
            double[] B3r = new double[iteration];
            double[] B1i = new double[iteration];
            double[] B2i = new double[iteration];
            double[] B3i = new double[iteration];
            double[] C1r = new double[iteration];
            double[] C2r = new double[iteration];
            double[] C3r = new double[iteration];
            double[] C4r = new double[iteration];
            double[] C1i = new double[iteration];
            double[] C2i = new double[iteration];
            double[] C3i = new double[iteration];
            double[] C4i = new double[iteration];
            double[] D1r = new double[iteration];
            double[] D2r = new double[iteration];
            double[] D3r = new double[iteration];
            double[] D4r = new double[iteration];
            double[] D5r = new double[iteration];
            double[] D1i = new double[iteration];
            double[] D2i = new double[iteration];
            double[] D3i = new double[iteration];
            double[] D4i = new double[iteration];
            double[] D5i = new double[iteration];
            double[] E1r = new double[iteration];
            double[] E2r = new double[iteration];
            double[] E3r = new double[iteration];
            double[] E4r = new double[iteration];
            double[] E5r = new double[iteration];
            double[] E6r = new double[iteration];
            double[] E1i = new double[iteration];
            double[] E2i = new double[iteration];
            double[] E3i = new double[iteration];
            double[] E4i = new double[iteration];
            double[] E5i = new double[iteration];
            double[] E6i = new double[iteration];
            /// set bailout to 4 by default; set to not-4 for smooth coloring
            int bailout = 4;
            // bailout is compared with |z|², so the default 4 is an escape radius of 2. With
            // flagSmooth, the corner test and the perturbation loop use the same highBailout that
            // the smooth escape loop below uses.
            if (flagSmooth)
            {
                bailout = highBailout;
            }
            // At step n the c term is rotated by n·theta. For example, eqnParameter 4 gives π/2,
            // so the rotation pattern repeats every four steps.
            double theta = 2 * Math.PI / eqnParameter;
            /// Copy array
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            /// reset glitch flag
            flagGlitch = false;
            // Shared by every row worker, so it is only incremented with Interlocked. flagGlitch
            // is derived from it once all rows are done.
            int cntFlagGlitch = 0;
            int mpLimit = -1;
            int numCores = Environment.ProcessorCount;
            string footerLimit = "";
            // flagDllOption is the number of logical processors to leave free. For example, 8
            // processors with flagDllOption 2 give mpLimit 6. A negative option, or one at or
            // above the processor count, keeps mpLimit at -1 with an empty footer.
            if ((flagDllOption > -1) && (numCores - flagDllOption > 0))
            {
                mpLimit = numCores - flagDllOption;
                footerLimit = string.Format("      Degree of parallelism limited to {0}.", mpLimit);
            }
            ParallelOptions options = new ParallelOptions();
            // A MaxDegreeOfParallelism of -1 means no limit in ParallelOptions.
            options.MaxDegreeOfParallelism = mpLimit;
            // Attaches to the running Excel instance only to write progress to its status bar.
            excelApp = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            
            // Reference point series calculations

            bool flagBreak = false;
            // Highest coefficient index known to be finite. It bounds the corner orbit below.
            // Without an overflow it ends at iteration - 1.
            int numIter = 0;
            if (numPointsMP == 1)
            {
                // Single-point runs report plain progress. Multi-point runs report a correction
                // pass and show numPointsMP.
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", numCores, footerLimit);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", numCores, numPointsMP, footerLimit);
            }
            // Skip series if too few iterations...
            if (numPointsMP == 1)
            {
                // With fewer than 10 reference iterations, the series is not built at all.
                if (iteration < 10)
                {
                    skipSeriesFlag = true;
                }
            }
            else
            {
                // In multi-point mode, prevGlitchInfo2 must also reach 10 for the series to be
                // built.
                if ((iteration < 10) || (prevGlitchInfo2 < 10))
                {
                    skipSeriesFlag = true;
                }
            }
            if (!skipSeriesFlag)
            {
                // First-iteration coefficients
                A1r[1] = 2 * (Math.Cos(theta) * xMP[1, 1] - Math.Sin(theta) * yMP[1, 1]) + Math.Cos(theta * 2);
                // Index 1 describes d2 = 2·Z1·d1 + d1² + δc·e^{2iθ}, where d1 = δc·e^{iθ} and Z1 =
                // (xMP[1,1], yMP[1,1]). The x coefficient of the linear part is 2·Z1·e^{iθ} +
                // e^{2iθ}. The y coefficient is i times that, which is why A1i is -A2r and A2i is
                // A1r below.
                A2r[1] = -2 * (Math.Sin(theta) * xMP[1, 1] + Math.Cos(theta) * yMP[1, 1]) - Math.Sin(theta * 2);
                // d1² = (x² - y² + 2ixy)·e^{2iθ}. So the x² coefficient is e^{2iθ} (cos² - sin²
                // and 2·cos·sin), the y² coefficient is its negative, and the xy coefficient is
                // 2i·e^{2iθ}, giving B3r = -2·sin 2θ and B3i = 2·cos 2θ. C, D and E stay zero at
                // index 1 because d2 has no cubic terms.
                B1r[1] = Math.Cos(theta) * Math.Cos(theta) - Math.Sin(theta) * Math.Sin(theta);
                B2r[1] = -B1r[1];
                B3r[1] = -4 * Math.Cos(theta) * Math.Sin(theta);
                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B1i[1] = 2 * Math.Cos(theta) * Math.Sin(theta);
                B2i[1] = -B1i[1];
                B3i[1] = 2 * B1r[1];
                // Each pass substitutes the index ii - 1 series for d into d(ii+1) = 2·Z(ii)·d +
                // d² + δc·e^{iθ(ii+1)}, with Z(ii) from row ii of xMP/yMP, and keeps monomials up
                // to degree 5. Every right-hand side reads only [ii - 1], so the statements within
                // one pass can be reordered freely. The bound iteration - 1 is the last slot of
                // the arrays.
                for (int ii = 2; ii <= iteration - 1; ii++)
                {
                    flagBreak = false;
                    /// Record the last iteration used   
                    numIter = ii;
                    // Only the A terms pick up the rotated c term, because c enters d linearly.
                    // The x part adds e^{iθ(ii+1)} and the y part adds i·e^{iθ(ii+1)}.
                    A1r[ii] = 2 * (-A1i[ii - 1] * yMP[ii, 1] + A1r[ii - 1] * xMP[ii, 1]) + Math.Cos(theta * (ii + 1));
                    A2r[ii] = 2 * (-A2i[ii - 1] * yMP[ii, 1] + A2r[ii - 1] * xMP[ii, 1]) - Math.Sin(theta * (ii + 1));
                    // Each quadratic term is the square or cross product of the linear terms taken
                    // from d², plus 2·Z times the previous quadratic term. For example, B1 gets
                    // A1r² - A1i², and B3 gets 2·A1·A2.
                    B1r[ii] = -A1i[ii - 1] * A1i[ii - 1] + A1r[ii - 1] * A1r[ii - 1] + 2 * (-B1i[ii - 1] * yMP[ii, 1] + B1r[ii - 1] * xMP[ii, 1]);
                    B2r[ii] = -A2i[ii - 1] * A2i[ii - 1] + A2r[ii - 1] * A2r[ii - 1] + 2 * (-B2i[ii - 1] * yMP[ii, 1] + B2r[ii - 1] * xMP[ii, 1]);
                    B3r[ii] = 2 * (-A1i[ii - 1] * A2i[ii - 1] + A1r[ii - 1] * A2r[ii - 1] - B3i[ii - 1] * yMP[ii, 1] + B3r[ii - 1] * xMP[ii, 1]);
                    // Cubic terms come from 2·A·B products in d² plus 2·Z times the previous cubic
                    // term. C3 (x²y) collects A1·B3 and A2·B1.
                    C1r[ii] = 2 * (-A1i[ii - 1] * B1i[ii - 1] + A1r[ii - 1] * B1r[ii - 1] - C1i[ii - 1] * yMP[ii, 1] + C1r[ii - 1] * xMP[ii, 1]);
                    C2r[ii] = 2 * (-A2i[ii - 1] * B2i[ii - 1] + A2r[ii - 1] * B2r[ii - 1] - C2i[ii - 1] * yMP[ii, 1] + C2r[ii - 1] * xMP[ii, 1]);
                    C3r[ii] = 2 * (-A1i[ii - 1] * B3i[ii - 1] + A1r[ii - 1] * B3r[ii - 1] - A2i[ii - 1] * B1i[ii - 1] + A2r[ii - 1] * B1r[ii - 1] - C3i[ii - 1] * yMP[ii, 1] + C3r[ii - 1] * xMP[ii, 1]);
                    C4r[ii] = 2 * (-A1i[ii - 1] * B2i[ii - 1] + A1r[ii - 1] * B2r[ii - 1] - A2i[ii - 1] * B3i[ii - 1] + A2r[ii - 1] * B3r[ii - 1] - C4i[ii - 1] * yMP[ii, 1] + C4r[ii - 1] * xMP[ii, 1]);
                    A1i[ii] = 2 * (A1i[ii - 1] * xMP[ii, 1] + A1r[ii - 1] * yMP[ii, 1]) + Math.Sin(theta * (ii + 1));
                    A2i[ii] = 2 * (A2i[ii - 1] * xMP[ii, 1] + A2r[ii - 1] * yMP[ii, 1]) + Math.Cos(theta * (ii + 1));
                    B1i[ii] = 2 * (A1i[ii - 1] * A1r[ii - 1] + B1i[ii - 1] * xMP[ii, 1] + B1r[ii - 1] * yMP[ii, 1]);
                    B2i[ii] = 2 * (A2i[ii - 1] * A2r[ii - 1] + B2i[ii - 1] * xMP[ii, 1] + B2r[ii - 1] * yMP[ii, 1]);
                    B3i[ii] = 2 * (A1i[ii - 1] * A2r[ii - 1] + A1r[ii - 1] * A2i[ii - 1] + B3i[ii - 1] * xMP[ii, 1] + B3r[ii - 1] * yMP[ii, 1]);
                    C1i[ii] = 2 * (A1i[ii - 1] * B1r[ii - 1] + A1r[ii - 1] * B1i[ii - 1] + C1i[ii - 1] * xMP[ii, 1] + C1r[ii - 1] * yMP[ii, 1]);
                    C2i[ii] = 2 * (A2i[ii - 1] * B2r[ii - 1] + A2r[ii - 1] * B2i[ii - 1] + C2i[ii - 1] * xMP[ii, 1] + C2r[ii - 1] * yMP[ii, 1]);
                    C3i[ii] = 2 * (A1i[ii - 1] * B3r[ii - 1] + A1r[ii - 1] * B3i[ii - 1] + A2i[ii - 1] * B1r[ii - 1] + A2r[ii - 1] * B1i[ii - 1] + C3i[ii - 1] * xMP[ii, 1] + C3r[ii - 1] * yMP[ii, 1]);
                    C4i[ii] = 2 * (A1i[ii - 1] * B2r[ii - 1] + A1r[ii - 1] * B2i[ii - 1] + A2i[ii - 1] * B3r[ii - 1] + A2r[ii - 1] * B3i[ii - 1] + C4i[ii - 1] * xMP[ii, 1] + C4r[ii - 1] * yMP[ii, 1]);

                    // Quartic terms collect B·B squares and cross products plus 2·A·C pairs whose
                    // monomials multiply to the target. D5 (x²y²), for example, gathers B3²,
                    // A1·C4, A2·C3 and B1·B2.
                    D1r[ii] = -B1i[ii - 1] * B1i[ii - 1] + B1r[ii - 1] * B1r[ii - 1] + 2 * (-A1i[ii - 1] * C1i[ii - 1] + A1r[ii - 1] * C1r[ii - 1] - D1i[ii - 1] * yMP[ii, 1] + D1r[ii - 1] * xMP[ii, 1]);
                    D2r[ii] = -B2i[ii - 1] * B2i[ii - 1] + B2r[ii - 1] * B2r[ii - 1] + 2 * (-A2i[ii - 1] * C2i[ii - 1] + A2r[ii - 1] * C2r[ii - 1] - D2i[ii - 1] * yMP[ii, 1] + D2r[ii - 1] * xMP[ii, 1]);
                    D3r[ii] = 2 * (-A1i[ii - 1] * C3i[ii - 1] + A1r[ii - 1] * C3r[ii - 1] - A2i[ii - 1] * C1i[ii - 1] + A2r[ii - 1] * C1r[ii - 1] - B1i[ii - 1] * B3i[ii - 1] + B1r[ii - 1] * B3r[ii - 1] - D3i[ii - 1] * yMP[ii, 1] + D3r[ii - 1] * xMP[ii, 1]);
                    D4r[ii] = 2 * (-A1i[ii - 1] * C2i[ii - 1] + A1r[ii - 1] * C2r[ii - 1] - A2i[ii - 1] * C4i[ii - 1] + A2r[ii - 1] * C4r[ii - 1] - B2i[ii - 1] * B3i[ii - 1] + B2r[ii - 1] * B3r[ii - 1] - D4i[ii - 1] * yMP[ii, 1] + D4r[ii - 1] * xMP[ii, 1]);
                    D5r[ii] = -B3i[ii - 1] * B3i[ii - 1] + B3r[ii - 1] * B3r[ii - 1] + 2 * (-A1i[ii - 1] * C4i[ii - 1] + A1r[ii - 1] * C4r[ii - 1] - A2i[ii - 1] * C3i[ii - 1] + A2r[ii - 1] * C3r[ii - 1] - B1i[ii - 1] * B2i[ii - 1] + B1r[ii - 1] * B2r[ii - 1] - D5i[ii - 1] * yMP[ii, 1] + D5r[ii - 1] * xMP[ii, 1]);

                    // Quintic terms pair A with D and B with C wherever the monomial degrees add
                    // to the target. For example, E3 (x⁴y) uses A1·D3, A2·D1, B1·C3 and B3·C1.
                    E1r[ii] = 2 * (-A1i[ii - 1] * D1i[ii - 1] + A1r[ii - 1] * D1r[ii - 1] - B1i[ii - 1] * C1i[ii - 1] + B1r[ii - 1] * C1r[ii - 1] - E1i[ii - 1] * yMP[ii, 1] + E1r[ii - 1] * xMP[ii, 1]);
                    E2r[ii] = 2 * (-A2i[ii - 1] * D2i[ii - 1] + A2r[ii - 1] * D2r[ii - 1] - B2i[ii - 1] * C2i[ii - 1] + B2r[ii - 1] * C2r[ii - 1] - E2i[ii - 1] * yMP[ii, 1] + E2r[ii - 1] * xMP[ii, 1]);
                    E3r[ii] = 2 * (-A1i[ii - 1] * D3i[ii - 1] + A1r[ii - 1] * D3r[ii - 1] - A2i[ii - 1] * D1i[ii - 1] + A2r[ii - 1] * D1r[ii - 1] - B1i[ii - 1] * C3i[ii - 1] + B1r[ii - 1] * C3r[ii - 1] - B3i[ii - 1] * C1i[ii - 1] + B3r[ii - 1] * C1r[ii - 1] - E3i[ii - 1] * yMP[ii, 1] + E3r[ii - 1] * xMP[ii, 1]);
                    E4r[ii] = 2 * (-A1i[ii - 1] * D2i[ii - 1] + A1r[ii - 1] * D2r[ii - 1] - A2i[ii - 1] * D4i[ii - 1] + A2r[ii - 1] * D4r[ii - 1] - B2i[ii - 1] * C4i[ii - 1] + B2r[ii - 1] * C4r[ii - 1] - B3i[ii - 1] * C2i[ii - 1] + B3r[ii - 1] * C2r[ii - 1] - E4i[ii - 1] * yMP[ii, 1] + E4r[ii - 1] * xMP[ii, 1]);
                    E5r[ii] = 2 * (-A1i[ii - 1] * D5i[ii - 1] + A1r[ii - 1] * D5r[ii - 1] - A2i[ii - 1] * D3i[ii - 1] + A2r[ii - 1] * D3r[ii - 1] - B1i[ii - 1] * C4i[ii - 1] + B1r[ii - 1] * C4r[ii - 1] - B2i[ii - 1] * C1i[ii - 1] + B2r[ii - 1] * C1r[ii - 1] - B3i[ii - 1] * C3i[ii - 1] + B3r[ii - 1] * C3r[ii - 1] - E5i[ii - 1] * yMP[ii, 1] + E5r[ii - 1] * xMP[ii, 1]);
                    E6r[ii] = 2 * (-A1i[ii - 1] * D4i[ii - 1] + A1r[ii - 1] * D4r[ii - 1] - A2i[ii - 1] * D5i[ii - 1] + A2r[ii - 1] * D5r[ii - 1] - B1i[ii - 1] * C2i[ii - 1] + B1r[ii - 1] * C2r[ii - 1] - B2i[ii - 1] * C3i[ii - 1] + B2r[ii - 1] * C3r[ii - 1] - B3i[ii - 1] * C4i[ii - 1] + B3r[ii - 1] * C4r[ii - 1] - E6i[ii - 1] * yMP[ii, 1] + E6r[ii - 1] * xMP[ii, 1]);

                    D1i[ii] = 2 * (A1i[ii - 1] * C1r[ii - 1] + A1r[ii - 1] * C1i[ii - 1] + B1i[ii - 1] * B1r[ii - 1] + D1i[ii - 1] * xMP[ii, 1] + D1r[ii - 1] * yMP[ii, 1]);
                    D2i[ii] = 2 * (A2i[ii - 1] * C2r[ii - 1] + A2r[ii - 1] * C2i[ii - 1] + B2i[ii - 1] * B2r[ii - 1] + D2i[ii - 1] * xMP[ii, 1] + D2r[ii - 1] * yMP[ii, 1]);
                    D3i[ii] = 2 * (A1i[ii - 1] * C3r[ii - 1] + A1r[ii - 1] * C3i[ii - 1] + A2i[ii - 1] * C1r[ii - 1] + A2r[ii - 1] * C1i[ii - 1] + B1i[ii - 1] * B3r[ii - 1] + B1r[ii - 1] * B3i[ii - 1] + D3i[ii - 1] * xMP[ii, 1] + D3r[ii - 1] * yMP[ii, 1]);
                    D4i[ii] = 2 * (A1i[ii - 1] * C2r[ii - 1] + A1r[ii - 1] * C2i[ii - 1] + A2i[ii - 1] * C4r[ii - 1] + A2r[ii - 1] * C4i[ii - 1] + B2i[ii - 1] * B3r[ii - 1] + B2r[ii - 1] * B3i[ii - 1] + D4i[ii - 1] * xMP[ii, 1] + D4r[ii - 1] * yMP[ii, 1]);
                    D5i[ii] = 2 * (A1i[ii - 1] * C4r[ii - 1] + A1r[ii - 1] * C4i[ii - 1] + A2i[ii - 1] * C3r[ii - 1] + A2r[ii - 1] * C3i[ii - 1] + B1i[ii - 1] * B2r[ii - 1] + B1r[ii - 1] * B2i[ii - 1] + B3i[ii - 1] * B3r[ii - 1] + D5i[ii - 1] * xMP[ii, 1] + D5r[ii - 1] * yMP[ii, 1]);

                    E1i[ii] = 2 * (A1i[ii - 1] * D1r[ii - 1] + A1r[ii - 1] * D1i[ii - 1] + B1i[ii - 1] * C1r[ii - 1] + B1r[ii - 1] * C1i[ii - 1] + E1i[ii - 1] * xMP[ii, 1] + E1r[ii - 1] * yMP[ii, 1]);
                    E2i[ii] = 2 * (A2i[ii - 1] * D2r[ii - 1] + A2r[ii - 1] * D2i[ii - 1] + B2i[ii - 1] * C2r[ii - 1] + B2r[ii - 1] * C2i[ii - 1] + E2i[ii - 1] * xMP[ii, 1] + E2r[ii - 1] * yMP[ii, 1]);
                    E3i[ii] = 2 * (A1i[ii - 1] * D3r[ii - 1] + A1r[ii - 1] * D3i[ii - 1] + A2i[ii - 1] * D1r[ii - 1] + A2r[ii - 1] * D1i[ii - 1] + B1i[ii - 1] * C3r[ii - 1] + B1r[ii - 1] * C3i[ii - 1] + B3i[ii - 1] * C1r[ii - 1] + B3r[ii - 1] * C1i[ii - 1] + E3i[ii - 1] * xMP[ii, 1] + E3r[ii - 1] * yMP[ii, 1]);
                    E4i[ii] = 2 * (A1i[ii - 1] * D2r[ii - 1] + A1r[ii - 1] * D2i[ii - 1] + A2i[ii - 1] * D4r[ii - 1] + A2r[ii - 1] * D4i[ii - 1] + B2i[ii - 1] * C4r[ii - 1] + B2r[ii - 1] * C4i[ii - 1] + B3i[ii - 1] * C2r[ii - 1] + B3r[ii - 1] * C2i[ii - 1] + E4i[ii - 1] * xMP[ii, 1] + E4r[ii - 1] * yMP[ii, 1]);
                    E5i[ii] = 2 * (A1i[ii - 1] * D5r[ii - 1] + A1r[ii - 1] * D5i[ii - 1] + A2i[ii - 1] * D3r[ii - 1] + A2r[ii - 1] * D3i[ii - 1] + B1i[ii - 1] * C4r[ii - 1] + B1r[ii - 1] * C4i[ii - 1] + B2i[ii - 1] * C1r[ii - 1] + B2r[ii - 1] * C1i[ii - 1] + B3i[ii - 1] * C3r[ii - 1] + B3r[ii - 1] * C3i[ii - 1] + E5i[ii - 1] * xMP[ii, 1] + E5r[ii - 1] * yMP[ii, 1]);
                    E6i[ii] = 2 * (A1i[ii - 1] * D4r[ii - 1] + A1r[ii - 1] * D4i[ii - 1] + A2i[ii - 1] * D5r[ii - 1] + A2r[ii - 1] * D5i[ii - 1] + B1i[ii - 1] * C2r[ii - 1] + B1r[ii - 1] * C2i[ii - 1] + B2i[ii - 1] * C3r[ii - 1] + B2r[ii - 1] * C3i[ii - 1] + B3i[ii - 1] * C4r[ii - 1] + B3r[ii - 1] * C4i[ii - 1] + E6i[ii - 1] * xMP[ii, 1] + E6r[ii - 1] * yMP[ii, 1]);
                    // Building stops as soon as any coefficient at index ii is infinite. The
                    // entries at ii are then unusable, so numIter is stepped back below.
                    if (double.IsInfinity(E6i[ii]) || double.IsInfinity(E6r[ii]) || double.IsInfinity(E5i[ii]) || double.IsInfinity(E5r[ii]) || double.IsInfinity(E4i[ii]) || double.IsInfinity(E4r[ii])
                        || double.IsInfinity(E3i[ii]) || double.IsInfinity(E3r[ii]) || double.IsInfinity(E2i[ii]) || double.IsInfinity(E2r[ii]) || double.IsInfinity(E1i[ii]) || double.IsInfinity(E1r[ii])
                        || double.IsInfinity(D5i[ii]) || double.IsInfinity(D5r[ii]) || double.IsInfinity(D4i[ii]) || double.IsInfinity(D4r[ii]) || double.IsInfinity(D3i[ii]) || double.IsInfinity(D3r[ii])
                        || double.IsInfinity(D2i[ii]) || double.IsInfinity(D2r[ii]) || double.IsInfinity(D1i[ii]) || double.IsInfinity(D1r[ii]) || double.IsInfinity(C4i[ii]) || double.IsInfinity(C4r[ii])
                        || double.IsInfinity(C3i[ii]) || double.IsInfinity(C3r[ii]) || double.IsInfinity(C2i[ii]) || double.IsInfinity(C2r[ii]) || double.IsInfinity(C1i[ii]) || double.IsInfinity(C1r[ii])
                        || double.IsInfinity(B3i[ii]) || double.IsInfinity(B3r[ii]) || double.IsInfinity(B2i[ii]) || double.IsInfinity(B2r[ii]) || double.IsInfinity(B1i[ii]) || double.IsInfinity(B1r[ii])
                        || double.IsInfinity(A2i[ii]) || double.IsInfinity(A2r[ii]) || double.IsInfinity(A1i[ii]) || double.IsInfinity(A1r[ii]))
                    {
                        flagBreak = true;
                        break;
                    }
                }
                // Overflow at ii = 12 gives numIter 11. Overflow at ii = 9 leaves numIter 9, which
                // is below 10, so the series is dropped.
                if (flagBreak)
                {
                    if (numIter < 10)
                    {
                        skipSeriesFlag = true;
                    }
                    numIter--;
                }
            }

            // Corner series skipping evaluator. Check if corner deltas are already regions of skippable areas... no need to calculate series if so            
            if (!skipSeriesFlag)
            {
                // Corner order is top-left, top-right, bottom-left, bottom-right. One failing
                // corner (fewer than 11 usable steps, or fewer than 5 valid terms) disables the
                // series for the whole block and leaves the loop. Otherwise skipNumber ends as the
                // smallest validTerms over all four corners.
                for (int corner = 1; corner <= 4; corner++)
                {
                    int cornerRow = 0;
                    int cornerCol = 0;
                    if (corner == 1)
                    {
                        cornerRow = rr1;
                        cornerCol = cc1;
                    }
                    else if (corner == 2)
                    {
                        cornerRow = rr1;
                        cornerCol = cc2;
                    }
                    else if (corner == 3)
                    {
                        cornerRow = rr2;
                        cornerCol = cc1;
                    }
                    else if (corner == 4)
                    {
                        cornerRow = rr2;
                        cornerCol = cc2;
                    }
                    double[] zrArray = new double[iteration];
                    double[] ziArray = new double[iteration];
                    double xtmp, ytmp;
                    double zrRef, ziRef;
                    int cornerSteps = 1;
                    double zrFull, ziFull;
                    // Corner references
                    double xCorner = cornerCol * scaleTerm;
                    double yCorner = -cornerRow * scaleTerm;
                    // d1 = offset·e^{iθ}, the same seed pixels use when they start at index 1.
                    double dzr = Math.Cos(theta) * xCorner - Math.Sin(theta) * yCorner;
                    double dzi = Math.Cos(theta) * yCorner + Math.Sin(theta) * xCorner;
                    bool flagEarlyStop = false;
                    // Seed with 0 iteration, so the array values start at 1
                    zrArray[0] = dzr;
                    ziArray[0] = dzi;

                    // The orbit stops short of numIter, since coefficients past that index were
                    // not built or overflowed.
                    for (int iterNum = 1; iterNum <= numIter - 1; iterNum++)
                    {
                        cornerSteps = iterNum;
                        zrRef = xMP[iterNum, 1];
                        ziRef = yMP[iterNum, 1];
                        zrFull = dzr + zrRef;
                        ziFull = dzi + ziRef;
                        // A full value below the glitchDetect threshold for this index ends the
                        // corner orbit. That stop makes cornerSteps smaller and so shortens the
                        // stretch the series can be trusted over.
                        if (zrFull * zrFull + ziFull * ziFull < glitchDetect[iterNum, 1])
                        {
                            flagEarlyStop = true;
                            break;
                        }
                        if (zrFull * zrFull + ziFull * ziFull > bailout)
                        {
                            flagEarlyStop = true;
                            break;
                        }
                        // Exact delta step: 2·Z·d + d² + offset·e^{iθ(n+1)}. dzi is formed from
                        // the old dzr before dzr is replaced.
                        xtmp = 2 * ((zrRef * dzr - ziRef * dzi)) + dzr * dzr - dzi * dzi
                            + xCorner * Math.Cos(theta * (iterNum + 1)) - yCorner * Math.Sin(theta * (iterNum + 1));
                        dzi = 2 * ((zrRef * dzi + ziRef * dzr + dzr * dzi))
                            + xCorner * Math.Sin(theta * (iterNum + 1)) + yCorner * Math.Cos(theta * (iterNum + 1));
                        dzr = xtmp;
                        // A delta whose squared size passes divThreshold ends the orbit just like
                        // escape or glitch.
                        if ((dzr * dzr + dzi * dzi) > divThreshold)
                        {
                            flagEarlyStop = true;
                            break;
                        }
                        zrArray[iterNum] = dzr;
                        ziArray[iterNum] = dzi;
                    }
                    // If no early exit hit, increment break increment
                    if (!flagEarlyStop)
                    {
                        // When the loop ran to the end without stopping, cornerSteps is bumped so
                        // that the comparison loop covers the last stored entry as well.
                        cornerSteps += 1;
                    }
                    /// If overall iterations is only 11, then skipping more than 10 iterations would skip the entire section.
                    if (cornerSteps < 11)
                    {
                        skipSeriesFlag = true;
                        // numSkip therefore reports 0 whenever the series is dropped.
                        skipNumber = 0;
                        break;
                    }
                    else
                    {
                        // Ends as one past the last index compared. On failure it is stepped back
                        // below, so it names the failing index.
                        int validTerms = 1;
                        flagEarlyStop = false;
                        // For example, a stop at iterNum 30 gives cornerSteps 30, so entries 1 to
                        // 28 are compared. If they all pass, validTerms is 29. A failure at entry
                        // 12 gives validTerms 12, meaning series entry 11 (the delta at index 12)
                        // was the last verified.
                        for (int iterNum = 1; iterNum <= cornerSteps - 2; iterNum++)
                        {
                            validTerms = iterNum + 1;
                            // Same degree-5 polynomial the pixel loop evaluates, here at the
                            // corner offset.
                            xtmp = (A1r[iterNum] * xCorner + A2r[iterNum] * yCorner + B1r[iterNum] * xCorner * xCorner + B2r[iterNum] * yCorner * yCorner
                                + B3r[iterNum] * xCorner * yCorner + C1r[iterNum] * xCorner * xCorner * xCorner
                                + C2r[iterNum] * yCorner * yCorner * yCorner + C3r[iterNum] * xCorner * xCorner * yCorner
                                + C4r[iterNum] * xCorner * yCorner * yCorner + D1r[iterNum] * xCorner * xCorner * xCorner * xCorner + D2r[iterNum] * yCorner * yCorner * yCorner * yCorner
                                + D3r[iterNum] * xCorner * xCorner * xCorner * yCorner + D4r[iterNum] * xCorner * yCorner * yCorner * yCorner
                                + D5r[iterNum] * xCorner * xCorner * yCorner * yCorner + E1r[iterNum] * xCorner * xCorner * xCorner * xCorner * xCorner
                                + E2r[iterNum] * yCorner * yCorner * yCorner * yCorner * yCorner + E3r[iterNum] * xCorner * xCorner * xCorner * xCorner * yCorner
                                + E4r[iterNum] * xCorner * yCorner * yCorner * yCorner * yCorner + E5r[iterNum] * xCorner * xCorner * xCorner * yCorner * yCorner
                                + E6r[iterNum] * xCorner * xCorner * yCorner * yCorner * yCorner);
                            ytmp = (A1i[iterNum] * xCorner + A2i[iterNum] * yCorner + B1i[iterNum] * xCorner * xCorner + B2i[iterNum] * yCorner * yCorner
                                + B3i[iterNum] * xCorner * yCorner + C1i[iterNum] * xCorner * xCorner * xCorner
                                + C2i[iterNum] * yCorner * yCorner * yCorner + C3i[iterNum] * xCorner * xCorner * yCorner
                                + C4i[iterNum] * xCorner * yCorner * yCorner + D1i[iterNum] * xCorner * xCorner * xCorner * xCorner + D2i[iterNum] * yCorner * yCorner * yCorner * yCorner
                                + D3i[iterNum] * xCorner * xCorner * xCorner * yCorner + D4i[iterNum] * xCorner * yCorner * yCorner * yCorner
                                + D5i[iterNum] * xCorner * xCorner * yCorner * yCorner + E1i[iterNum] * xCorner * xCorner * xCorner * xCorner * xCorner
                                + E2i[iterNum] * yCorner * yCorner * yCorner * yCorner * yCorner + E3i[iterNum] * xCorner * xCorner * xCorner * xCorner * yCorner
                                + E4i[iterNum] * xCorner * yCorner * yCorner * yCorner * yCorner + E5i[iterNum] * xCorner * xCorner * xCorner * yCorner * yCorner
                                + E6i[iterNum] * xCorner * xCorner * yCorner * yCorner * yCorner);
                            // A zero exact component would divide by zero in the relative test, so
                            // it counts as a failure.
                            if ((zrArray[iterNum] == 0) || (ziArray[iterNum] == 0))
                            {
                                flagEarlyStop = true;
                                break;
                            }
                            // Relative error per component. For example, exact 0.002 against
                            // series 0.00201 gives 0.005, which fails when seriesTolerance is
                            // 0.001.
                            if (Math.Abs((zrArray[iterNum] - xtmp) / zrArray[iterNum]) > seriesTolerance)
                            {
                                flagEarlyStop = true;
                                break;
                            }
                            if (Math.Abs((ziArray[iterNum] - ytmp) / ziArray[iterNum]) > seriesTolerance)
                            {
                                flagEarlyStop = true;
                                break;
                            }
                        }
                        /// Advance to next iteration unless reached failure of series on iteration 1; then we want to say it's iteration 1.
                        if (flagEarlyStop)
                        {
                            // On failure, validTerms is stepped back to the last iteration that passed.
                            validTerms += -1;
                        }
                        /// skip some series flag if i)series didnt calce at all, or ii) series don't last beyond cutoff
                        if (validTerms < 5)
                        {
                            // Fewer than 5 verified terms is too little to skip. The series is
                            // dropped for every pixel.
                            skipSeriesFlag = true;
                            skipNumber = 0;
                            break;
                        }
                        else
                        {
                            // The first corner seeds skipNumber and later corners can only lower
                            // it. For example, 40, 37, 52 and 45 give 37.
                            if (corner == 1)
                            {
                                skipNumber = validTerms;
                            }
                            else
                            {
                                if (validTerms < skipNumber)
                                {
                                    skipNumber = validTerms;
                                }
                            }
                        }
                    }
                }
            }
            if (numPointsMP == 1)
            {
                // Only single-point mode reports the skip count back to the caller.
                numSkip = skipNumber;
            }
            // Get outer loops we'd want to use for sake of showing status bar progress
            int outerLoopNum = getOuterLoopNum(r);
            // Rows are split into outerLoopNum chunks, with the remainder spread one row each over
            // the first chunks. For example, 101 rows in 10 chunks give rowsPerLoop 10 and
            // remainderLoop 1, so chunk 0 has 11 rows and the rest 10.
            int rowsPerLoop = r / outerLoopNum;
            int remainderLoop = r % outerLoopNum;
            int rowsInLoop;
            int rowEnd = 0;
            for (int outerIndex = 0; outerIndex < outerLoopNum; outerIndex++)
            {
                /// Remainder loop logic for perfect progress bar output
                if (outerIndex < remainderLoop)
                {
                    rowsInLoop = rowsPerLoop + 1;
                }
                else
                {
                    rowsInLoop = rowsPerLoop;
                }
                rowEnd += rowsInLoop;
                // Parallel.For returns only after every row of the chunk is finished. The status
                // bar is then written from this calling thread, never from a worker.
                Parallel.For(rowEnd - rowsInLoop, rowEnd, options, ri =>
                {
                /// Upgrade the while loop to a parallelized for loop
                    int row = res * ri + rr1;
                    // c of the first sampled pixel in this row, stepping down by pixelStepP per
                    // row.
                    double cImag = ziP - (pixelStepP * (ri));
                    // Starts one step left of zrP because it is advanced before each use, so the
                    // first column gets exactly zrP.
                    double cReal = zrP - pixelStepP;
                    // Everything declared in the delegate belongs to one row. Only imageDataTemp,
                    // glitchFlagTemp and cntFlagGlitch are shared between workers.
                    double zrRef, ziRef;
                    double dzrNext;
                    double cosN, sinN;
                    double zrTemp2 = 0;
                    double ziTemp2 = 0;
                    double zrFull = 0;
                    double ziFull = 0;
                    double iterValue = 0;
                    int iter = 0;
                    bool flagGlitched;
                    bool flagHalve;
                    double logMod = 0;
                    double dzr = 0;
                    double dzi = 0;
                    int col = cc1;
                    // col is a pixel offset from the reference column, stepped by res. For
                    // example, cc1 -100, cc2 100 and res 2 give 101 columns.
                    while (col <= cc2)
                    {
                        flagGlitched = false;
                        // cReal is kept in step with col so the full-coordinate loop below has the
                        // pixel's absolute c.
                        cReal += pixelStepP;

                    /// Always skip center pixel, it's the reference point and takes no time!
                        if ((col == 0) && (row == 0))
                        {
                            /// Do nothing
                        }
                        else
                        {
                            /// If in single-point mode, we need to check for NaN. If in multi-point mode, we can check array of glitch flag
                            if ((refreshType < 1) || ((refreshType == 2) && ((int)(imageDataTemp[rRef - 1 + row, cRef - 1 + col]) == prevMaxIter)) || ((refreshType == 2) && (numPointsMP > 1)))
                            {
                            /// Auto-detection with panning
                                if ((refreshType == -1) && (numPointsMP == 1) && (quickPan(dr, dc, rRef + row, cRef + col, navSize) == true))
                                {
                                    /// Don't do anything... already populated NaN with panned result
                                }
                                else if ((numPointsMP > 1) && (prevGlitchFlag[rRef + row, cRef + col] == 0))
                                {
                                    /// Don't do anything, no glitch here
                                }
                                else
                                {
                                    // A pixel reaches this point when: refreshType is below 1
                                    // (minus quickPan hits when it is -1 in single-point mode); or
                                    // refreshType is 2 and its stored value equals prevMaxIter; or
                                    // refreshType is 2 in multi-point mode. In multi-point mode,
                                    // pixels with a zero prevGlitchFlag are also left alone, so
                                    // only previously glitched pixels are recomputed.
                                    int startingIter = skipNumber;
                                    // A value of 1 means no series start, so the delta begins at
                                    // d1.
                                    int loopStart = 1;
                                    flagHalve = false;
                                    bool flagLoop = true;
                                    // Pixel offset from the reference, the x and y the series
                                    // polynomial is written in.
                                    zrTemp2 = col * scaleTerm;
                                    ziTemp2 = -row * scaleTerm;
                                    if (!skipSeriesFlag)
                                    {
                                        // At most one retry. If the series start at startingIter
                                        // fails the divThreshold or bailout test, startingIter is
                                        // halved and tried once more. A second failure leaves
                                        // loopStart at 1. For example, skipNumber 37 tries index
                                        // 37, then 18, then falls back to 1.
                                        while (flagLoop)
                                        {
                                            flagLoop = false;
                                            // Series evaluated at index startingIter - 1 gives the
                                            // offset to add to the reference at startingIter. That
                                            // keeps iteration below starting at the matching
                                            // reference index.
                                            dzr = A1r[startingIter - 1] * zrTemp2 + A2r[startingIter - 1] * ziTemp2 + B1r[startingIter - 1] * zrTemp2 * zrTemp2
                                                + B2r[startingIter - 1] * ziTemp2 * ziTemp2 + B3r[startingIter - 1] * zrTemp2 * ziTemp2 + C1r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2
                                                + C2r[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 + C3r[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 + C4r[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2
                                                + D1r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 + D2r[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + D3r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2 + D4r[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + D5r[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2 + E1r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2
                                                + E2r[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + E3r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2
                                                + E4r[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + E5r[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2
                                                + E6r[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2;
                                            dzi = A1i[startingIter - 1] * zrTemp2 + A2i[startingIter - 1] * ziTemp2 + B1i[startingIter - 1] * zrTemp2 * zrTemp2
                                                + B2i[startingIter - 1] * ziTemp2 * ziTemp2 + B3i[startingIter - 1] * zrTemp2 * ziTemp2 + C1i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2
                                                + C2i[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 + C3i[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 + C4i[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2
                                                + D1i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 + D2i[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + D3i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2 + D4i[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + D5i[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2 + E1i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2
                                                + E2i[startingIter - 1] * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + E3i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2
                                                + E4i[startingIter - 1] * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2 * ziTemp2
                                                + E5i[startingIter - 1] * zrTemp2 * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2
                                                + E6i[startingIter - 1] * zrTemp2 * zrTemp2 * ziTemp2 * ziTemp2 * ziTemp2;
                                            // An oversized series delta on the first try arms the
                                            // single retry. On the retry it abandons the series.
                                            if ((dzr * dzr + dzi * dzi) > divThreshold)
                                            {
                                                if (flagHalve)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    flagHalve = true;
                                                    flagLoop = true;
                                                }
                                            }
                                            // Full value at the starting index: series delta plus
                                            // reference point.
                                            zrFull = dzr + xMP[startingIter, 1];
                                            ziFull = dzi + yMP[startingIter, 1];
                                            // A start that has already escaped is not used. The
                                            // retry logic is the same as for divThreshold.
                                            if (zrFull * zrFull + ziFull * ziFull > bailout)
                                            {
                                                if (flagHalve && !flagLoop)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    flagHalve = true;
                                                    flagLoop = true;
                                                }
                                            }
                                            // Accepted only when neither test asked for a retry.
                                            // The perturbation loop then resumes at the index the
                                            // series delta belongs to.
                                            if (!flagLoop)
                                            {
                                                loopStart = startingIter;
                                            }
                                            else
                                            {
                                                // Integer halving. For example, 37 becomes 18.
                                                // flagHalve limits this to a single retry.
                                                startingIter = startingIter / 2;
                                            }
                                        }
                                    }
                                    // Also covers a failed retry, overwriting the rejected series
                                    // value with d1 = offset·e^{iθ}.
                                    if (loopStart == 1)
                                    {
                                        dzr = zrTemp2 * Math.Cos(theta) - ziTemp2 * Math.Sin(theta);
                                        dzi = zrTemp2 * Math.Sin(theta) + ziTemp2 * Math.Cos(theta);
                                    }
                                    flagGlitched = false;
                                    // Perturbation loop over reference indices. When it runs to
                                    // iteration without a break, zrFull/ziFull hold the value at
                                    // index iteration for the loop below.
                                    for (int l = loopStart; l <= iteration; l++)
                                    {
                                        // Records the last reference index reached. The full loop
                                        // below continues counting from it.
                                        iter = l;
                                        zrRef = xMP[l, 1];
                                        ziRef = yMP[l, 1];
                                        zrFull = dzr + zrRef;
                                        ziFull = dzi + ziRef;
                                        // Marks the pixel in the shared glitch copy. Each row
                                        // writes only its own cells.
                                        if (zrFull * zrFull + ziFull * ziFull < glitchDetect[l, 1])
                                        {
                                        /// Glitch
                                            glitchFlagTemp[rRef + row, cRef + col] = 1;
                                        /// Increment count of how many cross-hair flags we get for later use (overall
                                        //  glitch detection in-program, or multiple glitch centers for glitchfixer)
                                            System.Threading.Interlocked.Increment(ref cntFlagGlitch);
                                            // In debug mode a glitched pixel is painted with
                                            // maxIter so it stands out. Otherwise it is not
                                            // written at all.
                                            if (flagDebugGlitch)
                                            {
                                                iterValue = maxIter;
                                            }
                                            flagGlitched = true;
                                            break;
                                        }
                                        // Escaped. zrFull already exceeds bailout, so neither loop
                                        // below iterates: non-smooth keeps iter, and smooth goes
                                        // straight to the log formula.
                                        if (zrFull * zrFull + ziFull * ziFull > bailout)
                                        {
                                            break;
                                        }
                                        // Same step as the corner loop: 2*Z*d + d^2 + rotated
                                        // pixel offset. The imaginary part is computed before
                                        // dzr is overwritten.
                                        dzrNext = 2 * ((zrRef * dzr - ziRef * dzi)) + dzr * dzr - dzi * dzi + zrTemp2 * Math.Cos(theta * (l + 1)) - ziTemp2 * Math.Sin(theta * (l + 1));
                                        dzi = 2 * ((zrRef * dzi + ziRef * dzr + dzr * dzi)) + zrTemp2 * Math.Sin(theta * (l + 1)) + ziTemp2 * Math.Cos(theta * (l + 1));
                                        dzr = dzrNext;
                                        // An oversized delta ends perturbation. zrFull/ziFull
                                        // still hold the value at index l, formed before this
                                        // update, so the full loop below carries on from there
                                        // with iter = l.
                                        if ((dzr * dzr + dzi * dzi) > divThreshold)
                                        {
                                            break;
                                        }
                                    }
                                    // Continues unperturbed from the last full value, using
                                    // absolute c (cReal, cImag) until escape or maxIter.
                                    if (!flagGlitched)
                                    {
                                        if (!flagSmooth)
                                        {
                                            /// if not smooth, proceed with tradtional maxIter
                                            while ((zrFull * zrFull + ziFull * ziFull < 4) && (iter < maxIter))
                                            {
                                                // zrTemp2 is reused as scratch here. The pixel
                                                // offset it held is not needed after the
                                                // perturbation loop.
                                                iter++;
                                                cosN = Math.Cos(theta * iter);
                                                sinN = Math.Sin(theta * iter);
                                                // Full iteration z^2 + c rotated by theta*n, using
                                                // the absolute coordinates cReal and cImag.
                                                zrTemp2 = zrFull * zrFull - ziFull * ziFull + cReal * cosN - cImag * sinN;
                                                ziFull = 2 * zrFull * ziFull + cReal * sinN + cImag * cosN;
                                                zrFull = zrTemp2;
                                            }
                                            // Integer count for non-smooth output. It equals
                                            // maxIter when the pixel never escaped.
                                            iterValue = iter;
                                        }
                                        else
                                        {
                                            // highBailout = 1024 * 1024 is the limit for log smooth coloring
                                            while ((zrFull * zrFull + ziFull * ziFull < highBailout) && (iter < maxIter))
                                            {
                                                iter++;
                                                cosN = Math.Cos(theta * iter);
                                                sinN = Math.Sin(theta * iter);
                                                zrTemp2 = zrFull * zrFull - ziFull * ziFull + cReal * cosN - cImag * sinN;
                                                ziFull = 2 * zrFull * ziFull + cReal * sinN + cImag * cosN;
                                                zrFull = zrTemp2;
                                            }
                                            if (iter < maxIter)
                                            {
                                            /// Escaped before hitting maxIter
                                                logMod = Math.Log(Math.Log(zrFull * zrFull + ziFull * ziFull) / 2 / Math.Log(2)) / Math.Log(2);
                                                // logMod is log2(log2|z|). For example, |z| = 2^16
                                                // at escape gives log2|z| = 16 and logMod = 4, so
                                                // iterValue = iter + 1 - 4.
                                                iterValue = iter + 1 - logMod;
                                                // Rounded to three decimals before it is stored.
                                                iterValue = Math.Round(iterValue, 3);
                                            }
                                            else
                                            {
                                            /// Hit maxIter without escaping
                                                iterValue = iter;
                                            }
                                        }
                                    }
                                    // When maxPastRef is nonzero, a pixel that needed more than
                                    // maxPastRef iterations is also flagged as glitched. Its value
                                    // is still written unless the perturbation loop itself marked
                                    // it glitched, and in debug mode that value becomes maxIter.
                                    if (maxPastRef != 0)
                                    {
                                        if (iter > maxPastRef)
                                        {
                                            glitchFlagTemp[rRef + row, cRef + col] = 1;
                                            System.Threading.Interlocked.Increment(ref cntFlagGlitch);
                                            if (flagDebugGlitch)
                                            {
                                                iterValue = maxIter;
                                            }
                                        }
                                    }
                                    // A glitched pixel outside debug mode keeps whatever value the
                                    // clone already held. With res 1 the value goes straight into
                                    // imageDataTemp; otherwise it is handed to reduceResolution at
                                    // the unshifted [rRef + row, cRef + col] position together
                                    // with res.
                                    if (flagGlitched && !flagDebugGlitch)
                                    {
                                        // A glitched pixel is left uncomputed for a later pass.
                                    }
                                    else if (res == 1)
                                    {
                                    /// Set iteration count
                                        imageDataTemp[rRef - 1 + row, cRef - 1 + col] = iterValue;
                                    }
                                    else
                                    {
                                    /// Reduce resolution if applicable
                                        reduceResolution(ref imageDataTemp, rRef + row, cRef + col, iterValue, res);
                                    }
                                }
                            }
                        }
                        // Column step matches the pixelStepP added to cReal at the top of the
                        // loop.
                        col += res;
                    }
                    // Ends this row's delegate. The next row is scheduled by Parallel.For.
                    return;

                }); /// ParallelOptions
            /// Update % done, to avoid Excel-quit-upon-update on older calcs
                if (numPointsMP == 1)
                {
                    // Progress after each finished chunk. For example, outerIndex 2 of 10 chunks
                    // shows 30%.
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (double)(outerIndex + 1) / outerLoopNum, numCores, footerLimit);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (double)(outerIndex + 1) / outerLoopNum, numCores, numPointsMP, footerLimit);
                }
            } /// for outerIndex
            // Repopulate data onto original array (This is to avoid Excel's annoying habit of recalc-on-value-change)
            copyArray(ref imageData, imageDataTemp);
            // Glitch flags are copied back together with the image, so both caller arrays reflect
            // the same pass.
            copyArray(ref glitchFlag, glitchFlagTemp);
            // flagGlitch was reset at the start and is raised only if some worker flagged a pixel,
            // either by glitchDetect or by maxPastRef.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }
            return;
        }
    }
}
