/*
 * Computes escape-time values for a block of pixels by perturbation around a reference orbit held
 * in xMP and yMP. When a series with terms up to fifth degree in the pixel's offset checks out
 * against direct iteration at the block's four corners, it also jumps past the early iterations.
 * The coefficient arrays are built once from the reference orbit, and the corner test picks one
 * skip count shared by every pixel. Rows are then processed in sequential chunks, each run with
 * Parallel.For. Pixels are written into cloned arrays that are copied back into imageData and
 * glitchFlag at the end, and Excel's status bar shows progress between chunks.
 */
using System;
using ExcelDna.Integration;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace FraqcelLib
{
    public partial class CLoop
    {

        //Workhorse for tSeries
        public static void tSeries5(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, bool flagSmooth, int flagDllOption, double x0,
            double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2,
            int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold,
            bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {

            // Only every res-th row and column is computed, so one computed pixel spans res plane
            // steps. Example: scaleTerm 0.001 and res 2 give 0.002.
            double pixelStepP = scaleTerm * res;
            // Example: rr1 0, rr2 99 and res 2 give 99 / 2 + 1 = 50 rows, at offsets 0, 2, ...,
            // 98. Integer division drops a trailing partial step.
            int numRows = (rr2 - rr1) / res + 1;						//find number of rows in image
            // Plane coordinates of the block's first column and first row. Imaginary decreases as
            // the row grows, hence the minus for yiP.
            double xrP = x0 + scaleTerm * cc1;
            double yiP = y0 - scaleTerm * rr1;
            // Once skipSeriesFlag is true, no pixel uses the series. skipNumber is the single skip
            // count shared by all pixels.
            bool skipSeriesFlag = false;
            bool divFlag = false;
            // n is declared here because its value after the coefficient loop records how far the
            // coefficients stayed finite, and the corner test relies on it.
            int n = 0;
            int skipNumber = 0;
            

            // Each array is indexed by step number and holds one part of a complex coefficient (r
            // real, i imaginary). A multiplies the offset to first degree, where index 1 is the
            // real offset and index 2 is the imaginary offset. B, C, D and E cover second through
            // fifth degree. Index 0 is never written and stays zero.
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

            //initialize bailout level
            int bailout = 4;
            // With smoothing on, every bailout test uses the class member highBailout in place of
            // 4 (squared radius 2). The smoothing formula needs an orbit that has grown larger
            // before the escape count is taken.
            if (flagSmooth)
            {
                bailout = highBailout;
            }

            //create a copy of the image data.  
            double[,] imageDataTemp = imageData.Clone() as double[,];
            // The threads write to these clones, so the caller's arrays change only at the
            // copyArray calls at the end. The refresh test below also reads imageDataTemp.
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            // flagGlitch is cleared here and set again only if at least one pixel in this call was
            // flagged. cntFlagGlitch is shared by all threads and is changed only through
            // Interlocked.
            flagGlitch = false;
            int cntFlagGlitch = 0;


            //declare and initialize variables
            double paritySign;
            // procCount -1 leaves ParallelOptions unlimited. flagDllOption is the number of
            // logical processors to leave free. Example: 8 processors and flagDllOption 2 give a
            // limit of 6. A negative value, or one that is not below the processor count, leaves
            // the limit off.
            int procCount = -1;
            int coresTotal = Environment.ProcessorCount;
            string procInfo = "";
            if (flagDllOption > -1)
            {
                if (coresTotal - flagDllOption > 0)
                {
                    procCount = coresTotal - flagDllOption;
                    procInfo = String.Format("      Degree of parallelism limited to {0}.", procCount);
                }
            }

       
            ParallelOptions parallelOptions = new ParallelOptions();
            // A MaxDegreeOfParallelism of -1 means no limit in the Task Parallel Library.
            parallelOptions.MaxDegreeOfParallelism = procCount;
            // excelApp is a class member. It is set from the Excel-DNA host so the status bar can
            // be written before, between and after the chunks.
            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // A numPointsMP of 1 gives the plain progress text. A larger value gives the
            // correction text, which also shows numPointsMP. The same split chooses the text in
            // the progress update after each chunk.
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", coresTotal, procInfo);
            }
            else
            {
                excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", coresTotal, numPointsMP, procInfo);
            }

            //decide whether we will try to use a series expansion for faster calculations
            if (numPointsMP == 1)
            {
                // With fewer than 10 reference steps there is too little orbit for a skip worth
                // taking, so the series is not built.
                if (iteration < 10)
                {
                    skipSeriesFlag = true;
                }
            }
            else
            {
                // In a correction pass, a prevGlitchInfo2 below 10 also turns the series off.
                if (iteration < 10 || prevGlitchInfo2 < 10)
                {
                    skipSeriesFlag = true;
                }
            }
            

            //populate the series array
            if (!skipSeriesFlag)
            {
                // Seeds step 1 by applying one perturbation step to dz = -delta, with delta added
                // because step 1 is odd. Real part: -2(xr*dCr - yi*dCi) + dCr^2 - dCi^2 + dCr,
                // giving A1r = 1 - 2*xr, A2r = 2*yi, B1r = 1 and B2r = -1. The cross term
                // 2*dCr*dCi gives B3i = 2.
                A1r[1] = -2 * xMP[1, 1] + 1;
                A2r[1] = 2 * yMP[1, 1];
                B1r[1] = 1;
                B2r[1] = -(1);
                A1i[1] = -(A2r[1]);
                A2i[1] = A1r[1];
                B3i[1] = 2;
                // Each step substitutes the previous step's series into dz' = 2*Z*dz + dz^2 ±
                // delta and collects terms by degree. Products of lower-degree coefficients form
                // the dz^2 part, and every term above fifth degree is dropped. Z is the reference
                // value xMP[n,1] + i*yMP[n,1].
                for (n = 2; n <= iteration - 1; n++)
                {
                    // paritySign matches the alternating sign of delta in the per-pixel update.
                    // Example: n = 2 gives 3 % 2 = 1, so delta is subtracted; n = 3 gives +1. This
                    // is the same as the pixel loop, where even k subtracts the offset.
                    if ((n + 1) % 2 == 1)
                    {
                        paritySign = -1;
                    }
                    else
                    {
                        paritySign = 1;
                    }

                    // The linear coefficients get only the 2*Z*A term, plus the sign on the
                    // matching axis. The real offset adds to A1r, and the imaginary offset (i
                    // times deltaCi) adds to A2i at the imaginary update.
                    A1r[n] = 2 * (-A1i[n - 1] * yMP[n, 1] + A1r[n - 1] * xMP[n, 1]) + paritySign;
                    A2r[n] = 2 * (-A2i[n - 1] * yMP[n, 1] + A2r[n - 1] * xMP[n, 1]);
                    // Second-degree terms come from the square of the linear part plus 2*Z times
                    // the previous second-degree term. B1 and B2 use the square of a single A, and
                    // B3 uses the cross product A1*A2, doubled.
                    B1r[n] = -A1i[n - 1] * A1i[n - 1] + A1r[n - 1] * A1r[n - 1] + 2 * (-B1i[n - 1] * yMP[n, 1] + B1r[n - 1] * xMP[n, 1]);
                    B2r[n] = -A2i[n - 1] * A2i[n - 1] + A2r[n - 1] * A2r[n - 1] + 2 * (-B2i[n - 1] * yMP[n, 1] + B2r[n - 1] * xMP[n, 1]);
                    B3r[n] = 2 * (-A1i[n - 1] * A2i[n - 1] + A1r[n - 1] * A2r[n - 1] - B3i[n - 1] * yMP[n, 1] + B3r[n - 1] * xMP[n, 1]);
                    // Third-degree terms pair an A with a B whose degrees add to three. C3
                    // collects every such pair that gives deltaCr^2*deltaCi, and C4 those that
                    // give deltaCr*deltaCi^2.
                    C1r[n] = 2 * (-A1i[n - 1] * B1i[n - 1] + A1r[n - 1] * B1r[n - 1] - C1i[n - 1] * yMP[n, 1] + C1r[n - 1] * xMP[n, 1]);
                    C2r[n] = 2 * (-A2i[n - 1] * B2i[n - 1] + A2r[n - 1] * B2r[n - 1] - C2i[n - 1] * yMP[n, 1] + C2r[n - 1] * xMP[n, 1]);
                    C3r[n] = 2 * (-A1i[n - 1] * B3i[n - 1] + A1r[n - 1] * B3r[n - 1] - A2i[n - 1] * B1i[n - 1] + A2r[n - 1] * B1r[n - 1] - C3i[n - 1] * yMP[n, 1] + C3r[n - 1] * xMP[n, 1]);
                    C4r[n] = 2 * (-A1i[n - 1] * B2i[n - 1] + A1r[n - 1] * B2r[n - 1] - A2i[n - 1] * B3i[n - 1] + A2r[n - 1] * B3r[n - 1] - C4i[n - 1] * yMP[n, 1] + C4r[n - 1] * xMP[n, 1]);

                    // The imaginary parts reuse the same products, taking the imaginary part of
                    // each complex product. All real parts above are computed before any imaginary
                    // part is overwritten, because both read step n-1.
                    A1i[n] = 2 * (A1i[n - 1] * xMP[n, 1] + A1r[n - 1] * yMP[n, 1]);
                    A2i[n] = 2 * (A2i[n - 1] * xMP[n, 1] + A2r[n - 1] * yMP[n, 1]) + paritySign;
                    B1i[n] = 2 * (A1i[n - 1] * A1r[n - 1] + B1i[n - 1] * xMP[n, 1] + B1r[n - 1] * yMP[n, 1]);
                    B2i[n] = 2 * (A2i[n - 1] * A2r[n - 1] + B2i[n - 1] * xMP[n, 1] + B2r[n - 1] * yMP[n, 1]);
                    B3i[n] = 2 * (A1i[n - 1] * A2r[n - 1] + A1r[n - 1] * A2i[n - 1] + B3i[n - 1] * xMP[n, 1] + B3r[n - 1] * yMP[n, 1]);
                    C1i[n] = 2 * (A1i[n - 1] * B1r[n - 1] + A1r[n - 1] * B1i[n - 1] + C1i[n - 1] * xMP[n, 1] + C1r[n - 1] * yMP[n, 1]);
                    C2i[n] = 2 * (A2i[n - 1] * B2r[n - 1] + A2r[n - 1] * B2i[n - 1] + C2i[n - 1] * xMP[n, 1] + C2r[n - 1] * yMP[n, 1]);
                    C3i[n] = 2 * (A1i[n - 1] * B3r[n - 1] + A1r[n - 1] * B3i[n - 1] + A2i[n - 1] * B1r[n - 1] + A2r[n - 1] * B1i[n - 1] + C3i[n - 1] * xMP[n, 1] + C3r[n - 1] * yMP[n, 1]);
                    C4i[n] = 2 * (A1i[n - 1] * B2r[n - 1] + A1r[n - 1] * B2i[n - 1] + A2i[n - 1] * B3r[n - 1] + A2r[n - 1] * B3i[n - 1] + C4i[n - 1] * xMP[n, 1] + C4r[n - 1] * yMP[n, 1]);

                    // Fourth-degree terms combine A with C and B with B. A square such as B1^2
                    // appears once, without the factor of two that cross products carry.
                    D1r[n] = -B1i[n - 1] * B1i[n - 1] + B1r[n - 1] * B1r[n - 1] + 2 * (-A1i[n - 1] * C1i[n - 1] + A1r[n - 1] * C1r[n - 1] - D1i[n - 1] * yMP[n, 1] + D1r[n - 1] * xMP[n, 1]);
                    D2r[n] = -B2i[n - 1] * B2i[n - 1] + B2r[n - 1] * B2r[n - 1] + 2 * (-A2i[n - 1] * C2i[n - 1] + A2r[n - 1] * C2r[n - 1] - D2i[n - 1] * yMP[n, 1] + D2r[n - 1] * xMP[n, 1]);
                    D3r[n] = 2 * (-A1i[n - 1] * C3i[n - 1] + A1r[n - 1] * C3r[n - 1] - A2i[n - 1] * C1i[n - 1] + A2r[n - 1] * C1r[n - 1] - B1i[n - 1] * B3i[n - 1] + B1r[n - 1] * B3r[n - 1] - D3i[n - 1] * yMP[n, 1] + D3r[n - 1] * xMP[n, 1]);
                    D4r[n] = 2 * (-A1i[n - 1] * C2i[n - 1] + A1r[n - 1] * C2r[n - 1] - A2i[n - 1] * C4i[n - 1] + A2r[n - 1] * C4r[n - 1] - B2i[n - 1] * B3i[n - 1] + B2r[n - 1] * B3r[n - 1] - D4i[n - 1] * yMP[n, 1] + D4r[n - 1] * xMP[n, 1]);
                    D5r[n] = -B3i[n - 1] * B3i[n - 1] + B3r[n - 1] * B3r[n - 1] + 2 * (-A1i[n - 1] * C4i[n - 1] + A1r[n - 1] * C4r[n - 1] - A2i[n - 1] * C3i[n - 1] + A2r[n - 1] * C3r[n - 1] - B1i[n - 1] * B2i[n - 1] + B1r[n - 1] * B2r[n - 1] - D5i[n - 1] * yMP[n, 1] + D5r[n - 1] * xMP[n, 1]);

                    // Fifth-degree terms combine A with D and B with C. Higher-degree terms are
                    // not kept, so the series stays exact only while the offset is small.
                    E1r[n] = 2 * (-A1i[n - 1] * D1i[n - 1] + A1r[n - 1] * D1r[n - 1] - B1i[n - 1] * C1i[n - 1] + B1r[n - 1] * C1r[n - 1] - E1i[n - 1] * yMP[n, 1] + E1r[n - 1] * xMP[n, 1]);
                    E2r[n] = 2 * (-A2i[n - 1] * D2i[n - 1] + A2r[n - 1] * D2r[n - 1] - B2i[n - 1] * C2i[n - 1] + B2r[n - 1] * C2r[n - 1] - E2i[n - 1] * yMP[n, 1] + E2r[n - 1] * xMP[n, 1]);
                    E3r[n] = 2 * (-A1i[n - 1] * D3i[n - 1] + A1r[n - 1] * D3r[n - 1] - A2i[n - 1] * D1i[n - 1] + A2r[n - 1] * D1r[n - 1] - B1i[n - 1] * C3i[n - 1] + B1r[n - 1] * C3r[n - 1] - B3i[n - 1] * C1i[n - 1] + B3r[n - 1] * C1r[n - 1] - E3i[n - 1] * yMP[n, 1] + E3r[n - 1] * xMP[n, 1]);
                    E4r[n] = 2 * (-A1i[n - 1] * D2i[n - 1] + A1r[n - 1] * D2r[n - 1] - A2i[n - 1] * D4i[n - 1] + A2r[n - 1] * D4r[n - 1] - B2i[n - 1] * C4i[n - 1] + B2r[n - 1] * C4r[n - 1] - B3i[n - 1] * C2i[n - 1] + B3r[n - 1] * C2r[n - 1] - E4i[n - 1] * yMP[n, 1] + E4r[n - 1] * xMP[n, 1]);
                    E5r[n] = 2 * (-A1i[n - 1] * D5i[n - 1] + A1r[n - 1] * D5r[n - 1] - A2i[n - 1] * D3i[n - 1] + A2r[n - 1] * D3r[n - 1] - B1i[n - 1] * C4i[n - 1] + B1r[n - 1] * C4r[n - 1] - B2i[n - 1] * C1i[n - 1] + B2r[n - 1] * C1r[n - 1] - B3i[n - 1] * C3i[n - 1] + B3r[n - 1] * C3r[n - 1] - E5i[n - 1] * yMP[n, 1] + E5r[n - 1] * xMP[n, 1]);
                    E6r[n] = 2 * (-A1i[n - 1] * D4i[n - 1] + A1r[n - 1] * D4r[n - 1] - A2i[n - 1] * D5i[n - 1] + A2r[n - 1] * D5r[n - 1] - B1i[n - 1] * C2i[n - 1] + B1r[n - 1] * C2r[n - 1] - B2i[n - 1] * C3i[n - 1] + B2r[n - 1] * C3r[n - 1] - B3i[n - 1] * C4i[n - 1] + B3r[n - 1] * C4r[n - 1] - E6i[n - 1] * yMP[n, 1] + E6r[n - 1] * xMP[n, 1]);

                    D1i[n] = 2 * (A1i[n - 1] * C1r[n - 1] + A1r[n - 1] * C1i[n - 1] + B1i[n - 1] * B1r[n - 1] + D1i[n - 1] * xMP[n, 1] + D1r[n - 1] * yMP[n, 1]);
                    D2i[n] = 2 * (A2i[n - 1] * C2r[n - 1] + A2r[n - 1] * C2i[n - 1] + B2i[n - 1] * B2r[n - 1] + D2i[n - 1] * xMP[n, 1] + D2r[n - 1] * yMP[n, 1]);
                    D3i[n] = 2 * (A1i[n - 1] * C3r[n - 1] + A1r[n - 1] * C3i[n - 1] + A2i[n - 1] * C1r[n - 1] + A2r[n - 1] * C1i[n - 1] + B1i[n - 1] * B3r[n - 1] + B1r[n - 1] * B3i[n - 1] + D3i[n - 1] * xMP[n, 1] + D3r[n - 1] * yMP[n, 1]);
                    D4i[n] = 2 * (A1i[n - 1] * C2r[n - 1] + A1r[n - 1] * C2i[n - 1] + A2i[n - 1] * C4r[n - 1] + A2r[n - 1] * C4i[n - 1] + B2i[n - 1] * B3r[n - 1] + B2r[n - 1] * B3i[n - 1] + D4i[n - 1] * xMP[n, 1] + D4r[n - 1] * yMP[n, 1]);
                    D5i[n] = 2 * (A1i[n - 1] * C4r[n - 1] + A1r[n - 1] * C4i[n - 1] + A2i[n - 1] * C3r[n - 1] + A2r[n - 1] * C3i[n - 1] + B1i[n - 1] * B2r[n - 1] + B1r[n - 1] * B2i[n - 1] + B3i[n - 1] * B3r[n - 1] + D5i[n - 1] * xMP[n, 1] + D5r[n - 1] * yMP[n, 1]);

                    E1i[n] = 2 * (A1i[n - 1] * D1r[n - 1] + A1r[n - 1] * D1i[n - 1] + B1i[n - 1] * C1r[n - 1] + B1r[n - 1] * C1i[n - 1] + E1i[n - 1] * xMP[n, 1] + E1r[n - 1] * yMP[n, 1]);
                    E2i[n] = 2 * (A2i[n - 1] * D2r[n - 1] + A2r[n - 1] * D2i[n - 1] + B2i[n - 1] * C2r[n - 1] + B2r[n - 1] * C2i[n - 1] + E2i[n - 1] * xMP[n, 1] + E2r[n - 1] * yMP[n, 1]);
                    E3i[n] = 2 * (A1i[n - 1] * D3r[n - 1] + A1r[n - 1] * D3i[n - 1] + A2i[n - 1] * D1r[n - 1] + A2r[n - 1] * D1i[n - 1] + B1i[n - 1] * C3r[n - 1] + B1r[n - 1] * C3i[n - 1] + B3i[n - 1] * C1r[n - 1] + B3r[n - 1] * C1i[n - 1] + E3i[n - 1] * xMP[n, 1] + E3r[n - 1] * yMP[n, 1]);
                    E4i[n] = 2 * (A1i[n - 1] * D2r[n - 1] + A1r[n - 1] * D2i[n - 1] + A2i[n - 1] * D4r[n - 1] + A2r[n - 1] * D4i[n - 1] + B2i[n - 1] * C4r[n - 1] + B2r[n - 1] * C4i[n - 1] + B3i[n - 1] * C2r[n - 1] + B3r[n - 1] * C2i[n - 1] + E4i[n - 1] * xMP[n, 1] + E4r[n - 1] * yMP[n, 1]);
                    E5i[n] = 2 * (A1i[n - 1] * D5r[n - 1] + A1r[n - 1] * D5i[n - 1] + A2i[n - 1] * D3r[n - 1] + A2r[n - 1] * D3i[n - 1] + B1i[n - 1] * C4r[n - 1] + B1r[n - 1] * C4i[n - 1] + B2i[n - 1] * C1r[n - 1] + B2r[n - 1] * C1i[n - 1] + B3i[n - 1] * C3r[n - 1] + B3r[n - 1] * C3i[n - 1] + E5i[n - 1] * xMP[n, 1] + E5r[n - 1] * yMP[n, 1]);
                    E6i[n] = 2 * (A1i[n - 1] * D4r[n - 1] + A1r[n - 1] * D4i[n - 1] + A2i[n - 1] * D5r[n - 1] + A2r[n - 1] * D5i[n - 1] + B1i[n - 1] * C2r[n - 1] + B1r[n - 1] * C2i[n - 1] + B2i[n - 1] * C3r[n - 1] + B2r[n - 1] * C3i[n - 1] + B3i[n - 1] * C4r[n - 1] + B3r[n - 1] * C4i[n - 1] + E6i[n - 1] * xMP[n, 1] + E6r[n - 1] * yMP[n, 1]);


                    // If any coefficient overflows to infinity, building stops and n is left at
                    // the step that overflowed.
                    if (double.IsInfinity(E6i[n]) || double.IsInfinity(E6r[n]) || double.IsInfinity(E5i[n]) || double.IsInfinity(E5r[n]) ||
                        double.IsInfinity(E4i[n]) || double.IsInfinity(E4r[n]) || double.IsInfinity(E3i[n]) || double.IsInfinity(E3r[n]) ||
                        double.IsInfinity(E2i[n]) || double.IsInfinity(E2r[n]) || double.IsInfinity(E1i[n]) || double.IsInfinity(E1r[n]) ||
                        double.IsInfinity(D5i[n]) || double.IsInfinity(D5r[n]) || double.IsInfinity(D4i[n]) || double.IsInfinity(D4r[n]) ||
                        double.IsInfinity(D3i[n]) || double.IsInfinity(D3r[n]) || double.IsInfinity(D2i[n]) || double.IsInfinity(D2r[n]) ||
                        double.IsInfinity(D1i[n]) || double.IsInfinity(D1r[n]) || double.IsInfinity(C4i[n]) || double.IsInfinity(C4r[n]) ||
                        double.IsInfinity(C3i[n]) || double.IsInfinity(C3r[n]) || double.IsInfinity(C2i[n]) || double.IsInfinity(C2r[n]) ||
                        double.IsInfinity(C1i[n]) || double.IsInfinity(C1r[n]) || double.IsInfinity(B3i[n]) || double.IsInfinity(B3r[n]) ||
                        double.IsInfinity(B2i[n]) || double.IsInfinity(B2r[n]) || double.IsInfinity(B1i[n]) || double.IsInfinity(B1r[n]) ||
                        double.IsInfinity(A2i[n]) || double.IsInfinity(A2r[n]) || double.IsInfinity(A1i[n]) || double.IsInfinity(A1r[n]))
                    {
                        divFlag = true;
                        break;
                    }
                }
                if (divFlag)
                {
                    // Fewer than 10 steps before overflow is too short to use.
                    if (n < 10)
                    {
                        skipSeriesFlag = true;
                    }
                    // After this decrement, n is the last step whose coefficients are all finite.
                    n--;
                }
                else
                {
                    // With no overflow, the loop ends with n equal to iteration. This sets n back
                    // to iteration - 1, the last step written.
                    n = iteration - 1;
                }

                //decide now many iterations we can skip by examining the corners of our result area
                if (!skipSeriesFlag)
                {
                    // The series must hold at all four corners. Any corner that fails turns the
                    // series off for every pixel, and otherwise the smallest corner skip is kept.
                    for (int corner = 1; corner <= 4; corner++)
                    {
                        int cornerRow = 0;
                        int cornerCol = 0;
                        if (corner == 1)
                        {
                            cornerRow = rr1;
                            cornerCol = cc1;
                        }

                        if (corner == 2)
                        {
                            cornerRow = rr1;
                            cornerCol = cc2;
                        }

                        if (corner == 3)
                        {
                            cornerRow = rr2;
                            cornerCol = cc1;
                        }

                        if (corner == 4)
                        {
                            cornerRow = rr2;
                            cornerCol = cc2;
                        }
                        // xPrimary and yPrimary hold the directly iterated perturbation at each
                        // step, to be compared with the series.
                        double[] xPrimary = new double[iteration];
                        double[] yPrimary = new double[iteration];
                        double zrRef, ziRef, dzrNext;
                        int cornerSteps = 1;
                        double xP, yP;
                        // deltaCr and deltaCi are the corner's offset from the reference point. The
                        // series is evaluated in the same offset, with imaginary as minus the row.
                        double deltaCr = scaleTerm * cornerCol;
                        double deltaCi = -scaleTerm * cornerRow;
                        // Direct iteration starts from dz = -delta. This is the start the series
                        // was seeded from and the start the pixel loop uses without a skip.
                        double dzr = -deltaCr;
                        double dzi = -deltaCi;
                        bool flagBreak = false;

                        xPrimary[0] = dzr;
                        yPrimary[0] = dzi;

                        // Steps stop at n - 1 so that every stored step has finite series
                        // coefficients. The loop breaks on a glitch, a bailout or a perturbation
                        // above divThreshold.
                        for (int step = 1; step <= n - 1; step++)
                        {
                            cornerSteps = step;
                            zrRef = xMP[step, 1];
                            ziRef = yMP[step, 1];
                            xP = dzr + zrRef;
                            yP = dzi + ziRef;

                            //glitch detection
                            if ((xP * xP + yP * yP) < glitchDetect[step, 1])
                            {
                                // A glitch at a corner makes the steps so far the only usable
                                // ones.
                                flagBreak = true;
                                break;
                            }

                            if ((xP * xP + yP * yP) > bailout)
                            {
                                flagBreak = true;
                                break;
                            }

                            //Compute the new XPrimary and YPrimary sequence
                            if ((step + 1) % 2 == 1)
                            {

                                // This is the same perturbation update as in the pixel loop, with
                                // deltaCr and deltaCi as the offset.
                                dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi - deltaCr;
                                dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) - deltaCi;
                            }
                            else
                            {

                                dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + deltaCr;
                                dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + deltaCi;
                            }

                            dzr = dzrNext;

                            //Check to see if glitching, if so, then exit
                            if ((dzr * dzr + dzi * dzi) > divThreshold)
                            {
                                flagBreak = true;
                                break;
                            }

                            // A step is stored only after it has passed every check, so xPrimary
                            // holds only trusted values.
                            xPrimary[step] = dzr;
                            yPrimary[step] = dzi;
                        }

                        // When the loop ran to the end without a break, cornerSteps is raised by one so
                        // that, in both cases, cornerSteps - 1 is the last stored xPrimary index plus one.
                        if (flagBreak == false)
                        {
                            cornerSteps++;
                        }

                        // Example: a break at step 8 leaves cornerSteps at 8, under 11, so the
                        // series is turned off and the corner loop ends.
                        if (cornerSteps < 11)
                        {
                            skipSeriesFlag = true;
                            skipNumber = 0;
                            break;
                        }

                        // test validity of the series
                        int skipHolder = 1;
                        flagBreak = false;
                        double seriesR, seriesI;
                        // Compares the series against direct iteration at each stored step.
                        // skipHolder ends one past the last step tested. Example: with cornerSteps
                        // 50, steps 1 to 48 are tested and skipHolder is 49 if all pass. A failure
                        // at step 30 leaves skipHolder 31, and the decrement below makes it 30.
                        for (int step = 1; step <= cornerSteps - 2; step++)
                        {
                            skipHolder = step + 1;
                            seriesR = A1r[step] * deltaCr + A2r[step] * deltaCi +
                                B1r[step] * deltaCr * deltaCr + B2r[step] * deltaCi * deltaCi + B3r[step] * deltaCr * deltaCi +
                                C1r[step] * deltaCr * deltaCr * deltaCr + C2r[step] * deltaCi * deltaCi * deltaCi + C3r[step] * deltaCr * deltaCr * deltaCi + C4r[step] * deltaCr * deltaCi * deltaCi +
                                D1r[step] * deltaCr * deltaCr * deltaCr * deltaCr + D2r[step] * deltaCi * deltaCi * deltaCi * deltaCi + D3r[step] * deltaCr * deltaCr * deltaCr * deltaCi + D4r[step] * deltaCr * deltaCi * deltaCi * deltaCi + D5r[step] * deltaCr * deltaCr * deltaCi * deltaCi +
                                E1r[step] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2r[step] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3r[step] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi + E4r[step] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5r[step] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi + E6r[step] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;

                            seriesI = A1i[step] * deltaCr + A2i[step] * deltaCi +
                                B1i[step] * deltaCr * deltaCr + B2i[step] * deltaCi * deltaCi + B3i[step] * deltaCr * deltaCi +
                                C1i[step] * deltaCr * deltaCr * deltaCr + C2i[step] * deltaCi * deltaCi * deltaCi + C3i[step] * deltaCr * deltaCr * deltaCi + C4i[step] * deltaCr * deltaCi * deltaCi +
                                D1i[step] * deltaCr * deltaCr * deltaCr * deltaCr + D2i[step] * deltaCi * deltaCi * deltaCi * deltaCi + D3i[step] * deltaCr * deltaCr * deltaCr * deltaCi + D4i[step] * deltaCr * deltaCi * deltaCi * deltaCi + D5i[step] * deltaCr * deltaCr * deltaCi * deltaCi +
                                E1i[step] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2i[step] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3i[step] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi + E4i[step] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5i[step] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi + E6i[step] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;

                            // A zero component would make the relative error below divide by zero,
                            // so the test stops at that step.
                            if (xPrimary[step] == 0 || yPrimary[step] == 0)
                            {
                                flagBreak = true;
                                break;
                            }

                            // Relative error of each part. Example: xPrimary 0.002 and seriesR
                            // 0.00201 give 0.005, which stops the test if seriesTolerance is
                            // smaller.
                            if (Math.Abs((xPrimary[step] - seriesR) / xPrimary[step]) > seriesTolerance)
                            {
                                flagBreak = true;
                                break;
                            }

                            if (Math.Abs((yPrimary[step] - seriesI) / yPrimary[step]) > seriesTolerance)
                            {
                                flagBreak = true;
                                break;
                            }



                        }
                        if (flagBreak == true)
                        {
                            // On a failure, skipHolder drops to the failing step.
                            skipHolder--;
                        }

                        // A skip under 5 is not kept. The series is turned off and the remaining
                        // corners are not tested.
                        if (skipHolder < 5)
                        {
                            skipSeriesFlag = true;
                            skipNumber = 0;
                            break;
                        }
                        else
                        {
                            if (corner == 1)
                            {
                                // Corner 1 always runs first, and any earlier failure has already
                                // left the loop, so this sets the starting value that later
                                // corners can only lower.
                                skipNumber = skipHolder;
                            }
                            else
                            {
                                if (skipHolder < skipNumber)
                                {
                                    skipNumber = skipHolder;
                                }
                            }
                        }
                    }
                }
            }
            if (numPointsMP == 1)
            {
                // numSkip is reported back only for numPointsMP == 1, and in that case it is 0
                // whenever the series was not used.
                numSkip = skipNumber;
            }


            //now calculate the escape time values for the desired matrix of points
            int numOuterLoops, numRowsPerLoop, numRowsRemainder, rowsInLoop, rowEnd;
            // Rows are split into numOuterLoops sequential chunks, each run in parallel, so progress can
            // be shown between chunks. Example: numRows 10, numOuterLoops 3 gives numRowsPerLoop 3 and numRowsRemainder 1,
            // so the chunks hold 4, 3 and 3 rows.
            numOuterLoops = getOuterLoopNum(numRows);
            // This division needs getOuterLoopNum to return at least one.
            numRowsPerLoop = numRows / numOuterLoops;
            numRowsRemainder = numRows % numOuterLoops;
            rowEnd = 0;

            for (int outIndex = 0; outIndex < numOuterLoops; outIndex++)
            {
                if (outIndex < numRowsRemainder)
                {
                    rowsInLoop = numRowsPerLoop + 1;
                } else
                {
                    rowsInLoop = numRowsPerLoop;
                }
                // rowEnd is the running end of the chunks. This chunk covers rows rowEnd - rowsInLoop
                // up to rowEnd - 1.
                rowEnd += rowsInLoop;
                // The upper bound of Parallel.For is exclusive, so ri runs from the chunk's first
                // row to rowEnd - 1.
                Parallel.For(rowEnd - rowsInLoop, rowEnd, parallelOptions, ri =>
                {
                    //Each thread creates their own copy
                    int r = res * ri + rr1;
                    // cImag and cReal are absolute plane coordinates, used only when the orbit is
                    // finished without the reference. cReal starts one step to the left because it
                    // is advanced before each column is used.
                    double cImag = yiP - pixelStepP * ri;
                    double cReal = xrP - pixelStepP;
                    // These locals live inside the lambda, so each row has its own. Only the
                    // arrays, cntFlagGlitch and the series data are shared between threads.
                    double zrRef, ziRef, xP = 0, yP = 0, dzr = 0, dzi = 0, zrD, ziD, dzrNext, xTemp;
                    bool flagNoRecalc, exitInFlag;
                    double iterationD = 0, logMod;
                    int c, skipHolder, loopStart;
                    bool flagRefDiverge;

                    for (c = cc1; c <= cc2; c += res)
                    {
                        flagNoRecalc = false;
                        // With this step first, the first column gets cReal = xrP.
                        cReal = cReal + pixelStepP;

                        // The reference pixel itself, at offset 0,0, is skipped.
                        if (c != 0 || r != 0)
                        {
                            //proceed if image is not on maximum refresh type or is not already defined or on a maximum refresh type but the reference
                            //orbit is the same escape time
                            if (refreshType < 1 || refreshType == 2 && (int)imageDataTemp[rRef - 1 + r, cRef - 1 + c] == prevMaxIter || refreshType == 2 && numPointsMP > 1)
                            {
                                if (refreshType == -1 && numPointsMP == 1)
                                {
                                    // With refreshType -1 in the first pass, a true result from
                                    // quickPan leaves the pixel as it is.
                                    flagNoRecalc = quickPan(dr, dc, rRef + r, cRef + c, navSize);
                                }
                                if (numPointsMP > 1 && prevGlitchFlag[rRef + r, cRef + c] == 0)
                                {
                                    // In a correction pass, only pixels flagged in prevGlitchFlag
                                    // are recomputed.
                                    flagNoRecalc = true;
                                }


                                if (flagNoRecalc == false)
                                {
                                    // skipHolder starts at the shared skip and may be halved for
                                    // this pixel only. loopStart 1 means no skip has been accepted
                                    // yet.
                                    skipHolder = skipNumber;
                                    loopStart = 1;
                                    flagRefDiverge = false;
                                    exitInFlag = true;
                                    zrD = c * scaleTerm;
                                    // zrD and ziD are the pixel's offset from the reference, built
                                    // the same way as deltaCr and deltaCi at the corners.
                                    ziD = -r * scaleTerm;
                                    //using the skipIterations, determin the next iteration value
                                    if (!skipSeriesFlag)
                                    {
                                        // Tries the full skip first. On the first overflow or
                                        // bailout it halves the skip and retries once. A second
                                        // failure breaks with loopStart still 1, which falls
                                        // back to iterating from the start. Example: skipNumber 40
                                        // tries 40, then 20. If 20 also fails, iteration starts
                                        // from 1.
                                        while (exitInFlag)
                                        {

                                            exitInFlag = false;
                                            // The series is evaluated with the coefficients at
                                            // index skipHolder - 1, and the reference value added
                                            // below is at index skipHolder.
                                            dzr = A1r[skipHolder - 1] * zrD + A2r[skipHolder - 1] * ziD +
                                                B1r[skipHolder - 1] * zrD * zrD + B2r[skipHolder - 1] * ziD * ziD + B3r[skipHolder - 1] * zrD * ziD +
                                                C1r[skipHolder - 1] * zrD * zrD * zrD + C2r[skipHolder - 1] * ziD * ziD * ziD + C3r[skipHolder - 1] * zrD * zrD * ziD + C4r[skipHolder - 1] * zrD * ziD * ziD +
                                                D1r[skipHolder - 1] * zrD * zrD * zrD * zrD + D2r[skipHolder - 1] * ziD * ziD * ziD * ziD + D3r[skipHolder - 1] * zrD * zrD * zrD * ziD + D4r[skipHolder - 1] * zrD * ziD * ziD * ziD + D5r[skipHolder - 1] * zrD * zrD * ziD * ziD +
                                                E1r[skipHolder - 1] * zrD * zrD * zrD * zrD * zrD + E2r[skipHolder - 1] * ziD * ziD * ziD * ziD * ziD + E3r[skipHolder - 1] * zrD * zrD * zrD * zrD * ziD + E4r[skipHolder - 1] * zrD * ziD * ziD * ziD * ziD + E5r[skipHolder - 1] * zrD * zrD * zrD * ziD * ziD + E6r[skipHolder - 1] * zrD * zrD * ziD * ziD * ziD;
                                            dzi = A1i[skipHolder - 1] * zrD + A2i[skipHolder - 1] * ziD +
                                                B1i[skipHolder - 1] * zrD * zrD + B2i[skipHolder - 1] * ziD * ziD + B3i[skipHolder - 1] * zrD * ziD +
                                                C1i[skipHolder - 1] * zrD * zrD * zrD + C2i[skipHolder - 1] * ziD * ziD * ziD + C3i[skipHolder - 1] * zrD * zrD * ziD + C4i[skipHolder - 1] * zrD * ziD * ziD +
                                                D1i[skipHolder - 1] * zrD * zrD * zrD * zrD + D2i[skipHolder - 1] * ziD * ziD * ziD * ziD + D3i[skipHolder - 1] * zrD * zrD * zrD * ziD + D4i[skipHolder - 1] * zrD * ziD * ziD * ziD + D5i[skipHolder - 1] * zrD * zrD * ziD * ziD +
                                                E1i[skipHolder - 1] * zrD * zrD * zrD * zrD * zrD + E2i[skipHolder - 1] * ziD * ziD * ziD * ziD * ziD + E3i[skipHolder - 1] * zrD * zrD * zrD * zrD * ziD + E4i[skipHolder - 1] * zrD * ziD * ziD * ziD * ziD + E5i[skipHolder - 1] * zrD * zrD * zrD * ziD * ziD + E6i[skipHolder - 1] * zrD * zrD * ziD * ziD * ziD;


                                            //This loop detects if the reference orbit has exponded to infinity, so we can reduce the number of iterations
                                            //if that's the case, so glitches are less likely.
                                            if ((dzr * dzr + dzi * dzi) > divThreshold)
                                            {
                                                // A second overflow ends the attempt with loopStart
                                                // still 1.
                                                if (flagRefDiverge == true)
                                                {
                                                    break;
                                                }
                                                flagRefDiverge = true;
                                                // The first overflow asks for one retry at half the
                                                // skip.
                                                exitInFlag = true;
                                            }
                                            // The full orbit value at the skip point is checked
                                            // against bailout next.
                                            xP = dzr + xMP[skipHolder, 1];
                                            yP = dzi + yMP[skipHolder, 1];

                                            if (xP * xP + yP * yP > bailout)
                                            {
                                                // On the retry, a bailout alone ends the attempt.
                                                // When the first trial fails both checks, only one
                                                // halving follows.
                                                if (flagRefDiverge == true && exitInFlag == false)
                                                {
                                                    break;
                                                }
                                                flagRefDiverge = true;
                                                exitInFlag = true;
                                            }

                                            if (!exitInFlag)
                                            {
                                                // The skip is accepted. exitInFlag is false, so the
                                                // while loop ends.
                                                loopStart = skipHolder;
                                            }
                                            else
                                            {
                                                //try a smaller number of skipped iterations
                                                skipHolder /= 2;
                                            }

                                        }

                                    }

                                    if (loopStart == 1)
                                    {
                                        // With no skip, the pixel iterates from dz = -delta at
                                        // step 1, like the corners.
                                        dzr = -zrD;
                                        dzi = -ziD;
                                    }


                                    // From here on, exitInFlag means the pixel glitched.
                                    exitInFlag = false;
                                    // Complete orbit using non-series iteration
                                    for (int k = loopStart; k <= iteration; k++)
                                    {
                                        // skipHolder tracks the current step, so after the loop it
                                        // is the count that the continuation starts from. The loop
                                        // reads xMP and yMP up to index iteration.
                                        skipHolder = k;
                                        zrRef = xMP[k, 1];
                                        ziRef = yMP[k, 1];
                                        xP = dzr + zrRef;
                                        yP = dzi + ziRef;

                                        //glitch detection
                                        if ((xP * xP + yP * yP) < glitchDetect[k, 1])
                                        {
                                            // The pixel is marked as glitched in the working copy.
                                            // The shared counter is incremented atomically because
                                            // rows run on different threads.
                                            glitchFlagTemp[rRef + r, cRef + c] = 1;
                                            Interlocked.Increment(ref cntFlagGlitch);

                                            if (flagDebugGlitch)
                                            {
                                                // In debug mode a glitched pixel gets maxIter, so it
                                                // is stored and shows up in the image.
                                                iterationD = maxIter;
                                            }

                                            exitInFlag = true;
                                            break;
                                        }



                                        // On bailout, xP and yP keep the full orbit value, and the
                                        // continuation below works from it.
                                        if ((xP * xP + yP * yP) > bailout)
                                        {
                                            break;
                                        }

                                        //Compute the new iteration
                                        if ((k + 1) % 2 == 1)
                                        {

                                            // Even k subtracts the offset and odd k adds it,
                                            // matching paritySign in the series.
                                            dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi - zrD;
                                            dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) - ziD;
                                        }
                                        else
                                        {

                                            dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + zrD;
                                            dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + ziD;
                                        }
                                        dzr = dzrNext;


                                        //Check to see if glitching, if so, then exit
                                        if ((dzr * dzr + dzi * dzi) > divThreshold)
                                        {
                                            // After this break, the continuation iterates the full
                                            // value xP, yP from the current step without the
                                            // reference.
                                            break;
                                        }

                                    }

                                    // Pixels that did not glitch are finished by iterating the
                                    // full value directly until escape or maxIter.
                                    if (!exitInFlag)
                                    {
                                        if (flagSmooth)
                                        {
                                            //continue iterations until the high bailout level is reached
                                            while (xP * xP + yP * yP < highBailout && skipHolder < maxIter)
                                            {
                                                // Producing an odd-numbered step subtracts c. This
                                                // matches the perturbation loop, where even k
                                                // produces step k + 1 and subtracts.
                                                skipHolder++;

                                                if (skipHolder % 2 == 1)
                                                {

                                                    xTemp = xP * xP - yP * yP - cReal;
                                                    yP = 2 * xP * yP - cImag;
                                                }
                                                else
                                                {

                                                    xTemp = xP * xP - yP * yP + cReal;
                                                    yP = 2 * xP * yP + cImag;
                                                }
                                                xP = xTemp;
                                            }

                                            if (skipHolder < maxIter)
                                            {
                                                // logMod is log2(log2|z|). Example: |z| = 256 gives
                                                // log2|z| = 8 and logMod = 3, so skipHolder 100
                                                // becomes 100 + 1 - 3 = 98.000.
                                                logMod = Math.Log(Math.Log(xP * xP + yP * yP) / 2 / Math.Log(2)) / Math.Log(2);
                                                iterationD = skipHolder + 1 - logMod;
                                                iterationD = Math.Round(iterationD, 3);
                                            }
                                            else
                                            {
                                                // A pixel that never escaped gets the plain count
                                                // maxIter.
                                                iterationD = skipHolder;
                                            }
                                        }
                                        else
                                        {
                                            // Without smoothing, the squared bailout is fixed at
                                            // 4, and the count is the integer step at escape.
                                            while (xP * xP + yP * yP < 4 && skipHolder < maxIter)
                                            {

                                                skipHolder++;
                                                if (skipHolder % 2 == 1)
                                                {

                                                    xTemp = xP * xP - yP * yP - cReal;
                                                    yP = 2 * xP * yP - cImag;
                                                }
                                                else
                                                {

                                                    xTemp = xP * xP - yP * yP + cReal;
                                                    yP = 2 * xP * yP + cImag;
                                                }

                                                xP = xTemp;
                                            }

                                            iterationD = skipHolder;
                                        }

                                    }

                                    //check if during smoothing that we have entered a glitch (which would still be marked as a bailout)
                                    if (maxPastRef != 0 && skipHolder > maxPastRef)
                                    {
                                        // maxPastRef 0 turns this check off. Otherwise, a count
                                        // above it is flagged and counted even though the pixel
                                        // escaped, and its value is still stored below.
                                        glitchFlagTemp[rRef + r, cRef + c] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);

                                        if (flagDebugGlitch)
                                        {
                                            iterationD = maxIter;
                                        }

                                    }

                                    if (exitInFlag && !flagDebugGlitch)
                                    {
                                        // A glitched pixel is left uncomputed for a later pass.
                                    }
                                    else if (res == 1)
                                    {
                                        // At full resolution, the value goes straight into its own
                                        // cell.
                                        imageDataTemp[rRef - 1 + r, cRef - 1 + c] = iterationD;
                                    }
                                    else
                                    {
                                        // For res above 1, reduceResolution receives the pixel
                                        // position, value and res, and writes the result into
                                        // imageDataTemp.
                                        reduceResolution(ref imageDataTemp, rRef + r, cRef + c, iterationD, res);
                                    }

                                } //end if if the point is not already in the glitch list

                            } //end if refreshtype < 1 or points are outside prescribed area

                        } //end if we are not on the reference point

                    }  //end for loop for columns

                } ); //end for loop for rows

                if (numPointsMP == 1)
                {
                    // Progress is the fraction of chunks finished. Example: outIndex 1 of 4 chunks
                    // shows 50%.
                    excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (outIndex + 1) / Convert.ToDouble(numOuterLoops), coresTotal, procInfo);
                }
                else
                {
                    excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}",
                                ((outIndex + 1) / Convert.ToDouble(numOuterLoops)), coresTotal, numPointsMP, procInfo);
                }
            } 

            // The caller's arrays receive the results only here, after every chunk has finished.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            // flagGlitch is true when this call flagged at least one pixel, whether by a glitch or
            // by passing maxPastRef.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }

        } //end tSeries5
    }
}
