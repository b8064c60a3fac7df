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
        /// Renders rows rr1..rr2 and columns cc1..cc2, stepping by res, as offsets from the
        /// reference pixel (rRef, cRef). Each pixel is iterated as a perturbation of the reference
        /// orbit in xMP/yMP (column 1), where the added c term is rotated by theta times the
        /// iteration number. Results go into private copies and are written back to imageData and
        /// glitchFlag only at the end.
        /// </summary>
        public static void rSeries3(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, double eqnParameter, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {

            double pixelStepP = scaleTerm * res;  // complex pixel spacing

            int r = (rr2 - rr1) / res + 1;

            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            bool skipSeriesFlag = false;
            
            // for the reference point:
            bool flagContinueOuter = false;
            int idx2 = 0;
            int skipNumber = 0;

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

            int bailout = 4;
            if (flagSmooth)
            {
                bailout = highBailout;
            }

            double theta;
            // The rotation angle per iteration of c. For example, eqnParameter 4 gives pi/2, so
            // the c term turns a quarter turn each step.
            theta = (2 * Math.PI) / eqnParameter;

            // Parallel rows write into these copies, so the caller's arrays stay unchanged until
            // copyArray at the end. During the loop, the refreshType test reads the copy, which
            // still holds the previous values.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];

            flagGlitch = false;
            int cntFlagGlitch = 0;

            // for parallelism

            double aT, bT, cT, dT;

            int degreeOfPara = -1;
            int procCnt = System.Environment.ProcessorCount;

            string stuffAdd = "";

            // flagDllOption is the number of logical processors to hold back. For example, 8
            // processors with option 2 gives 6 workers. The default of -1 means no limit for
            // ParallelOptions.
            if (flagDllOption > -1 && procCnt - flagDllOption > 0)
            {
                degreeOfPara = procCnt - flagDllOption;
                stuffAdd = string.Format("      Degree of parallelism limited to {0}.", degreeOfPara);
            }
            var options = new ParallelOptions();
            options.MaxDegreeOfParallelism = degreeOfPara;

            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", procCnt, stuffAdd);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", procCnt, numPointsMP, stuffAdd);
            }


            // The series approximation is left out when the reference orbit, or the previous
            // glitch info in a correction pass, is under 10 iterations long, because there would
            // be almost nothing to skip.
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
                aT = Math.Cos(theta * 2);
                bT = Math.Sin(theta * 2);
                cT = Math.Cos(theta);
                dT = Math.Sin(theta);

                // A_n's and B_n's are sequences of doubles
                A1r[1] = 2 * (cT * xMP[1, 1] - dT * yMP[1, 1]) + aT;
                A2r[1] = -2 * (dT * xMP[1, 1] + cT * yMP[1, 1]) - bT;
                B1r[1] = cT * cT - dT * dT;
                B2r[1] = -B1r[1];
                B3r[1] = -4 * cT * dT;
                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B1i[1] = 2 * cT * dT;
                B2i[1] = -B1i[1];
                B3i[1] = 2 * B1r[1];

                // Every coefficient at i depends only on the coefficients at i-1 and the reference
                // point at i, so this loop must run in increasing order. idx2 records how far it
                // got.
                for (int i = 2; i <= iteration - 1; i++)
                {
                    idx2 = i;

                    aT = Math.Cos(theta * (i + 1));
                    bT = Math.Sin(theta * (i + 1));

                    // A_n's and B_n's are sequences of doubles
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + aT;
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - bT;
                    B1r[i] = -A1i[i - 1] * A1i[i - 1] + A1r[i - 1] * A1r[i - 1] + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = -A2i[i - 1] * A2i[i - 1] + A2r[i - 1] * A2r[i - 1] + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);

                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + bT;
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + aT;
                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                    // If any coefficient overflows, the recursion stops. Everything from this
                    // index onward is unusable.
                    if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) || double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) || double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) || double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) || double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i]))
                    {
                        flagContinueOuter = true;
                        break;
                    }

                }

                // After an overflow, idx2 drops to the last fully finite index. If that index
                // would be under 10, the series is not worth using.
                if (flagContinueOuter)
                {
                    if (idx2 < 10)
                    {
                        skipSeriesFlag = true;
                    }
                    idx2 = idx2 - 1;
                }
                
            }

            if (!skipSeriesFlag)
            {
                // The series is checked at the four corners of the region: (rr1,cc1), (rr1,cc2),
                // (rr2,cc1) and (rr2,cc2). skipNumber ends as the smallest valid skip among them,
                // so one skip count serves every pixel.
                for (int ii = 1; ii <= 4; ii++)
                {

                    int r1x = 0;
                    int c1x = 0;

                    if (ii == 1)
                    {
                        r1x = rr1;
                        c1x = cc1;
                    }
                    else if (ii == 2)
                    {
                        r1x = rr1;
                        c1x = cc2;
                    }
                    else if (ii == 3)
                    {
                        r1x = rr2;
                        c1x = cc1;
                    }
                    else if (ii == 4)
                    {
                        r1x = rr2;
                        c1x = cc2;
                    }



                    double zr1x = x0 + scaleTerm * c1x;  // complex pixel value for first pixel
                    double zi1x = y0 - scaleTerm * r1x;

                    double[] e1rCorr = new double[iteration];
                    double[] e2rCorr = new double[iteration];


                    double cr, ci;

                    int i0 = 1;
                    double zrTemp = zr1x;
                    double ziTemp = zi1x;
                    // zrx and zix are the corner's offset from the reference point in the complex
                    // plane. They are the delta that the series is evaluated at.
                    double zrx = c1x * scaleTerm;
                    double zix = -r1x * scaleTerm;

                    aT = Math.Cos(theta); // coords of cos of first pixel point
                    bT = Math.Sin(theta); // coords of sin of first pixel point
                    double x1rx = zrx * aT - zix * bT;
                    double x1ix = zrx * bT + zix * aT;
                    bool flagBegin = false;
                    e1rCorr[0] = x1rx;
                    e2rCorr[0] = x1ix;

                    // The corner's perturbation is iterated directly, and each step is stored in
                    // e1rCorr/e2rCorr as the value the series must reproduce. The loop stops early
                    // on a glitch, on bailout, or when the delta grows past divThreshold.
                    for (int i = 1; i <= idx2 - 1; i++)
                    {
                        i0 = i;

                        cr = xMP[i, 1];
                        ci = yMP[i, 1];
                        zrTemp = x1rx + cr;
                        ziTemp = x1ix + ci;
                        if (zrTemp * zrTemp + ziTemp * ziTemp < glitchDetect[i, 1])
                        {
                            flagBegin = true;
                            break;
                        }

                        if (zrTemp * zrTemp + ziTemp * ziTemp > bailout)
                        {
                            flagBegin = true;
                            break;
                        }

                        aT = Math.Cos(theta * (i + 1));
                        bT = Math.Sin(theta * (i + 1));
                        // x1r/x1i contains "x" part of z/c
                        double x1rxTemp = (2 * (cr * x1rx - ci * x1ix)) + x1rx * x1rx - x1ix * x1ix + zrx * aT - zix * bT;

                        x1ix = (2 * (cr * x1ix + ci * x1rx + x1rx * x1ix)) + zrx * bT + zix * aT;

                        x1rx = x1rxTemp;

                        if (x1rx * x1rx + x1ix * x1ix > divThreshold)
                        {
                            flagBegin = true;
                            break;
                        }

                        e1rCorr[i] = x1rx;
                        e2rCorr[i] = x1ix;

                    }//for i
                    // If the loop ran to the end without breaking, i0 is moved one past the last
                    // stored step, so the count of usable steps stays the same as in the breaking
                    // case.
                    if (!flagBegin)
                    {
                        i0 = i0 + 1;
                    }

                    // Fewer than about 10 directly computed steps leave too little to compare
                    // against, so the series is turned off for the whole image.
                    if (i0 < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    int jj = 1;
                    flagBegin = false;
                    // jj becomes the first step at which the series and the direct values disagree
                    // beyond seriesTolerance, taken as a relative error in each component.
                    for (int j = 1; j <= i0 - 2; j++)
                    {
                        jj = j + 1;
                        double z1r = A1r[j] * zrx + A2r[j] * zix + B1r[j] * zrx * zrx + B2r[j] * zix * zix + B3r[j] * zrx * zix + C1r[j] * zrx * zrx * zrx + C2r[j] * zix * zix * zix + C3r[j] * zrx * zrx * zix + C4r[j] * zrx * zix * zix;
                        double z1i = A1i[j] * zrx + A2i[j] * zix + B1i[j] * zrx * zrx + B2i[j] * zix * zix + B3i[j] * zrx * zix + C1i[j] * zrx * zrx * zrx + C2i[j] * zix * zix * zix + C3i[j] * zrx * zrx * zix + C4i[j] * zrx * zix * zix;

                        // A relative error cannot be formed when a direct component is exactly
                        // zero, so the comparison stops there.
                        if (e1rCorr[j] == 0 || e2rCorr[j] == 0)
                        {
                            flagBegin = true;
                            break;
                        }

                        if (Math.Abs((e1rCorr[j] - z1r) / e1rCorr[j]) > seriesTolerance)
                        {
                            flagBegin = true;
                            break;
                        }

                        if (Math.Abs((e2rCorr[j] - z1i) / e2rCorr[j]) > seriesTolerance)
                        {
                            flagBegin = true;
                            break;
                        }

                    }//for j
                    // After a break, jj steps back to the last index that still matched.
                    if (flagBegin)
                    {
                        jj = jj - 1;
                    }

                    // A skip of fewer than 5 iterations is not worth the risk. The series is
                    // dropped and skipNumber is reset to 0 for all pixels.
                    if (jj < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    if (ii == 1)
                    {
                        skipNumber = jj;
                    }
                    else
                    {
                        if (jj < skipNumber)
	                    {
                            skipNumber = jj;
	                    }
                    }

                }//for ii
            }//skipSeries


            if (numPointsMP == 1)
            {
                numSkip = skipNumber;
            }

            int outerLoopNum = 0;
            int innerLoopNum = 0;
            int remainderLoop = 0;
            int ubGlobalAdjust = 0;
            int numInnerLoopsParallel;

            // Rows are split into outerLoopNum batches so the status bar can move forward between
            // them. For example, r = 10 with 3 batches gives sizes 4, 3 and 3, over the row ranges
            // [0,4), [4,7) and [7,10).
            outerLoopNum = getOuterLoopNum(r);

            innerLoopNum = r / outerLoopNum;

            remainderLoop = r % outerLoopNum;
            ubGlobalAdjust = 0;
            for (int variable = 0; variable < outerLoopNum; variable++)
            {
                if (variable < remainderLoop)
                {
                    numInnerLoopsParallel = innerLoopNum + 1;
                }
                else
                {
                    numInnerLoopsParallel = innerLoopNum;
                }
                ubGlobalAdjust = ubGlobalAdjust + numInnerLoopsParallel;


            Parallel.For(ubGlobalAdjust - numInnerLoopsParallel, ubGlobalAdjust, options, ri => {
                // c is this row's offset from the reference row. The imaginary part of c decreases
                // as rows go down.
                int c = res * ri + rr1;
                double zi = ziP - pixelStepP * ri;
                // This starts one pixel step to the left, because it is incremented before its
                // first use.
                double ciTemp = zrP - pixelStepP;

                double xc = 0, yc = 0, xn = 0, yn = 0, yt = 0, N = 0;
                double zrTemp, ziTemp, cosT, sinT;
                int iterations = 0;
                bool flagBreak;
                bool flagNot = false;
                double zr1 = 0;
                double zi1 = 0;

                int c1x = cc1;
                while (c1x <= cc2)
                {

                    flagNot = false;

                    ciTemp = ciTemp + pixelStepP;

                    // The pixel at offset (0,0) is skipped.
                    if (c1x != 0 || c != 0)
                    {
                        // A pixel is computed when refreshType is below 1, or in mode 2 when the
                        // old value equals prevMaxIter or this is a correction pass.
                        if ((refreshType < 1) || (refreshType == 2 && (int)imageDataTemp[rRef - 1 + c, cRef - 1 + c1x] == prevMaxIter) || (refreshType == 2 && (numPointsMP > 1)))
                        {
                            if ((refreshType == -1) && (numPointsMP == 1))
                            {
                                flagNot = quickPan(dr, dc, rRef + c, cRef + c1x, navSize);
                            }
                            // In a correction pass, only pixels that were flagged as glitched in
                            // the previous pass are recomputed.
                            if ((numPointsMP > 1) && (prevGlitchFlag[rRef + c, cRef + c1x] == 0))
                            {
                                flagNot = true;
                            }

                            if (!flagNot)
                            {
                                int j1x = skipNumber;
                                int j1xMax = 1;
                                flagBreak = false;
                                bool tryNextRegular = true;

                                zr1 = c1x * scaleTerm;
                                zi1 = -c * scaleTerm;

                                if (!skipSeriesFlag)
                                {

                                    // The series is tried at j1x = skipNumber. If the result
                                    // exceeds divThreshold or escapes, it is retried once at half
                                    // that skip, for example 40 then 20. A second failure leaves
                                    // j1xMax at 1, which means no skip.
                                    while (tryNextRegular)
                                    {

                                        tryNextRegular = false;

                                        xn = A1r[j1x - 1] * zr1 + A2r[j1x - 1] * zi1 + B1r[j1x - 1] * zr1 * zr1 + B2r[j1x - 1] * zi1 * zi1 + B3r[j1x - 1] * zr1 * zi1 + C1r[j1x - 1] * zr1 * zr1 * zr1 + C2r[j1x - 1] * zi1 * zi1 * zi1 + C3r[j1x - 1] * zr1 * zr1 * zi1 + C4r[j1x - 1] * zr1 * zi1 * zi1;
                                        yn = A1i[j1x - 1] * zr1 + A2i[j1x - 1] * zi1 + B1i[j1x - 1] * zr1 * zr1 + B2i[j1x - 1] * zi1 * zi1 + B3i[j1x - 1] * zr1 * zi1 + C1i[j1x - 1] * zr1 * zr1 * zr1 + C2i[j1x - 1] * zi1 * zi1 * zi1 + C3i[j1x - 1] * zr1 * zr1 * zi1 + C4i[j1x - 1] * zr1 * zi1 * zi1;

                                        if (xn * xn + yn * yn > divThreshold)
                                        {
                                            if (flagBreak)
                                            {
                                                break;
                                            }
                                            flagBreak = true;
                                            tryNextRegular = true;
                                        }

                                        // The series gives the delta at step j1x, and the
                                        // reference point at the same index is added to it to give
                                        // the full value.
                                        xc = xn + xMP[j1x, 1];
                                        yc = yn + yMP[j1x, 1];

                                        if (xc * xc + yc * yc > bailout)
                                        {
                                            if (flagBreak && !tryNextRegular)
                                            {
                                                break;
                                            }
                                            flagBreak = true;
                                            tryNextRegular = true;
                                        }

                                        if (!tryNextRegular)
                                        {
                                            j1xMax = j1x;
                                        }
                                        else
                                        {
                                            j1x = j1x / 2;
                                        }

                                    }//while
                                }//if skipserierflag

                                // Without a usable skip, iteration starts at step 1 from the
                                // rotated delta of c alone.
                                if (j1xMax == 1)
                                {
                                    cosT = Math.Cos(theta);
                                    sinT = Math.Sin(theta);
                                    xn = zr1 * cosT - zi1 * sinT;
                                    yn = zr1 * sinT + zi1 * cosT;
                                }

                                bool flagGlitch2 = false;
                                // This reads the reference orbit up to index iteration, so xMP,
                                // yMP and glitchDetect need at least iteration+1 rows.
                                for (int j1xLoop = j1xMax; j1xLoop <= iteration; j1xLoop++)
                                {
                                    j1x = j1xLoop;
                                    iterations = j1xLoop;

                                    zrTemp = xMP[j1x, 1];
                                    ziTemp = yMP[j1x, 1];

                                    xc = xn + zrTemp;
                                    yc = yn + ziTemp;

                                    // A full value smaller than the reference's glitch threshold
                                    // means the perturbation has lost precision. The pixel is
                                    // marked for a new reference. Interlocked is needed because
                                    // rows run in parallel.
                                    if (xc * xc + yc * yc < glitchDetect[j1x, 1])
                                    {
                                        glitchFlagTemp[rRef + c, cRef + c1x] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch)
                                        {
                                            N = maxIter;
                                        }
                                        flagGlitch2 = true;
                                        break;
                                    }

                                    if (xc * xc + yc * yc > bailout)
                                    {
                                        break;
                                    }

                                    cosT = Math.Cos(theta * (j1x + 1));
                                    sinT = Math.Sin(theta * (j1x + 1));

                                    // The perturbation step is d' = 2*Z*d + d^2 + rotated delta c.
                                    // The real part is held in a temporary variable so the
                                    // imaginary line still uses the old xn.
                                    double xntemp = 2 * (zrTemp * xn - ziTemp * yn) + xn * xn - yn * yn + zr1 * cosT - zi1 * sinT;
                                    yn = 2 * (zrTemp * yn + ziTemp * xn + xn * yn) + zr1 * sinT + zi1 * cosT;
                                    xn = xntemp;
                                    if (xn * xn + yn * yn > divThreshold)
                                    {
                                        break;
                                    }


                                }//for j1x
                                // Once the orbit leaves the reference path, it continues with
                                // ordinary full-precision iteration from xc, yc and the absolute c
                                // (ciTemp, zi).
                                if (!flagGlitch2)
                                {

                                    if (flagSmooth)
                                    {

                                        // For smooth coloring, iteration runs to the larger
                                        // highBailout so the escape-magnitude formula below stays
                                        // accurate.
                                        while ((xc * xc + yc * yc < highBailout) && (iterations < maxIter)) // iterate to bailout
                                        {
                                            iterations++;
                                            cosT = Math.Cos(theta * iterations);
                                            sinT = Math.Sin(theta * iterations);
                                            double xt = xc * xc - yc * yc + ciTemp * cosT - zi * sinT;  // calculate z = z^2 + c
                                            yc = 2 * xc * yc + ciTemp * sinT + zi * cosT;
                                            xc = xt;
                                        }

                                        if (iterations < maxIter)
                                        {
                                            // Determine the fractional number based on the escape magnitude:
                                            double nu = Math.Log(Math.Log(xc * xc + yc * yc) / 2 / Math.Log(2)) / Math.Log(2);
                                            N = iterations + 1 - nu;
                                            N = Math.Round(N, 3);
                                        }
                                        else
                                        {
                                            N = iterations;
                                        }

                                    }
                                    else
                                    {
                                        while (((xc * xc + yc * yc < 4) && (iterations < maxIter)))
                                        {
                                            iterations++;
                                            cosT = Math.Cos(theta * iterations);
                                            sinT = Math.Sin(theta * iterations);
                                            yt = xc * xc - yc * yc + ciTemp * cosT - zi * sinT;  // calculate z = z^2 + c
                                            yc = 2 * xc * yc + ciTemp * sinT + zi * cosT;
                                            xc = yt;
                                        }

                                        N = iterations; // N is iteration count

                                    }//smooth or not


                                }//gitchFlag

                                // When maxPastRef is nonzero, a pixel that ran past that many
                                // iterations is also sent for a new reference, even if no glitch
                                // was detected.
                                if (maxPastRef != 0 && iterations > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + c, cRef + c1x] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch)
                                    {
                                        N = maxIter;
                                    }
                                }

                                // When res is greater than 1, reduceResolution handles writing one
                                // computed value to the image for the pixel at that coarser step.
                                if (flagGlitch2 && !flagDebugGlitch)
                                {
                                    // A glitched pixel is left uncomputed for a later pass.
                                }
                                else if (res == 1)
                                {
                                    imageDataTemp[rRef - 1 + c, cRef - 1 + c1x] = N;
                                }
                                else
                                {
                                    reduceResolution(ref imageDataTemp, rRef + c, cRef + c1x, N, res);
                                }

                            }//flagNot

                        }//skip refresh stuff
                    }//skip reference point

                    c1x = c1x + res;

                }//for c1x

                }); //opt
                // The status bar is updated on the calling thread after each batch. For example,
                // after batch 2 of 4 it shows 50%.
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (variable + 1) * 1.0 / outerLoopNum, procCnt, stuffAdd);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (variable + 1) * 1.0 / outerLoopNum, procCnt, numPointsMP, stuffAdd);
                }

            }//for variable //outerloopnum

            // The completed copies replace the caller's arrays only after all batches finish.
            // flagGlitch is true when at least one pixel was flagged.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }


        }


        
    }
}
