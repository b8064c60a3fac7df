/*
 * Renders one block of an escape-time fractal whose step is z = z^2 + c, with c rotated by theta
 * times the step index. It works by perturbation around a precomputed reference orbit (xMP, yMP),
 * and a third-order series in each pixel's offset from the reference point skips the early steps.
 * The method first builds the series coefficients from the reference orbit, then tests them
 * against deltas iterated directly at the block's four corners to pick a skip count. It then
 * iterates every pixel in parallel chunks of rows, switching to full-precision iteration once a
 * delta leaves the reference path. Results are written to clones of imageData and glitchFlag,
 * copied back at the end, and any glitch count sets flagGlitch.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace FraqcelLib
{
    public partial class CLoop
    {

        /// <summary>
        /// rr1..rr2 and cc1..cc2 are row and column offsets from the reference pixel (rRef, cRef),
        /// sampled every res pixels. x0, y0 is the c of offset (0, 0), as the cReal and cImag
        /// arithmetic below shows. glitchDetect[i, 1] is the per-step threshold for glitches.
        /// numSkip is written only on a first pass (numPointsMP == 1).
        /// </summary>
        public static void rSeries3(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, double eqnParameter, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {

            // Only every res-th row and column is computed, so neighbouring computed pixels lie
            // res pixel widths apart.
            double pixelStepP = scaleTerm * res;  // complex pixel spacing

            // Number of computed rows. For example, rr1 = -100, rr2 = 100 and res = 2 give 200 / 2
            // + 1 = 101.
            int r = (rr2 - rr1) / res + 1;

            // c of the first column and first row. Imaginary values fall as the row offset grows.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            bool skipSeriesFlag = false;
            
            // for the reference point:
            bool seriesOverflow = false;
            // Highest coefficient index the series loop reached. After an overflow it becomes the
            // last finite index, and it bounds the corner checks below.
            int maxSeriesCalc = 0;
            // Smallest valid term count over the four corners, used as the starting skip for every
            // pixel. A value of 0 means no skip.
            int skipNumber = 0;

            // Series coefficients, split into real and imaginary arrays. A multiplies the linear
            // terms dCr and dCi. B multiplies dCr^2, dCi^2 and dCr*dCi. C multiplies dCr^3, dCi^3,
            // dCr^2*dCi and dCr*dCi^2. The C arrays stay zero at index 1, because the cubic terms
            // first appear at index 2.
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

            // Escape radius squared for the perturbation loops. Smooth colouring uses highBailout
            // instead, so the escape magnitude is large enough for the fractional count.
            int bailout = 4;
            if (flagSmooth)
            {
                bailout = highBailout;
            }

            double theta;
            // Angle that c is rotated by per step. For example, eqnParameter = 4 gives theta =
            // pi/2, so the rotation repeats every four steps.
            theta = (2 * Math.PI) / eqnParameter;

            // All work goes into these copies. The caller's arrays change only at the end, through
            // copyArray.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];

            flagGlitch = false;
            // Shared by all worker threads, so it is only changed through Interlocked.Increment.
            int cntFlagGlitch = 0;

            // for parallelism

            double cosN, sinN, cosTheta, sinTheta;

            int degreeOfPara = -1;
            int procCnt = System.Environment.ProcessorCount;

            string statusBarReport = "";

            // flagDllOption is the number of logical processors to leave free. For example, 8
            // processors and flagDllOption = 2 give a limit of 6. If flagDllOption is -1 or at
            // least the processor count, the limit stays -1, which ParallelOptions treats as
            // unbounded.
            if (flagDllOption > -1 && procCnt - flagDllOption > 0)
            {
                degreeOfPara = procCnt - flagDllOption;
                statusBarReport = string.Format("      Degree of parallelism limited to {0}.", degreeOfPara);
            }
            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = degreeOfPara;

            // The Excel application object, used only for progress text in its status bar.
            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", procCnt, statusBarReport);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", procCnt, numPointsMP, statusBarReport);
            }


            // The series is skipped when the reference orbit has fewer than 10 steps. On a
            // correction pass it is also skipped when prevGlitchInfo2 is under 10.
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

            if (!skipSeriesFlag)
            {
                // Index 1 corresponds to step 2, so its added c term is rotated by 2*theta.
                cosN = Math.Cos(theta * 2);
                sinN = Math.Sin(theta * 2);
                cosTheta = Math.Cos(theta);
                sinTheta = Math.Sin(theta);

                // A_n's and B_n's are sequences of doubles
                A1r[1] = 2 * (cosTheta * xMP[1, 1] - sinTheta * yMP[1, 1]) + cosN;
                // Index-1 values come from squaring the first delta dC*e^(i*theta) and adding Z_1
                // terms. A1 = 2*Z_1*e^(i*theta) + e^(2i*theta), and A2 is A1 times i, which is why
                // A1i = -A2r and A2i = A1r. The quadratic part gives B1 = e^(2i*theta), B2 = -B1
                // and B3 = 2i*e^(2i*theta).
                A2r[1] = -2 * (sinTheta * xMP[1, 1] + cosTheta * yMP[1, 1]) - sinN;
                B1r[1] = cosTheta * cosTheta - sinTheta * sinTheta;
                B2r[1] = -B1r[1];
                B3r[1] = -4 * cosTheta * sinTheta;
                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B1i[1] = 2 * cosTheta * sinTheta;
                B2i[1] = -B1i[1];
                B3i[1] = 2 * B1r[1];

                // Every coefficient at i depends only on the coefficients at i-1 and the reference
                // point at i, so this loop must run in increasing order. maxSeriesCalc records how far it
                // got.
                for (int i = 2; i <= iteration - 1; i++)
                {
                    // Left at the index being computed, so after a break it names the index that
                    // overflowed.
                    maxSeriesCalc = i;

                    // Rotation for step i+1, matching the step that the coefficients at index i
                    // describe.
                    cosN = Math.Cos(theta * (i + 1));
                    sinN = Math.Sin(theta * (i + 1));

                    // A_n's and B_n's are sequences of doubles
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + cosN;
                    // In complex form, A_i = 2*Z_i*A_(i-1) plus the rotated c term (i times that
                    // term for A2). B_i = products of A_(i-1) pairs plus 2*Z_i*B_(i-1). C_i =
                    // 2*A_(i-1)*B_(i-1) cross products plus 2*Z_i*C_(i-1). These lines hold the
                    // real parts, and the block after them holds the imaginary parts.
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - sinN;
                    B1r[i] = -A1i[i - 1] * A1i[i - 1] + A1r[i - 1] * A1r[i - 1] + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = -A2i[i - 1] * A2i[i - 1] + A2r[i - 1] * A2r[i - 1] + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);

                    // Both halves read only index i-1, so computing the real parts first does not
                    // disturb the imaginary parts.
                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + sinN;
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + cosN;
                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                    // Only infinities are tested, all 18 values of index i. The first infinite one
                    // stops the loop.
                    if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) || double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) || double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) || double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) || double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i]))
                    {
                        seriesOverflow = true;
                        break;
                    }

                }

                // After an overflow, maxSeriesCalc drops to the last fully finite index. If that index
                // would be under 10, the series is not worth using.
                if (seriesOverflow)
                {
                    // This test uses the overflowing index before it is lowered by one on the next
                    // line.
                    if (maxSeriesCalc < 10)
                    {
                        skipSeriesFlag = true;
                    }
                    maxSeriesCalc = maxSeriesCalc - 1;
                }
                
            }

            if (!skipSeriesFlag)
            {
                // The series is checked at the four corners of the block. Any corner that fails
                // disables the series for the whole block, and the minimum valid count across
                // corners becomes skipNumber.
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

                    // Directly iterated deltas for this corner. Index j is the delta paired with
                    // reference index j+1, the same pairing that series index j uses.
                    double[] dzrExact = new double[iteration];
                    double[] dziExact = new double[iteration];


                    double zrRef, ziRef;

                    int cornerSteps = 1;
                    double zrFull, ziFull;
                    // deltaCr and deltaCi are the corner's offset from the reference point in the complex
                    // plane. They are the delta that the series is evaluated at.
                    double deltaCr = cornerCol * scaleTerm;
                    double deltaCi = -cornerRow * scaleTerm;

                    cosN = Math.Cos(theta); // coords of cos of first pixel point
                    sinN = Math.Sin(theta); // coords of sin of first pixel point
                    // First delta is the corner's delta c rotated by theta, stored at index 0.
                    double dzr = deltaCr * cosN - deltaCi * sinN;
                    double dzi = deltaCr * sinN + deltaCi * cosN;
                    bool flagBreak = false;
                    dzrExact[0] = dzr;
                    dziExact[0] = dzi;

                    // The corner's perturbation is iterated directly, and each step is stored in
                    // dzrExact/dziExact as the value the series must reproduce. The loop stops early
                    // on a glitch, on bailout, or when the delta grows past divThreshold.
                    for (int i = 1; i <= maxSeriesCalc - 1; i++)
                    {
                        // Records the last step entered. On a break at step i, only indices 0..i-1
                        // hold stored deltas.
                        cornerSteps = i;

                        zrRef = xMP[i, 1];
                        ziRef = yMP[i, 1];
                        zrFull = dzr + zrRef;
                        ziFull = dzi + ziRef;
                        // The full value came too close to the glitch threshold for this reference
                        // step, so the corner stops here.
                        if (zrFull * zrFull + ziFull * ziFull < glitchDetect[i, 1])
                        {
                            flagBreak = true;
                            break;
                        }

                        if (zrFull * zrFull + ziFull * ziFull > bailout)
                        {
                            flagBreak = true;
                            break;
                        }

                        cosN = Math.Cos(theta * (i + 1));
                        sinN = Math.Sin(theta * (i + 1));
                        // dzr/dzi hold the delta of z from the reference orbit
                        double dzrNext = (2 * (zrRef * dzr - ziRef * dzi)) + dzr * dzr - dzi * dzi + deltaCr * cosN - deltaCi * sinN;

                        dzi = (2 * (zrRef * dzi + ziRef * dzr + dzr * dzi)) + deltaCr * sinN + deltaCi * cosN;

                        dzr = dzrNext;

                        // A delta above divThreshold is too large for perturbation, so its step is
                        // not stored.
                        if (dzr * dzr + dzi * dzi > divThreshold)
                        {
                            flagBreak = true;
                            break;
                        }

                        dzrExact[i] = dzr;
                        dziExact[i] = dzi;

                    }//for i
                    // If the loop ran to the end without breaking, cornerSteps is moved one past the last
                    // stored step, so the count of usable steps stays the same as in the breaking
                    // case.
                    if (!flagBreak)
                    {
                        cornerSteps = cornerSteps + 1;
                    }

                    // A corner needs at least 11 stored steps for the series check to be used.
                    if (cornerSteps < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    int validTerms = 1;
                    flagBreak = false;
                    // validTerms becomes the first step at which the series and the direct values disagree
                    // beyond seriesTolerance, taken as a relative error in each component.
                    for (int j = 1; j <= cornerSteps - 2; j++)
                    {
                        validTerms = j + 1;
                        // Series evaluated at this corner's offset with index-j coefficients, for
                        // comparison with the direct delta at the same index.
                        double seriesR = A1r[j] * deltaCr + A2r[j] * deltaCi + B1r[j] * deltaCr * deltaCr + B2r[j] * deltaCi * deltaCi + B3r[j] * deltaCr * deltaCi + C1r[j] * deltaCr * deltaCr * deltaCr + C2r[j] * deltaCi * deltaCi * deltaCi + C3r[j] * deltaCr * deltaCr * deltaCi + C4r[j] * deltaCr * deltaCi * deltaCi;
                        double seriesI = A1i[j] * deltaCr + A2i[j] * deltaCi + B1i[j] * deltaCr * deltaCr + B2i[j] * deltaCi * deltaCi + B3i[j] * deltaCr * deltaCi + C1i[j] * deltaCr * deltaCr * deltaCr + C2i[j] * deltaCi * deltaCi * deltaCi + C3i[j] * deltaCr * deltaCr * deltaCi + C4i[j] * deltaCr * deltaCi * deltaCi;

                        // The relative-error tests below divide by these components, so a zero
                        // component ends validation at this index.
                        if (dzrExact[j] == 0 || dziExact[j] == 0)
                        {
                            flagBreak = true;
                            break;
                        }

                        if (Math.Abs((dzrExact[j] - seriesR) / dzrExact[j]) > seriesTolerance)
                        {
                            flagBreak = true;
                            break;
                        }

                        if (Math.Abs((dziExact[j] - seriesI) / dziExact[j]) > seriesTolerance)
                        {
                            flagBreak = true;
                            break;
                        }

                    }//for j
                    // After a break, validTerms steps back to the last index that still matched.
                    if (flagBreak)
                    {
                        validTerms = validTerms - 1;
                    }

                    // Example: a mismatch at j = 20 gives validTerms 21 - 1 = 20, so indices 1..19
                    // matched. A pixel later starting at iterStep 20 uses coefficients at index
                    // 19. With no mismatch and cornerSteps = 50, validTerms is 49.
                    if (validTerms < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // The first corner seeds skipNumber, and later corners can only lower it.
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

                }//for corner
            }//skipSeries


            // Only a first pass reports the skip count to the caller.
            if (numPointsMP == 1)
            {
                numSkip = skipNumber;
            }

            int outerLoopNum = 0;
            int rowsPerLoop = 0;
            int remainderLoop = 0;
            int rowEnd = 0;
            int rowsInLoop;

            // Rows are processed in outerLoopNum sequential chunks, each run with Parallel.For,
            // and the status bar is updated between chunks. Example: 101 rows and 10 chunks give
            // 10 rows per chunk with remainder 1. The first chunk then takes 11 rows, and rowEnd
            // advances 11, 21, ..., 101.
            outerLoopNum = getOuterLoopNum(r);

            rowsPerLoop = r / outerLoopNum;

            remainderLoop = r % outerLoopNum;
            rowEnd = 0;
            for (int outerIndex = 0; outerIndex < outerLoopNum; outerIndex++)
            {
                if (outerIndex < remainderLoop)
                {
                    rowsInLoop = rowsPerLoop + 1;
                }
                else
                {
                    rowsInLoop = rowsPerLoop;
                }
                rowEnd = rowEnd + rowsInLoop;


            // Each worker handles whole rows of this chunk. The coefficient and reference arrays
            // are only read here, so threads share them.
            Parallel.For(rowEnd - rowsInLoop, rowEnd, options, ri => {
                // row is the offset from the reference row. The imaginary part of c decreases
                // as rows go down.
                int row = res * ri + rr1;
                // Row index ri maps to offset row = res*ri + rr1, which gives the same value as y0
                // - scaleTerm*row.
                double cImag = ziP - pixelStepP * ri;
                // Starts one step left of the first column because the loop adds pixelStepP before
                // each pixel.
                double cReal = zrP - pixelStepP;

                // Declared inside the lambda so each row's thread has its own iteration state.
                double zrFull = 0, ziFull = 0, dzr = 0, dzi = 0, yt = 0, N = 0;
                double zrRef, ziRef, cosT, sinT;
                int iterations = 0;
                bool flagHalve;
                bool flagNoRecalc = false;
                double zrD = 0;
                double ziD = 0;

                int col = cc1;
                while (col <= cc2)
                {

                    flagNoRecalc = false;

                    // Advanced before any skip test so that cReal stays aligned with col even for
                    // pixels that are not recomputed.
                    cReal = cReal + pixelStepP;

                    // The reference pixel itself, at offset (0, 0), is never computed here.
                    if (col != 0 || row != 0)
                    {
                        // A pixel is recomputed when refreshType is below 1. With refreshType 2,
                        // it is recomputed when its stored value equals prevMaxIter or on any
                        // correction pass. In every other case the value in the copy is kept.
                        if ((refreshType < 1) || (refreshType == 2 && (int)imageDataTemp[rRef - 1 + row, cRef - 1 + col] == prevMaxIter) || (refreshType == 2 && (numPointsMP > 1)))
                        {
                            if ((refreshType == -1) && (numPointsMP == 1))
                            {
                                // With refreshType -1 on a first pass, quickPan's result decides
                                // whether this pixel keeps its stored value.
                                flagNoRecalc = quickPan(dr, dc, rRef + row, cRef + col, navSize);
                            }
                            // On a correction pass, only pixels flagged in prevGlitchFlag are
                            // recomputed.
                            if ((numPointsMP > 1) && (prevGlitchFlag[rRef + row, cRef + col] == 0))
                            {
                                flagNoRecalc = true;
                            }

                            if (!flagNoRecalc)
                            {
                                // loopStart stays 1 unless a series attempt succeeds.
                                int iterStep = skipNumber;
                                int loopStart = 1;
                                flagHalve = false;
                                bool flagLoop = true;

                                // The pixel's delta c from the reference point, in the same form
                                // as the corner deltas.
                                zrD = col * scaleTerm;
                                ziD = -row * scaleTerm;

                                if (!skipSeriesFlag)
                                {

                                    // The series is tried at iterStep = skipNumber. If the result
                                    // exceeds divThreshold or escapes, it is retried once at half
                                    // that skip, for example 40 then 20. A second failure leaves
                                    // loopStart at 1, which means no skip.
                                    while (flagLoop)
                                    {

                                        flagLoop = false;

                                        dzr = A1r[iterStep - 1] * zrD + A2r[iterStep - 1] * ziD + B1r[iterStep - 1] * zrD * zrD + B2r[iterStep - 1] * ziD * ziD + B3r[iterStep - 1] * zrD * ziD + C1r[iterStep - 1] * zrD * zrD * zrD + C2r[iterStep - 1] * ziD * ziD * ziD + C3r[iterStep - 1] * zrD * zrD * ziD + C4r[iterStep - 1] * zrD * ziD * ziD;
                                        dzi = A1i[iterStep - 1] * zrD + A2i[iterStep - 1] * ziD + B1i[iterStep - 1] * zrD * zrD + B2i[iterStep - 1] * ziD * ziD + B3i[iterStep - 1] * zrD * ziD + C1i[iterStep - 1] * zrD * zrD * zrD + C2i[iterStep - 1] * ziD * ziD * ziD + C3i[iterStep - 1] * zrD * zrD * ziD + C4i[iterStep - 1] * zrD * ziD * ziD;

                                        if (dzr * dzr + dzi * dzi > divThreshold)
                                        {
                                            if (flagHalve)
                                            {
                                                break;
                                            }
                                            flagHalve = true;
                                            flagLoop = true;
                                        }

                                        // The series gives the delta at step iterStep, and the
                                        // reference point at the same index is added to it to give
                                        // the full value.
                                        zrFull = dzr + xMP[iterStep, 1];
                                        ziFull = dzi + yMP[iterStep, 1];

                                        if (zrFull * zrFull + ziFull * ziFull > bailout)
                                        {
                                            if (flagHalve && !flagLoop)
                                            {
                                                break;
                                            }
                                            flagHalve = true;
                                            flagLoop = true;
                                        }

                                        // On success, the direct loop resumes at reference index
                                        // iterStep, and dzr, dzi already hold the series delta for
                                        // that index.
                                        if (!flagLoop)
                                        {
                                            loopStart = iterStep;
                                        }
                                        else
                                        {
                                            // Integer halving, so 41 becomes 20.
                                            iterStep = iterStep / 2;
                                        }

                                    }//while
                                }//if skipserierflag

                                // Also reached after two failed series attempts. This replaces any
                                // series values left in dzr, dzi with the first-step delta that
                                // reference index 1 pairs with.
                                if (loopStart == 1)
                                {
                                    cosT = Math.Cos(theta);
                                    sinT = Math.Sin(theta);
                                    dzr = zrD * cosT - ziD * sinT;
                                    dzi = zrD * sinT + ziD * cosT;
                                }

                                // Whichever way this loop ends, iterations and zrFull, ziFull both
                                // refer to the same step k. A step already applied to dzr, dzi
                                // when divThreshold is exceeded, or at the final k, is redone in
                                // full precision below.
                                bool flagGlitched = false;
                                for (int k = loopStart; k <= iteration; k++)
                                {
                                    iterStep = k;
                                    iterations = k;

                                    zrRef = xMP[iterStep, 1];
                                    ziRef = yMP[iterStep, 1];

                                    zrFull = dzr + zrRef;
                                    ziFull = dzi + ziRef;

                                    // The full orbit passed too close to the glitch threshold for
                                    // this step. The pixel is flagged for another pass and
                                    // counted.
                                    if (zrFull * zrFull + ziFull * ziFull < glitchDetect[iterStep, 1])
                                    {
                                        glitchFlagTemp[rRef + row, cRef + col] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch)
                                        {
                                            // With glitch debugging on, glitched pixels are drawn
                                            // at maxIter.
                                            N = maxIter;
                                        }
                                        flagGlitched = true;
                                        break;
                                    }

                                    if (zrFull * zrFull + ziFull * ziFull > bailout)
                                    {
                                        break;
                                    }

                                    // Rotation for step k+1, the step being computed.
                                    cosT = Math.Cos(theta * (iterStep + 1));
                                    sinT = Math.Sin(theta * (iterStep + 1));

                                    // The perturbation step is d' = 2*Z*d + d^2 + rotated delta c.
                                    // The real part is held in a temporary variable so the
                                    // imaginary line still uses the old dzr.
                                    double dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + zrD * cosT - ziD * sinT;
                                    dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + zrD * sinT + ziD * cosT;
                                    dzr = dzrNext;
                                    if (dzr * dzr + dzi * dzi > divThreshold)
                                    {
                                        break;
                                    }


                                }//for iterStep
                                // Once the orbit leaves the reference path, it continues with
                                // ordinary full-precision iteration from zrFull, ziFull and the absolute c
                                // (cReal, cImag).
                                if (!flagGlitched)
                                {

                                    if (flagSmooth)
                                    {

                                        // Continues from step k with absolute c until escape past
                                        // highBailout or maxIter.
                                        while ((zrFull * zrFull + ziFull * ziFull < highBailout) && (iterations < maxIter)) // iterate to bailout
                                        {
                                            iterations++;
                                            cosT = Math.Cos(theta * iterations);
                                            sinT = Math.Sin(theta * iterations);
                                            double xt = zrFull * zrFull - ziFull * ziFull + cReal * cosT - cImag * sinT;  // calculate z = z^2 + c
                                            ziFull = 2 * zrFull * ziFull + cReal * sinT + cImag * cosT;
                                            zrFull = xt;
                                        }

                                        if (iterations < maxIter)
                                        {
                                            // Determine the fractional number based on the escape magnitude:
                                            double nu = Math.Log(Math.Log(zrFull * zrFull + ziFull * ziFull) / 2 / Math.Log(2)) / Math.Log(2);
                                            // nu is log2 of log2|z|. Example: |z|^2 = 256 gives ln
                                            // 256 / 2 / ln 2 = 4 and nu = 2, so N = iterations -
                                            // 1.
                                            N = iterations + 1 - nu;
                                            // Rounded to three decimals.
                                            N = Math.Round(N, 3);
                                        }
                                        else
                                        {
                                            N = iterations;
                                        }

                                    }
                                    else
                                    {
                                        // Without smoothing, the escape radius is 2 and N stays an
                                        // integer count.
                                        while (((zrFull * zrFull + ziFull * ziFull < 4) && (iterations < maxIter)))
                                        {
                                            iterations++;
                                            cosT = Math.Cos(theta * iterations);
                                            sinT = Math.Sin(theta * iterations);
                                            yt = zrFull * zrFull - ziFull * ziFull + cReal * cosT - cImag * sinT;  // calculate z = z^2 + c
                                            ziFull = 2 * zrFull * ziFull + cReal * sinT + cImag * cosT;
                                            zrFull = yt;
                                        }

                                        N = iterations; // N is iteration count

                                    }//smooth or not


                                }//gitchFlag

                                // When maxPastRef is nonzero, a pixel whose count exceeds it is
                                // also flagged and counted as a glitch.
                                if (maxPastRef != 0 && iterations > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + row, cRef + col] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch)
                                    {
                                        N = maxIter;
                                    }
                                }

                                // Without debugging, a glitched pixel leaves the copy's existing
                                // value in place.
                                if (flagGlitched && !flagDebugGlitch)
                                {
                                    // A glitched pixel is left uncomputed for a later pass.
                                }
                                else if (res == 1)
                                {
                                    imageDataTemp[rRef - 1 + row, cRef - 1 + col] = N;
                                }
                                else
                                {
                                    // For res above 1, the value is passed with res to
                                    // reduceResolution, which updates imageDataTemp.
                                    reduceResolution(ref imageDataTemp, rRef + row, cRef + col, N, res);
                                }

                            }//flagNoRecalc

                        }//skip refresh stuff
                    }//skip reference point

                    // Columns advance by res, matching the row spacing.
                    col = col + res;

                }//for col

                }); //opt
                // Progress counts finished chunks. For example, after chunk 3 of 10 the bar shows
                // 30%. It is set between chunks, outside the parallel section.
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (outerIndex + 1) * 1.0 / outerLoopNum, procCnt, statusBarReport);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (outerIndex + 1) * 1.0 / outerLoopNum, procCnt, numPointsMP, statusBarReport);
                }

            }//for outerIndex //outerloopnum

            // Copies the results back into the caller's arrays.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            // One glitch anywhere in the block is enough to report flagGlitch to the caller.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }


        }


        
    }
}
