using Microsoft.Office.Interop.Excel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace FraqcelLib
{
    public partial class CLoop
    {
        #region Mandelbrot iteration loop

        /// <summary>
        /// Perturbation pass for the burning-ship style variant: each point's offset from the
        /// reference orbit (xMP, yMP) is iterated until it either meets the glitch test, escapes,
        /// or grows past divThreshold, after which plain iteration continues from the full value.
        /// Results are written to clones and copied back only at the end, so imageData and
        /// glitchFlag stay unchanged until every row has finished.
        /// </summary>
        public static void cPert(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag)
        {
            // With res > 1 only every res-th cell is computed, and reduceResolution fills in the
            // block around it. The step in c is therefore scaleTerm * res.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows. For example, rr1 = -10, rr2 = 10 and res = 2 give 11 rows.
            int cd = (rr2 - rr1) / res + 1;
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            // The smooth colouring function requires a very large bailout value.
            int bailout = 4;
            // highBailout does not fit in an int if it is larger than int.MaxValue, so its value
            // has to stay in that range.
            if (flagSmooth == true) { bailout = highBailout; }

            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            flagGlitch = false;
            int cntFlagGlitch = 0;

            // Set maximum degree of parallelism for DLL.
            int maxThreads = -1;
            int cores = Environment.ProcessorCount;
            string userLimitText = "";
            // flagDllOption gives the number of cores to leave free. A value of -1 or more than
            // the core count leaves parallelism unlimited (-1).
            if (flagDllOption > -1 && cores - flagDllOption > 0)
            {
                maxThreads = cores - flagDllOption;
                userLimitText = string.Format("      Degree of parallelism limited to {0}.", maxThreads);
            }
            var options = new ParallelOptions() { MaxDegreeOfParallelism = maxThreads };

            // Attaches to the Excel instance that is already running, so that progress can be
            // shown in its status bar.
            excelApp = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", cores, userLimitText);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", cores, numPointsMP, userLimitText);
            }

            // Calculate total loop count and optimize loop structure for better parallel performance.
            int outerLoopNum;
            outerLoopNum = getOuterLoopNum(cd);

            // The rows are split into outerLoopNum blocks whose sizes differ by at most one. For
            // example, cd = 10 with 3 blocks gives 4, 3 and 3, and d4 is the running end index of
            // each block.
            int d1 = cd / outerLoopNum;
            int d2 = cd % outerLoopNum;

            int d3, d4 = 0;

            for (int i = 0; i < outerLoopNum; i++)
            {
                if (i < d2) { d3 = d1 + 1; }
                else { d3 = d1; }
                d4 += d3;

                // Mandelbrot zoom loop - parallelized for performance.
                Parallel.For(d4 - d3, d4, options, ri =>
                {

                    // Mandelbrot detect looping parameters.
                    int rc = res * ri + rr1;
                    double ci = ziP - pixelStepP * ri;
                    // cr starts one step to the left because it is advanced before each column is
                    // used.
                    double cr = zrP - pixelStepP;
                    double ox, oy, qx, qy;
                    double delZr = 0, delZi = 0, delX, delY;
                    int j = 0;
                    double cp = 0;
                    bool flagContinue, flagGlitchLoop;
                    double cl_s;

                    for (int cc = cc1; cc <= cc2; cc += res)
                    {
                        flagContinue = false;
                        cr += pixelStepP;

                        // The cell at the reference point itself (offset 0, 0) is left unchanged.
                        if (cc == 0 && rc == 0) { }

                        // Skip point not recalculated for this refresh type.
                        else if (refreshType >= 1 &&
                            !(refreshType == 2 && (int)imageDataTemp[rRef - 1 + rc, cRef - 1 + cc] == prevMaxIter) &&
                            !(refreshType == 2 && numPointsMP > 1)) { }
                        else
                        {
                            // Skip point already calculated during self-refreshing.
                            if (refreshType == 2 && numPointsMP > 1)
                            {
                                // During correction passes only points flagged as glitched in the
                                // previous pass are recalculated. Unflagged points keep their
                                // values.
                                if (prevGlitchFlag[rRef + rc, cRef + cc] == 0) { flagContinue = true; }
                            }

                            else
                            {
                                // Skip already-calculated points on the pan navigation box.
                                if (refreshType == -1 && numPointsMP == 1)
                                {
                                    flagContinue = quickPan(dr, dc, rRef + rc, cRef + cc, navSize);
                                }

                                // Skip point already corrected during stage 1.
                                if (numPointsMP > 1)
                                {
                                    if (prevGlitchFlag[rRef + rc, cRef + cc] == 0) { flagContinue = true; }
                                }
                            }

                            if (flagContinue == false)
                            {
                                // Calculate Mandelbrot glitch detection.
                                qx = cc * scaleTerm;
                                // Row index grows downwards while the imaginary axis grows
                                // upwards, hence the negation. The same applies to ci.
                                qy = -rc * scaleTerm;

                                // Use perturbation to recalculate Mandelbrot iteration when needed.
                                ox = qx;
                                oy = qy;
                                flagGlitchLoop = false;

                                for (int k = 1; k <= iteration; k++)
                                {
                                    j = k;
                                    delX = xMP[k, 1];
                                    delY = yMP[k, 1];
                                    delZr = ox + delX;
                                    delZi = oy + delY;

                                    // A point whose full value comes closer to zero than
                                    // glitchDetect[k, 1] is flagged for a later pass and not
                                    // iterated further here. Unless debug display is on, it is
                                    // left uncomputed.
                                    if (delZr * delZr + delZi * delZi < glitchDetect[k, 1])
                                    {
                                        glitchFlagTemp[rRef + rc, cRef + cc] = 1;
                                        // Many threads increment this counter at once, so it has
                                        // to be updated atomically.
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch == true)
                                        {
                                            cp = maxIter;
                                        }
                                        flagGlitchLoop = true;
                                        break;
                                    }

                                    if (delZr * delZr + delZi * delZi > bailout) { break; }

                                    // Real part of the next offset before the abs() of the
                                    // burning-ship step is applied. The three branches below pick
                                    // |X + x| - |X| from the signs of the reference term and the
                                    // offset term, so that small offsets keep their precision.
                                    double twox = 2.0F * (delX * ox - delY * oy) + ox * ox - oy * oy;
                                    // The sign sum is nonzero when the two terms share a sign or
                                    // either is zero, and in that case both sit on the same side
                                    // of the fold.
                                    if (Math.Sign(twox) + Math.Sign(delX * delX - delY * delY) != 0)
                                    {
                                        cl_s = Math.Abs(twox) + qx;
                                    }
                                    else if (Math.Abs(delX * delX - delY * delY) > Math.Abs(twox))
                                    {
                                        cl_s = -Math.Abs(twox) + qx;
                                    }
                                    else
                                    {
                                        // The two terms have opposite signs and the offset term is
                                        // not larger, so the fold difference has to be computed
                                        // directly.
                                        cl_s = Math.Abs(twox + delX * delX - delY * delY) - Math.Abs(delX * delX - delY * delY) + qx;
                                    }
                                    // oy is updated before ox is overwritten, because this line
                                    // still needs the old ox.
                                    oy = 2.0F * (delX * oy + delY * ox + ox * oy) + qy;
                                    ox = cl_s;
                                    // The offset has grown too large for perturbation to help, so
                                    // the plain loop below carries on from delZr and delZi.
                                    if (ox * ox + oy * oy > divThreshold) { break; }
                                }
                                
                                if (flagGlitchLoop == false)
                                {
                                    // Mandelbrot iteration loop.
                                    if (flagSmooth == true)
                                    {
                                        // j picks up from the last perturbation step, so both
                                        // counts add up to one total iteration count.
                                        while (delZr * delZr + delZi * delZi < bailout && j < maxIter)
                                        {
                                            // The real part takes the abs() of the burning-ship
                                            // form, while the imaginary part is left unsigned.
                                            double temp = Math.Abs(delZr * delZr - delZi * delZi) + cr;
                                            delZi = 2 * delZr * delZi + ci;
                                            delZr = temp;
                                            j++;
                                        }
                                        if (j < maxIter)
                                        {
                                            double log_zn = Math.Log(delZr * delZr + delZi * delZi) / 2.0F;
                                            // Smooth colouring: nu is log2(log2|z|). With a large
                                            // bailout this gives a fractional count that rises
                                            // continuously between integer j values.
                                            double nu = Math.Log(log_zn / Math.Log(2.0F)) / Math.Log(2.0F);
                                            cp = j + 1 - nu;
                                            cp = Math.Round(cp, 3);
                                        }
                                        else
                                        {
                                            cp = j;
                                        }
                                    }
                                    else
                                    {
                                        while (delZr * delZr + delZi * delZi < bailout && j < maxIter)
                                        {
                                            double temp = Math.Abs(delZr * delZr - delZi * delZi) + cr;
                                            delZi = 2 * delZr * delZi + ci;
                                            delZr = temp;
                                            j++;
                                        }
                                        cp = j;
                                    }
                                }

                                // If maximum past Mandelbrot iteration exceeded, flag potential glitch.
                                if (maxPastRef != 0 && j > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + rc, cRef + cc] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch == true)
                                    {
                                        cp = maxIter;
                                    }
                                }

                                if (flagGlitchLoop && !flagDebugGlitch)
                                {
                                    // A glitched pixel is left uncomputed for a later pass.
                                }
                                else if (res == 1)
                                {
                                    // The image and glitch arrays are offset by one between them:
                                    // the image uses rRef - 1 + rc, while the flag array uses rRef
                                    // + rc.
                                    imageDataTemp[rRef - 1 + rc, cRef - 1 + cc] = cp;
                                }
                                else
                                {
                                    // Data passed by reference - thread safe.
                                    reduceResolution(ref imageDataTemp, rRef + rc, cRef + cc, cp, res);
                                }
                            }
                        }
                    }
                });
                // Progress is reported once per outer block rather than per row, which keeps calls
                // to the host UI down. Each block is a full Parallel.For that blocks until all of
                // its rows are done.
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", 1.0 * (i + 1) / outerLoopNum, cores, userLimitText);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", 1.0 * (i + 1) / outerLoopNum, cores, numPointsMP, userLimitText);
                }
            }
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            if (cntFlagGlitch > 0) { flagGlitch = true; }

        }

        /// <summary>
        /// Direct iteration for the rotated variant. At step j the constant c is rotated by theta *
        /// j, where theta is 2π / eqnParameter, so the rotation repeats every eqnParameter steps.
        /// Rows and columns start at 2 on the sheet.
        /// </summary>
        public static void rDbl(ref double[,] imageData, double eqnParameter, bool flagSmooth, int flagDllOption, double zr, double zi, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int r1, int c1, int navSize, int rSize, int cSize)
        {
            double pixelStep = scaleTerm * res;
            int outerLoopNum;
            int total = (rSize - 1) / res + 1;
            double[,] imageDataTemp = imageData.Clone() as double[,];
            // An eqnParameter of 0 makes theta infinite, and every cos/sin call then returns NaN.
            double theta = 2 * Math.PI / eqnParameter;

            // Set maximum degree of parallelism for DLL.
            int maxThreads = -1;
            int cores = Environment.ProcessorCount;
            string userLimitText = "";
            if (flagDllOption > -1 && cores - flagDllOption > 0)
            {
                maxThreads = cores - flagDllOption;
                userLimitText = string.Format("      Degree of parallelism limited to {0}.", maxThreads);
            }
            var options = new ParallelOptions() { MaxDegreeOfParallelism = maxThreads };

            excelApp = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", cores, userLimitText);

            // Calculate total loop count and optimize loop structure for better parallel performance.
            outerLoopNum = getOuterLoopNum(total);

            int d1, d2, d3, d4;

            d1 = total / outerLoopNum;
            d2 = total % outerLoopNum;

            d4 = 0;

            for (int i = 0; i < outerLoopNum; i++)
            {
                if (i < d2) { d3 = d1 + 1; }
                else { d3 = d1; }
                d4 += d3;

                // R loop - parallelized for performance.
                Parallel.For(d4 - d3, d4, options, ri =>
                {

                    int rc = res * ri + 2;
                    double ci = zi - pixelStep * ri;
                    double cr = zr - pixelStep;
                    double zrt, zit;
                    int j;
                    double cp;
                    bool flagContinue;
                    double l_c, m_s, sl_s;

                    for (int cc = 2; cc <= cSize + 1; cc += res)
                    {
                        flagContinue = false;
                        cr += pixelStep;
                        // Under refreshType 1 or above, only points that sat at the previous
                        // maximum iteration are recalculated.
                        if (refreshType >= 1 && !(refreshType == 2 && (int)imageDataTemp[rc - 1, cc - 1] == prevMaxIter)) { }

                        else
                        {
                            if (refreshType == -1)
                            {
                                // Skip already-calculated points on the pan navigation box.
                                flagContinue = quickPan(r1, c1, rc, cc, navSize);
                            }

                            if (flagContinue == false)
                            {
                                // The first step is z1 = rot(theta)·c, so counting starts at j =
                                // 1.
                                j = 1;
                                double l_temp;
                                l_c = Math.Cos(theta);
                                m_s = Math.Sin(theta);
                                zrt = cr * l_c - ci * m_s;
                                zit = cr * m_s + ci * l_c;
                                if (flagSmooth == true)
                                {
                                    while (zrt * zrt + zit * zit < highBailout && j < maxIter)
                                    {
                                        j++;
                                        l_c = Math.Cos(theta * j);
                                        m_s = Math.Sin(theta * j);
                                        l_temp = zrt * zrt - zit * zit + cr * l_c - ci * m_s;
                                        zit = 2 * zrt * zit + cr * m_s + ci * l_c;
                                        zrt = l_temp;
                                    }
                                    if (j < maxIter)
                                    {
                                        double log_zn = Math.Log(zrt * zrt + zit * zit) / 2.0F;
                                        double nu = Math.Log(log_zn / Math.Log(2.0F)) / Math.Log(2.0F);
                                        cp = j + 1 - nu;
                                        cp = Math.Round(cp, 3);
                                    }
                                    else
                                    {
                                        cp = j;
                                    }
                                }
                                else
                                {
                                    // The non-smooth path uses a fixed bailout of 4, which means
                                    // |z| > 2.
                                    while (zrt * zrt + zit * zit < 2 * 2 && j < maxIter)
                                    {
                                        j++;
                                        l_c = Math.Cos(theta * j);
                                        m_s = Math.Sin(theta * j);
                                        sl_s = zrt * zrt - zit * zit + cr * l_c - ci * m_s;
                                        zit = 2 * zrt * zit + cr * m_s + ci * l_c;
                                        zrt = sl_s;
                                    }
                                    cp = j;
                                }
                                if (res == 1)
                                {
                                    imageDataTemp[rc - 1, cc - 1] = cp;
                                }
                                else
                                {
                                    // Data passed by reference - thread safe.
                                    reduceResolution(ref imageDataTemp, rc, cc, cp, res);
                                }
                            }
                        }
                    }
                });
                excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", 1.0 * (i + 1) / outerLoopNum, cores, userLimitText);
            }
            copyArray(ref imageData, imageDataTemp);
        }

        /// <summary>
        /// Perturbation version of the rotated variant. The indexing, skip rules and glitch
        /// flagging match cPert, but each step adds the rotated pixel offset instead of folding the
        /// result.
        /// </summary>
        public static void rPert(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, double eqnParameter, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag)
        {
            double pixelStepP = scaleTerm * res;
            int cd = (rr2 - rr1) / res + 1;
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            // The smooth colouring function requires a very large bailout value.
            int bailout = 4;
            if (flagSmooth == true) { bailout = highBailout; }
            double theta = 2 * Math.PI / eqnParameter;

            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            flagGlitch = false;
            int cntFlagGlitch = 0;

            // Set maximum degree of parallelism for DLL.
            int maxThreads = -1;
            int cores = Environment.ProcessorCount;
            string userLimitText = "";
            if (flagDllOption > -1 && cores - flagDllOption > 0)
            {
                maxThreads = cores - flagDllOption;
                userLimitText = string.Format("      Degree of parallelism limited to {0}.", maxThreads);
            }
            var options = new ParallelOptions() { MaxDegreeOfParallelism = maxThreads };

            excelApp = (Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
            {
                excelApp.StatusBar = string.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", cores, userLimitText);
            }
            else
            {
                excelApp.StatusBar = string.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", cores, numPointsMP, userLimitText);
            }

            // Calculate total loop count and optimize loop structure for better parallel performance.
            int outerLoopNum;
            outerLoopNum = getOuterLoopNum(cd);

            int d1 = cd / outerLoopNum;
            int d2 = cd % outerLoopNum;

            int d3, d4 = 0;

            for (int i = 0; i < outerLoopNum; i++)
            {
                if (i < d2) { d3 = d1 + 1; }
                else { d3 = d1; }
                d4 += d3;

                // R loop - parallelized for performance.
                Parallel.For(d4 - d3, d4, options, ri =>
                {

                    // Perturbation looping parameters.
                    int rc = res * ri + rr1;
                    double ci = ziP - pixelStepP * ri;
                    double cr = zrP - pixelStepP;
                    double ox, oy;
                    double qx, qy;
                    double delZr = 0, delZi = 0, delX, delY, temp;
                    int j = 0;
                    double cp = 0;
                    bool flagContinue, flagGlitchLoop;
                    double cl, cm, l_c, m_s, sl_s;

                    for (int cc = cc1; cc <= cc2; cc += res)
                    {
                        flagContinue = false;
                        cr += pixelStepP;

                        if (cc == 0 && rc == 0) { }

                        // Skip point not recalculated for this refresh type.
                        else if (refreshType >= 1 &&
                            !(refreshType == 2 && (int)imageDataTemp[rRef - 1 + rc, cRef - 1 + cc] == prevMaxIter) &&
                            !(refreshType == 2 && numPointsMP > 1)) { }
                        else
                        {
                            // Skip point already calculated during self-refreshing.
                            if (refreshType == 2 && numPointsMP > 1)
                            {
                                if (prevGlitchFlag[rRef + rc, cRef + cc] == 0) { flagContinue = true; }
                            }

                            else
                            {
                                // Skip already-calculated points on the pan navigation box.
                                if (refreshType == -1 && numPointsMP == 1)
                                {
                                    flagContinue = quickPan(dr, dc, rRef + rc, cRef + cc, navSize);
                                }

                                // Skip point already corrected during stage 1.
                                if (numPointsMP > 1)
                                {
                                    if (prevGlitchFlag[rRef + rc, cRef + cc] == 0) { flagContinue = true; }
                                }
                            }

                            if (flagContinue == false)
                            {
                                // Calculate Mandelbrot glitch detection.
                                cl = cc * scaleTerm;
                                cm = -rc * scaleTerm;

                                l_c = Math.Cos(theta);
                                m_s = Math.Sin(theta);

                                // The starting offset is the pixel offset from the reference
                                // point, rotated by theta, which matches the first step in rDbl.
                                qx = cl * l_c - cm * m_s;
                                qy = cl * m_s + cm * l_c;

                                // Use perturbation to recalculate Mandelbrot iteration when needed.
                                ox = qx;
                                oy = qy;
                                flagGlitchLoop = false;

                                for (int k = 1; k <= iteration; k++)
                                {
                                    j = k;
                                    delX = xMP[k, 1];
                                    delY = yMP[k, 1];
                                    delZr = ox + delX;
                                    delZi = oy + delY;

                                    if (delZr * delZr + delZi * delZi < glitchDetect[k, 1] )
                                    {
                                        glitchFlagTemp[rRef + rc, cRef + cc] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch == true)
                                        {
                                            cp = maxIter;
                                        }
                                        flagGlitchLoop = true;
                                        break;
                                    }

                                    if (delZr * delZr + delZi * delZi > bailout) { break; }

                                    // The offset added at step k + 1 is rotated by theta * (k +
                                    // 1), to stay in step with the reference orbit.
                                    l_c = Math.Cos(theta * (k + 1));
                                    m_s = Math.Sin(theta * (k + 1));

                                    double twox = 2.0F * (delX * ox - delY * oy) + ox * ox - oy * oy + cl * l_c - cm * m_s;
                                    oy = 2.0F * (delX * oy + delY * ox + ox * oy) + cl * m_s + cm * l_c;
                                    // ox is assigned only after oy has been computed from the old
                                    // ox.
                                    ox = twox;
                                    if (ox * ox + oy * oy > divThreshold) { break; }
                                }
                                
                                if (flagGlitchLoop == false)
                                {
                                    // Mandelbrot iteration loop.
                                    if (flagSmooth == true)
                                    {
                                        // Smooth mode uses highBailout here directly, while the
                                        // perturbation loop above uses the int bailout.
                                        while (delZr * delZr + delZi * delZi < highBailout && j < maxIter)
                                        {
                                            j++;
                                            l_c = Math.Cos(theta * j);
                                            m_s = Math.Sin(theta * j);
                                            temp = delZr * delZr - delZi * delZi + cr * l_c - ci * m_s;
                                            delZi = 2 * delZr * delZi + cr * m_s + ci * l_c;
                                            delZr = temp;
                                        }
                                        if (j < maxIter)
                                        {
                                            double log_zn = Math.Log(delZr * delZr + delZi * delZi) / 2.0F;
                                            double nu = Math.Log(log_zn / Math.Log(2.0F)) / Math.Log(2.0F);
                                            cp = j + 1 - nu;
                                            cp = Math.Round(cp, 3);
                                        }
                                        else
                                        {
                                            cp = j;
                                        }
                                    }
                                    else
                                    {
                                        while (delZr * delZr + delZi * delZi < 2 * 2 && j < maxIter)
                                        {
                                            j++;
                                            l_c = Math.Cos(theta * j);
                                            m_s = Math.Sin(theta * j);
                                            sl_s = delZr * delZr - delZi * delZi + cr * l_c - ci * m_s;
                                            delZi = 2 * delZr * delZi + cr * m_s + ci * l_c;
                                            delZr = sl_s;
                                        }
                                        cp = j;
                                    }
                                }

                                // If maximum past Mandelbrot iteration exceeded, flag potential glitch.
                                if (maxPastRef != 0 && j > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + rc, cRef + cc] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch == true)
                                    {
                                        cp = maxIter;
                                    }
                                }

                                if (flagGlitchLoop && !flagDebugGlitch)
                                {
                                    // A glitched pixel is left uncomputed for a later pass.
                                }
                                else if (res == 1)
                                {
                                    imageDataTemp[rRef - 1 + rc, cRef - 1 + cc] = cp;
                                }
                                else
                                {
                                    // Data passed by reference - thread safe.
                                    reduceResolution(ref imageDataTemp, rRef + rc, cRef + cc, cp, res);
                                }
                            }
                        }
                    }
                });
                if (numPointsMP == 1)
                {
                    excelApp.StatusBar = string.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", 1.0 * (i + 1) / outerLoopNum, cores, userLimitText);
                }
                else
                {
                    excelApp.StatusBar = string.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", 1.0 * (i + 1) / outerLoopNum, cores, numPointsMP, userLimitText);
                }
            }
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            if (cntFlagGlitch > 0) { flagGlitch = true; }
        }

        #endregion
    }
}
