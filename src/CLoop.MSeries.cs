using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Excel = Microsoft.Office.Interop.Excel;

namespace FraqcelLib
{
    public partial class CLoop
    {
        /// <summary>
        /// Renders one block of pixels as offsets from a reference orbit held in xMP/yMP (column 1,
        /// indexed by iteration), skipping early iterations with a series in the pixel offset.
        /// Results go to imageData and glitchFlag only after every row is done, and flagGlitch is
        /// true only if at least one pixel was flagged.
        /// </summary>
        public static void mSeries(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip,
            bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr,
            int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef,
            int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {
            // Distance in the plane between two computed pixels; with res = 2 and scaleTerm =
            // 1e-10 this is 2e-10.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows, counting both ends; rr1 = 0, rr2 = 10, res = 2 gives 6 rows
            // (0, 2, 4, 6, 8, 10).
            int r = (rr2 - rr1) / res + 1;
            // Plane coordinates of the top-left computed pixel. Rows grow downward while the
            // imaginary axis grows upward, so the row term is subtracted.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            bool skipSeriesFlag = false;
            bool flagTerminateSeriesEarly = false;
            int iterationFinal = 0;
            int skipNumber = 0;

            // Series coefficients, indexed by reference iteration. A terms are linear in the pixel
            // offset, B quadratic, C cubic, D quartic and E quintic; the r/i suffix is the real or
            // imaginary part, and the numbered variants are the different x/y monomials.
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
            // flagOrder2 marks a break found while only the A to C terms existed, so D and E were
            // never filled at that iteration.
            bool flagOrder2 = false;
            bool flagFullSeries = false;
            bool useOrder3 = false;

            int iterationRefMaxAll = 0;
            int iterationRefMax = 0;
            int iterationRefMaxOrder3 = 0;
            int iterationRefMaxOrder2 = 0;
            int numSkipOrder3 = 0;
            int numSkipOrder2 = 0;
            int iterationSeriesBreak = 0;

            // Plain escape test on |z|^2. Smooth colouring needs a larger radius so the log-log
            // formula further down gives stable fractional values.
            int bailout = 4;
            if (flagSmooth == true)
            {
                bailout = highBailout;
            }

            // The parallel rows work on copies, and the results are copied back at the end, so the
            // caller's arrays are not written while rows are running.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            flagGlitch = false;
            int cntFlagGlitch = 0;

            // A MaxDegreeOfParallelism of -1 lets the Task Parallel Library pick the thread count
            // itself.
            int threads = -1;

            excelApp = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            int cores = System.Environment.ProcessorCount;
            string addmsgToStatusBar = "";
            // -1 means use original specified max number of threads
            // positive number means if it is bigger than cores or 0, 
            //        then use original specified max number of  threads.
            // positive number means if it is not bigger than cores, 
            //        use the bigger number that is positive (threads).
            if (flagDllOption > -1 && cores - flagDllOption > 0)
            {
                threads = cores - flagDllOption;
                addmsgToStatusBar = string.Format("      Degree of parallelism limited to {0}.", threads);
            }

            ParallelOptions P = new ParallelOptions();
            P.MaxDegreeOfParallelism = threads;

            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", cores, addmsgToStatusBar);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", cores, numPointsMP, addmsgToStatusBar);
            }

            // Only use series if using extended precision for original reference is enough.
            // Otherwise, series is a waste of time.
            if (numPointsMP == 1)
            {
                if (iteration < 10)
                {
                    skipSeriesFlag = true;
                }
            }
            else
            {
                if (iteration < 10 || prevGlitchInfo2 < 10)
                {
                    skipSeriesFlag = true;
                }
            }

