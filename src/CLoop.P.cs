using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;

namespace FraqcelLib
{
    public partial class CLoop
    {
        //
        // Do double
        // Call method
        //
        public static void pDbl(ref double[,] imageData, bool flagSmooth,
            int flagDllOption, double zr, double zi, double scaleTerm, int res, int maxIter,
            int refreshType, int prevMaxIter, int r1, int c1, int navSize, int rSize, int cSize)
            
        {

            // One pixel step spans res base steps, since only every res-th row and column is
            // computed.
            double pixelStep = scaleTerm * res;
            int outLoop;
            int inLoop;
            int outerLoopNum;
            int loopEnd;
            double[,] imageDataTemp;

            // maxDegreeOfParallelism for DLL
            int parQuant = Environment.ProcessorCount;
            int pq;
            string lm = "";
            // flagDllOption is the number of logical processors to leave free; it only applies
            // when at least one remains, otherwise -1 lets the scheduler use all cores.
            if (flagDllOption > -1 && parQuant - flagDllOption > 0)
            {
                pq = parQuant - flagDllOption;
                lm = string.Format("      Degree of parallelism limited to {0}.", pq);
            }
            else
            {
                pq = -1;
            }
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = pq;

            // Attaches to the running Excel instance so progress can be written to its status bar.
            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", parQuant, lm);

            // Result of {(rSize - 1) / res + 1} is an integer
            outerLoopNum = getOuterLoopNum((rSize - 1) / res + 1);
            // Rows are split into outerLoopNum batches: nb rows each, with the first nr batches
            // taking one extra. For 10 rows and 4 batches, nb is 2 and nr is 2, giving batch sizes
            // 3, 3, 2, 2.
            int nb = ((rSize - 1) / res + 1) / outerLoopNum;
            int nr = ((rSize - 1) / res + 1) % outerLoopNum;

            // Work goes into a copy, and imageData is only overwritten after every batch has
            // finished.
            imageDataTemp = (double[,])imageData.Clone();

            for (outLoop = 0; outLoop < outerLoopNum; outLoop++)
            {
                if (outLoop < nr)
                {
                    loopEnd = nb + 1;
                }
                else
                {
                    loopEnd = nb;
                }
                // First row of this batch: the full batches before it plus one extra row for each
                // earlier batch that got one. For batch 2 in the 10/4 split, that is 2*2 + 2 = 6.
                inLoop = outLoop * nb + Math.Min(outLoop, nr);

                Parallel.For(inLoop, inLoop + loopEnd, options, ri =>
                {
                    // Sheet rows and columns start at 2 and the array is indexed from 0, hence the
                    // offset of 1 when writing.
                    int c = res * ri + 2;
                    double ziTemp = zi - pixelStep * ri;
                    // Starts one step left of the first column because the loop increments before
                    // use.
                    double zrTemp = zr - pixelStep;
                    int maxIterInside = maxIter;
                    int notEscaped;
                    double smInter;
                    double zr2;
                    double zi2;
                    double zrPrev;
                    double ziPrev;
                    double ziInterPlus;
                    bool flagNoCalc;
                    bool flagQuickPan;

                    for (int cl = 2; cl <= cSize + 1; cl += res)
                    {
                        flagNoCalc = false;
                        zrTemp += pixelStep;

                        // refreshType below 1 recalculates every pixel. Type 2 only redoes pixels
                        // that reached the previous iteration cap, so raising maxIter refines just
                        // the interior.
                        if ((refreshType < 1) || (refreshType == 2 && (int)imageDataTemp[c - 1, cl - 1] == prevMaxIter))
                        {
                            if (refreshType == -1)
                            {
                                // In quick-pan mode, pixels that quickPan reports as already
                                // available from the previous view are skipped.
                                flagQuickPan = quickPan(r1, c1, c, cl, navSize);
                                if (flagQuickPan) { flagNoCalc = true; }
                            }
                                
                            if (!flagNoCalc)
                            {
                                // The count starts at 1 because the starting value z = c already
                                // counts as the first iteration.
                                notEscaped = 1;

                                zr2 = zrTemp;
                                zi2 = ziTemp;

                                if (!flagSmooth)
                                {
                                    // Non-short-circuit & evaluates both tests; the result is the
                                    // same as with &&.
                                    while (((zr2 * zr2) + (zi2 * zi2) < 4) & (notEscaped < maxIterInside))
                                    {
                                        zrPrev = zr2;
                                        ziPrev = zi2;

                                        zr2 = (zrPrev * zrPrev) - (ziPrev * ziPrev) + zrTemp;
                                        // The absolute value of the imaginary part folds the
                                        // orbit, so this iteration differs from the plain z^2 + c.
                                        zi2 = 2 * zrPrev * Math.Abs(ziPrev) + ziTemp;

                                        notEscaped++;
                                    }
                                    smInter = notEscaped;
                                }
                                else
                                {
                                    // High bailout
                                    while ((zr2 * zr2) + (zi2 * zi2) < highBailout & (notEscaped < maxIterInside))
                                    {
                                        zrPrev = zr2;
                                        ziPrev = zi2;
            
                                        zr2 = (zrPrev * zrPrev) - (ziPrev * ziPrev) + zrTemp;
                                        zi2 = 2 * zrPrev * Math.Abs(ziPrev) + ziTemp;

                                        notEscaped++;
                                    }

                                    // Smooth inter calc
                                    if (notEscaped < maxIterInside)
                                    {
                                        // Continuous escape estimate: log2(log2|z|), using log|z|
                                        // = log(|z|^2)/2. A large bailout keeps this correction
                                        // close to its limit.
                                        ziInterPlus = Math.Log(Math.Log(zr2 * zr2 + zi2 * zi2) / 2 / Math.Log(2)) / Math.Log(2);
                                        smInter = (notEscaped + 1) - ziInterPlus;
                                        // Rounded to three decimals before storage.
                                        smInter = Math.Round(smInter, 3);
                                    }
                                    else
                                    {
                                        // Points that never escape keep the integer cap, which
                                        // refresh type 2 compares against prevMaxIter.
                                        smInter = notEscaped;
                                    }
                                }

                                if (res == 1)
                                {
                                    imageDataTemp[c - 1, cl - 1] = smInter;
                                }
                                else
                                {
                                    // For res > 1, reduceResolution writes the value into the
                                    // block of cells this sample represents.
                                    reduceResolution(ref imageDataTemp, c, cl, smInter, res);
                                }
                            }
                        }
                    }
                });

                // Progress advances only once per finished batch, which is why rows are processed
                // in batches rather than in one parallel loop.
                excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (double)(outLoop + 1) / (double)outerLoopNum, parQuant, lm);
            }

