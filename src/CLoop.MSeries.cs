/*
 * Computes escape-time values for a grid of pixels around a reference point by perturbation
 * against a reference orbit held in xMP and yMP. It can jump over the early iterations with a
 * polynomial series in the pixel's offset. The method first builds series coefficients from the
 * reference orbit. It then checks them at the four corners of the grid against an exactly iterated
 * offset, to choose how many iterations to skip and whether the third- or fifth-order series is
 * used. Rows are computed in serial blocks, each block spread over threads that write values and
 * glitch marks into copies of imageData and glitchFlag while only reading the coefficient arrays.
 * Glitches are counted with Interlocked, progress goes to the Excel status bar after each block,
 * and the copies are written back to the caller at the end.
 */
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
        /// Rows rr1..rr2 and columns cc1..cc2 are offsets from the reference pixel (rRef, cRef),
        /// which maps to (x0, y0). xMP, yMP and glitchDetect are read only in column 1, with the
        /// iteration number as the row index, and the pixel loop reads index iteration itself. On
        /// return, imageData and glitchFlag hold this pass's results and flagGlitch tells whether
        /// any pixel was flagged. numSkip is written only when numPointsMP is 1.
        /// </summary>
        public static void mSeries(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip,
            bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr,
            int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef,
            int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {
            // Distance in the complex plane between two computed pixels, because only every res-th
            // row and column is visited.
            double pixelStepP = scaleTerm * res;
            // Number of rows this call visits. With rr1 = -10, rr2 = 10 and res = 2 it is 20 / 2 +
            // 1 = 11.
            int r = (rr2 - rr1) / res + 1;
            // Complex coordinate of the first column and first row. The imaginary part falls as
            // the row offset grows, so rows further down the grid sit lower in the plane.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            // Once any check below sets skipSeriesFlag, every pixel is iterated from its raw
            // offset and skipNumber stays 0.
            bool skipSeriesFlag = false;
            bool flagTerminateSeriesEarly = false;
            int iterationFinal = 0;
            int skipNumber = 0;

            // Series coefficients by iteration index. The letter gives the total degree in
            // (deltaCr, deltaCi): A has 2 terms, B has 3, C has 4, D has 5 and E has 6. The r and
            // i suffixes are the real and imaginary parts. The number picks the monomial, as in
            // the evaluation below: B1 goes with deltaCr², B2 with deltaCi² and B3 with
            // deltaCr·deltaCi. Index 0 is never written and stays zero.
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
            // flagOrder3Overflow marks a break found while only the A to C terms existed, so D and E were
            // never filled at that iteration.
            bool flagOrder3Overflow = false;
            // Stays true unless the D/E terms overflow first, in which case a second pass must
            // carry A to C further on their own.
            bool flagFullSeries = false;
            bool useOrder3 = false;

            // Upper index used by the corner comparison loops. It is recomputed for the order-3
            // and the order-5 check of each corner.
            int checkBound = 0;
            // The order limits are the last index whose coefficients are finite for each order. A
            // value of 0 means "not limited" and is replaced after the coefficient passes.
            int iterationRefMax = 0;
            int iterationRefMaxOrder3 = 0;
            int iterationRefMaxOrder5 = 0;
            int numSkipOrder3 = 0;
            int numSkipOrder5 = 0;
            // Index at which the D/E terms overflowed. The second pass resumes one past it.
            int iterationSeriesBreak = 0;

            // Squared-magnitude escape limit: 4 means |z| > 2. Smooth colouring uses the larger
            // highBailout so the fractional count below has a well-grown |z| to work from.
            int bailout = 4;
            if (flagSmooth == true)
            {
                bailout = highBailout;
            }

            // Workers write into these copies, and copyArray hands them back at the end. The
            // caller's arrays therefore change only once the whole grid is done.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            // Cleared up front and set again only from cntFlagGlitch after all rows finish.
            flagGlitch = false;
            // Shared by all parallel workers, so it is only changed through Interlocked.Increment.
            int cntFlagGlitch = 0;

            // For ParallelOptions, -1 means no limit on the degree of parallelism.
            int threads = -1;

            // The Excel application object is used only for status-bar messages during this call.
            excelApp = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            int cores = System.Environment.ProcessorCount;
            string statusBarReport = "";
            // -1 means use original specified max number of threads
            // positive number means if it is bigger than cores or 0, 
            //        then use original specified max number of  threads.
            // positive number means if it is not bigger than cores, 
            //        use the bigger number that is positive (threads).
            if (flagDllOption > -1 && cores - flagDllOption > 0)
            {
                // With 8 logical processors and flagDllOption = 2, six threads are allowed. A
                // flagDllOption of 8 or more leaves threads at -1.
                threads = cores - flagDllOption;
                statusBarReport = string.Format("      Degree of parallelism limited to {0}.", threads);
            }

            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = threads;

            if (numPointsMP == 1)
            {
                // A first pass (numPointsMP == 1) and a correction pass show different messages,
                // and the latter includes numPointsMP.
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", cores, statusBarReport);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", cores, numPointsMP, statusBarReport);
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
                // In a correction pass the series is also dropped when prevGlitchInfo2 is below
                // 10.
                if (iteration < 10 || prevGlitchInfo2 < 10)
                {
                    skipSeriesFlag = true;
                }
            }

            if (skipSeriesFlag == false)
            {
                // First iteration A2, B2 etc. are not relevant since Z0=0.
                A1r[1] = 2 * xMP[1, 1] + 1;
                // Index 1 holds the series after one step. The deltaCi coefficients are the
                // deltaCr ones multiplied by i, so A1i = -A2r and A2i = A1r. B1 = 1, B2 = -1 and
                // B3i = 2 are the parts of (deltaCr + i·deltaCi)² = deltaCr² − deltaCi² +
                // 2i·deltaCr·deltaCi.
                A2r[1] = -2 * yMP[1, 1];
                B1r[1] = 1;
                B2r[1] = -1;
                A1i[1] = -A2r[1]; // -1 times A2r
                A2i[1] = A1r[1]; // +1 times A1r
                B3i[1] = 2;

                // Assumed complete until the D/E overflow test below says otherwise.
                flagFullSeries = true;

                // The arrays are sized iteration, so iteration - 1 is the last index a coefficient
                // can occupy.
                for (int i = 2; i <= iteration - 1; i++)
                {
                    // After a break, iterationFinal names the index that overflowed. After a full
                    // run it is iteration - 1.
                    iterationFinal = i;
                    flagOrder3Overflow = true;

                    // ad xn+1 = 2*Xn*Xn+1 + 1; from wikipedia
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + 1;
                    // Each coefficient at i is the real or imaginary part of 2·Zref(i)·coef(i−1),
                    // plus the products of lower coefficients whose degrees add up to its own.
                    // Only A1r and A2i also get the +1 from the deltaC term. Every right-hand side
                    // reads index i−1 only, so the order of these assignments within one i does
                    // not matter.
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
                    // Only the A to C values at i are tested here. D and E at i have not been
                    // computed yet, so a break at this point leaves flagOrder3Overflow set.
                    if (double.IsInfinity(C4i[i]) == true || double.IsInfinity(C4r[i]) == true || double.IsInfinity(C3i[i]) == true || double.IsInfinity(C3r[i]) == true || double.IsInfinity(C2i[i]) == true || double.IsInfinity(C2r[i]) == true || double.IsInfinity(C1i[i]) == true || double.IsInfinity(C1r[i]) == true || double.IsInfinity(B3i[i]) == true || double.IsInfinity(B3r[i]) == true || double.IsInfinity(B2i[i]) == true || double.IsInfinity(B2r[i]) == true || double.IsInfinity(B1i[i]) == true || double.IsInfinity(B1r[i]) == true || double.IsInfinity(A2i[i]) == true || double.IsInfinity(A2r[i]) == true || double.IsInfinity(A1i[i]) == true || double.IsInfinity(A1r[i]) == true)
                    {
                        // Infinities show up when the numbers are too large
                        flagTerminateSeriesEarly = true;
                        break;
                    }

                    // Reached only when A to C at i are finite. A break in the D/E test below
                    // therefore leaves this false.
                    flagOrder3Overflow = false;

                    // D and E are built from A to E at i−1 only, so they cannot disturb the A to C
                    // values already accepted for i.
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
                    // The D and E values at i are checked together after all of them are computed.
                    if (double.IsInfinity(E6i[i]) == true || double.IsInfinity(E6r[i]) == true || double.IsInfinity(E5i[i]) == true || double.IsInfinity(E5r[i]) == true || double.IsInfinity(E4i[i]) == true || double.IsInfinity(E4r[i]) == true || double.IsInfinity(E3i[i]) == true || double.IsInfinity(E3r[i]) == true || double.IsInfinity(E2i[i]) == true || double.IsInfinity(E2r[i]) == true || double.IsInfinity(E1i[i]) == true || double.IsInfinity(E1r[i]) == true || double.IsInfinity(D5i[i]) == true || double.IsInfinity(D5r[i]) == true || double.IsInfinity(D4i[i]) == true || double.IsInfinity(D4r[i]) == true || double.IsInfinity(D3i[i]) == true || double.IsInfinity(D3r[i]) == true || double.IsInfinity(D2i[i]) == true || double.IsInfinity(D2r[i]) == true || double.IsInfinity(D1i[i]) == true || double.IsInfinity(D1r[i]) == true)
                    {
                        // Infinities show up when the numbers are too large (only Inf or -Inf are error values, not 0 and NaN)
                        flagTerminateSeriesEarly = true;
                        break;
                    }
                }

                // When D/E overflowed, the order-5 series (A..E) is limited to iteration i-1, and
                // the A to C terms are extended in a second pass starting at the break. When A to
                // C overflowed, both series stop at i-1.
                if (flagTerminateSeriesEarly == true)
                {
                    // For a D/E overflow at i = 300, iterationRefMaxOrder5 becomes 299 and the
                    // second pass resumes at 301, because A to C at 300 already passed their
                    // check.
                    if (flagOrder3Overflow == false)
                    {
                        iterationRefMaxOrder5 = iterationFinal - 1;
                        flagTerminateSeriesEarly = false;
                        flagFullSeries = false;
                        iterationSeriesBreak = iterationFinal;
                    }
                    else
                    {
                        // For an A to C overflow at i = 120, both limits end up at 119.
                        // iterationFinal is lowered too, so iterationRefMax and the order-5
                        // fallback below also become 119.
                        iterationRefMaxOrder3 = iterationFinal - 1;
                        iterationFinal = iterationFinal - 1;
                    }
                }
                if (flagFullSeries == false)
                {
                    // Extends only A to C. D and E past the break keep their zeros or overflowed
                    // values, and are not read because the order-5 check is capped at
                    // iterationRefMaxOrder5.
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
                            // Stops the A to C extension at the first infinite value. The index
                            // before it becomes the order-3 limit.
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
                // Last index whose A to C coefficients are finite. The corner orbit below is
                // iterated no further than this.
                iterationRefMax = iterationFinal;
                // A limit still at 0 was never cut short, so it takes the full extent reached.
                if (iterationRefMaxOrder3 == 0) { iterationRefMaxOrder3 = iterationFinal; }
                if (iterationRefMaxOrder5 == 0) { iterationRefMaxOrder5 = iterationFinal; }

                // Fewer than 10 usable coefficient steps give no useful skip, so the series is
                // dropped.
                if (iterationRefMax < 10)
                {
                    skipSeriesFlag = true;
                }
            }

            // Loop to determine number of skip points
            if (skipSeriesFlag == false)
            {
                // Cycle through 4 corners of grid
                for (int corner = 1; corner <= 4; corner++)
                {
                    // The four extreme offsets of the grid. Each gets its own exact orbit, and the
                    // smallest skip found over the corners is applied to every pixel.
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

                    // Per-corner record of the exact offset after each step. Index 0 is the
                    // starting offset.
                    double[] dzrExact = new double[iteration];
                    double[] dziExact = new double[iteration];

                    double zrRef, ziRef;
                    // Ends as the number of steps the exact offset orbit completed without a
                    // glitch, escape or divergence.
                    int cornerSteps = 1;
                    double zrFull, ziFull;

                    // The corner's offset from the reference point. It is both the starting offset
                    // and the constant added each step, which is why it is kept apart from
                    // dzr/dzi.
                    double deltaCr = cornerCol * scaleTerm; // z_0 substitute for xMP and yMP series
                    // Negated because row offsets grow downward while the imaginary axis grows
                    // upward. This is the same mapping the pixel loop uses for ziD.
                    double deltaCi = -cornerRow * scaleTerm;
                    double dzr = deltaCr;
                    double dzi = deltaCi;

                    bool flagBreak = false;

                    dzrExact[0] = dzr;
                    dziExact[0] = dzi;

                    // Iterate the exact offset recurrence and record it, stopping at a glitch, an
                    // escape or a divergence. cornerSteps then gives how far the comparison
                    // below may go.
                    for (int i = 1; i <= iterationRefMax - 1; i++)
                    {
                        cornerSteps = i;
                        zrRef = xMP[i, 1];
                        ziRef = yMP[i, 1];
                        zrFull = dzr + zrRef;
                        ziFull = dzi + ziRef;

                        // Comparison of reference orbits
                        if (zrFull * zrFull + ziFull * ziFull < glitchDetect[i, 1]) { flagBreak = true; break; } // Include zero reference (zrFull and ziFull)
                        if (zrFull * zrFull + ziFull * ziFull > bailout) { flagBreak = true; break; }
                        // Real part of dz' = 2·Zref·dz + dz² + deltaC. dzrNext holds the new real
                        // part because the imaginary update on the next line still needs the old
                        // dzr.
                        double dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + deltaCr;
                        dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + deltaCi;
                        dzr = dzrNext;

                        // An offset this large is no longer small relative to the reference, so
                        // recording stops here.
                        if (dzr * dzr + dzi * dzi > divThreshold) { flagBreak = true; break; }
                        // dzExact[i] is the offset after i steps, which is what the series with
                        // coefficients at index i should reproduce.
                        dzrExact[i] = dzr;
                        dziExact[i] = dzi;

                    }

                    // With iterationRefMax = 50 and no break, the loop ends at i = 49 and
                    // cornerSteps becomes 50. A break at i = 7 leaves it at 7.
                    if (flagBreak == false) { cornerSteps = cornerSteps + 1; }
                    // A corner that escapes, glitches or diverges within 10 steps makes the series
                    // useless for the whole grid. The corner loop is left at once with no skip.
                    if (cornerSteps < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // The order-3 check can use neither coefficients past their limit nor exact
                    // offsets the corner never reached. With limit 119 and cornerSteps 50 it is
                    // min(118, 49) = 49.
                    checkBound = System.Math.Min(iterationRefMaxOrder3 - 1, cornerSteps - 1);
                    iterationFinal = 1;
                    flagTerminateSeriesEarly = false;
                    // iterationFinal is one past the index under test. After a clean run it equals
                    // checkBound, and if the loop does not run it stays 1.
                    for (int i = 1; i <= checkBound - 1; i++)
                    {
                        iterationFinal = i + 1;
                        // Order 3 determination
                        double seriesR = A1r[i] * deltaCr
                            + A2r[i] * deltaCi
                            + B1r[i] * deltaCr * deltaCr
                            + B2r[i] * deltaCi * deltaCi
                            + B3r[i] * deltaCr * deltaCi
                            + C1r[i] * deltaCr * deltaCr
                            * deltaCr
                            + C2r[i] * deltaCi * deltaCi
                            * deltaCi
                            + C3r[i] * deltaCr * deltaCr
                            * deltaCi
                            + C4r[i] * deltaCr * deltaCi
                            * deltaCi;
                        // The cubic series for this corner's offset uses the same monomial pairing
                        // as the pixel evaluation.
                        double seriesI = A1i[i] * deltaCr
                            + A2i[i] * deltaCi
                            + B1i[i] * deltaCr * deltaCr
                            + B2i[i] * deltaCi * deltaCi
                            + B3i[i] * deltaCr * deltaCi
                            + C1i[i] * deltaCr * deltaCr
                            * deltaCr
                            + C2i[i] * deltaCi * deltaCi
                            * deltaCi
                            + C3i[i] * deltaCr * deltaCr
                            * deltaCi
                            + C4i[i] * deltaCr * deltaCi
                            * deltaCi;
                        // A zero exact component would make the relative error divide by zero, so
                        // it counts as a failed match.
                        if (dzrExact[i] == 0 || dziExact[i] == 0) { flagTerminateSeriesEarly = true; break; }

                        // If relative error is greater than input tolerance (using expected and observed forumla of wikipedia)
                        // Intentionally Not Compounding the error in the loop
                        if (System.Math.Abs((dzrExact[i] - seriesR) / dzrExact[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                        // Each step is compared against the exact value at that step alone. An
                        // earlier near-miss does not add to a later one.
                        if (System.Math.Abs((dziExact[i] - seriesI) / dziExact[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }


                    }
                    // A failure at i = 20 gives iterationFinal 21 and then 20, so the accepted
                    // skip stops before the failing index. A clean run with checkBound 40 gives
                    // 40.
                    if (flagTerminateSeriesEarly == true) { iterationFinal = iterationFinal - 1; }

                    // Get number of skip points for order 3 series for this grid point.
                    // Set number of skip points for reference pixel iteration to minimum skip points encountered during detailing phase
                    if (corner == 1) { numSkipOrder3 = iterationFinal; }
                    else if (iterationFinal < numSkipOrder3) { numSkipOrder3 = iterationFinal; }

                    // Same bound as for order 3, but limited by the order-5 coefficient extent.
                    checkBound = System.Math.Min(iterationRefMaxOrder5 - 1, cornerSteps - 1);

                    // Order 5 determination
                    int iterationStart = iterationFinal;
                    // numSkipOrder5 is -1 only when a corner's order-5 check failed straight away.
                    // Later corners then skip the order-5 loop, so their result falls to 0 or
                    // below and the minimum over the corners is kept.
                    if (numSkipOrder5 == -1) { iterationStart = checkBound + 1; }
                    // Reset so that the order-3 result does not trigger the decrement below.
                    flagTerminateSeriesEarly = false;
                    // The order-5 check picks up where the order-3 one stopped. The cubic series
                    // already matched the earlier iterations, and the higher terms are taken to
                    // match them too.
                    for (int i = iterationStart - 1; i <= checkBound - 1; i++)
                    {
                        // As in the order-3 loop, iterationFinal is one past the index under test.
                        iterationFinal = i + 1;
                        double seriesR = A1r[i] * deltaCr
                            + A2r[i] * deltaCi
                            + B1r[i] * deltaCr * deltaCr
                            + B2r[i] * deltaCi * deltaCi
                            + B3r[i] * deltaCr * deltaCi
                            + C1r[i] * deltaCr * deltaCr
                            * deltaCr
                            + C2r[i] * deltaCi * deltaCi
                            * deltaCi
                            + C3r[i] * deltaCr * deltaCr
                            * deltaCi
                            + C4r[i] * deltaCr * deltaCi
                            * deltaCi
                            + D1r[i] * deltaCr * deltaCr * deltaCr * deltaCr
                            + D2r[i] * deltaCi * deltaCi * deltaCi * deltaCi
                            + D3r[i] * deltaCr * deltaCr * deltaCr * deltaCi
                            + D4r[i] * deltaCr * deltaCi * deltaCi * deltaCi
                            + D5r[i] * deltaCr * deltaCr * deltaCi * deltaCi
                            + E1r[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr
                            + E2r[i] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi
                            + E3r[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi
                            + E4r[i] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi
                            + E5r[i] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi
                            + E6r[i] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;
                        double seriesI = A1i[i] * deltaCr
                            + A2i[i] * deltaCi
                            + B1i[i] * deltaCr * deltaCr
                            + B2i[i] * deltaCi * deltaCi
                            + B3i[i] * deltaCr * deltaCi
                            + C1i[i] * deltaCr * deltaCr
                            * deltaCr
                            + C2i[i] * deltaCi * deltaCi
                            * deltaCi
                            + C3i[i] * deltaCr * deltaCr
                            * deltaCi
                            + C4i[i] * deltaCr * deltaCi
                            * deltaCi
                            + D1i[i] * deltaCr * deltaCr * deltaCr * deltaCr
                            + D2i[i] * deltaCi * deltaCi * deltaCi * deltaCi
                            + D3i[i] * deltaCr * deltaCr * deltaCr * deltaCi
                            + D4i[i] * deltaCr * deltaCi * deltaCi * deltaCi
                            + D5i[i] * deltaCr * deltaCr * deltaCi * deltaCi
                            + E1i[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr
                            + E2i[i] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi
                            + E3i[i] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi
                            + E4i[i] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi
                            + E5i[i] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi
                            + E6i[i] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;
                        // A zero exact component is again treated as a failed match.
                        if (dzrExact[i] == 0 || dziExact[i] == 0) { flagTerminateSeriesEarly = true; break; }

                        if (System.Math.Abs((dzrExact[i] - seriesR) / dzrExact[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                        if (System.Math.Abs((dziExact[i] - seriesI) / dziExact[i]) > seriesTolerance) { flagTerminateSeriesEarly = true; break; }
                    }
                    // When no iteration ran, the order-5 series adds nothing for this corner, so
                    // its result is set to 0, or -1 after the decrement below.
                    if (iterationFinal == iterationStart) { iterationFinal = 0; }
                    // A failure at the first index tested (iterationStart - 1) leaves
                    // iterationFinal equal to iterationStart. It is then set to 0 and lowered to
                    // -1.
                    if (flagTerminateSeriesEarly == true) { iterationFinal = iterationFinal - 1; }

                    // Get number of skip points for order 5 series
                    // Set number of skip points for reference pixel iteration to minimum skip points encountered during detailing phase
                    if (corner == 1) { numSkipOrder5 = iterationFinal; }
                    else if (iterationFinal < numSkipOrder5) { numSkipOrder5 = iterationFinal; }

                    // If skip point is too small or not enough for a trusty series, abandon series
                    if (System.Math.Max(numSkipOrder3, numSkipOrder5) < 5)
                    {
                        // Neither order gives at least 5 skipped iterations at this corner and the
                        // ones before it, so the series is abandoned for every pixel.
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                }

                if (skipSeriesFlag == false)
                {
                    //Determine whether to use order 3 or order 5
                    if (numSkipOrder3 > numSkipOrder5 - 10)
                    {
                        // Order 5 is chosen only when it skips at least 10 more iterations. Order
                        // 3 = 30 with order 5 = 38 keeps order 3 at 30, while order 5 = 45 picks
                        // order 5 at 45.
                        skipNumber = numSkipOrder3;
                        useOrder3 = true;
                    }
                    else
                    {
                        skipNumber = numSkipOrder5;
                        useOrder3 = false;
                    }

                }
            }

            if (numPointsMP == 1)
            {
                // Only the first pass reports its skip count back to the caller.
                numSkip = skipNumber;
            }


            // Loop through blocks of rows serially; rows inside a block are calculated in parallel.
            // Rows are done independent of each other, and progress is reported after each block.

            // r = rowNumber
            int outerLoopNum = getOuterLoopNum(r);
            // Rows are split into blocks as evenly as possible; the first r % outerLoopNum blocks take one
            // extra row. With r = 10 and outerLoopNum = 3 the sizes are 4, 3 and 3.
            int rowsPerLoop = r / outerLoopNum;
            int numRowsRemainder = r % outerLoopNum;
            // Exclusive end of the current block in row-index space, accumulated over blocks.
            int rowEnd = 0;

            for (int outerIndex = 0; outerIndex < outerLoopNum; outerIndex++)
            {
                int rowsInLoop;
                if (outerIndex < numRowsRemainder)
                    rowsInLoop = rowsPerLoop + 1;
                else
                    rowsInLoop = rowsPerLoop;
                rowEnd += rowsInLoop;

                // Runs row indices [rowEnd − rowsInLoop, rowEnd) concurrently and returns when all
                // of them finish. The status bar below therefore reflects completed blocks.
                // Everything declared inside the delegate is private to one row.
                Parallel.For(rowEnd - rowsInLoop, rowEnd, options, delegate (int i)
                {
                    // Grid row offset for row index i. With res = 2 and rr1 = -10, i = 3 gives row
                    // -4.
                    int row = res * i + rr1;
                    // Works out to y0 - scaleTerm·row, the imaginary coordinate of this row.
                    double cImag = ziP - pixelStepP * i;
                    // Starts one step left of the first column because it is advanced before each
                    // column is used.
                    double cReal = zrP - pixelStepP;
                    double zrD; // Pixel offset from reference point
                    double ziD;
                    double zrFull = 0; // Pixel value
                    double ziFull = 0;
                    double dzr = 0; // Pixel offset from reference orbit
                    double dzi = 0;
                    double xRef; // Reference orbit complexes
                    double yRef;
                    int iter = 0;
                    bool flagNoRecalc;
                    bool flagHalve;
                    bool flagTerminateAllIterationsEmpty;
                    int loopStart;

                    // Kept across the columns of a row. A glitched pixel without debug output is
                    // not written, so a leftover value is never stored for it.
                    double iterValue = 0;
                    double logMod;
                    for (int col = cc1; col <= cc2; col = col + res)
                    {

                        flagNoRecalc = false;
                        cReal = cReal + pixelStepP;

                        // The reference pixel (offset 0, 0) is never computed here.
                        if ((col == 0 && row == 0) == false) // Exclude reference pixel
                        {
                            // Refresh types of 1 and above, other than 2, recompute nothing in
                            // this method.
                            if (refreshType >= 1 && refreshType != 2) { }
                            else
                            {
                                // On a first pass with refreshType 2, only pixels currently
                                // holding prevMaxIter are recomputed. The image array is indexed
                                // one lower than the flag arrays for the same pixel.
                                if ((refreshType == 2 && (int)imageDataTemp[rRef - 1 + row, cRef - 1 + col] != prevMaxIter) && (refreshType == 2 && numPointsMP <= 1)) { } // Exclude pixels that don't refresh
                                else
                                {

                                    if (refreshType == -1 && numPointsMP == 1) // Quick navigation but must not do it during glitch correction process.
                                    {
                                        // Lets the quick-navigation helper decide whether this
                                        // pixel keeps its existing value.
                                        flagNoRecalc = quickPan(dr, dc, rRef + row, cRef + col, navSize);
                                    }
                                    else if (numPointsMP > 1 && prevGlitchFlag[rRef + row, cRef + col] == 0) // Must exclude pixels that were not part of glitch correction process for non initial path.
                                    {
                                        // Correction passes recompute only pixels that were
                                        // flagged in the previous pass.
                                        flagNoRecalc = true;
                                    }

                                    if (flagNoRecalc == false)
                                    {
                                        // Starting guess for the skip. It is 0 when the series is
                                        // off, and the pixel loop then sets iter anyway.
                                        iter = skipNumber;
                                        // Search for lost glitch/bailout
                                        loopStart = 1;
                                        flagHalve = false;
                                        flagTerminateAllIterationsEmpty = true;

                                        // The pixel's offset from the reference point, used both
                                        // as the series input and as the constant added each step.
                                        zrD = col * scaleTerm;
                                        ziD = -row * scaleTerm;

                                        if (skipSeriesFlag == false)
                                        {
                                            // Tries the series at iter. The loop repeats only
                                            // after a first failure, with iter halved.
                                            while (flagTerminateAllIterationsEmpty == true)
                                            {
                                                flagTerminateAllIterationsEmpty = false;

                                                if (useOrder3 == true)
                                                {
                                                    // Coefficients at iter − 1 give the offset after
                                                    // iter − 1 steps. That offset pairs with the
                                                    // reference value at index iter, as in the corner
                                                    // check.
                                                    dzr = A1r[iter - 1] * zrD + A2r[iter - 1] * ziD + B1r[iter - 1] * zrD * zrD + B2r[iter - 1] * ziD * ziD + B3r[iter - 1] * zrD * ziD + C1r[iter - 1] * zrD * zrD * zrD + C2r[iter - 1] * ziD * ziD * ziD + C3r[iter - 1] * zrD * zrD * ziD + C4r[iter - 1] * zrD * ziD * ziD;
                                                    dzi = A1i[iter - 1] * zrD + A2i[iter - 1] * ziD + B1i[iter - 1] * zrD * zrD + B2i[iter - 1] * ziD * ziD + B3i[iter - 1] * zrD * ziD + C1i[iter - 1] * zrD * zrD * zrD + C2i[iter - 1] * ziD * ziD * ziD + C3i[iter - 1] * zrD * zrD * ziD + C4i[iter - 1] * zrD * ziD * ziD;
                                                }
                                                else
                                                {
                                                    dzr = A1r[iter - 1] * zrD + A2r[iter - 1] * ziD + B1r[iter - 1] * zrD * zrD + B2r[iter - 1] * ziD * ziD + B3r[iter - 1] * zrD * ziD + C1r[iter - 1] * zrD * zrD * zrD + C2r[iter - 1] * ziD * ziD * ziD + C3r[iter - 1] * zrD * zrD * ziD + C4r[iter - 1] * zrD * ziD * ziD + D1r[iter - 1] * zrD * zrD * zrD * zrD + D2r[iter - 1] * ziD * ziD * ziD * ziD + D3r[iter - 1] * zrD * zrD * zrD * ziD + D4r[iter - 1] * zrD * ziD * ziD * ziD + D5r[iter - 1] * zrD * zrD * ziD * ziD + E1r[iter - 1] * zrD * zrD * zrD * zrD * zrD + E2r[iter - 1] * ziD * ziD * ziD * ziD * ziD + E3r[iter - 1] * zrD * zrD * zrD * zrD * ziD + E4r[iter - 1] * zrD * ziD * ziD * ziD * ziD + E5r[iter - 1] * zrD * zrD * zrD * ziD * ziD + E6r[iter - 1] * zrD * zrD * ziD * ziD * ziD;
                                                    dzi = A1i[iter - 1] * zrD + A2i[iter - 1] * ziD + B1i[iter - 1] * zrD * zrD + B2i[iter - 1] * ziD * ziD + B3i[iter - 1] * zrD * ziD + C1i[iter - 1] * zrD * zrD * zrD + C2i[iter - 1] * ziD * ziD * ziD + C3i[iter - 1] * zrD * zrD * ziD + C4i[iter - 1] * zrD * ziD * ziD + D1i[iter - 1] * zrD * zrD * zrD * zrD + D2i[iter - 1] * ziD * ziD * ziD * ziD + D3i[iter - 1] * zrD * zrD * zrD * ziD + D4i[iter - 1] * zrD * ziD * ziD * ziD + D5i[iter - 1] * zrD * zrD * ziD * ziD + E1i[iter - 1] * zrD * zrD * zrD * zrD * zrD + E2i[iter - 1] * ziD * ziD * ziD * ziD * ziD + E3i[iter - 1] * zrD * zrD * zrD * zrD * ziD + E4i[iter - 1] * zrD * ziD * ziD * ziD * ziD + E5i[iter - 1] * zrD * zrD * zrD * ziD * ziD + E6i[iter - 1] * zrD * zrD * ziD * ziD * ziD;
                                                }

                                                // During lost glitch search, series must diverge
                                                if (dzr * dzr + dzi * dzi > divThreshold)
                                                {
                                                    // Only one halving is tried. With skipNumber 40, a
                                                    // failure retries at 20, and a second failure leaves
                                                    // loopStart at 1 so the pixel is iterated from
                                                    // scratch.
                                                    if (flagHalve == true)
                                                    {
                                                        break;
                                                    } // Break when series diverges
                                                    flagHalve = true;
                                                    flagTerminateAllIterationsEmpty = true;
                                                }

                                                // Full orbit value at step iter, used to see whether
                                                // the series jumped past an escape.
                                                zrFull = dzr + xMP[iter, 1];
                                                ziFull = dzi + yMP[iter, 1];
                                                if (zrFull * zrFull + ziFull * ziFull > bailout)
                                                {
                                                    if (flagHalve == true && flagTerminateAllIterationsEmpty == false)
                                                    {
                                                        break;
                                                    } // Break when series bails out again we need to redo pixel normally
                                                    flagHalve = true;
                                                    flagTerminateAllIterationsEmpty = true;
                                                }

                                                // On success the pixel continues from iter. When the
                                                // search gives up, loopStart stays 1 and the pixel is
                                                // iterated in full from its raw offset.
                                                if (flagTerminateAllIterationsEmpty == false)
                                                {
                                                    // The perturbation loop continues from this index
                                                    // with dzr and dzi as the series left them.
                                                    loopStart = iter;
                                                }
                                                else
                                                {
                                                    // Halving keeps iter at least 2 for any accepted
                                                    // skip of 5 or more, so index iter − 1 stays valid.
                                                    iter = iter / 2;
                                                }
                                            }
                                        }

                                        // No usable series result, so the offset restarts at the
                                        // pixel's deltaC, matching dzExact[0] in the corner check.
                                        if (loopStart == 1)
                                        {
                                            dzr = zrD;
                                            dzi = ziD;
                                        }

                                        // Pixel calculation
                                        flagTerminateAllIterationsEmpty = false;
                                        // Runs up to and including index iteration, so xMP, yMP
                                        // and glitchDetect must have rows up to that index.
                                        for (int k = loopStart; k <= iteration; k++)
                                        {
                                            iter = k;
                                            xRef = xMP[k, 1];
                                            yRef = yMP[k, 1];
                                            zrFull = dzr + xRef;
                                            ziFull = dzi + yRef;

                                            // Comparisons of reference orbits
                                            // Glitch detection of all pixels should find glitch first or else pixel will not get precise result of chosen center
                                            if (zrFull * zrFull + ziFull * ziFull < glitchDetect[k, 1]) { glitchFlagTemp[rRef + row, cRef + col] = 1; Interlocked.Increment(ref cntFlagGlitch); if (flagDebugGlitch == true) { iterValue = maxIter; }; flagTerminateAllIterationsEmpty = true; break; } // Include zero reference (zrFull, ziFull)
                                            // The pixel escaped within the reference orbit. iter
                                            // and zrFull/ziFull hold the step where it escaped.
                                            if (zrFull * zrFull + ziFull * ziFull > bailout) { break; } // Bailout
                                            // Same offset recurrence as the corner check, with the
                                            // pixel's own deltaC.
                                            double dzrNext = 2 * (xRef * dzr - yRef * dzi) + dzr * dzr - dzi * dzi + zrD;
                                            dzi = 2 * (xRef * dzi + yRef * dzr + dzr * dzi) + ziD;
                                            dzr = dzrNext;
                                            if (dzr * dzr + dzi * dzi > divThreshold) { break; } // Due to bailout letting some slip through
                                        }

                                        // Escaped or ran out of reference orbit. The remaining
                                        // steps use plain double precision z² + c from the last
                                        // full value.
                                        if (flagTerminateAllIterationsEmpty == false)
                                        {
                                            if (flagSmooth)
                                            {
                                                // Continues until the smooth-colouring radius or
                                                // maxIter. When the pixel already escaped against
                                                // the bailout limit, this may still add steps up to
                                                // highBailout.
                                                while (zrFull * zrFull + ziFull * ziFull < highBailout && iter < maxIter)
                                                {
                                                    double zrNext = zrFull * zrFull - ziFull * ziFull + cReal;
                                                    ziFull = 2 * zrFull * ziFull + cImag;
                                                    zrFull = zrNext;
                                                    ++iter;
                                                }

                                                // Only a point that escaped has a fractional part.
                                                // Points that hit maxIter keep the whole count.
                                                if (iter < maxIter)
                                                {
                                                    // The fractional escape count is log2(log2|z|).
                                                    // |z|^2 = 2^20 gives log2|z| = 10, so logMod is
                                                    // about 3.32.
                                                    logMod = Math.Log(Math.Log(zrFull * zrFull + ziFull * ziFull) / 2 / Math.Log(2)) / Math.Log(2);
                                                    // For example, iter = 100 with logMod ≈ 3.32 gives
                                                    // 100 + 1 − 3.32 = 97.68 after rounding to three
                                                    // places.
                                                    iterValue = iter + 1 - logMod;
                                                    iterValue = Math.Round(iterValue, 3);
                                                }
                                                else
                                                {
                                                    // Hit the iteration cap, so the value is maxIter
                                                    // with no fraction.
                                                    iterValue = iter;
                                                }
                                            }
                                            else
                                            {
                                                // Without smoothing the escape radius is the fixed
                                                // |z|² < 4, and the count is a whole number.
                                                while (zrFull * zrFull + ziFull * ziFull < 4 && iter < maxIter)
                                                {
                                                    double zrNext = zrFull * zrFull - ziFull * ziFull + cReal;
                                                    ziFull = 2 * zrFull * ziFull + cImag;
                                                    zrFull = zrNext;
                                                    ++iter;
                                                }
                                                iterValue = iter;
                                            }
                                        }

                                        // If point is not determined by reference orbit when it was supposed to be, flag for glitch.
                                        // maxPastRef of 0 means not in process of comprehensive glitch correction.
                                        if (maxPastRef != 0 && iter > maxPastRef) { glitchFlagTemp[rRef + row, cRef + col] = 1; Interlocked.Increment(ref cntFlagGlitch); if (flagDebugGlitch == true) { iterValue = maxIter; }; }


                                        // Reduction of resolution for view of original reference for glitch corrections.
                                        if (flagTerminateAllIterationsEmpty && !flagDebugGlitch)
                                        {
                                            // A glitched pixel is left uncomputed for a later pass.
                                        }
                                        else if (res == 1)
                                        {
                                            // Full resolution writes exactly this pixel's cell,
                                            // one lower in each index than the flag array.
                                            imageDataTemp[rRef - 1 + row, cRef - 1 + col] = iterValue;
                                        }
                                        else
                                        {
                                            // Receives the flag-array coordinates and res, and
                                            // handles the value in place of the single-cell write.
                                            reduceResolution(ref imageDataTemp, rRef + row, cRef + col, iterValue, res);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Each row's delegate ends after its last column. Results exist only in the
                    // temporary arrays and the shared counter.
                    return;
                }); /// PARALLEL
                // Progress is the fraction of blocks done. Block 2 of 4 shows 50%.
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (double)(outerIndex + 1) / outerLoopNum, cores, statusBarReport);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (double)(outerIndex + 1) / outerLoopNum, cores, numPointsMP, statusBarReport);
                }
            } /// SERIAL


            // Passing back by reference
            copyArray(ref imageData, imageDataTemp);
            // Both copies go back through ref only after every block has finished.
            copyArray(ref glitchFlag, glitchFlagTemp);
            // Any glitch counted by any worker, including pixels that passed maxPastRef, sets the
            // output flag.
            if (cntFlagGlitch > 0) { flagGlitch = true; }
        }
    }
}