            // Build the series coefficients along the reference orbit. Each step follows from
            // squaring the offset recurrence d' = 2*Z*d + d^2 + dc and gathering terms of equal
            // power in the offset's real and imaginary parts.
            if (skipSeriesFlag == false)
            {
                // First iteration A2, B2 etc. are not relevant since Z0=0.
                A1r[1] = 2 * xMP[1, 1] + 1;
                // Only entry 1 is seeded. Entry 0 stays zero and is never read by the recurrence,
                // because the loop starts at i = 2.
                A2r[1] = -2 * yMP[1, 1];
                B1r[1] = 1;
                B2r[1] = -1;
                A1i[1] = -A2r[1]; // -1 times A2r
                A2i[1] = A1r[1]; // +1 times A1r
                B3i[1] = 2;

                flagFullSeries = true;

                // First pass: all orders at each iteration. The A to C block is checked for
                // overflow before D and E are computed, so a break shows which block overflowed
                // first.
                for (int i = 2; i <= iteration - 1; i++)
                {
                    iterationFinal = i;
                    flagOrder2 = true;

                    // ad xn+1 = 2*Xn*Xn+1 + 1; from wikipedia
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + 1;
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]);
                    B1r[i] = -A1i[i - 1] * A1i[i - 1] + A1r[i - 1] * A1r[i - 1] + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = -A2i[i - 1] * A2i[i - 1] + A2r[i - 1] * A2r[i - 1] + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]);
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + 1;
                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);
                    // Only infinity ends the series here. NaN and zero pass through, as the
                    // comment in the second check says.
                    if (double.IsInfinity(C4i[i]) == true || double.IsInfinity(C4r[i]) == true || double.IsInfinity(C3i[i]) == true || double.IsInfinity(C3r[i]) == true || double.IsInfinity(C2i[i]) == true || double.IsInfinity(C2r[i]) == true || double.IsInfinity(C1i[i]) == true || double.IsInfinity(C1r[i]) == true || double.IsInfinity(B3i[i]) == true || double.IsInfinity(B3r[i]) == true || double.IsInfinity(B2i[i]) == true || double.IsInfinity(B2r[i]) == true || double.IsInfinity(B1i[i]) == true || double.IsInfinity(B1r[i]) == true || double.IsInfinity(A2i[i]) == true || double.IsInfinity(A2r[i]) == true || double.IsInfinity(A1i[i]) == true || double.IsInfinity(A1r[i]) == true)
                    {
                        // Infinities show up when the numbers are too large
                        flagTerminateSeriesEarly = true;
                        break;
                    }

                    // From this point the A to C terms at i are valid, so a break below comes from
                    // D or E.
                    flagOrder2 = false;

                    D1r[i] = -B1i[i - 1] * B1i[i - 1] + B1r[i - 1] * B1r[i - 1] + 2 * (-A1i[i - 1] * C1i[i - 1] + A1r[i - 1] * C1r[i - 1] - D1i[i - 1] * yMP[i, 1] + D1r[i - 1] * xMP[i, 1]);
                    D2r[i] = -B2i[i - 1] * B2i[i - 1] + B2r[i - 1] * B2r[i - 1] + 2 * (-A2i[i - 1] * C2i[i - 1] + A2r[i - 1] * C2r[i - 1] - D2i[i - 1] * yMP[i, 1] + D2r[i - 1] * xMP[i, 1]);
                    D3r[i] = 2 * (-A1i[i - 1] * C3i[i - 1] + A1r[i - 1] * C3r[i - 1] - A2i[i - 1] * C1i[i - 1] + A2r[i - 1] * C1r[i - 1] - B1i[i - 1] * B3i[i - 1] + B1r[i - 1] * B3r[i - 1] - D3i[i - 1] * yMP[i, 1] + D3r[i - 1] * xMP[i, 1]);
                    D4r[i] = 2 * (-A1i[i - 1] * C2i[i - 1] + A1r[i - 1] * C2r[i - 1] - A2i[i - 1] * C4i[i - 1] + A2r[i - 1] * C4r[i - 1] - B2i[i - 1] * B3i[i - 1] + B2r[i - 1] * B3r[i - 1] - D4i[i - 1] * yMP[i, 1] + D4r[i - 1] * xMP[i, 1]);
                    D5r[i] = -B3i[i - 1] * B3i[i - 1] + B3r[i - 1] * B3r[i - 1] + 2 * (-A1i[i - 1] * C4i[i - 1] + A1r[i - 1] * C4r[i - 1] - A2i[i - 1] * C3i[i - 1] + A2r[i - 1] * C3r[i - 1] - B1i[i - 1] * B2i[i - 1] + B1r[i - 1] * B2r[i - 1] - D5i[i - 1] * yMP[i, 1] + D5r[i - 1] * xMP[i, 1]);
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
                    // Overflow in D or E still leaves A to C at i valid.
                    if (double.IsInfinity(E6i[i]) == true || double.IsInfinity(E6r[i]) == true || double.IsInfinity(E5i[i]) == true || double.IsInfinity(E5r[i]) == true || double.IsInfinity(E4i[i]) == true || double.IsInfinity(E4r[i]) == true || double.IsInfinity(E3i[i]) == true || double.IsInfinity(E3r[i]) == true || double.IsInfinity(E2i[i]) == true || double.IsInfinity(E2r[i]) == true || double.IsInfinity(E1i[i]) == true || double.IsInfinity(E1r[i]) == true || double.IsInfinity(D5i[i]) == true || double.IsInfinity(D5r[i]) == true || double.IsInfinity(D4i[i]) == true || double.IsInfinity(D4r[i]) == true || double.IsInfinity(D3i[i]) == true || double.IsInfinity(D3r[i]) == true || double.IsInfinity(D2i[i]) == true || double.IsInfinity(D2r[i]) == true || double.IsInfinity(D1i[i]) == true || double.IsInfinity(D1r[i]) == true)
                    {
                        // Infinities show up when the numbers are too large (only Inf or -Inf are error values, not 0 and NaN)
                        flagTerminateSeriesEarly = true;
                        break;
                    }
                }

                // When D/E overflowed, the order-2 series (A..E) is limited to iteration i-1, and
                // the A to C terms are extended in a second pass starting at the break. When A to
                // C overflowed, both series stop at i-1.
                if (flagTerminateSeriesEarly == true)
                {
                    if (flagOrder2 == false)
                    {
                        iterationRefMaxOrder2 = iterationFinal - 1;
                        flagTerminateSeriesEarly = false;
                        flagFullSeries = false;
                        iterationSeriesBreak = iterationFinal;
                    }
                    else
                    {
                        iterationRefMaxOrder3 = iterationFinal - 1;
                        iterationFinal = iterationFinal - 1;
                    }
                }
                // Second pass: only the A to C terms are continued, so the order-3 series can
                // reach further than the full series.
                if (flagFullSeries == false)
                {
                    // This starts right after the break iteration, whose A to C terms are already
                    // filled.
                    for (int i = iterationSeriesBreak + 1; i <= iteration - 1; i++)
                    {
                        iterationFinal = i;
                        A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + 1;
                        A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]);
                        B1r[i] = -A1i[i - 1] * A1i[i - 1] + A1r[i - 1] * A1r[i - 1] + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                        B2r[i] = -A2i[i - 1] * A2i[i - 1] + A2r[i - 1] * A2r[i - 1] + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                        B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                        C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                        C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                        C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                        C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                        A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]);
                        A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + 1;
                        B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                        B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                        B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                        C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                        C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                        C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                        C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);
                        if (double.IsInfinity(C4i[i]) == true || double.IsInfinity(C4r[i]) == true || double.IsInfinity(C3i[i]) == true || double.IsInfinity(C3r[i]) == true || double.IsInfinity(C2i[i]) == true || double.IsInfinity(C2r[i]) == true || double.IsInfinity(C1i[i]) == true || double.IsInfinity(C1r[i]) == true || double.IsInfinity(B3i[i]) == true || double.IsInfinity(B3r[i]) == true || double.IsInfinity(B2i[i]) == true || double.IsInfinity(B2r[i]) == true || double.IsInfinity(B1i[i]) == true || double.IsInfinity(B1r[i]) == true || double.IsInfinity(A2i[i]) == true || double.IsInfinity(A2r[i]) == true || double.IsInfinity(A1i[i]) == true || double.IsInfinity(A1r[i]) == true)
                        {
                            flagTerminateSeriesEarly = true;
                            break;
                        }
                    }
                    if (flagTerminateSeriesEarly == true)
                    {
                        iterationRefMaxOrder3 = iterationFinal - 1;
                        iterationFinal = iterationFinal - 1;
                    }
                }
                // A limit that never tripped keeps its initial 0 and is replaced by the last
                // iteration computed, so both limits are always set once the series was built.
                iterationRefMax = iterationFinal;
                if (iterationRefMaxOrder3 == 0) { iterationRefMaxOrder3 = iterationFinal; }
                if (iterationRefMaxOrder2 == 0) { iterationRefMaxOrder2 = iterationFinal; }

                // A usable range under 10 iterations is handled the same way as having no series.
                if (iterationRefMax < 10)
                {
                    skipSeriesFlag = true;
                }
            }

            // Loop to determine number of skip points
            if (skipSeriesFlag == false)
            {
                // Cycle through 4 corners of grid
                for (int cc_loop = 1; cc_loop <= 4; cc_loop++)
                {
                    int rr = 0;
                    int cc = 0;
                    if (cc_loop == 1)
                    {
                        rr = rr1;
                        cc = cc1;
                    }
                    else if (cc_loop == 2)
                    {
                        rr = rr1;
                        cc = cc2;
                    }
                    else if (cc_loop == 3)
                    {
                        rr = rr2;
                        cc = cc1;
                    }
                    else if (cc_loop == 4)
                    {
                        rr = rr2;
                        cc = cc2;
                    }

                    double zrP2 = x0 + scaleTerm * cc;
                    double ziP2 = y0 - scaleTerm * rr;

                    double[] xarray1 = new double[iteration];
                    double[] yarray1 = new double[iteration];

                    double x00, y00;
                    int iterationBailout = 1;
                    double x1 = zrP2;
                    double y1 = ziP2;

                    // The corner's offset from the reference point. It is both the starting offset
                    // and the constant added each step, which is why it is kept apart from
                    // dccr/dcci.
                    double dccr0 = cc * scaleTerm; // z_0 substitute for xMP and yMP series
                    double dcci0 = -rr * scaleTerm;
                    double dccr = dccr0;
                    double dcci = dcci0;

                    bool flagGlitch2 = false;

                    xarray1[0] = dccr;
                    yarray1[0] = dcci;

                    // Iterate the exact offset recurrence and record it, stopping at a glitch, an
                    // escape or a divergence. iterationBailout then gives how far the comparison
                    // below may go.
                    for (int i = 1; i <= iterationRefMax - 1; i++)
                    {
                        iterationBailout = i;
                        x00 = xMP[i, 1];
                        y00 = yMP[i, 1];
                        x1 = dccr + x00;
                        y1 = dcci + y00;

                        // Comparison of reference orbits
                        if (x1 * x1 + y1 * y1 < glitchDetect[i, 1]) { flagGlitch2 = true; break; } // Include zero reference (x1 and y1)
                        if (x1 * x1 + y1 * y1 > bailout) { flagGlitch2 = true; break; }
                        double dcc2r = 2 * (x00 * dccr - y00 * dcci) + dccr * dccr - dcci * dcci + dccr0;
                        dcci = 2 * (x00 * dcci + y00 * dccr + dccr * dcci) + dcci0;
                        dccr = dcc2r;

                        // The offset itself has grown beyond divThreshold, so past this point it
                        // is not compared with the series.
                        if (dccr * dccr + dcci * dcci > divThreshold) { flagGlitch2 = true; break; }
                        xarray1[i] = dccr;
                        yarray1[i] = dcci;

                    }

                    // A full run with no break is counted the same way as a break one step later,
                    // so the limit below covers the last recorded entry.
                    if (flagGlitch2 == false) { iterationBailout = iterationBailout + 1; }
                    // If a corner leaves the trustworthy range within 10 iterations, the series is
                    // dropped for the whole block.
                    if (iterationBailout < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // The order-3 check can go no further than the coefficients that are valid and
                    // the recorded offsets that exist.
                    iterationRefMaxAll = System.Math.Min(iterationRefMaxOrder3 - 1, iterationBailout - 1);
                    iterationFinal = 1;
                    flagTerminateSeriesEarly = false;
                    // Walk forward while the cubic series matches the true offset within the
                    // relative tolerance. iterationFinal ends one past the last iteration that
                    // matched.
                    for (int i = 1; i <= iterationRefMaxAll - 1; i++)
                    {
                        iterationFinal = i + 1;
                        // Order 3 determination
                        double dcc3 = A1r[i] * dccr0
                            + A2r[i] * dcci0
                            + B1r[i] * dccr0 * dccr0
                            + B2r[i] * dcci0 * dcci0
                            + B3r[i] * dccr0 * dcci0
                            + C1r[i] * dccr0 * dccr0
                            * dccr0
                            + C2r[i] * dcci0 * dcci0
                            * dcci0
                            + C3r[i] * dccr0 * dccr0
                            * dcci0
                            + C4r[i] * dccr0 * dcci0
                            * dcci0;
                        double dcc3i = A1i[i] * dccr0
                            + A2i[i] * dcci0
                            + B1i[i] * dccr0 * dccr0
                            + B2i[i] * dcci0 * dcci0
                            + B3i[i] * dccr0 * dcci0
                            + C1i[i] * dccr0 * dccr0
                            * dccr0
                            + C2i[i] * dcci0 * dcci0
                            * dcci0
                            + C3i[i] * dccr0 * dccr0
                            * dcci0
                            + C4i[i] * dccr0 * dcci0
                            * dcci0;
                        // A zero component would make the relative error a division by zero, so
                        // the match is ended there instead.
                        if (xarray1[i] == 0 || yarray1[i] == 0) { flagTerminateSeriesEarly = true; break; }

                        // If relative error is greater than input tolerance (using expected and observed forumla of wikipedia)
                        // Intentionally Not Compounding the error in the loop
                        if (System.Math.Abs((xarray1[i] - dcc3) / xarray1[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                        if (System.Math.Abs((yarray1[i] - dcc3i) / yarray1[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }


                    }
                    // After a mismatch, the iteration that failed is not counted.
                    if (flagTerminateSeriesEarly == true) { iterationFinal = iterationFinal - 1; }

                    // Get number of skip points for order 3 series for this grid point.
                    // Set number of skip points for reference pixel iteration to minimum skip points encountered during detailing phase
                    if (cc_loop == 1) { numSkipOrder3 = iterationFinal; }
                    else if (iterationFinal < numSkipOrder3) { numSkipOrder3 = iterationFinal; }

                    iterationRefMaxAll = System.Math.Min(iterationRefMaxOrder2 - 1, iterationBailout - 1);

                    // Order 2 determination
                    int iterationStart = iterationFinal;
                    // numSkipOrder2 is -1 only when a corner's order-2 check failed straight away.
                    // Later corners then skip the order-2 loop, so their result falls to 0 or
                    // below and the minimum over the corners is kept.
                    if (numSkipOrder2 == -1) { iterationStart = iterationRefMaxAll + 1; }
                    flagTerminateSeriesEarly = false;
                    // The order-2 check picks up where the order-3 one stopped. The cubic series
                    // already matched the earlier iterations, and the higher terms are taken to
                    // match them too.
                    for (int i = iterationStart - 1; i <= iterationRefMaxAll - 1; i++)
                    {
                        iterationFinal = i + 1;
                        double dcc3 = A1r[i] * dccr0
                            + A2r[i] * dcci0
                            + B1r[i] * dccr0 * dccr0
                            + B2r[i] * dcci0 * dcci0
                            + B3r[i] * dccr0 * dcci0
                            + C1r[i] * dccr0 * dccr0
                            * dccr0
                            + C2r[i] * dcci0 * dcci0
                            * dcci0
                            + C3r[i] * dccr0 * dccr0
                            * dcci0
                            + C4r[i] * dccr0 * dcci0
                            * dcci0
                            + D1r[i] * dccr0 * dccr0 * dccr0 * dccr0
                            + D2r[i] * dcci0 * dcci0 * dcci0 * dcci0
                            + D3r[i] * dccr0 * dccr0 * dccr0 * dcci0
                            + D4r[i] * dccr0 * dcci0 * dcci0 * dcci0
                            + D5r[i] * dccr0 * dccr0 * dcci0 * dcci0
                            + E1r[i] * dccr0 * dccr0 * dccr0 * dccr0 * dccr0
                            + E2r[i] * dcci0 * dcci0 * dcci0 * dcci0 * dcci0
                            + E3r[i] * dccr0 * dccr0 * dccr0 * dccr0 * dcci0
                            + E4r[i] * dccr0 * dcci0 * dcci0 * dcci0 * dcci0
                            + E5r[i] * dccr0 * dccr0 * dccr0 * dcci0 * dcci0
                            + E6r[i] * dccr0 * dccr0 * dcci0 * dcci0 * dcci0;
                        double dcc3i = A1i[i] * dccr0
                            + A2i[i] * dcci0
                            + B1i[i] * dccr0 * dccr0
                            + B2i[i] * dcci0 * dcci0
                            + B3i[i] * dccr0 * dcci0
                            + C1i[i] * dccr0 * dccr0
                            * dccr0
                            + C2i[i] * dcci0 * dcci0
                            * dcci0
                            + C3i[i] * dccr0 * dccr0
                            * dcci0
                            + C4i[i] * dccr0 * dcci0
                            * dcci0
                            + D1i[i] * dccr0 * dccr0 * dccr0 * dccr0
                            + D2i[i] * dcci0 * dcci0 * dcci0 * dcci0
                            + D3i[i] * dccr0 * dccr0 * dccr0 * dcci0
                            + D4i[i] * dccr0 * dcci0 * dcci0 * dcci0
                            + D5i[i] * dccr0 * dccr0 * dcci0 * dcci0
                            + E1i[i] * dccr0 * dccr0 * dccr0 * dccr0 * dccr0
                            + E2i[i] * dcci0 * dcci0 * dcci0 * dcci0 * dcci0
                            + E3i[i] * dccr0 * dccr0 * dccr0 * dccr0 * dcci0
                            + E4i[i] * dccr0 * dcci0 * dcci0 * dcci0 * dcci0
                            + E5i[i] * dccr0 * dccr0 * dccr0 * dcci0 * dcci0
                            + E6i[i] * dccr0 * dccr0 * dcci0 * dcci0 * dcci0;
                        if (xarray1[i] == 0 || yarray1[i] == 0) { flagTerminateSeriesEarly = true; break; }

                        if (System.Math.Abs((xarray1[i] - dcc3) / xarray1[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                        if (System.Math.Abs((yarray1[i] - dcc3i) / yarray1[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                    }
                    // When no iteration ran, the order-2 series adds nothing for this corner, so
                    // its result is set to 0, or -1 after the decrement below.
                    if (iterationFinal == iterationStart) { iterationFinal = 0; }
                    if (flagTerminateSeriesEarly == true) { iterationFinal = iterationFinal - 1; }

                    // Get number of skip points for order 2 series
                    // Set number of skip points for reference pixel iteration to minimum skip points encountered during detailing phase
                    if (cc_loop == 1) { numSkipOrder2 = iterationFinal; }
                    else if (iterationFinal < numSkipOrder2) { numSkipOrder2 = iterationFinal; }

                    // If skip point is too small or not enough for a trusty series, abandon series
                    if (System.Math.Max(numSkipOrder3, numSkipOrder2) < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                }

                if (skipSeriesFlag == false)
                {
                    //Determine whether to use order 3 or order 2
                    if (numSkipOrder3 > numSkipOrder2 - 10)
                    {
                        skipNumber = numSkipOrder3;
                        useOrder3 = true;
                    }
                    else
                    {
                        skipNumber = numSkipOrder2;
                        useOrder3 = false;
                    }

                }
            }

            // The skip count is reported back only for the first pass, not during glitch
            // correction.
            if (numPointsMP == 1)
            {
                numSkip = skipNumber;
            }


            // Loop through blocks of rows serially; rows inside a block are calculated in parallel.
            // Rows are done independent of each other, and progress is reported after each block.

            // r = rowNumber
            int rows = getOuterLoopNum(r);
            // Rows are split into blocks as evenly as possible; the first r % rows blocks take one
            // extra row. With r = 10 and rows = 3 the sizes are 4, 3 and 3.
            int rOuter = r / rows;
            int rRemainder = r % rows;
            int end = 0;

            for (int k = 0; k < rows; k++)
            {
                int length;
                if (k < rRemainder)
                    length = rOuter + 1;
                else
                    length = rOuter;
                end += length;

                // Each row writes only its own pixels. The glitch counter is the only shared value
                // and is updated with Interlocked.
                Parallel.For(end - length, end, P, delegate (int i)
                {
                    int rIter = res * i + rr1;
                    double ziPp = ziP - pixelStepP * i;
                    // One step is taken back so that the step added at the top of the column loop
                    // lands on the first column.
                    double zrPp = zrP - pixelStepP;
                    double x; // Pixel offset from reference point
                    double y;
                    double x2 = 0; // Pixel value
                    double y2 = 0;
                    double x1 = 0; // Pixel offset from reference orbit
                    double y1 = 0;
                    double xRef; // Reference orbit complexes
                    double yRef;
                    int iter = 0;
                    bool flagDone;
                    bool flagIterSkip;
                    bool flagTerminateAllIterationsEmpty;
                    int kIter;

                    double smoothColoring = 0;
                    double nSmooth;
                    for (int jIter = cc1; jIter <= cc2; jIter = jIter + res)
                    {

                        flagDone = false;
                        zrPp = zrPp + pixelStepP;

                        // The pixel at offset (0, 0) is the reference itself, and this method does
                        // not compute it.
                        if ((jIter == 0 && rIter == 0) == false) // Exclude reference pixel
                        {
                            if (refreshType >= 1 && refreshType != 2) { }
                            else
                            {
                                // On refresh type 2 with no correction under way, only pixels that
                                // had reached the previous maximum iteration are computed again.
                                if ((refreshType == 2 && (int)imageDataTemp[rRef - 1 + rIter, cRef - 1 + jIter] != prevMaxIter) && (refreshType == 2 && numPointsMP <= 1)) { } // Exclude pixels that don't refresh
                                else
                                {

                                    // Quick panning reuses values already computed. It is not
                                    // allowed during glitch correction, because the values must
                                    // come from the new reference.
                                    if (refreshType == -1 && numPointsMP == 1) // Quick navigation but must not do it during glitch correction process.
                                    {
                                        flagDone = quickPan(dr, dc, rRef + rIter, cRef + jIter, navSize);
                                    }
                                    else if (numPointsMP > 1 && prevGlitchFlag[rRef + rIter, cRef + jIter] == 0) // Must exclude pixels that were not part of glitch correction process for non initial path.
                                    {
                                        flagDone = true;
                                    }

                                    if (flagDone == false)
                                    {
                                        // Begin at the block's skip count. If the series result
                                        // diverges or escapes there, the skip is halved and tried
                                        // again (for example 40, 20, 10), and a second failure
                                        // gives up on the series for this pixel.
                                        iter = skipNumber;
                                        // Search for lost glitch/bailout
                                        kIter = 1;
                                        flagIterSkip = false;
                                        flagTerminateAllIterationsEmpty = true;

                                        x = jIter * scaleTerm;
                                        y = -rIter * scaleTerm;

                                        if (skipSeriesFlag == false)
                                        {
                                            while (flagTerminateAllIterationsEmpty == true)
                                            {
                                                flagTerminateAllIterationsEmpty = false;

                                                if (useOrder3 == true)
                                                {
                                                    // The series is evaluated at iter - 1 because entry
                                                    // i of the coefficients gives the offset that is
                                                    // added to reference entry i + 1. The result is
                                                    // compared with xMP[iter] just below.
                                                    x1 = A1r[iter - 1] * x + A2r[iter - 1] * y + B1r[iter - 1] * x * x + B2r[iter - 1] * y * y + B3r[iter - 1] * x * y + C1r[iter - 1] * x * x * x + C2r[iter - 1] * y * y * y + C3r[iter - 1] * x * x * y + C4r[iter - 1] * x * y * y;
                                                    y1 = A1i[iter - 1] * x + A2i[iter - 1] * y + B1i[iter - 1] * x * x + B2i[iter - 1] * y * y + B3i[iter - 1] * x * y + C1i[iter - 1] * x * x * x + C2i[iter - 1] * y * y * y + C3i[iter - 1] * x * x * y + C4i[iter - 1] * x * y * y;
                                                }
                                                else
                                                {
                                                    x1 = A1r[iter - 1] * x + A2r[iter - 1] * y + B1r[iter - 1] * x * x + B2r[iter - 1] * y * y + B3r[iter - 1] * x * y + C1r[iter - 1] * x * x * x + C2r[iter - 1] * y * y * y + C3r[iter - 1] * x * x * y + C4r[iter - 1] * x * y * y + D1r[iter - 1] * x * x * x * x + D2r[iter - 1] * y * y * y * y + D3r[iter - 1] * x * x * x * y + D4r[iter - 1] * x * y * y * y + D5r[iter - 1] * x * x * y * y + E1r[iter - 1] * x * x * x * x * x + E2r[iter - 1] * y * y * y * y * y + E3r[iter - 1] * x * x * x * x * y + E4r[iter - 1] * x * y * y * y * y + E5r[iter - 1] * x * x * x * y * y + E6r[iter - 1] * x * x * y * y * y;
                                                    y1 = A1i[iter - 1] * x + A2i[iter - 1] * y + B1i[iter - 1] * x * x + B2i[iter - 1] * y * y + B3i[iter - 1] * x * y + C1i[iter - 1] * x * x * x + C2i[iter - 1] * y * y * y + C3i[iter - 1] * x * x * y + C4i[iter - 1] * x * y * y + D1i[iter - 1] * x * x * x * x + D2i[iter - 1] * y * y * y * y + D3i[iter - 1] * x * x * x * y + D4i[iter - 1] * x * y * y * y + D5i[iter - 1] * x * x * y * y + E1i[iter - 1] * x * x * x * x * x + E2i[iter - 1] * y * y * y * y * y + E3i[iter - 1] * x * x * x * x * y + E4i[iter - 1] * x * y * y * y * y + E5i[iter - 1] * x * x * x * y * y + E6i[iter - 1] * x * x * y * y * y;
                                                }

                                                // During lost glitch search, series must diverge
                                                if (x1 * x1 + y1 * y1 > divThreshold)
                                                {
                                                    if (flagIterSkip == true)
                                                    {
                                                        break;
                                                    } // Break when series diverges
                                                    flagIterSkip = true;
                                                    flagTerminateAllIterationsEmpty = true;
                                                }

                                                x2 = x1 + xMP[iter, 1];
                                                y2 = y1 + yMP[iter, 1];
                                                if (x2 * x2 + y2 * y2 > bailout)
                                                {
                                                    if (flagIterSkip == true && flagTerminateAllIterationsEmpty == false)
                                                    {
                                                        break;
                                                    } // Break when series bails out again we need to redo pixel normally
                                                    flagIterSkip = true;
                                                    flagTerminateAllIterationsEmpty = true;
                                                }

                                                // On success the pixel continues from iter. When the
                                                // search gives up, kIter stays 1 and the pixel is
                                                // iterated in full from its raw offset.
                                                if (flagTerminateAllIterationsEmpty == false)
                                                {
                                                    kIter = iter;
                                                }
                                                else
                                                {
                                                    iter = iter / 2;
                                                }
                                            }
                                        }

                                        // Without a usable skip, iteration starts from the pixel
                                        // offset itself, matching the corner test where entry 0
                                        // held dc.
                                        if (kIter == 1)
                                        {
                                            x1 = x;
                                            y1 = y;
                                        }

                                        // Pixel calculation
                                        flagTerminateAllIterationsEmpty = false;
                                        // Perturbation loop. The pixel's full value is the
                                        // reference value plus the offset at each step.
                                        for (int i_iterPixel = kIter; i_iterPixel <= iteration; i_iterPixel++)
                                        {
                                            iter = i_iterPixel;
                                            xRef = xMP[i_iterPixel, 1];
                                            yRef = yMP[i_iterPixel, 1];
                                            x2 = x1 + xRef;
                                            y2 = y1 + yRef;

                                            // Comparisons of reference orbits
                                            // Glitch detection of all pixels should find glitch first or else pixel will not get precise result of chosen center
                                            if (x2 * x2 + y2 * y2 < glitchDetect[i_iterPixel, 1]) { glitchFlagTemp[rRef + rIter, cRef + jIter] = 1; Interlocked.Increment(ref cntFlagGlitch); if (flagDebugGlitch == true) { smoothColoring = maxIter; }; flagTerminateAllIterationsEmpty = true; break; } // Include zero reference (x2, y2)
                                            if (x2 * x2 + y2 * y2 > bailout) { break; } // Bailout
                                            double x_plus_1 = 2 * (xRef * x1 - yRef * y1) + x1 * x1 - y1 * y1 + x;
                                            y1 = 2 * (xRef * y1 + yRef * x1 + x1 * y1) + y;
                                            x1 = x_plus_1;
                                            // The offset has grown too large to trust relative to
                                            // the reference, so the pixel carries on with direct
                                            // iteration below.
                                            if (x1 * x1 + y1 * y1 > divThreshold) { break; } // Due to bailout letting some slip through
                                        }

                                        if (flagTerminateAllIterationsEmpty == false)
                                        {
                                            if (flagSmooth)
                                            {
                                                // Smooth colouring iterates the full value directly
                                                // until |z|^2 reaches 2^20. The large radius keeps
                                                // the fractional part of the smooth count stable.
                                                while (x2 * x2 + y2 * y2 < 1 << 20 && iter < maxIter)
                                                {
                                                    double x_plus_1 = x2 * x2 - y2 * y2 + zrPp;
                                                    y2 = 2 * x2 * y2 + ziPp;
                                                    x2 = x_plus_1;
                                                    ++iter;
                                                }

                                                if (iter < maxIter)
                                                {
                                                    // The fractional escape count is log2(log2|z|).
                                                    // |z|^2 = 2^20 gives log2|z| = 10, so nSmooth is
                                                    // about 3.32.
                                                    nSmooth = Math.Log(Math.Log(x2 * x2 + y2 * y2) / 2 / Math.Log(2)) / Math.Log(2);
                                                    smoothColoring = iter + 1 - nSmooth;
                                                    smoothColoring = Math.Round(smoothColoring, 3);
                                                }
                                                else
                                                {
                                                    smoothColoring = iter;
                                                }
                                            }
                                            else
                                            {
                                                // Without smooth colouring, direct iteration stops
                                                // at the plain escape radius |z|^2 = 4.
                                                while (x2 * x2 + y2 * y2 < 1 << 2 && iter < maxIter)
                                                {
                                                    double x_plus_1 = x2 * x2 - y2 * y2 + zrPp;
                                                    y2 = 2 * x2 * y2 + ziPp;
                                                    x2 = x_plus_1;
                                                    ++iter;
                                                }
                                                smoothColoring = iter;
                                            }
                                        }

                                        // If point is not determined by reference orbit when it was supposed to be, flag for glitch.
                                        // maxPastRef of 0 means not in process of comprehensive glitch correction.
                                        if (maxPastRef != 0 && iter > maxPastRef) { glitchFlagTemp[rRef + rIter, cRef + jIter] = 1; Interlocked.Increment(ref cntFlagGlitch); if (flagDebugGlitch == true) { smoothColoring = maxIter; }; }


                                        // Reduction of resolution for view of original reference for glitch corrections.
                                        if (flagTerminateAllIterationsEmpty && !flagDebugGlitch)
                                        {
                                            // A glitched pixel is left uncomputed for a later pass.
                                        }
                                        else if (res == 1)
                                        {
                                            // Image indices are one lower than those used for
                                            // glitch flags here, so rRef - 1 is used.
                                            imageDataTemp[rRef - 1 + rIter, cRef - 1 + jIter] = smoothColoring;
                                        }
                                        else
                                        {
                                            reduceResolution(ref imageDataTemp, rRef + rIter, cRef + jIter, smoothColoring, res);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    return;
                }); /// PARALLEL
                // Progress is updated after each serial block. With 3 blocks it shows 33%, 67%,
                // then 100%.
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (double)(k + 1) / rows, cores, addmsgToStatusBar);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (double)(k + 1) / rows, cores, numPointsMP, addmsgToStatusBar);
                }
            } /// SERIAL


            // Passing back by reference
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            if (cntFlagGlitch > 0) { flagGlitch = true; }
        }
    }
}