            copyArray(ref imageData, imageDataTemp);
        }

        //
        // Do perturbation
        // Call method
        //
        public static void pPert(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch,
            bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter,
            int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2,
            int rRef, int cRef, int numPointsMP, double[,] xMP, double[,] yMP, double[,] glitchDetect,
            double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag)
        {
            double pixelStepP = scaleTerm * res;
            int outLoop;
            int inLoop;
            int outerLoopNum;
            int loopEnd;
            double ciTemp;
            double crTemp;
            // Escape radius squared; smoothing needs the larger highBailout for an accurate
            // fractional count.
            int bailout = 4;
            int cntFlagGlitch;
            // maxDegreeOfParallelism for DLL
            int parQuant = Environment.ProcessorCount;
            int pq;
            string lm = "";
            if (flagDllOption > -1 && parQuant - flagDllOption > 0)
            {
                pq = parQuant - flagDllOption;
                lm = string.Format("      Degree of parallelism limited to {0}.", pq);
            }
            else
            {
                pq = -1;
            }
            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = pq;
            double[,] imageDataTemp;
            int[,] glitchFlagTemp;


            // Absolute coordinate of the first pixel, used when the iteration switches from
            // perturbation to direct calculation.
            crTemp = x0 + scaleTerm * cc1;
            ciTemp = y0 - scaleTerm * rr1;

            if (flagSmooth) { bailout = highBailout; }

            imageDataTemp = (double[,])imageData.Clone();
            glitchFlagTemp = (int[,])glitchFlag.Clone();
            // Reset before the pass and set at the end only if at least one pixel was flagged.
            flagGlitch = false;
            cntFlagGlitch = 0;

            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // With more than one reference point the pass is a correction run, and only pixels
            // flagged in prevGlitchFlag are recalculated.
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", parQuant, lm);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", parQuant, numPointsMP, lm);
            }


            // Result of {(rr2 - rr1) / res + 1} is an integer
            outerLoopNum = getOuterLoopNum((rr2 - rr1) / res + 1);
            int nb = ((rr2 - rr1) / res + 1) / outerLoopNum;
            int nr = ((rr2 - rr1) / res + 1) % outerLoopNum;


            for (outLoop = 0; outLoop < outerLoopNum; outLoop++)
            {
                if (outLoop < nr)
                {
                    loopEnd = nb + 1;
                }
                else
                {
                    loopEnd = nb;
                }
                inLoop = outLoop * nb + Math.Min(outLoop, nr);

                Parallel.For(inLoop, inLoop + loopEnd, options, ri =>
                {
                    int r = res * ri + rr1;
                    double ziIter = ciTemp - pixelStepP * ri;
                    double zrIter = crTemp - pixelStepP;
                    int maxIterInside = maxIter;
                    double zrEnd;
                    double ziEnd;
                    double drPc = 0;
                    double diPc = 0;
                    double dr0Add;
                    double di0Add;
                    double dr0;
                    double di0;
                    double dr0Next;
                    double zrPrev;
                    double ziPrev;
                    double ziInterPlus;
                    int notEscaped = 0;
                    double smInter = 0;
                    bool flagNoCalc;
                    bool flagQuickPan;

                    for (int cl = cc1; cl <= cc2; cl += res)
                    {
                        flagNoCalc = false;
                        zrIter += pixelStepP;

                        // The pixel at offset 0,0 is the reference point itself and is skipped.
                        if (cl != 0 || r != 0)
                        {
                            // Pan
                            if ((refreshType < 1) || (refreshType == 2 && (int)imageDataTemp[rRef - 1 + r, cRef - 1 + cl] == prevMaxIter) || (refreshType == 2 && numPointsMP > 1))
                            {
                                if (refreshType == -1 && numPointsMP == 1)
                                {
                                    flagQuickPan = quickPan(dr, dc, rRef + r, cRef + cl, navSize);
                                    if (flagQuickPan) { flagNoCalc = true; }
                                }

                                if (numPointsMP > 1)
                                {                                  
                                    if (prevGlitchFlag[rRef + r, cRef + cl] == 0)
                                    {
                                            flagNoCalc = true;
                                    }
                                }


                                if (!flagNoCalc)
                                {
                                    // Offset from the reference point
                                    dr0Add = cl * scaleTerm;
                                    di0Add = -r * scaleTerm;

                                    dr0 = dr0Add;
                                    di0 = di0Add;

                                    #region TOO06oscle02
                                    // Perturbation iteration with glitch detection

                                    for (int i = 1; i <= iteration; i++)
                                    {
                                        notEscaped = i;

                                        // The reference orbit is read from index 1 up to the
                                        // iteration limit; xMP and yMP need at least that many
                                        // rows.
                                        zrEnd = xMP[i, 1];
                                        ziEnd = yMP[i, 1];

                                        drPc = dr0 + zrEnd;
                                        diPc = di0 + ziEnd;

                                        // When the full value comes too close to glitchDetect, the
                                        // perturbed result is unreliable. The pixel is flagged for
                                        // a later reference point and left uncomputed; in debug
                                        // mode it is painted maxIter instead.
                                        if ((drPc * drPc + diPc * diPc) < glitchDetect[i, 1])
                                        {
                                            glitchFlagTemp[rRef + r, cRef + cl] = 1;
                                            // The counter is shared by all parallel rows, so it
                                            // must be incremented atomically.
                                            Interlocked.Increment(ref cntFlagGlitch);
                                            if (flagDebugGlitch == true)
                                            {
                                                smInter = maxIter;
                                                
                                            }

                                            flagNoCalc = true;
                                            break;
                                        }

                                        if ((drPc * drPc + diPc * diPc) > bailout)
                                        {
                                            break;
                                        }

                                        dr0Next = 2 * (zrEnd * dr0 - ziEnd * di0) + dr0 * dr0 - di0 * di0 + dr0Add;
                                        // Opposite signs mean the absolute value of zi+di can't be
                                        // split term by term. The branch picks the expansion that
                                        // fits which magnitude is larger.
                                        if (Math.Sign(ziEnd) + Math.Sign(di0) == 0)
                                        {
                                            if (Math.Abs(ziEnd) > Math.Abs(di0))
                                            {
                                                di0 = 2 * (-zrEnd * Math.Abs(di0) + dr0 * Math.Abs(ziEnd + di0)) + di0Add;
                                            }
                                            else
                                            {
                                                di0 = 2 * (zrEnd * (Math.Abs(ziEnd + di0) - Math.Abs(ziEnd)) + dr0 * Math.Abs(ziEnd + di0)) + di0Add;
                                            }
                                        }
                                        else
                                        {
                                            di0 = 2 * (zrEnd * Math.Abs(di0) + dr0 * Math.Abs(ziEnd + di0)) + di0Add;
                                        }
                                        // Assigned only after di0 is updated, because the di0
                                        // formulas still need the old dr0.
                                        dr0 = dr0Next;


                                        // Once the delta grows past divThreshold, perturbation
                                        // stops and iteration continues directly from the full
                                        // value drPc, diPc.
                                        if ((dr0 * dr0 + di0 * di0) > divThreshold)
                                        {
                                            break;
                                        }

                                    }
                                    #endregion

                                    // Direct iteration resumes from the last full value and
                                    // iteration count, so escape and smoothing match the
                                    // double-precision path.
                                    if (flagNoCalc == false)
                                    {
                                        #region non-perturbation calc
                                        if (!flagSmooth)
                                        {
                                            while (((drPc * drPc) + (diPc * diPc) < 4) & (notEscaped < maxIterInside))
                                            {
                                                zrPrev = drPc;
                                                ziPrev = diPc;

                                                // Mandelbrot function
                                                drPc = (zrPrev * zrPrev) - (ziPrev * ziPrev) + zrIter;
                                                diPc = 2 * zrPrev * Math.Abs(ziPrev) + ziIter;

                                                notEscaped++;
                                            };
                                            smInter = notEscaped;
                                        }
                                        else
                                        {
                                            // High bailout
                                            while ((drPc * drPc) + (diPc * diPc) < bailout & (notEscaped < maxIterInside))
                                            {
                                                zrPrev = drPc;
                                                ziPrev = diPc;

                                                // Mandelbrot function
                                                drPc = (zrPrev * zrPrev) - (ziPrev * ziPrev) + zrIter;
                                                diPc = 2 * zrPrev * Math.Abs(ziPrev) + ziIter;

                                                notEscaped++;
                                            }

                                            if (notEscaped < maxIterInside)
                                            {
                                                // Smooth interations
                                                ziInterPlus = Math.Log(Math.Log(drPc * drPc + diPc * diPc) / 2 / Math.Log(2)) / Math.Log(2);
                                                smInter = (notEscaped + 1) - ziInterPlus;
                                                smInter = Math.Round(smInter, 3);
                                            }
                                            else
                                            {
                                                smInter = notEscaped;
                                            }

                                        }
                                        #endregion
                                    }

                                    // Pixels that would need more iterations than maxPastRef are
                                    // also flagged for recalculation.
                                    if ((maxPastRef != 0) && (notEscaped> maxPastRef))
                                    {
                                        glitchFlagTemp[rRef + r, cRef + cl] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch == true)
                                        {
                                            smInter = maxIter;
                                        }
                                    }

                                    if (flagNoCalc && !flagDebugGlitch)
                                    {
                                        // A glitched pixel is left uncomputed for a later pass.
                                    }
                                    else if (res == 1)
                                    {
                                        // Array indices are offset by rRef and cRef, and by 1 for
                                        // zero-based storage.
                                        imageDataTemp[rRef - 1 + r, cRef - 1 + cl] = smInter;
                                    }
                                    else
                                    {
                                        reduceResolution(ref imageDataTemp, rRef + r, cRef + cl, smInter, res);
                                    }
                                }                                
                            }
                        }
                    }
                    
                });
                
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (double)(outLoop + 1) / (double)outerLoopNum, parQuant, lm);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (double)(outLoop + 1) / (double)outerLoopNum, parQuant, numPointsMP, lm);
                }
            }

            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);

            // cntFlagGlitch is read only after all Parallel.For calls have returned.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }
        }
    }
}
