/*
 * Renders a rectangular block of pixels for the escape-time iteration z(n+1) = z(n)² +
 * c·e^{iθ(n+1)}, where θ = 2π/eqnParameter. Each pixel is computed as an offset from a reference
 * orbit held in xMP/yMP. rSeries first builds, for each reference step, real coefficients of a
 * polynomial of up to fifth degree in the pixel's offset from the reference. It then tests orders
 * 3 and 5 against direct iteration at the block's four corners to choose how many steps each pixel
 * may skip. Rows are then processed in groups with Parallel.For: each pixel jumps ahead by the
 * series, continues by perturbation, and finishes by direct iteration. Results and glitch marks go
 * to cloned arrays that are copied back at the end, and Excel's status bar reports progress after
 * each group.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FraqcelLib
{
    public partial class CLoop
    {

        /// <summary>
        /// rr1..rr2 and cc1..cc2 are pixel offsets from the reference pixel, stepped by res. Offset
        /// (0,0) maps to c = (x0, y0), and one offset unit is scaleTerm. xMP[n,1] and yMP[n,1] hold
        /// reference value Z(n), and glitchDetect[n,1] holds the squared-magnitude limit below
        /// which step n is marked as a glitch. On return imageData holds counts or smooth values
        /// and glitchFlag holds 1 for flagged pixels. flagGlitch tells whether any pixel was
        /// flagged, and numSkip receives the chosen skip when numPointsMP is 1.
        /// </summary>
        public static void rSeries(ref double[,] imageData, ref int[,] glitchFlag,
            ref bool flagGlitch, ref int numSkip, double eqnParameter, bool flagSmooth,
            int flagDllOption, double x0, double y0, double scaleTerm, int res,
            int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize,
            int rr1, int rr2, int cc1, int cc2, int rRef, int cRef,
            int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP,
            double[,] glitchDetect, double divThreshold, bool flagDebugGlitch,
            int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {
            // Complex-plane distance between computed pixels: with res = 2 every second offset is
            // computed, so the step is two scale units.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows. For example rr1 = -10, rr2 = 10 and res = 2 give 11 rows,
            // at offsets -10, -8, ..., 10.
            int r = (rr2 - rr1) / res + 1;
            // c of the leftmost column cc1 and top row rr1. Rows grow downward, so the imaginary
            // part falls as the row offset rises.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            int validTerms, order5Start, numRowsInGroup, remainderRows, outerIndex, rowsInGroup, rowEnd, outerLoopNum;
            double tempD, tempD2;
            double[,] imageDataTemp;

            int[,] glitchFlagTemp;
            int cntFlagGlitch;

            bool skipSeriesFlag = false;
            bool seriesRegularFlag = false;
            bool lowOrderFlag = false;
            bool foundError = false;
            int maxCalcM = 0;
            int skipNumber = 0;

            // Series coefficients per reference step, with real and imaginary parts kept in
            // separate arrays. A terms are linear, B quadratic, C cubic, D quartic and E quintic
            // in the offset (deltaCr, deltaCi). Suffixes 1 and 2 mark the pure powers of the real
            // and imaginary offset; higher suffixes mark mixed products, in the order the sums
            // below use. Index i gives the offset at reference step i + 1. Index 0 is never
            // written and stays zero.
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

            // order3Limit and order5Limit become the last index usable for each order; 0 means no
            // overflow was met. order3Terms and order5Terms become skips that every tested corner
            // passed, and order5Terms may end as -1.
            int order5Limit = 0;
            int order3Limit = 0;
            bool useOrder3Flag = false;

            int checkBound = 0;
            int order3Terms = 0;
            int order5Terms = 0;
            int order3StartM = 0;

            // Squared escape radius: 4 for plain counts, or highBailout when smoothing, which is
            // the same limit the smoothing loop below iterates to.
            int bailout = 4;
            if (flagSmooth == true)
            {
                bailout = highBailout;
            }

            // Rotation step: the pixel's c is multiplied by e^{iθk} at step k. For example,
            // eqnParameter 4 gives θ = π/2, a quarter turn per step.
            double theta = 2.0 * Math.PI / (eqnParameter);

            // All writes go to these clones; the caller's arrays change only through the copyArray
            // calls at the end.
            imageDataTemp = (double[,])imageData.Clone();
            glitchFlagTemp = (int[,])glitchFlag.Clone();

            // cntFlagGlitch is raised from parallel rows through Interlocked, and only whether it
            // ends above zero is used.
            flagGlitch = false;
            cntFlagGlitch = 0;

            double cos1, sin1, cos2, sin2;
            int numThreadsOption = -1;
            int numLogicalProcessors = System.Environment.ProcessorCount;
            string limitStringText = "";

            // flagDllOption is the number of logical processors to leave free: 8 processors and
            // flagDllOption 2 give 6 threads. A negative option, or one not below the processor
            // count, leaves MaxDegreeOfParallelism at -1, which means no limit.
            if (flagDllOption > -1 && numLogicalProcessors - flagDllOption > 0)
            {
                numThreadsOption = numLogicalProcessors - flagDllOption;
                limitStringText = String.Format("      Degree of parallelism limited to {0}.", numThreadsOption);
            }
            ParallelOptions parallelOptions1 = new ParallelOptions();
            parallelOptions1.MaxDegreeOfParallelism = numThreadsOption;

            // Excel application object obtained through Excel-DNA; in this method it is used only
            // to set status bar text.
            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;

            if (numPointsMP == 1)
            {
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", numLogicalProcessors, limitStringText);
            }
            else
            {
                excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", numLogicalProcessors,numPointsMP,limitStringText);
            }


            // With fewer than 10 reference steps, no coefficients are built. When numPointsMP is
            // above 1, the same happens if prevGlitchInfo2 is below 10. maxCalcM then stays 0, the
            // series is switched off below, and every pixel starts from step 1.
            if (numPointsMP == 1)
            {
                if (iteration < 10)
                {
                    skipSeriesFlag = true;
                }
                else
                {
                    skipSeriesFlag = false;
                }
            }
            else
            {
                if (iteration < 10 || prevGlitchInfo2 < 10)
                {
                    skipSeriesFlag = true;
                }
                else
                {
                    skipSeriesFlag = false;
                }
            }

            if (skipSeriesFlag == false)
            {
                //*** calculate coefficients of series in terms of parameters r0 = (x,y)

                cos1 = Math.Cos(theta * 2);
                sin1 = Math.Sin(theta * 2);
                cos2 = Math.Cos(theta);
                sin2 = Math.Sin(theta);
                // Index 1 is the offset at step 2, from dz(2) = 2·Z(1)·dz(1) + dz(1)² +
                // δc·e^{2iθ}, with dz(1) = δc·e^{iθ}. cos1 and sin1 carry the rotation 2θ of the
                // added δc; cos2 and sin2 carry the rotation θ of dz(1). dz(2) is at most
                // quadratic in δc, so C, D and E at index 1 keep their zero defaults.
                A1r[1] = 2 * (cos2 * xMP[1, 1] - sin2 * yMP[1, 1]) + cos1;
                A2r[1] = -2 * (sin2 * xMP[1, 1] + cos2 * yMP[1, 1]) - sin1;
                // B at index 1 comes from dz(1)² = δc²·e^{2iθ}. cos²θ - sin²θ is cos 2θ, the
                // deltaCr² coefficient. Its negative is the deltaCi² coefficient, since i² = -1.
                // The cross term gets -4·cosθ·sinθ, which is -2·sin 2θ.
                B1r[1] = cos2 * cos2 - sin2 * sin2;
                B2r[1] = -B1r[1];
                B3r[1] = -4 * cos2 * sin2;

                // Each deltaCi coefficient is i times the matching deltaCr coefficient, so the
                // real and imaginary parts swap with one sign change.
                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B1i[1] = 2 * cos2 * sin2;
                B2i[1] = -B1i[1];
                B3i[1] = 2 * B1r[1];


                // Stays true unless the D or E terms overflow, in which case the second loop
                // carries orders 1 to 3 on alone.
                seriesRegularFlag = true;

                // Each step expands 2·Z(i)·dz + dz² + δc·e^{iθ(i+1)} and collects terms by power
                // of the offset. The coefficients at i depend only on those at i - 1 and on Z(i) =
                // (xMP[i,1], yMP[i,1]). maxCalcM records the last index started. The loop ends at
                // iteration - 1 because index i describes step i + 1.
                for (int i = 2; i <= iteration - 1; i++)
                {
                    maxCalcM = i;

                    // lowOrderFlag is true while A to C are being computed, so the overflow
                    // handling after the loop can tell which group failed.
                    lowOrderFlag = true;
                    cos1 = Math.Cos(theta * (i + 1));
                    sin1 = Math.Sin(theta * (i + 1));

                    // The rotated δc adds only to linear terms: cos1 to A1r and A2i, sin1 to A1i,
                    // and -sin1 to A2r. The other terms come from 2·Z(i)·dz and dz².
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + cos1;
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - sin1;
                    // The dz² contribution: a part multiplied by itself, such as A1·A1, adds once,
                    // while products of two different parts add twice.
                    B1r[i] = (-A1i[i - 1] * A1i[i - 1]) + (A1r[i - 1] * A1r[i - 1]) + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = (-A2i[i - 1] * A2i[i - 1]) + (A2r[i - 1] * A2r[i - 1]) + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + sin1;
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + cos1;
                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                    // Only infinite values stop the loop here. The limits set after the loop then
                    // keep index i and later indices out of use for this order.
                    if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) ||
                            double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) ||
                            double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) ||
                            double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) ||
                            double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i])
                            )
                    {
                        foundError = true;
                        break;
                    }

                    // A to C at index i are stored and finite at this point, so an overflow from
                    // here on limits only order 5.
                    lowOrderFlag = false;
                    // D and E follow the same expansion, summing every product of lower orders
                    // whose degrees add up to 4 or 5; for example D1 takes B1·B1 and A1·C1.
                    D1r[i] = (-B1i[i - 1] * B1i[i - 1]) + (B1r[i - 1] * B1r[i - 1]) + 2 * (-A1i[i - 1] * C1i[i - 1] + A1r[i - 1] * C1r[i - 1] - D1i[i - 1] * yMP[i, 1] + D1r[i - 1] * xMP[i, 1]);
                    D2r[i] = (-B2i[i - 1] * B2i[i - 1]) + (B2r[i - 1] * B2r[i - 1]) + 2 * (-A2i[i - 1] * C2i[i - 1] + A2r[i - 1] * C2r[i - 1] - D2i[i - 1] * yMP[i, 1] + D2r[i - 1] * xMP[i, 1]);
                    D3r[i] = 2 * (-A1i[i - 1] * C3i[i - 1] + A1r[i - 1] * C3r[i - 1] - A2i[i - 1] * C1i[i - 1] + A2r[i - 1] * C1r[i - 1] - B1i[i - 1] * B3i[i - 1] + B1r[i - 1] * B3r[i - 1] - D3i[i - 1] * yMP[i, 1] + D3r[i - 1] * xMP[i, 1]);
                    D4r[i] = 2 * (-A1i[i - 1] * C2i[i - 1] + A1r[i - 1] * C2r[i - 1] - A2i[i - 1] * C4i[i - 1] + A2r[i - 1] * C4r[i - 1] - B2i[i - 1] * B3i[i - 1] + B2r[i - 1] * B3r[i - 1] - D4i[i - 1] * yMP[i, 1] + D4r[i - 1] * xMP[i, 1]);
                    D5r[i] = (-B3i[i - 1] * B3i[i - 1]) + (B3r[i - 1] * B3r[i - 1]) + 2 * (-A1i[i - 1] * C4i[i - 1] + A1r[i - 1] * C4r[i - 1] - A2i[i - 1] * C3i[i - 1] + A2r[i - 1] * C3r[i - 1] - B1i[i - 1] * B2i[i - 1] + B1r[i - 1] * B2r[i - 1] - D5i[i - 1] * yMP[i, 1] + D5r[i - 1] * xMP[i, 1]);
                    E1r[i] = 2 * (-A1i[i - 1] * D1i[i - 1] + A1r[i - 1] * D1r[i - 1] - B1i[i - 1] * C1i[i - 1] + B1r[i - 1] * C1r[i - 1] - E1i[i - 1] * yMP[i, 1] + E1r[i - 1] * xMP[i, 1]);
                    E2r[i] = 2 * (-A2i[i - 1] * D2i[i - 1] + A2r[i - 1] * D2r[i - 1] - B2i[i - 1] * C2i[i - 1] + B2r[i - 1] * C2r[i - 1] - E2i[i - 1] * yMP[i, 1] + E2r[i - 1] * xMP[i, 1]);
                    E3r[i] = 2 * (-A1i[i - 1] * D3i[i - 1] + A1r[i - 1] * D3r[i - 1] - A2i[i - 1] * D1i[i - 1] + A2r[i - 1] * D1r[i - 1] - B1i[i - 1] * C3i[i - 1] + B1r[i - 1] * C3r[i - 1] - B3i[i - 1] * C1i[i - 1] + B3r[i - 1] * C1r[i - 1] - E3i[i - 1] * yMP[i, 1] + E3r[i - 1] * xMP[i, 1]);
                    E4r[i] = 2 * (-A1i[i - 1] * D2i[i - 1] + A1r[i - 1] * D2r[i - 1] - A2i[i - 1] * D4i[i - 1] + A2r[i - 1] * D4r[i - 1] - B2i[i - 1] * C4i[i - 1] + B2r[i - 1] * C4r[i - 1] - B3i[i - 1] * C2i[i - 1] + B3r[i - 1] * C2r[i - 1] - E4i[i - 1] * yMP[i, 1] + E4r[i - 1] * xMP[i, 1]);
                    E5r[i] = 2 * (-A1i[i - 1] * D5i[i - 1] + A1r[i - 1] * D5r[i - 1] - A2i[i - 1] * D3i[i - 1] + A2r[i - 1] * D3r[i - 1] - B1i[i - 1] * C4i[i - 1] + B1r[i - 1] * C4r[i - 1] - B2i[i - 1] * C1i[i - 1] + B2r[i - 1] * C1r[i - 1] - B3i[i - 1] * C3i[i - 1] + B3r[i - 1] * C3r[i - 1] - E5i[i - 1] * yMP[i, 1] + E5r[i - 1] * xMP[i, 1]);
                    E6r[i] = 2 * (-A1i[i - 1] * D4i[i - 1] + A1r[i - 1] * D4r[i - 1] - A2i[i - 1] * D5i[i - 1] + A2r[i - 1] * D5r[i - 1] - B1i[i - 1] * C2i[i - 1] + B1r[i - 1] * C2r[i - 1] - B2i[i - 1] * C3i[i - 1] + B2r[i - 1] * C3r[i - 1] - B3i[i - 1] * C4i[i - 1] + B3r[i - 1] * C4r[i - 1] - E6i[i - 1] * yMP[i, 1] + E6r[i - 1] * xMP[i, 1]);
                    D1i[i] = 2 * (A1i[i - 1] * C1r[i - 1] + A1r[i - 1] * C1i[i - 1] + B1i[i - 1] * B1r[i - 1] + D1i[i - 1] * xMP[i, 1] + D1r[i - 1] * yMP[i, 1]);
                    D2i[i] = 2 * (A2i[i - 1] * C2r[i - 1] + A2r[i - 1] * C2i[i - 1] + B2i[i - 1] * B2r[i - 1] + D2i[i - 1] * xMP[i, 1] + D2r[i - 1] * yMP[i, 1]);
                    D3i[i] = 2 * (A1i[i - 1] * C3r[i - 1] + A1r[i - 1] * C3i[i - 1] + A2i[i - 1] * C1r[i - 1] + A2r[i - 1] * C1i[i - 1] + B1i[i - 1] * B3r[i - 1] + B1r[i - 1] * B3i[i - 1] + D3i[i - 1] * xMP[i, 1] + D3r[i - 1] * yMP[i, 1]);
                    D4i[i] = 2 * (A1i[i - 1] * C2r[i - 1] + A1r[i - 1] * C2i[i - 1] + A2i[i - 1] * C4r[i - 1] + A2r[i - 1] * C4i[i - 1] + B2i[i - 1] * B3r[i - 1] + B2r[i - 1] * B3i[i - 1] + D4i[i - 1] * xMP[i, 1] + D4r[i - 1] * yMP[i, 1]);
                    D5i[i] = 2 * (A1i[i - 1] * C4r[i - 1] + A1r[i - 1] * C4i[i - 1] + A2i[i - 1] * C3r[i - 1] + A2r[i - 1] * C3i[i - 1] + B1i[i - 1] * B2r[i - 1] + B1r[i - 1] * B2i[i - 1] + B3i[i - 1] * B3r[i - 1] + D5i[i - 1] * xMP[i, 1] + D5r[i - 1] * yMP[i, 1]);
                    E1i[i] = 2 * (A1i[i - 1] * D1r[i - 1] + A1r[i - 1] * D1i[i - 1] + B1i[i - 1] * C1r[i - 1] + B1r[i - 1] * C1i[i - 1] + E1i[i - 1] * xMP[i, 1] + E1r[i - 1] * yMP[i, 1]);
                    E2i[i] = 2 * (A2i[i - 1] * D2r[i - 1] + A2r[i - 1] * D2i[i - 1] + B2i[i - 1] * C2r[i - 1] + B2r[i - 1] * C2i[i - 1] + E2i[i - 1] * xMP[i, 1] + E2r[i - 1] * yMP[i, 1]);
                    E3i[i] = 2 * (A1i[i - 1] * D3r[i - 1] + A1r[i - 1] * D3i[i - 1] + A2i[i - 1] * D1r[i - 1] + A2r[i - 1] * D1i[i - 1] + B1i[i - 1] * C3r[i - 1] + B1r[i - 1] * C3i[i - 1] + B3i[i - 1] * C1r[i - 1] + B3r[i - 1] * C1i[i - 1] + E3i[i - 1] * xMP[i, 1] + E3r[i - 1] * yMP[i, 1]);
                    E4i[i] = 2 * (A1i[i - 1] * D2r[i - 1] + A1r[i - 1] * D2i[i - 1] + A2i[i - 1] * D4r[i - 1] + A2r[i - 1] * D4i[i - 1] + B2i[i - 1] * C4r[i - 1] + B2r[i - 1] * C4i[i - 1] + B3i[i - 1] * C2r[i - 1] + B3r[i - 1] * C2i[i - 1] + E4i[i - 1] * xMP[i, 1] + E4r[i - 1] * yMP[i, 1]);
                    E5i[i] = 2 * (A1i[i - 1] * D5r[i - 1] + A1r[i - 1] * D5i[i - 1] + A2i[i - 1] * D3r[i - 1] + A2r[i - 1] * D3i[i - 1] + B1i[i - 1] * C4r[i - 1] + B1r[i - 1] * C4i[i - 1] + B2i[i - 1] * C1r[i - 1] + B2r[i - 1] * C1i[i - 1] + B3i[i - 1] * C3r[i - 1] + B3r[i - 1] * C3i[i - 1] + E5i[i - 1] * xMP[i, 1] + E5r[i - 1] * yMP[i, 1]);
                    E6i[i] = 2 * (A1i[i - 1] * D4r[i - 1] + A1r[i - 1] * D4i[i - 1] + A2i[i - 1] * D5r[i - 1] + A2r[i - 1] * D5i[i - 1] + B1i[i - 1] * C2r[i - 1] + B1r[i - 1] * C2i[i - 1] + B2i[i - 1] * C3r[i - 1] + B2r[i - 1] * C3i[i - 1] + B3i[i - 1] * C4r[i - 1] + B3r[i - 1] * C4i[i - 1] + E6i[i - 1] * xMP[i, 1] + E6r[i - 1] * yMP[i, 1]);


                    // An overflow here leaves A to C at index i valid; only D and E at i are
                    // unusable.
                    if (double.IsInfinity(E6i[i]) || double.IsInfinity(E6r[i]) || double.IsInfinity(E5i[i]) || double.IsInfinity(E5r[i]) ||
                            double.IsInfinity(E4i[i]) || double.IsInfinity(E4r[i]) || double.IsInfinity(E3i[i]) || double.IsInfinity(E3r[i]) ||
                            double.IsInfinity(E2i[i]) || double.IsInfinity(E2r[i]) || double.IsInfinity(E1i[i]) || double.IsInfinity(E1r[i]) ||
                            double.IsInfinity(D5i[i]) || double.IsInfinity(D5r[i]) || double.IsInfinity(D4i[i]) || double.IsInfinity(D4r[i]) ||
                            double.IsInfinity(D3i[i]) || double.IsInfinity(D3r[i]) || double.IsInfinity(D2i[i]) || double.IsInfinity(D2r[i]) ||
                            double.IsInfinity(D1i[i]) || double.IsInfinity(D1r[i])
                            )
                    {
                        foundError = true;
                        break;
                    }
                }


                // On a 4th/5th-order overflow at step m, order 5 stays usable up to m-1, and
                // orders 1..3 are rerun from step m without the D and E terms. On a low-order
                // overflow, both limits stop at m-1.
                if (foundError == true)
                {
                    // Example: a D/E overflow at index 30 sets order5Limit to 29, and A to C are
                    // then rebuilt from index 31 onward. An A-to-C overflow at index 30 sets
                    // order3Limit and maxCalcM to 29, and order5Limit later takes maxCalcM.
                    if (lowOrderFlag == false)
                    {
                        order5Limit = maxCalcM - 1;
                        foundError = false;
                        seriesRegularFlag = false;
                        order3StartM = maxCalcM;
                    }
                    else
                    {
                        order3Limit = maxCalcM - 1;
                        maxCalcM--;
                    }
                }


                // Second loop: the same A-to-C recurrences without D and E, which stay as they
                // were at the overflow.
                if (seriesRegularFlag == false)
                {
                    // A to C at order3StartM were already stored before the D/E check failed, so
                    // the rerun begins at the next index.
                    for (int i = order3StartM + 1; i <= iteration - 1; i++)
                    {
                        maxCalcM = i;

                        cos1 = Math.Cos(theta * (i + 1));
                        sin1 = Math.Sin(theta * (i + 1));

                        A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + cos1;
                        A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - sin1;
                        B1r[i] = (-A1i[i - 1] * A1i[i - 1]) + (A1r[i - 1] * A1r[i - 1]) + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                        B2r[i] = (-A2i[i - 1] * A2i[i - 1]) + (A2r[i - 1] * A2r[i - 1]) + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                        B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                        C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                        C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                        C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                        C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                        A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + sin1;
                        A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + cos1;
                        B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                        B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                        B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                        C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                        C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                        C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                        C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                        if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) ||
                                double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) ||
                                double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) ||
                                double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) ||
                                double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i])
                                )
                        {
                            foundError = true;
                            break;
                        }
                    }

                    // Same rule as a low-order overflow in the first loop: the failing index and
                    // all later ones are excluded, and maxCalcM drops to the last finite index.
                    if (foundError == true)
                    {
                        order3Limit = maxCalcM - 1;
                        maxCalcM--;
                    }
                }
            }

            // A limit still at 0 means that order met no overflow, so it takes maxCalcM, the last
            // finite index. If the coefficient block was skipped, maxCalcM is 0 and the check
            // below switches the series off.
            if (order3Limit == 0)
            {
                order3Limit = maxCalcM;
            }
            if (order5Limit == 0)
            {
                order5Limit = maxCalcM;
            }
            // At least 10 usable coefficient steps are required before any corner is tested.
            if (maxCalcM < 10)
            {
                skipSeriesFlag = true;
            }
            else
            {
                skipSeriesFlag = false;
            }


            if (skipSeriesFlag == false)
            {
                // Each corner of the block is iterated directly and compared with the series. The
                // chosen skip is the smallest that all four corners passed, so pixels between the
                // corners use the same skip.
                for (int corner = 1; corner <= 4; corner++)
                {
                    // Corners in order: top-left, top-right, bottom-left, bottom-right, in offset
                    // terms.
                    int cornerRow = 0;
                    int cornerCol = 0;
                    if (corner == 1)
                    {
                        cornerRow = rr1;
                        cornerCol = cc1;
                    } else if (corner == 2)
                    {
                        cornerRow = rr1;
                        cornerCol = cc2;
                    } else if (corner == 3)
                    {
                        cornerRow = rr2;
                        cornerCol = cc1;
                    } else if (corner == 4)
                    {
                        cornerRow = rr2;
                        cornerCol = cc2;
                    }
                    double[] checkCx = new double[iteration];
                    double[] checkCy = new double[iteration];
                    double zrRef, ziRef;
                    int cornerSteps = 1;
                    double zrFull, ziFull;
                    // Corner offset from the reference, unrotated, because the series coefficients
                    // already include the rotation. Rows run downward, hence the minus sign on the
                    // imaginary part.
                    double deltaCr = cornerCol * scaleTerm;
                    double deltaCi = -cornerRow * scaleTerm;
                    double cosD = Math.Cos(theta);
                    double sinD = Math.Sin(theta);
                    // dz(1) = δc·e^{iθ}, stored at checkCx[0] to line up with coefficient index 0.
                    double dzr = deltaCr * cosD - deltaCi * sinD;
                    double dzi = deltaCr * sinD + deltaCi * cosD;

                    bool foundFlag = false;
                    checkCx[0] = dzr;
                    checkCy[0] = dzi;
                    // checkCx[m] holds the directly iterated offset for reference point m+1. The
                    // loop stops early on a glitch, on bailout, or on an offset larger than
                    // divThreshold, leaving cornerSteps at the last step reached.
                    for (int m = 1; m <= maxCalcM - 1; m++)
                    {
                        cornerSteps = m;
                        zrRef = xMP[m, 1];
                        ziRef = yMP[m, 1];
                        zrFull = dzr + zrRef;
                        ziFull = dzi + ziRef;
                        // Same glitch and bailout tests as the per-pixel loop, so the corner is
                        // compared only over steps a pixel could actually use.
                        if (zrFull * zrFull + ziFull * ziFull < glitchDetect[m, 1])
                        {
                            foundFlag = true;
                            break;
                        }
                        else if ((zrFull * zrFull + ziFull * ziFull > bailout))
                        {
                            foundFlag = true;
                            break;
                        }

                        // Perturbation step in doubles: dz(m+1) = 2·Z(m)·dz(m) + dz(m)² +
                        // δc·e^{iθ(m+1)}, the same formula as the per-pixel loop.
                        cosD = Math.Cos(theta * (m + 1));
                        sinD = Math.Sin(theta * (m + 1));
                        tempD = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + deltaCr * cosD - deltaCi * sinD;
                        dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + deltaCr * sinD + deltaCi * cosD;
                        dzr = tempD;

                        if (dzr * dzr + dzi * dzi > divThreshold)
                        {
                            foundFlag = true;
                            break;
                        }
                        else
                        {
                            checkCx[m] = dzr;
                            checkCy[m] = dzi;
                        }
                    }

                    // Reaching the end without a stop means every index up to maxCalcM - 1 was
                    // stored, so cornerSteps is raised to maxCalcM.
                    if (foundFlag == false)
                    {
                        cornerSteps++;
                    }

                    // *** order 3 test ***
                    if (cornerSteps < 11)
                    {
                        // The break also ends the corner loop, so the remaining corners are not
                        // tested and skipNumber stays 0.
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // The highest index compared is checkBound - 1, which stays inside both the
                    // finite order-3 coefficients and the stored corner offsets. For example,
                    // order3Limit 50 and cornerSteps 40 give checkBound 39, so indices 1 to 38 are
                    // tested.
                    checkBound = Math.Min(order3Limit - 1, cornerSteps - 1);
                    validTerms = 1;
                    foundFlag = false;

                    // Order-3 test: the relative error of each part must stay within
                    // seriesTolerance. validTerms ends as one past the last step that passed.
                    for (int i = 1; i <= checkBound - 1; i++)
                    {
                        validTerms = i + 1;
                        // Order-3 series value at index i, real part here and imaginary part next,
                        // evaluated at the corner's unrotated offset.
                        tempD = A1r[i] * deltaCr + A2r[i] * deltaCi +
                                    B1r[i] * deltaCr * deltaCr + B2r[i] * deltaCi * deltaCi + B3r[i] * deltaCr * deltaCi +
                                    C1r[i] * deltaCr * deltaCr * deltaCr + C2r[i] * deltaCi * deltaCi * deltaCi +
                                    C3r[i] * deltaCr * deltaCr * deltaCi + C4r[i] * deltaCr * deltaCi * deltaCi;

                        tempD2 = A1i[i] * deltaCr + A2i[i] * deltaCi +
                                         B1i[i] * deltaCr * deltaCr + B2i[i] * deltaCi * deltaCi + B3i[i] * deltaCr * deltaCi +
                                         C1i[i] * deltaCr * deltaCr * deltaCr + C2i[i] * deltaCi * deltaCi * deltaCi +
                                         C3i[i] * deltaCr * deltaCr * deltaCi + C4i[i] * deltaCr * deltaCi * deltaCi;

                        // A zero direct offset would make the relative error divide by zero, so it
                        // counts as a failure.
                        if (checkCx[i] == 0d || checkCy[i] == 0d)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCx[i] - tempD) / checkCx[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCy[i] - tempD2) / checkCy[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                    }

                    // A failure at index i leaves validTerms = i, so a skip of validTerms uses
                    // index i - 1, the last index that passed. Example: failing at index 30 gives
                    // 30, and passing all of indices 1 to 38 gives 39.
                    if (foundFlag == true)
                    {
                        validTerms--;
                    }
                    // Corner 1 sets the value, and later corners can only lower it.
                    if (corner == 1)
                    {
                        order3Terms = validTerms;
                    }
                    else if (validTerms < order3Terms)
                    {
                        order3Terms = validTerms;
                    }

                    //*** order 5 test ***
                    checkBound = Math.Min(order5Limit - 1, cornerSteps - 1);
                    // Order 5 resumes at the last index order 3 passed. Indices below it are
                    // trusted from the order-3 test and are not rechecked with D and E.
                    order5Start = validTerms;

                    // A previous corner with no order-5 gain is marked -1. Starting past the end
                    // skips the loop, so this corner also yields -1.
                    if (order5Terms == -1)
                    {
                        order5Start = checkBound + 1;
                    }

                    foundFlag = false;
                    // Same checks as the order-3 test, with D and E terms added. The upper end
                    // here comes from order5Limit rather than order3Limit.
                    for (int i = order5Start - 1; i <= checkBound - 1; i++)
                    {
                        validTerms = i + 1;

                        tempD = A1r[i] * deltaCr + A2r[i] * deltaCi +
                            B1r[i] * deltaCr * deltaCr + B2r[i] * deltaCi * deltaCi + B3r[i] * deltaCr * deltaCi +
                            C1r[i] * deltaCr * deltaCr * deltaCr + C2r[i] * deltaCi * deltaCi * deltaCi +
                            C3r[i] * deltaCr * deltaCr * deltaCi + C4r[i] * deltaCr * deltaCi * deltaCi +
                            D1r[i] * deltaCr * deltaCr * deltaCr * deltaCr + D2r[i] * deltaCi * deltaCi * deltaCi * deltaCi +
                            D3r[i] * deltaCr * deltaCr * deltaCr * deltaCi + D4r[i] * deltaCr * deltaCi * deltaCi * deltaCi +
                            D5r[i] * deltaCr * deltaCr * deltaCi * deltaCi + E1r[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr +
                            E2r[i] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3r[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi +
                            E4r[i] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5r[i] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi +
                            E6r[i] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;

                        tempD2 = A1i[i] * deltaCr + A2i[i] * deltaCi +
                            B1i[i] * deltaCr * deltaCr + B2i[i] * deltaCi * deltaCi + B3i[i] * deltaCr * deltaCi +
                            C1i[i] * deltaCr * deltaCr * deltaCr + C2i[i] * deltaCi * deltaCi * deltaCi +
                            C3i[i] * deltaCr * deltaCr * deltaCi + C4i[i] * deltaCr * deltaCi * deltaCi +
                            D1i[i] * deltaCr * deltaCr * deltaCr * deltaCr + D2i[i] * deltaCi * deltaCi * deltaCi * deltaCi +
                            D3i[i] * deltaCr * deltaCr * deltaCr * deltaCi + D4i[i] * deltaCr * deltaCi * deltaCi * deltaCi +
                            D5i[i] * deltaCr * deltaCr * deltaCi * deltaCi + E1i[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr +
                            E2i[i] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3i[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi +
                            E4i[i] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5i[i] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi +
                            E6i[i] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;


                        if (checkCx[i] == 0d || checkCy[i] == 0d)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCx[i] - tempD) / checkCx[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCy[i] - tempD2) / checkCy[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                    }

                    // If the loop never advanced, order 5 gave nothing beyond order 3. validTerms becomes
                    // 0, or -1 after the failure decrement, and lowers order5Terms to match.
                    if (validTerms == order5Start)
                    {
                        validTerms = 0;
                    }
                    // A failure lowers validTerms by one, so, as with order 3, it names the last
                    // passing index plus one.
                    if (foundFlag == true)
                    {
                        validTerms--;
                    }
                    // Minimum across corners, as for order 3; a -1 from any corner keeps later
                    // corners from testing order 5 at all.
                    if (corner == 1)
                    {
                        order5Terms = validTerms;
                    }
                    else if (validTerms < order5Terms)
                    {
                        order5Terms = validTerms;
                    }

                    // Checked after each corner against the running minimums: if neither order
                    // reaches 5, the series is switched off and the remaining corners are skipped.
                    if (Math.Max(order3Terms, order5Terms) < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                }

                if (skipSeriesFlag == false)
                {
                    // Order 5 is used only if it saves at least 10 more steps than order 3. For
                    // example, 40 for order 3 and 48 for order 5 picks order 3 with a skip of 40,
                    // while 40 and 52 picks order 5 with a skip of 52.
                    if (order3Terms > order5Terms - 10)
                    {
                        skipNumber = order3Terms;
                        useOrder3Flag = true;
                    }
                    else
                    {
                        skipNumber = order5Terms;
                        useOrder3Flag = false;
                    }
                }
            }

            // numSkip is written only when numPointsMP is 1; otherwise it keeps the caller's
            // value.
            if (numPointsMP == 1)
            {
                numSkip = skipNumber;
            }

            //*** start of main image calculation ***
            //****  Ccalculate points ****
            outerLoopNum = getOuterLoopNum(r);
            // Rows are split into outerLoopNum groups, and the first remainderRows groups get one
            // extra row. For example, r = 10 with 3 groups gives 4, 3 and 3 rows, with rowEnd at
            // 4, 7 and 10. Parallel.For returns only when its group is done, so each status update
            // reports finished groups.
            numRowsInGroup = r / outerLoopNum;
            remainderRows = r % outerLoopNum;
            rowEnd = 0;
            for (outerIndex = 0; outerIndex < outerLoopNum; outerIndex++)
            {
                if (outerIndex < remainderRows)
                {
                    rowsInGroup = numRowsInGroup + 1;
                }
                else
                {
                    rowsInGroup = numRowsInGroup;
                }

                rowEnd += rowsInGroup;

                // Each row index runs as one Parallel.For body with its own iteration variables.
                // Across threads, only the temp arrays and cntFlagGlitch are written; the
                // coefficient and reference arrays are only read.
                Parallel.For(rowEnd - rowsInGroup, rowEnd, parallelOptions1, (i) => //***********
                {
                    // row is the offset in full-resolution rows. i counts computed rows.
                    int row = res * i + rr1;
                    // cReal and cImag give the pixel's absolute c, used once the reference is left
                    // behind. cReal starts one pixel step to the left because it is advanced
                    // before each column.
                    double cImag = ziP - pixelStepP * i;
                    double cReal = zrP - pixelStepP;
                    double zrRef, ziRef;
                    double zr = 0d;
                    double zi = 0d;
                    double dzr = 0d;
                    double dzi = 0d;
                    double zrD, ziD;
                    int iterN = 0;
                    bool flagGlitched;
                    double mu = 0d;
                    double log_zn, nu, cosD, sinD, zrNext;

                    for (int col = cc1; col <= cc2; col = col + res)
                    {
                        cReal += pixelStepP;
                        // Offset (0,0) is the reference pixel itself, and it is never computed
                        // here.
                        if (!(col == 0 && row == 0))
                        {
                            // A pixel is processed when refreshType is below 1, or when
                            // refreshType is 2 and either its previous value equals prevMaxIter or
                            // numPointsMP is above 1. Every other pixel is skipped. Image arrays
                            // are indexed one lower than the glitch arrays.
                            if (!(refreshType < 1 || (refreshType == 2 && (int)imageDataTemp[rRef - 1 + row, cRef - 1 + col] == prevMaxIter) || (refreshType == 2 && numPointsMP > 1)))
                            {
                                continue;
                            }
                            if (refreshType == -1 && numPointsMP == 1)
                            {
                                // With refreshType -1 and numPointsMP 1, pixels for which quickPan
                                // returns true are skipped.
                                if (quickPan(dr, dc, rRef + row, cRef + col, navSize))
                                {
                                    continue;
                                }
                            }
                            // With numPointsMP above 1, only pixels flagged in prevGlitchFlag are
                            // recomputed.
                            if (numPointsMP > 1 && prevGlitchFlag[rRef + row, cRef + col] == 0)
                            {
                                continue;
                            }

                            // loopStart 1 means perturbation starts from the first step. A
                            // successful series jump replaces it with startingIter.
                            int startingIter = skipNumber;
                            int loopStart = 1;
                            bool flagHalve = false;
                            bool flagLoop = true;

                            // Pixel offset from the reference, unrotated. The series uses it
                            // directly, and each perturbation step adds it rotated.
                            zrD = col * scaleTerm;
                            ziD = -row * scaleTerm;

                            if (skipSeriesFlag == false)
                            {
                                // Tries to jump startingIter steps with the series. If the result is too
                                // large or has escaped, startingIter is halved and tried once more. A
                                // second failure leaves loopStart at 1, so the pixel is iterated from
                                // the start. For example, a skip of 40 retries at 20.
                                while (flagLoop == true)
                                {
                                    // Cleared at the start of each attempt; the tests below set it
                                    // again when a retry is wanted.
                                    flagLoop = false;
                                    // Coefficient index startingIter-1 gives the offset at reference
                                    // point startingIter, which is then added below.
                                    if (useOrder3Flag == true)
                                    {
                                        dzr = A1r[startingIter - 1] * zrD + A2r[startingIter - 1] * ziD +
                                                   B1r[startingIter - 1] * zrD * zrD + B2r[startingIter - 1] * ziD * ziD + B3r[startingIter - 1] * zrD * ziD +
                                                   C1r[startingIter - 1] * zrD * zrD * zrD + C2r[startingIter - 1] * ziD * ziD * ziD +
                                                   C3r[startingIter - 1] * zrD * zrD * ziD + C4r[startingIter - 1] * zrD * ziD * ziD;

                                        dzi = A1i[startingIter - 1] * zrD + A2i[startingIter - 1] * ziD +
                                                   B1i[startingIter - 1] * zrD * zrD + B2i[startingIter - 1] * ziD * ziD + B3i[startingIter - 1] * zrD * ziD +
                                                   C1i[startingIter - 1] * zrD * zrD * zrD + C2i[startingIter - 1] * ziD * ziD * ziD +
                                                   C3i[startingIter - 1] * zrD * zrD * ziD + C4i[startingIter - 1] * zrD * ziD * ziD;
                                    }
                                    else
                                    {
                                        dzr = A1r[startingIter - 1] * zrD + A2r[startingIter - 1] * ziD +
                                                B1r[startingIter - 1] * zrD * zrD + B2r[startingIter - 1] * ziD * ziD + B3r[startingIter - 1] * zrD * ziD +
                                                C1r[startingIter - 1] * zrD * zrD * zrD + C2r[startingIter - 1] * ziD * ziD * ziD +
                                                C3r[startingIter - 1] * zrD * zrD * ziD + C4r[startingIter - 1] * zrD * ziD * ziD +
                                                D1r[startingIter - 1] * zrD * zrD * zrD * zrD + D2r[startingIter - 1] * ziD * ziD * ziD * ziD +
                                                D3r[startingIter - 1] * zrD * zrD * zrD * ziD + D4r[startingIter - 1] * zrD * ziD * ziD * ziD +
                                                D5r[startingIter - 1] * zrD * zrD * ziD * ziD + E1r[startingIter - 1] * zrD * zrD * zrD * zrD * zrD +
                                                E2r[startingIter - 1] * ziD * ziD * ziD * ziD * ziD + E3r[startingIter - 1] * zrD * zrD * zrD * zrD * ziD +
                                                E4r[startingIter - 1] * zrD * ziD * ziD * ziD * ziD + E5r[startingIter - 1] * zrD * zrD * zrD * ziD * ziD +
                                                E6r[startingIter - 1] * zrD * zrD * ziD * ziD * ziD;

                                        dzi = A1i[startingIter - 1] * zrD + A2i[startingIter - 1] * ziD +
                                               B1i[startingIter - 1] * zrD * zrD + B2i[startingIter - 1] * ziD * ziD + B3i[startingIter - 1] * zrD * ziD +
                                               C1i[startingIter - 1] * zrD * zrD * zrD + C2i[startingIter - 1] * ziD * ziD * ziD +
                                               C3i[startingIter - 1] * zrD * zrD * ziD + C4i[startingIter - 1] * zrD * ziD * ziD +
                                               D1i[startingIter - 1] * zrD * zrD * zrD * zrD + D2i[startingIter - 1] * ziD * ziD * ziD * ziD +
                                               D3i[startingIter - 1] * zrD * zrD * zrD * ziD + D4i[startingIter - 1] * zrD * ziD * ziD * ziD +
                                               D5i[startingIter - 1] * zrD * zrD * ziD * ziD + E1i[startingIter - 1] * zrD * zrD * zrD * zrD * zrD +
                                               E2i[startingIter - 1] * ziD * ziD * ziD * ziD * ziD + E3i[startingIter - 1] * zrD * zrD * zrD * zrD * ziD +
                                               E4i[startingIter - 1] * zrD * ziD * ziD * ziD * ziD + E5i[startingIter - 1] * zrD * zrD * zrD * ziD * ziD +
                                               E6i[startingIter - 1] * zrD * zrD * ziD * ziD * ziD;
                                    }
                                    // An offset above divThreshold counts as a failed jump. The
                                    // first failure sets flagHalve and flagLoop to request a
                                    // retry; a failure on the retry breaks out.
                                    if ((dzr * dzr + dzi * dzi > divThreshold))
                                    {
                                        if (flagHalve == true)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            flagHalve = true;
                                            flagLoop = true;
                                        }
                                    }
                                    // Full value at step startingIter. Escaping there also counts
                                    // as a failed jump.
                                    zr = dzr + xMP[startingIter, 1];
                                    zi = dzi + yMP[startingIter, 1];
                                    if ((zr * zr + zi * zi > bailout))
                                    {
                                        // flagLoop still false means the offset test passed on
                                        // this attempt. So an escape after a halving ends the
                                        // retries, while an escape on the first attempt asks for
                                        // one.
                                        if (flagHalve == true && flagLoop == false)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            flagHalve = true;
                                            flagLoop = true;
                                        }
                                    }

                                    if (flagLoop == false)
                                    {
                                        loopStart = startingIter;
                                    }
                                    else
                                    {
                                        // Integer halving: for example, a skip of 5 retries at 2,
                                        // which reads coefficient index 1.
                                        startingIter = startingIter / 2;
                                    }
                                }
                            }

                            // Without an accepted jump, start from dz(1) = δc·e^{iθ}; after a
                            // failed retry this also discards the rejected series values.
                            if (loopStart == 1)
                            {
                                cosD = Math.Cos(theta);
                                sinD = Math.Sin(theta);
                                dzr = zrD * cosD - ziD * sinD;
                                dzi = zrD * sinD + ziD * cosD;
                            }

                            flagGlitched = false;
                            // n runs up to iteration, so xMP and yMP must hold Z(1) through
                            // Z(iteration). On leaving, zr, zi and iterN describe the same step,
                            // while dzr and dzi may already hold the next one.
                            for (int n = loopStart; n <= iteration; n++)
                            {
                                iterN = n;
                                zrRef = xMP[n, 1];
                                ziRef = yMP[n, 1];

                                zr = dzr + zrRef;
                                zi = dzi + ziRef;
                                // Glitch: the pixel is flagged, counted atomically because rows
                                // run in parallel, and kept out of the finishing iteration below.
                                if (zr * zr + zi * zi < glitchDetect[n, 1])
                                {
                                    glitchFlagTemp[rRef + row, cRef + col] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);

                                    if (flagDebugGlitch == true)
                                    {
                                        // In debug mode a glitched pixel is written as maxIter
                                        // instead of being left alone.
                                        mu = maxIter;
                                    }
                                    flagGlitched = true;
                                    break;
                                }

                                else if ((zr * zr + zi * zi > bailout))
                                {
                                    break;
                                }

                                cosD = Math.Cos(theta * (n + 1));
                                sinD = Math.Sin(theta * (n + 1));
                                zrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + zrD * cosD - ziD * sinD;
                                dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + zrD * sinD + ziD * cosD;
                                dzr = zrNext;

                                // After this break zr, zi and iterN still describe step n, so the
                                // direct loop below continues correctly from step n + 1.
                                if (dzr * dzr + dzi * dzi > divThreshold)
                                {
                                    break;
                                }
                            }

                            // Finishes without the reference. iterN is advanced before use, so
                            // each direct step applies the rotation θ·(new iterN) to the pixel's
                            // absolute c, matching the perturbation steps. If the perturbation
                            // loop ended by bailout, the while condition is already false and mu
                            // takes iterN as it stands.
                            if (flagGlitched == false)
                            {
                                if (flagSmooth == true)
                                {
                                    while ((zr * zr + zi * zi < highBailout) && (iterN < maxIter))
                                    {
                                        iterN++;
                                        cosD = Math.Cos(theta * iterN);
                                        sinD = Math.Sin(theta * iterN);
                                        zrNext = zr * zr - zi * zi + cReal * cosD - cImag * sinD;
                                        zi = 2 * zr * zi + cReal * sinD + cImag * cosD;
                                        zr = zrNext;
                                    }

                                    if (iterN < maxIter)
                                    {
                                        // mu = iterN + 1 - log2(log2|z|). Example: |z|² = 2^32
                                        // gives log_zn 16 and nu 4, so mu = iterN - 3.
                                        log_zn = Math.Log((zr * zr + zi * zi)) / 2.0 / Math.Log(2.0);
                                        nu = Math.Log(log_zn) / Math.Log(2.0);
                                        mu = iterN + 1 - nu;
                                        mu = Math.Round(mu, 3);
                                    }
                                    else
                                    {
                                        // Pixels that reach maxIter keep the integer count.
                                        mu = iterN;
                                    }
                                }
                                else
                                {
                                    // Same direct continuation with a fixed radius of 2, giving a
                                    // plain integer count.
                                    while ((zr * zr + zi * zi < 4) && (iterN < maxIter))
                                    {
                                        iterN++;
                                        cosD = Math.Cos(theta * iterN);
                                        sinD = Math.Sin(theta * iterN);
                                        zrNext = zr * zr - zi * zi + cReal * cosD - cImag * sinD;
                                        zi = 2 * zr * zi + cReal * sinD + cImag * cosD;
                                        zr = zrNext;
                                    }
                                    mu = iterN;
                                }
                            }

                            // maxPastRef 0 switches this check off; otherwise pixels iterating
                            // beyond it are also flagged. A pixel already flagged as a glitch can
                            // be counted twice, which changes nothing because only a nonzero count
                            // is used.
                            if (maxPastRef != 0)
                            {
                                if (iterN > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + row, cRef + col] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);

                                    if (flagDebugGlitch == true)
                                    {
                                        mu = maxIter;
                                    }
                                }
                            }

                            // In this case mu is not written, so the cell keeps its earlier value
                            // in the clone.
                            if (flagGlitched && !flagDebugGlitch)
                            {
                                // A glitched pixel is left uncomputed for a later pass.
                            }
                            else if (res == 1)
                            {
                                // With res 1 each computed pixel fills one cell. Otherwise
                                // reduceResolution receives mu together with res.
                                imageDataTemp[rRef + row - 1, cRef + col - 1] = mu;
                            }
                            else
                            {
                                reduceResolution(ref imageDataTemp, rRef + row, cRef + col, mu, res);
                            }
                        }
                    }
                }); //***********
                if (numPointsMP == 1)
                {
                    // {0:0%} formats the fraction of groups done; for example, 3 of 4 groups shows
                    // 75%.
                    excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", ((double)(outerIndex+1)/outerLoopNum),numLogicalProcessors,limitStringText);
                }
                else
                {
                    excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", ((double)(outerIndex+1)/outerLoopNum),numLogicalProcessors, numPointsMP,limitStringText);
                }
            }
            // Copies the results back into the caller's arrays after all row groups have finished.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);

            // flagGlitch was cleared at the start, so it ends true only if some pixel in this call
            // was flagged.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }
        }
    }
}
