/*
 * Renders a block of pixels of an escape-time fractal by perturbation against a reference orbit
 * held in xMP and yMP, where the step into an odd index subtracts the pixel value c and the step
 * into an even index adds it. It first builds order 3 and order 5 series coefficients for a
 * pixel's offset from that orbit, tracking where each order overflows. It then checks both series
 * against exact perturbation at the four corners of the block to find how many reference steps
 * each series may skip. Rows are processed in chunks with Parallel.For, and a pixel starts from
 * the series value when that value is accepted. Each pixel iterates its delta against the
 * reference, then continues on its full value once perturbation stops. Values and glitch marks go
 * into cloned arrays, the Excel status bar is updated after each chunk, and the clones are copied
 * back to the caller's arrays at the end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace FraqcelLib {
    public partial class CLoop {
        //===================
        //      t-Series
        //===================
        public static void tSeries(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, bool flagSmooth, int 
        flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, 
        int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, 
        double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] 
        prevGlitchFlag, int prevGlitchInfo2) {
            
            // Distance in the plane between two computed pixels; with res above 1 only every
            // res-th row and column is computed, so the step is res times scaleTerm.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows. For example rr1 = -100, rr2 = 100 and res = 2 give 200 / 2
            // + 1 = 101 rows.
            int r = ((rr2 - rr1) / res) + 1;
            // Plane coordinates of the pixel at offset (rr1, cc1); the real part grows with the
            // column and the imaginary part falls as the row grows, so rows run downward.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;
            // skipSeriesFlag turns the series off for every pixel, so they all iterate from step
            // 1; seriesOverflow records that the last coefficient pass ended on an infinite value.
            bool skipSeriesFlag = false, seriesOverflow=false;
            // jLast is the last coefficient index reached; skipNumber is the reference step a
            // series start aims for, and it stays 0 while no series is used.
            int jLast=0, skipNumber = 0;
            // Every coefficient array has iteration entries indexed by reference step, and index 0
            // stays zero. As the evaluations below show, A1 and A2 multiply the real and imaginary
            // offsets, B holds the three second-order monomials, C four third-order, D five
            // fourth-order and E six fifth-order ones, with r and i feeding the real and imaginary
            // parts.
            double[] A1r = new double[iteration], A2r = new double[iteration], A1i = new double[iteration], A2i = new double[iteration];
            double[] B1r = new double[iteration], B2r = new double[iteration], B3r = new double[iteration], B1i = new double[iteration], B2i = new double[iteration], B3i = new double[iteration];
            double[] C1r = new double[iteration], C2r = new double[iteration], C3r = new double[iteration], C4r = new double[iteration], C1i = new double[iteration], C2i = new double[iteration], C3i = new double[iteration], C4i = new double[iteration];
            double[] D1r = new double[iteration], D2r = new double[iteration], D3r = new double[iteration], D4r = new double[iteration], D5r = new double[iteration];
            double[] D1i = new double[iteration], D2i = new double[iteration], D3i = new double[iteration], D4i = new double[iteration], D5i = new double[iteration];
            double[] E1r = new double[iteration], E2r = new double[iteration], E3r = new double[iteration], E4r = new double[iteration], E5r = new double[iteration], E6r = new double[iteration];
            double[] E1i = new double[iteration], E2i = new double[iteration], E3i = new double[iteration], E4i = new double[iteration], E5i = new double[iteration], E6i = new double[iteration];
            // order3Overflow and order5Complete steer the two coefficient passes; useOrder3
            // records which series the pixels evaluate.
            bool order3Overflow=false, useOrder3 = false, order5Complete=false;
            // j1 and j2 end as the last usable indices of the order 5 and order 3 coefficients, jA
            // and jB as the corner-tested step counts of those series, and order5End as the index
            // where the order 5 pass stopped.
            int j1=0, j2=0, jA=0, jB=0, order5End=0;
            // Squared escape radius 4, that is |z| above 2. With smoothing the larger highBailout
            // is used for every escape test, including the corner test and the series start check.
            int bailout = 4;
            if (flagSmooth) bailout = highBailout;

            // Create temporary work array
            double[,] imageDataTemp = (double[,])imageData.Clone();
            // The parallel loop writes only into these clones; imageData and glitchFlag are not
            // touched again until they are passed to copyArray at the end.
            int[,] glitchFlagTemp = (int[,])glitchFlag.Clone();

            // Cleared here and set again at the end only if some pixel was marked. The marks are
            // counted in cntFlagGlitch through Interlocked, so increments from concurrent rows are
            // not lost.
            flagGlitch = false;
            int cntFlagGlitch = 0;
            
            // DLL options, degree of parallelism
            double paritySign;
            // A value of -1 leaves the parallel loop with no limit on concurrency.
            int degreeOfParallelism = -1, coresTotal = Environment.ProcessorCount;
            string statusBarReport = "";
            // flagDllOption is the number of logical processors to hold back. For example 8
            // processors and flagDllOption 2 give a limit of 6; a negative value, or one of 8 or
            // more, keeps the limit off.
            if (flagDllOption > -1 && coresTotal - flagDllOption > 0) {
                degreeOfParallelism = coresTotal - flagDllOption;
                statusBarReport = string.Format("      Degree of parallelism limited to {0}.", degreeOfParallelism);
            }
            var options = new ParallelOptions();
            
            // Parallelization options
            options.MaxDegreeOfParallelism = degreeOfParallelism;

            // Set up interface to Excel
            excelApp = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // The status text tells a first pass with one reference point apart from a correction
            // pass, which also reports numPointsMP.
            if (numPointsMP == 1) 
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", coresTotal, statusBarReport);
            else excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", coresTotal, numPointsMP, statusBarReport);
            
            //-------------------------
            // Compute series info
            //-------------------------
            if (numPointsMP == 1) {
                // Fewer than 10 reference steps leave too little room for the series. In a
                // correction pass, prevGlitchInfo2 below 10 also turns it off.
                if (iteration < 10) skipSeriesFlag = true;
            } else if (iteration < 10 || prevGlitchInfo2 < 10) {
                skipSeriesFlag = true;
            }
            if (!skipSeriesFlag) {
                // Index 1 expands one step from the starting delta -Δc, with ref[n] meaning xMP[n,
                // 1] + i·yMP[n, 1]: 2·ref[1]·(-Δc) + Δc² + Δc = (1 - 2·ref[1])·Δc + Δc². A1r
                // through A2i split 1 - 2·ref[1] over the two offsets, and B1r = 1, B2r = -1, B3i
                // = 2 spell out Δc² = dr² - di² + 2i·dr·di.
                A1r[1] = -2 * xMP[1, 1] + 1;
                A2r[1] = 2 * yMP[1, 1];
                B1r[1] = 1;
                B2r[1] = -1;

                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B3i[1] = 2;

                // order5Complete stays true only if the order 5 pass reaches the end without overflow.
                // Otherwise an order 3 pass resumes where it stopped.
                order5Complete = true;
                // Each step derives the coefficients at j from those at j - 1 and ref[j],
                // following δ' = 2·ref·δ + δ² ± Δc term by term. The linear part gets the ± sign,
                // and each higher order adds the products of lower orders whose degrees sum to it.
                for (int j = 2; j <= iteration - 1; j++) {
                    // Records the index being worked on, so after a break jLast points at the
                    // index that overflowed.
                    jLast = j;
                    // order3Overflow is true while the order 1 to 3 terms of this step are unchecked. After
                    // a break it shows which group overflowed.
                    order3Overflow = true;

                    // An even j gives -1 and an odd j gives +1, so the step out of an even index
                    // subtracts Δc and the step out of an odd index adds it, the same rule the
                    // pixel loop uses.
                    if ((j + 1) % 2 == 1) {
                        paritySign = -1;
                    } else {
                        paritySign = 1;
                    }

                    // Linear term: 2·ref[j] times the previous A, plus the sign on the coefficient
                    // that matches the offset's own part. For example A1r = 1 and A1i = 0 at j -
                    // 1, xMP[j, 1] = 0.5 and an odd j give A1r = 2·0.5 + 1 = 2.
                    A1r[j] = 2 * (-A1i[j - 1] * yMP[j, 1] + A1r[j - 1] * xMP[j, 1]) + paritySign;
                    A2r[j] = 2 * (-A2i[j - 1] * yMP[j, 1] + A2r[j - 1] * xMP[j, 1]);
                    
                    // Second order is the square of the first-order term plus 2·ref[j] times the
                    // previous second-order term; B1 and B2 take the squares of the two offset
                    // parts and B3 takes their cross product.
                    B1r[j] = -A1i[j - 1]*A1i[j - 1] + A1r[j - 1]*A1r[j - 1] + 2 * (-B1i[j - 1] * yMP[j, 1] + B1r[j - 1] * xMP[j, 1]);
                    B2r[j] = -A2i[j - 1]*A2i[j - 1] + A2r[j - 1]*A2r[j - 1] + 2 * (-B2i[j - 1] * yMP[j, 1] + B2r[j - 1] * xMP[j, 1]);
                    B3r[j] = 2 * (-A1i[j - 1]*A2i[j - 1] + A1r[j - 1]*A2r[j - 1] - B3i[j - 1] * yMP[j, 1] + B3r[j - 1] * xMP[j, 1]);

                    // Third order is 2·A·B at j - 1 plus 2·ref[j]·C; C3 and C4 collect the mixed
                    // products that multiply dr²·di and dr·di².
                    C1r[j] = 2 * (-A1i[j - 1]*B1i[j - 1] + A1r[j - 1]*B1r[j - 1] - C1i[j - 1] * yMP[j, 1] + C1r[j - 1] * xMP[j, 1]);
                    C2r[j] = 2 * (-A2i[j - 1]*B2i[j - 1] + A2r[j - 1]*B2r[j - 1] - C2i[j - 1] * yMP[j, 1] + C2r[j - 1] * xMP[j, 1]);
                    C3r[j] = 2 * (-A1i[j - 1]*B3i[j - 1] + A1r[j - 1]*B3r[j - 1] - A2i[j - 1]*B1i[j - 1] + A2r[j - 1]*B1r[j - 1] - C3i[j - 1] * yMP[j, 1] + C3r[j - 1] * xMP[j, 1]);
                    C4r[j] = 2 * (-A1i[j - 1]*B2i[j - 1] + A1r[j - 1]*B2r[j - 1] - A2i[j - 1]*B3i[j - 1] + A2r[j - 1]*B3r[j - 1] - C4i[j - 1] * yMP[j, 1] + C4r[j - 1] * xMP[j, 1]);
                    
                    // Every term reads only index j - 1, so computing the real parts before the
                    // imaginary parts cannot feed new values into the same step.
                    A1i[j] = 2 * (A1i[j - 1] * xMP[j, 1] + A1r[j - 1] * yMP[j, 1]);
                    A2i[j] = 2 * (A2i[j - 1] * xMP[j, 1] + A2r[j - 1] * yMP[j, 1]) + paritySign;

                    B1i[j] = 2 * (A1i[j - 1]*A1r[j - 1] + B1i[j - 1] * xMP[j, 1] + B1r[j - 1] * yMP[j, 1]);
                    B2i[j] = 2 * (A2i[j - 1]*A2r[j - 1] + B2i[j - 1] * xMP[j, 1] + B2r[j - 1] * yMP[j, 1]);
                    B3i[j] = 2 * (A1i[j - 1]*A2r[j - 1] + A1r[j - 1]*A2i[j - 1] + B3i[j - 1] * xMP[j, 1] + B3r[j - 1] * yMP[j, 1]);

                    C1i[j] = 2 * (A1i[j - 1]*B1r[j - 1] + A1r[j - 1]*B1i[j - 1] + C1i[j - 1] * xMP[j, 1] + C1r[j - 1] * yMP[j, 1]);
                    C2i[j] = 2 * (A2i[j - 1]*B2r[j - 1] + A2r[j - 1]*B2i[j - 1] + C2i[j - 1] * xMP[j, 1] + C2r[j - 1] * yMP[j, 1]);
                    C3i[j] = 2 * (A1i[j - 1]*B3r[j - 1] + A1r[j - 1]*B3i[j - 1] + A2i[j - 1]*B1r[j - 1] + A2r[j - 1]*B1i[j - 1] + C3i[j - 1] * xMP[j, 1] + C3r[j - 1] * yMP[j, 1]);
                    C4i[j] = 2 * (A1i[j - 1]*B2r[j - 1] + A1r[j - 1]*B2i[j - 1] + A2i[j - 1]*B3r[j - 1] + A2r[j - 1]*B3i[j - 1] + C4i[j - 1] * xMP[j, 1] + C4r[j - 1] * yMP[j, 1]);

                    // Orders 1 to 3 are checked before orders 4 and 5 are computed, so a break
                    // here leaves order3Overflow true and marks the lower orders as the group that
                    // failed.
                    if (double.IsInfinity(C4i[j]) || double.IsInfinity(C4r[j]) || double.IsInfinity(C3i[j]) || double.IsInfinity(C3r[j]) || double.IsInfinity(C2i[j]) || double.IsInfinity(C2r[j]) || 
                        double.IsInfinity(C1i[j]) || double.IsInfinity(C1r[j]) || double.IsInfinity(B3i[j]) || double.IsInfinity(B3r[j]) || double.IsInfinity(B2i[j]) || double.IsInfinity(B2r[j]) || 
                        double.IsInfinity(B1i[j]) || double.IsInfinity(B1r[j]) || double.IsInfinity(A2i[j]) || double.IsInfinity(A2r[j]) || double.IsInfinity(A1i[j]) || double.IsInfinity(A1r[j]) ) {
                            seriesOverflow = true;
                        break;
                    }

                    order3Overflow = false;

                    //------------------
                    // order 5
                    //------------------
                    D1r[j] = -B1i[j - 1]*B1i[j - 1] + B1r[j - 1]*B1r[j - 1] + 2 * (-A1i[j - 1]*C1i[j - 1] + A1r[j - 1]*C1r[j - 1] - D1i[j - 1] * yMP[j, 1] + D1r[j - 1] * xMP[j, 1]);
                    // Fourth order is B² plus 2·A·C plus 2·ref[j]·D. D1, D2 and D5 carry a bare
                    // square of B1, B2 or B3, because dr⁴, di⁴ and (dr·di)² each come from a
                    // single B monomial times itself.
                    D2r[j] = -B2i[j - 1]*B2i[j - 1] + B2r[j - 1]*B2r[j - 1] + 2 * (-A2i[j - 1]*C2i[j - 1] + A2r[j - 1]*C2r[j - 1] - D2i[j - 1] * yMP[j, 1] + D2r[j - 1] * xMP[j, 1]);
                    D3r[j] = 2 * (-A1i[j - 1]*C3i[j - 1] + A1r[j - 1]*C3r[j - 1] - A2i[j - 1]*C1i[j - 1] + A2r[j - 1]*C1r[j - 1] - B1i[j - 1]*B3i[j - 1] + B1r[j - 1]*B3r[j - 1] - D3i[j - 1] * yMP[j, 1] + D3r[j - 1] * xMP[j, 1]);
                    D4r[j] = 2 * (-A1i[j - 1]*C2i[j - 1] + A1r[j - 1]*C2r[j - 1] - A2i[j - 1]*C4i[j - 1] + A2r[j - 1]*C4r[j - 1] - B2i[j - 1]*B3i[j - 1] + B2r[j - 1]*B3r[j - 1] - D4i[j - 1] * yMP[j, 1] + D4r[j - 1] * xMP[j, 1]);
                    D5r[j] = -B3i[j - 1]*B3i[j - 1] + B3r[j - 1]*B3r[j - 1] + 2 * (-A1i[j - 1]*C4i[j - 1] + A1r[j - 1]*C4r[j - 1] - A2i[j - 1]*C3i[j - 1] + A2r[j - 1]*C3r[j - 1] - B1i[j - 1]*B2i[j - 1] + B1r[j - 1]*B2r[j - 1] - D5i[j - 1] * yMP[j, 1] + D5r[j - 1] * xMP[j, 1]);

                    // Fifth order is 2·(A·D + B·C) plus 2·ref[j]·E; each E array sums the
                    // coefficient pairs whose powers of dr and di add up to its own monomial.
                    E1r[j] = 2 * (-A1i[j - 1]*D1i[j - 1] + A1r[j - 1]*D1r[j - 1] - B1i[j - 1]*C1i[j - 1] + B1r[j - 1]*C1r[j - 1] - E1i[j - 1] * yMP[j, 1] + E1r[j - 1] * xMP[j, 1]);
                    E2r[j] = 2 * (-A2i[j - 1]*D2i[j - 1] + A2r[j - 1]*D2r[j - 1] - B2i[j - 1]*C2i[j - 1] + B2r[j - 1]*C2r[j - 1] - E2i[j - 1] * yMP[j, 1] + E2r[j - 1] * xMP[j, 1]);
                    E3r[j] = 2 * (-A1i[j - 1]*D3i[j - 1] + A1r[j - 1]*D3r[j - 1] - A2i[j - 1]*D1i[j - 1] + A2r[j - 1]*D1r[j - 1] - B1i[j - 1]*C3i[j - 1] + B1r[j - 1]*C3r[j - 1] - B3i[j - 1]*C1i[j - 1] + B3r[j - 1]*C1r[j - 1] - E3i[j - 1] * yMP[j, 1] + E3r[j - 1] * xMP[j, 1]);
                    E4r[j] = 2 * (-A1i[j - 1]*D2i[j - 1] + A1r[j - 1]*D2r[j - 1] - A2i[j - 1]*D4i[j - 1] + A2r[j - 1]*D4r[j - 1] - B2i[j - 1]*C4i[j - 1] + B2r[j - 1]*C4r[j - 1] - B3i[j - 1]*C2i[j - 1] + B3r[j - 1]*C2r[j - 1] - E4i[j - 1] * yMP[j, 1] + E4r[j - 1] * xMP[j, 1]);
                    E5r[j] = 2 * (-A1i[j - 1]*D5i[j - 1] + A1r[j - 1]*D5r[j - 1] - A2i[j - 1]*D3i[j - 1] + A2r[j - 1]*D3r[j - 1] - B1i[j - 1]*C4i[j - 1] + B1r[j - 1]*C4r[j - 1] - B2i[j - 1]*C1i[j - 1] + B2r[j - 1]*C1r[j - 1] - B3i[j - 1]*C3i[j - 1] + B3r[j - 1]*C3r[j - 1] - E5i[j - 1] * yMP[j, 1] + E5r[j - 1] * xMP[j, 1]);
                    E6r[j] = 2 * (-A1i[j - 1]*D4i[j - 1] + A1r[j - 1]*D4r[j - 1] - A2i[j - 1]*D5i[j - 1] + A2r[j - 1]*D5r[j - 1] - B1i[j - 1]*C2i[j - 1] + B1r[j - 1]*C2r[j - 1] - B2i[j - 1]*C3i[j - 1] + B2r[j - 1]*C3r[j - 1] - B3i[j - 1]*C4i[j - 1] + B3r[j - 1]*C4r[j - 1] - E6i[j - 1] * yMP[j, 1] + E6r[j - 1] * xMP[j, 1]);
                    
                    D1i[j] = 2 * (A1i[j - 1]*C1r[j - 1] + A1r[j - 1]*C1i[j - 1] + B1i[j - 1]*B1r[j - 1] + D1i[j - 1] * xMP[j, 1] + D1r[j - 1] * yMP[j, 1]);
                    D2i[j] =  2 * (A2i[j - 1]*C2r[j - 1] + A2r[j - 1]*C2i[j - 1] + B2i[j - 1]*B2r[j - 1] + D2i[j - 1] * xMP[j, 1] + D2r[j - 1] * yMP[j, 1]);
                    D3i[j] = 2 * (A1i[j - 1]*C3r[j - 1] + A1r[j - 1]*C3i[j - 1] + A2i[j - 1]*C1r[j - 1] + A2r[j - 1]*C1i[j - 1] + B1i[j - 1]*B3r[j - 1] + B1r[j - 1]*B3i[j - 1] + D3i[j - 1] * xMP[j, 1] + D3r[j - 1] * yMP[j, 1]);
                    D4i[j] = 2 * (A1i[j - 1]*C2r[j - 1] + A1r[j - 1]*C2i[j - 1] + A2i[j - 1]*C4r[j - 1] + A2r[j - 1]*C4i[j - 1] + B2i[j - 1]*B3r[j - 1] + B2r[j - 1]*B3i[j - 1] + D4i[j - 1] * xMP[j, 1] + D4r[j - 1] * yMP[j, 1]);
                    D5i[j] = 2 * (A1i[j - 1]*C4r[j - 1] + A1r[j - 1]*C4i[j - 1] + A2i[j - 1]*C3r[j - 1] + A2r[j - 1]*C3i[j - 1] + B1i[j - 1]*B2r[j - 1] + B1r[j - 1]*B2i[j - 1] + B3i[j - 1]*B3r[j - 1] + D5i[j - 1] * xMP[j, 1] + D5r[j - 1] * yMP[j, 1]);

                    E1i[j] = 2 * (A1i[j - 1]*D1r[j - 1] + A1r[j - 1]*D1i[j - 1] + B1i[j - 1]*C1r[j - 1] + B1r[j - 1]*C1i[j - 1] + E1i[j - 1] * xMP[j, 1] + E1r[j - 1] * yMP[j, 1]);
                    E2i[j] = 2 * (A2i[j - 1]*D2r[j - 1] + A2r[j - 1]*D2i[j - 1] + B2i[j - 1]*C2r[j - 1] + B2r[j - 1]*C2i[j - 1] + E2i[j - 1] * xMP[j, 1] + E2r[j - 1] * yMP[j, 1]);
                    E3i[j] = 2 * (A1i[j - 1]*D3r[j - 1] + A1r[j - 1]*D3i[j - 1] + A2i[j - 1]*D1r[j - 1] + A2r[j - 1]*D1i[j - 1] + B1i[j - 1]*C3r[j - 1] + B1r[j - 1]*C3i[j - 1] + B3i[j - 1]*C1r[j - 1] + B3r[j - 1]*C1i[j - 1] + E3i[j - 1] * xMP[j, 1] + E3r[j - 1] * yMP[j, 1]);
                    E4i[j] = 2 * (A1i[j - 1]*D2r[j - 1] + A1r[j - 1]*D2i[j - 1] + A2i[j - 1]*D4r[j - 1] + A2r[j - 1]*D4i[j - 1] + B2i[j - 1]*C4r[j - 1] + B2r[j - 1]*C4i[j - 1] + B3i[j - 1]*C2r[j - 1] + B3r[j - 1]*C2i[j - 1] + E4i[j - 1] * xMP[j, 1] + E4r[j - 1] * yMP[j, 1]);
                    E5i[j] = 2 * (A1i[j - 1]*D5r[j - 1] + A1r[j - 1]*D5i[j - 1] + A2i[j - 1]*D3r[j - 1] + A2r[j - 1]*D3i[j - 1] + B1i[j - 1]*C4r[j - 1] + B1r[j - 1]*C4i[j - 1] + B2i[j - 1]*C1r[j - 1] + B2r[j - 1]*C1i[j - 1] + B3i[j - 1]*C3r[j - 1] + B3r[j - 1]*C3i[j - 1] + E5i[j - 1] * xMP[j, 1] + E5r[j - 1] * yMP[j, 1]);
                    E6i[j] = 2 * (A1i[j - 1]*D4r[j - 1] + A1r[j - 1]*D4i[j - 1] + A2i[j - 1]*D5r[j - 1] + A2r[j - 1]*D5i[j - 1] + B1i[j - 1]*C2r[j - 1] + B1r[j - 1]*C2i[j - 1] + B2i[j - 1]*C3r[j - 1] + B2r[j - 1]*C3i[j - 1] + B3i[j - 1]*C4r[j - 1] + B3r[j - 1]*C4i[j - 1] + E6i[j - 1] * xMP[j, 1] + E6r[j - 1] * yMP[j, 1]);

                    // A break here leaves order3Overflow false: orders 1 to 3 at index j are
                    // finite and kept, while orders 4 and 5 at j are not.
                    if (double.IsInfinity(E6i[j]) || double.IsInfinity(E6r[j]) || double.IsInfinity(E5i[j]) || double.IsInfinity(E5r[j]) || double.IsInfinity(E4i[j]) || double.IsInfinity(E4r[j]) || 
                        double.IsInfinity(E3i[j]) || double.IsInfinity(E3r[j]) || double.IsInfinity(E2i[j]) || double.IsInfinity(E2r[j]) || double.IsInfinity(E1i[j]) || double.IsInfinity(E1r[j]) || 
                        double.IsInfinity(D5i[j]) || double.IsInfinity(D5r[j]) || double.IsInfinity(D4i[j]) || double.IsInfinity(D4r[j]) || double.IsInfinity(D3i[j]) || double.IsInfinity(D3r[j]) || 
                        double.IsInfinity(D2i[j]) || double.IsInfinity(D2r[j]) || double.IsInfinity(D1i[j]) || double.IsInfinity(D1r[j])) {
                            seriesOverflow = true;
                        break;
                    }
                }
                // With no overflow the order 5 pass reached iteration - 1, and j1 and j2 are then
                // both filled in from jLast further down.
                if (seriesOverflow) {
                    // An order 4 or 5 overflow sets j1, the last usable order 5 index, and reopens
                    // the order 3 loop from order5End + 1. An order 1 to 3 overflow sets j2 directly.
                    if (!order3Overflow) {
                        // For example an order 5 overflow at jLast = 300 gives j1 = 299, and the
                        // order 3 pass restarts at 301 because orders 1 to 3 at 300 were finite.
                        j1 = jLast - 1;
                        seriesOverflow = false;
                        order5Complete = false;
                        order5End = jLast;
                    } else {
                        // For example an order 1 to 3 overflow at 300 gives j2 = 299 and jLast =
                        // 299. order5Complete stays true, so the order 3 pass is skipped, and j1
                        // later takes the same 299.
                        j2 = jLast - 1;
                        jLast--;
                    }
                }
                // order 3
                if (!order5Complete) {
                    // Same order 1 to 3 recurrence as the first pass, without orders 4 and 5;
                    // their arrays stay zero past order5End, and the order 5 tests further down
                    // stay under j1.
                    for (int j = order5End + 1; j <= iteration - 1; j++) {
                        jLast = j;

                        if ((j + 1) % 2 == 1) {
                            paritySign = -1;
                        } else {
                            paritySign = 1;
                        }

                        A1r[j] = 2 * (-A1i[j - 1] * yMP[j, 1] + A1r[j - 1] * xMP[j, 1]) + paritySign;
                        A2r[j] = 2 * (-A2i[j - 1] * yMP[j, 1] + A2r[j - 1] * xMP[j, 1]);
                    
                        B1r[j] = -A1i[j - 1]*A1i[j - 1] + A1r[j - 1]*A1r[j - 1] + 2 * (-B1i[j - 1] * yMP[j, 1] + B1r[j - 1] * xMP[j, 1]);
                        B2r[j] = -A2i[j - 1]*A2i[j - 1] + A2r[j - 1]*A2r[j - 1] + 2 * (-B2i[j - 1] * yMP[j, 1] + B2r[j - 1] * xMP[j, 1]);
                        B3r[j] = 2 * (-A1i[j - 1]*A2i[j - 1] + A1r[j - 1]*A2r[j - 1] - B3i[j - 1] * yMP[j, 1] + B3r[j - 1] * xMP[j, 1]);

                        C1r[j] = 2 * (-A1i[j - 1]*B1i[j - 1] + A1r[j - 1]*B1r[j - 1] - C1i[j - 1] * yMP[j, 1] + C1r[j - 1] * xMP[j, 1]);
                        C2r[j] = 2 * (-A2i[j - 1]*B2i[j - 1] + A2r[j - 1]*B2r[j - 1] - C2i[j - 1] * yMP[j, 1] + C2r[j - 1] * xMP[j, 1]);
                        C3r[j] = 2 * (-A1i[j - 1]*B3i[j - 1] + A1r[j - 1]*B3r[j - 1] - A2i[j - 1]*B1i[j - 1] + A2r[j - 1]*B1r[j - 1] - C3i[j - 1] * yMP[j, 1] + C3r[j - 1] * xMP[j, 1]);
                        C4r[j] = 2 * (-A1i[j - 1]*B2i[j - 1] + A1r[j - 1]*B2r[j - 1] - A2i[j - 1]*B3i[j - 1] + A2r[j - 1]*B3r[j - 1] - C4i[j - 1] * yMP[j, 1] + C4r[j - 1] * xMP[j, 1]);

                        A1i[j] = 2 * (A1i[j - 1] * xMP[j, 1] + A1r[j - 1] * yMP[j, 1]);
                        A2i[j] = 2 * (A2i[j - 1] * xMP[j, 1] + A2r[j - 1] * yMP[j, 1]) + paritySign;

                        B1i[j] = 2 * (A1i[j - 1]*A1r[j - 1] + B1i[j - 1] * xMP[j, 1] + B1r[j - 1] * yMP[j, 1]);
                        B2i[j] = 2 * (A2i[j - 1]*A2r[j - 1] + B2i[j - 1] * xMP[j, 1] + B2r[j - 1] * yMP[j, 1]);
                        B3i[j] = 2 * (A1i[j - 1]*A2r[j - 1] + A1r[j - 1]*A2i[j - 1] + B3i[j - 1] * xMP[j, 1] + B3r[j - 1] * yMP[j, 1]);

                        C1i[j] = 2 * (A1i[j - 1]*B1r[j - 1] + A1r[j - 1]*B1i[j - 1] + C1i[j - 1] * xMP[j, 1] + C1r[j - 1] * yMP[j, 1]);
                        C2i[j] = 2 * (A2i[j - 1]*B2r[j - 1] + A2r[j - 1]*B2i[j - 1] + C2i[j - 1] * xMP[j, 1] + C2r[j - 1] * yMP[j, 1]);
                        C3i[j] = 2 * (A1i[j - 1]*B3r[j - 1] + A1r[j - 1]*B3i[j - 1] + A2i[j - 1]*B1r[j - 1] + A2r[j - 1]*B1i[j - 1] + C3i[j - 1] * xMP[j, 1] + C3r[j - 1] * yMP[j, 1]);
                        C4i[j] = 2 * (A1i[j - 1]*B2r[j - 1] + A1r[j - 1]*B2i[j - 1] + A2i[j - 1]*B3r[j - 1] + A2r[j - 1]*B3i[j - 1] + C4i[j - 1] * xMP[j, 1] + C4r[j - 1] * yMP[j, 1]);

                        if (double.IsInfinity(C4i[j]) || double.IsInfinity(C4r[j]) || double.IsInfinity(C3i[j]) || double.IsInfinity(C3r[j]) || double.IsInfinity(C2i[j]) || double.IsInfinity(C2r[j]) || 
                            double.IsInfinity(C1i[j]) || double.IsInfinity(C1r[j]) || double.IsInfinity(B3i[j]) || double.IsInfinity(B3r[j]) || double.IsInfinity(B2i[j]) || double.IsInfinity(B2r[j]) || 
                            double.IsInfinity(B1i[j]) || double.IsInfinity(B1r[j]) || double.IsInfinity(A2i[j]) || double.IsInfinity(A2r[j]) || double.IsInfinity(A1i[j]) || double.IsInfinity(A1r[j]) ) {
                                seriesOverflow = true;
                            break;
                        }
                    }
                    // An overflow in this pass ends the order 3 range at the index before it.
                    if (seriesOverflow) {
                        j2 = jLast - 1;
                        jLast--;
                    }
                }
            }
            // A zero here means that order never overflowed, so its range runs to the last index
            // reached. For example iteration = 1000 with no overflow gives j1 = j2 = 999.
            if (j2 == 0) j2 = jLast;
            if (j1 == 0) j1 = jLast;
            // Fewer than 10 usable indices turn the series off, including the case where no pass
            // ran and jLast is still 0.
            if (jLast < 10) skipSeriesFlag = true;

            if (!skipSeriesFlag) {
                // Both series are tested at the four corner pixels, rows rr1 or rr2 with columns
                // cc1 or cc2. The smallest counts over the corners become jA and jB.
                for (int j = 1; j <= 4; j++) {
                    int cornerRow;
                    int cornerCol;
                    if (j == 1) {
                        cornerRow = rr1;
                        cornerCol = cc1;
                    } else if (j == 2) {
                        cornerRow = rr1;
                        cornerCol = cc2;
                    } else if (j == 3) {
                        cornerRow = rr2;
                        cornerCol = cc1;
                    } else {
                        cornerRow = rr2;
                        cornerCol = cc2;
                    }
                    // Zr[n] and Zi[n] hold the exact corner delta at reference index n + 1, the
                    // same index the coefficients at n describe; Zr[0] is the starting delta -Δc.
                    double[] Zr = new double[iteration], Zi= new double[iteration];
                    double zAr, zAi, dzArNext;
                    int cornerSteps = 1;
                    double zrCorner, ziCorner;
                    // Δc of the corner: columns count to the right and rows downward, so the
                    // imaginary part is the negated row offset times the scale.
                    double deltaCr = cornerCol * scaleTerm, deltaCi = -cornerRow * scaleTerm;
                    double dzAr = -deltaCr, dzAi = -deltaCi;
                    bool flagBreak = false;
                    Zr[0] = -deltaCr;
                    Zi[0] = -deltaCi;
                    // Direct perturbation of the corner orbit. It stops early on a glitch
                    // candidate, on escape of the full value, or when the delta exceeds
                    // divThreshold. cornerSteps records how far the comparison may go.
                    for (int n = 1; n <= jLast - 1; n++) {
                        // After a break cornerSteps is the index that stopped the loop, and Zr and
                        // Zi are filled only below it.
                        cornerSteps = n;
                        zAr = xMP[n, 1];
                        zAi = yMP[n, 1];
                        zrCorner = dzAr + zAr;
                        ziCorner = dzAi + zAi;
                        // A full value below glitchDetect at this step makes the corner a glitch
                        // candidate, and its orbit is compared no further.
                        if (zrCorner * zrCorner + ziCorner * ziCorner < glitchDetect[n, 1]) {
                            flagBreak = true;
                            break;
                        } else if (zrCorner * zrCorner + ziCorner * ziCorner > bailout) {
                            flagBreak = true;
                            break;
                        }
                        if ((n + 1) % 2 == 1) {
                            // Same step and sign rule as the pixel loop: the step out of an even n
                            // subtracts Δc and the step out of an odd n adds it.
                            dzArNext = 2 * (zAr * dzAr - zAi * dzAi) + dzAr * dzAr - dzAi * dzAi - deltaCr; // Even order
                            dzAi = 2 * (zAr * dzAi + zAi * dzAr + dzAr * dzAi) - deltaCi;
                        } else {
                            dzArNext = 2 * (zAr * dzAr - zAi * dzAi) + dzAr * dzAr - dzAi * dzAi + deltaCr; //Odd order
                            dzAi = 2 * (zAr * dzAi + zAi * dzAr + dzAr * dzAi) + deltaCi;
                        }
                        
                        dzAr = dzArNext;
                        // A delta whose squared size passes divThreshold ends the comparison
                        // before it is stored in Zr and Zi.
                        if (dzAr * dzAr + dzAi * dzAi > divThreshold)
                        {
                            flagBreak = true;
                            break;
                        }
                        Zr[n] = dzAr;
                        Zi[n] = dzAi;
                    }
                    // A loop that ran to the end leaves cornerSteps at jLast - 1, and the
                    // increment raises it to jLast.
                    if (!flagBreak) cornerSteps++;

                    // Fewer than 11 steps at any corner turn the series off for the whole block,
                    // and the remaining corners are not tested.
                    if (cornerSteps < 11) {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // The order 3 comparison stops short of both the last finite order 3 index and
                    // the last stored corner delta. For example j2 = 999 and cornerSteps = 120
                    // give 119, so n1 runs from 1 to 118.
                    int order3Bound = Math.Min(j2 - 1, cornerSteps - 1);
                    int validTerms = 1;
                    flagBreak = false;
                    // Find the first iteration where the order 3 series departs from the exact
                    // corner orbit by more than seriesTolerance in relative terms. For example, Zr
                    // = 1e-6 and seriesR = 1.0001e-6 give a relative error of 1e-4.
                    for (int n1 = 1; n1 <= order3Bound - 1; n1++) {  //terms of c for which to check error
                        // validTerms is one past the index under test, so a loop that finishes
                        // without a failure leaves it at order3Bound.
                        validTerms = n1 + 1;
                        // The order 3 series at index n1, evaluated at the corner's Δc; seriesI is
                        // its imaginary part.
                        double seriesR = A1r[n1] * deltaCr + A2r[n1] * deltaCi +  // First order
                                        B1r[n1] * deltaCr * deltaCr + B2r[n1] * deltaCi * deltaCi + B3r[n1] * deltaCr * deltaCi + // 2nd order
                                        C1r[n1] * deltaCr * deltaCr * deltaCr + C2r[n1] * deltaCi * deltaCi * deltaCi + C3r[n1] * deltaCr * deltaCr * deltaCi + C4r[n1] * deltaCr * deltaCi * deltaCi; // 3rd
                        double seriesI = A1i[n1] * deltaCr + A2i[n1] * deltaCi + // First order
                                    B1i[n1] * deltaCr * deltaCr + B2i[n1] * deltaCi * deltaCi + 
                                    B3i[n1] * deltaCr * deltaCi + // 2nd order
                                    C1i[n1] * deltaCr * deltaCr * deltaCr + C2i[n1] * deltaCi * deltaCi * deltaCi + 
                                    C3i[n1] * deltaCr * deltaCr * deltaCi + C4i[n1] * deltaCr * deltaCi * deltaCi; // 3rd

                        //check for zeroes
                        if (Zr[n1] == 0 || Zi[n1] == 0) {
                            // A zero exact delta would make the relative error divide by zero, so
                            // it ends the test at this index.
                            flagBreak = true;
                            break;
                        }
                        if (Math.Abs((Zr[n1] - seriesR) / Zr[n1]) > seriesTolerance) {
                            flagBreak = true;
                            break;
                        }
                        if (Math.Abs((Zi[n1] - seriesI) / Zi[n1]) > seriesTolerance) {
                            flagBreak = true;
                            break;
                        }
                    }
                    // A break at n1 brings validTerms back to n1. For example a first failure at
                    // n1 = 40 gives 40, while a full run with order3Bound = 119 gives 119.
                    if (flagBreak) validTerms--;

//Next, we run a variant on the same process for the order 5 series, up to
//the value of j1.  The order 5 series is generally accurate for at least
//100 terms; we just need to find out how many.
                    if (j == 1) jA = validTerms;
                    else if (validTerms < jA) jA = validTerms;

                    // jA, set just above, is the smallest order 3 count over the corners tested so
                    // far. The order 5 bound uses j1 in place of j2, with the same corner limit.
                    int order5Bound = Math.Min(j1 - 1, cornerSteps - 1);
                    int order5Start = validTerms;
                    // Once an earlier corner has left jB at -1, the start moves past the bound so
                    // the order 5 loop does not run, and jB stays -1 because no later count can be
                    // lower.
                    if (jB == -1) {
                        order5Start = order5Bound + 1;
                    }

                    flagBreak = false;
                    // The order 5 test starts where the order 3 test stopped. Indices below order5Start
                    // are taken as already checked, since a higher order series is at least as
                    // accurate there.
                    for (int n1 = order5Start - 1; n1 <= order5Bound-1; n1++) {
                        // As in the order 3 test, validTerms ends at the index that failed, or at
                        // order5Bound when none did.
                        validTerms = n1 + 1;
                        // The order 5 series adds the D and E terms to the order 3 sum, using the
                        // monomials the coefficient recurrences built.
                        double seriesR = A1r[n1] * deltaCr + A2r[n1] * deltaCi + // First order
                                    B1r[n1] * deltaCr * deltaCr + B2r[n1] * deltaCi * deltaCi + 
                                    B3r[n1] * deltaCr * deltaCi + // 2nd order
                                    C1r[n1] * deltaCr * deltaCr * deltaCr + C2r[n1] * deltaCi * deltaCi * deltaCi + 
                                    C3r[n1] * deltaCr * deltaCr * deltaCi + C4r[n1] * deltaCr * deltaCi * deltaCi + // 3rd
                                    D1r[n1] * deltaCr * deltaCr * deltaCr * deltaCr + D2r[n1] * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    D3r[n1] * deltaCr * deltaCr * deltaCr * deltaCi + 
                                    D4r[n1] * deltaCr * deltaCi * deltaCi * deltaCi + 
                                    D5r[n1] * deltaCr * deltaCr * deltaCi * deltaCi + // 4th
                                    E1r[n1] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2r[n1] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    E3r[n1] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi +  
                                    E4r[n1] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    E5r[n1] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi +  
                                    E6r[n1] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi; // 5th
                        double seriesI = A1i[n1] * deltaCr + A2i[n1] * deltaCi + // First order
                                    B1i[n1] * deltaCr * deltaCr + B2i[n1] * deltaCi * deltaCi + B3i[n1] * deltaCr * deltaCi + // 2nd order
                                    C1i[n1] * deltaCr * deltaCr * deltaCr + C2i[n1] * deltaCi * deltaCi * deltaCi + 
                                    C3i[n1] * deltaCr * deltaCr * deltaCi + C4i[n1] * deltaCr * deltaCi * deltaCi + // 3rd
                                    D1i[n1] * deltaCr * deltaCr * deltaCr * deltaCr + D2i[n1] * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    D3i[n1] * deltaCr * deltaCr * deltaCr * deltaCi + D4i[n1] * deltaCr * deltaCi * deltaCi * deltaCi + 
                                    D5i[n1] * deltaCr * deltaCr * deltaCi * deltaCi + // 4th
                                    E1i[n1] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2i[n1] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    E3i[n1] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi +  
                                    E4i[n1] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + 
                                    E5i[n1] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi +  
                                    E6i[n1] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi; // 5th

                        //check for zeroes
                        if (Zr[n1] == 0 || Zi[n1] == 0) {
                            flagBreak = true;
                            break;
                        }
                        if (Math.Abs((Zr[n1] - seriesR) / Zr[n1]) > seriesTolerance) {
                            flagBreak = true;
                            break;
                        }
                        if (Math.Abs((Zi[n1] - seriesI) / Zi[n1]) > seriesTolerance) {
                            flagBreak = true;
                            break;
                        }
                    }
                    // validTerms still equal to order5Start means the order 5 test gained nothing
                    // over order 3, so the count becomes 0; a break at the first tested index then
                    // takes it to -1.
                    if (validTerms == order5Start) validTerms = 0;

                    if (flagBreak)validTerms--;
                    // jB is the smallest order 5 count over the corners; the first corner sets it
                    // directly.
                    if (j == 1) jB = validTerms;
                    else if (validTerms < jB) jB = validTerms;

                    // When neither the order 3 nor the order 5 minimum reaches 5, the series is
                    // dropped for the block and the remaining corners are skipped.
                    if (Math.Max(jA,jB) < 5) {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                }
                if (!skipSeriesFlag) {
                    // we now have the number of terms for which the series will be accurate
                    // at typical points on the screen (based on reference point)
                    // However, these numbers are approximate, with error up to O((jA/j2)^(j3+1))
                    // where j3 = 2, 4   This error, when added to epsilon machine zero, remains
                    // less than 1e-15 when relative size of (epsilon machine zero)/delta c = (jA/j2)
                    // is less than 1e-10 or so.   However, to zoom deep, this error will still happen,
                    // just at a finer resolution of image.   In fact, the series can still be valid
                    // but only for a very small number of terms.  How many terms of the order 3 series
                    // should we use, how many of the order 5 series?  
                    if (jA > (jB - 10)) {
                        // Order 3 is chosen unless order 5 reaches at least 10 steps further. For
                        // example jA = 40 and jB = 45 pick order 3 with skipNumber 40, while jA =
                        // 40 and jB = 120 pick order 5 with 120.
                        skipNumber = jA;
                        useOrder3 = true;
                    } else {
                        skipNumber = jB; // Most typical use is the order 5 series.
                        useOrder3 = false; // arbitrary, essentially.
                    }
                }
            }
            // Only a first pass reports the skip count back through numSkip; a correction pass
            // leaves it unchanged.
            if (numPointsMP == 1) numSkip = skipNumber;
            //******************************************************************************        
            //---------------------------
            // Z-iteration hybrid loop
            //---------------------------
            int numOuterLoops = getOuterLoopNum(r);
            // Rows are split into numOuterLoops chunks, and the first numRowsRemainder chunks take
            // one extra row. For example r = 10 in 3 chunks gives 4, 3 and 3 rows, covering [0,4),
            // [4,7) and [7,10).
            int numRowsPerLoop = r / numOuterLoops;
            int numRowsRemainder = r % numOuterLoops;
            int rowEnd = 0;
            // Chunks run one after another so the status bar can be updated between them, while
            // the rows within a chunk run in parallel.
            for (int j = 0; j < numOuterLoops; j++) {
                int count;
                if (j < numRowsRemainder) {
                    count = numRowsPerLoop + 1;
                } else {
                    count = numRowsPerLoop;
                }
                rowEnd += count;
                // ri is a computed-row index from 0 to r - 1. With res = 1 each row writes
                // distinct elements of the temp arrays, and cntFlagGlitch is the counter the rows
                // share.
                Parallel.For(rowEnd - count, rowEnd, options, ri => {
                    // row is the offset from the reference in full-resolution rows.
                    int row = res * ri + rr1;
                    // Plane coordinates of the current row and, after the first increment below,
                    // of the current column: rowCoord = y0 - scaleTerm·row and colCoord = x0 +
                    // scaleTerm·col.
                    double rowCoord = ziP - pixelStepP * ri;
                    double colCoord = zrP - pixelStepP;
                    // These per-pixel variables are declared inside the lambda, so rows running in
                    // parallel do not share them.
                    double zrRef, ziRef, zrFull = 0, zr = 0;
                    double zrFullNext;
                    double ziFull = 0;
                    double zi = 0;
                    double zrNext;
                    double zrD, ziD;
                    // n ends as the step at which the pixel stopped, and it also feeds the
                    // maxPastRef test.
                    int n = 0;
                    bool flagNoRecalc, flagGlitched;
                    // The value stored for the pixel: a whole step count, a smoothed fractional
                    // count, or maxIter for a marked pixel when flagDebugGlitch is on.
                    double iterFloatC = 0;
                    double logMod;
                    for (int col = cc1; col <= cc2; col += res) {
                        flagNoRecalc = false;
                        // colCoord moves before the skip test below, so it stays in step with col
                        // even for the skipped pixel.
                        colCoord += pixelStepP;
                        // The offset (0, 0) has Δc = 0, the reference's own point, and is not
                        // computed here.
                        if (col == 0 && row == 0) continue;
                        //Check to see if quick-pan was done
                        if ((refreshType < 1 || (refreshType == 2 &&((Int32)imageDataTemp[rRef - 1 + row, cRef - 1 + col] == prevMaxIter ||  
                                        refreshType == 2 && numPointsMP > 1)) ) ) {
                            // refreshType decides which pixels are processed: below 1 all of them,
                            // 2 only those whose stored value truncates to prevMaxIter (or all in
                            // a correction pass), any other value none. With -1 in a first pass,
                            // quickPan can mark the pixel as needing no new value.
                            if (refreshType == -1 && numPointsMP == 1) {
                                flagNoRecalc = quickPan(dr, dc, rRef + row, cRef + col, navSize);
                            }
                            // In a correction pass only pixels flagged in prevGlitchFlag are
                            // recomputed.
                            if (numPointsMP > 1 && prevGlitchFlag[rRef + row, cRef + col] == 0) {
                                flagNoRecalc = true;
                            }
                            
                            if (!flagNoRecalc) {
//**** CHOICE OF STARTING POINT FOR ITERATION ****************************************
                                int startingIter = skipNumber;
                                // loopStart stays 1 unless a series start is accepted; flagHalve
                                // records that startingIter has already been halved once, and
                                // flagLoop asks for another attempt.
                                int loopStart = 1;
                                bool flagHalve = false;
                                bool flagLoop = true;
                                // Pixel Δc, built the same way as for the corners: column times
                                // scale, and negated row times scale.
                                zrD = col * scaleTerm; 
                                ziD = -row * scaleTerm;

                        //       (does this point qualify for use?)
                                //generally start at skipNumber (1 if no series).
                                if (!skipSeriesFlag) {
                                    // Evaluate the series at startingIter. If the result exceeds
                                    // divThreshold or the full value has escaped, startingIter is
                                    // halved once and tried again. A second failure breaks with loopStart
                                    // still 1, so the pixel is then iterated from the start.
                                    while (flagLoop) {
                                        // flagLoop is cleared first, so an attempt with no failure
                                        // ends the loop after one pass.
                                        flagLoop = false;
                                        // The chosen series is evaluated at index startingIter -
                                        // 1, which describes the delta at reference step
                                        // startingIter. For example skipNumber 120 reads the
                                        // coefficients at 119 and adds xMP[120, 1].
                                        if (useOrder3) {
                                            zr = A1r[startingIter - 1] * zrD + A2r[startingIter - 1] * ziD + B1r[startingIter - 1] * zrD * zrD + 
                                                B2r[startingIter - 1] * ziD * ziD + B3r[startingIter - 1] * zrD * ziD +
                                                C1r[startingIter - 1] * zrD * zrD * zrD + C2r[startingIter - 1] * ziD * ziD * ziD +
                                                C3r[startingIter - 1] * zrD * zrD * ziD + C4r[startingIter - 1] * zrD * ziD * ziD;

                                            zi = A1i[startingIter - 1] * zrD + A2i[startingIter - 1] * ziD + B1i[startingIter - 1] * zrD * zrD + 
                                                B2i[startingIter - 1] * ziD * ziD + B3i[startingIter - 1] * zrD * ziD +
                                                C1i[startingIter - 1] * zrD * zrD * zrD + C2i[startingIter - 1] * ziD * ziD * ziD + 
                                                C3i[startingIter - 1] * zrD * zrD * ziD + C4i[startingIter - 1] * zrD * ziD * ziD;
                                        } else {
                                            zr = A1r[startingIter - 1] * zrD + A2r[startingIter - 1] * ziD + B1r[startingIter - 1] * zrD * zrD + 
                                                B2r[startingIter - 1] * ziD * ziD + B3r[startingIter - 1] * zrD * ziD +
                                                C1r[startingIter - 1] * zrD * zrD * zrD + C2r[startingIter - 1] * ziD * ziD * ziD +
                                                C3r[startingIter - 1] * zrD * zrD * ziD + C4r[startingIter - 1] * zrD * ziD * ziD + 
                                                D1r[startingIter - 1] * zrD * zrD * zrD * zrD + D2r[startingIter - 1] * ziD * ziD * ziD * ziD + 
                                                D3r[startingIter - 1] * zrD * zrD * zrD * ziD +
                                                D4r[startingIter - 1] * zrD * ziD * ziD * ziD + D5r[startingIter - 1] * zrD * zrD * ziD * ziD + 
                                                E1r[startingIter - 1] * zrD * zrD * zrD * zrD * zrD +
                                                E2r[startingIter - 1] * ziD * ziD * ziD * ziD * ziD + E3r[startingIter - 1] * zrD * zrD * zrD * zrD * ziD + 
                                                E4r[startingIter - 1] * zrD * ziD * ziD * ziD * ziD +
                                                E5r[startingIter - 1] * zrD * zrD * zrD * ziD * ziD + E6r[startingIter - 1] * zrD * zrD * ziD * ziD * ziD;

                                            zi = A1i[startingIter - 1] * zrD + A2i[startingIter - 1] * ziD + B1i[startingIter - 1] * zrD * zrD + 
                                                B2i[startingIter - 1] * ziD * ziD + B3i[startingIter - 1] * zrD * ziD +
                                                C1i[startingIter - 1] * zrD * zrD * zrD + C2i[startingIter - 1] * ziD * ziD * ziD +
                                                C3i[startingIter - 1] * zrD * zrD * ziD + C4i[startingIter - 1] * zrD * ziD * ziD +
                                                D1i[startingIter - 1] * zrD * zrD * zrD * zrD + D2i[startingIter - 1] * ziD * ziD * ziD * ziD +
                                                D3i[startingIter - 1] * zrD * zrD * zrD * ziD + D4i[startingIter - 1] * zrD * ziD * ziD * ziD + 
                                                D5i[startingIter - 1] * zrD * zrD * ziD * ziD + E1i[startingIter - 1] * zrD * zrD * zrD * zrD * zrD +
                                                E2i[startingIter - 1] * ziD * ziD * ziD * ziD * ziD + E3i[startingIter - 1] * zrD * zrD * zrD * zrD * ziD + 
                                                E4i[startingIter - 1] * zrD * ziD * ziD * ziD * ziD + E5i[startingIter - 1] * zrD * zrD * zrD * ziD * ziD + 
                                                E6i[startingIter - 1] * zrD * zrD * ziD * ziD * ziD;
                                        }

                                        // A second failure ends the loop with loopStart still 1. A
                                        // first failure only requests a retry, and the full value
                                        // is still computed and tested.
                                        if (zr * zr + zi * zi > divThreshold) {
                                            if (flagHalve) break;
                                            flagHalve = true;
                                            flagLoop = true;
                                        }

                                        // Full value at reference step startingIter, used for the
                                        // escape test.
                                        zrFull = zr + xMP[startingIter, 1];
                                        ziFull = zi + yMP[startingIter, 1];

                                        // When the delta test has already asked for a retry,
                                        // flagLoop is true here, so this branch confirms the retry
                                        // and does not break.
                                        if (zrFull * zrFull + ziFull * ziFull > bailout) {
                                            if (flagHalve && !flagLoop) break;
                                            flagHalve = true;
                                            flagLoop = true;
                                        }
                                        // An accepted start sets loopStart; otherwise startingIter
                                        // is halved, for example from 120 to 60, and the series is
                                        // evaluated again.
                                        if (!flagLoop)
                                            loopStart = startingIter;
                                        else
                                            startingIter /= 2;
                                    }
                                }
                                // Without an accepted series start the delta begins at -Δc at step
                                // 1, matching Zr[0] in the corner test; an accepted start keeps
                                // the series value in zr and zi.
                                if (loopStart == 1) {
                                    zr = -zrD;
                                    zi = -ziD;
                                }
//**** END OF CHOICE OF STARTING POINT FOR ITERATION *********************************

                                // Z-iteration calculation begins here
                                // loop from loopStart to iteration
                                flagGlitched = false;
                                // Perturbation loop over the reference orbit up to index
                                // iteration, the last index read from xMP and yMP.
                                for (int k = loopStart; k <= iteration; k++) {
                                    n = k;
                                    zrRef = xMP[k, 1];
                                    ziRef = yMP[k, 1];
                                    // The full value is tested before the step, so after any break
                                    // zrFull and ziFull still hold the value at step k.
                                    zrFull = zr + zrRef;
                                    ziFull = zi + ziRef;
                                    // check for glitch detection candidates
                                    if (zrFull * zrFull + ziFull * ziFull < glitchDetect[k, 1])
                                    {
                                        // Marks the pixel for a later pass. flagGlitched keeps its
                                        // value from being stored unless flagDebugGlitch is on, in
                                        // which case maxIter is stored for it.
                                        glitchFlagTemp[rRef + row, cRef + col] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch) {
                                            iterFloatC = maxIter;
                                        }
                                        flagGlitched = true;
                                        break;
                                    }
                                    // Escape of the full value ends perturbation; the code below
                                    // carries on from zrFull and ziFull at step n.
                                    if (zrFull * zrFull + ziFull * ziFull > bailout) break;

                                    // The step out of an even k subtracts Δc and the step out of
                                    // an odd k adds it.
                                    if ((k + 1) % 2 == 1) {
                                        zrNext = 2 * (zrRef * zr - ziRef * zi) + zr * zr - zi * zi - zrD; // Even order
                                        zi = 2 * (zrRef * zi + ziRef * zr + zr * zi) - ziD;
                                    } else {
                                        zrNext = 2 * (zrRef * zr - ziRef * zi) + zr * zr - zi * zi + zrD; // Odd order
                                        zi = 2 * (zrRef * zi + ziRef * zr + zr * zi) + ziD;
                                    }
                                    
                                    zr = zrNext;
                                    // A delta that outgrows divThreshold ends perturbation; the
                                    // full value at step k is still the last one tested, and the
                                    // direct loop below takes over from it.
                                    if (zr * zr + zi * zi > divThreshold) {
                                        break;
                                    }  
                                }
                                
                                // A pixel that is not a glitch candidate continues on its full
                                // value with c = (colCoord, rowCoord) from step n, whether
                                // perturbation stopped on escape, on divThreshold or at the end of
                                // the reference orbit.
                                if (!flagGlitched) {
                                    if (flagSmooth) {
                                        // Continue on the full value with the same alternating
                                        // sign, until |z|^2 reaches highBailout (2^20) or maxIter. The
                                        // large radius keeps the log-log smoothing accurate.
                                        while ((zrFull * zrFull + ziFull * ziFull) < highBailout && n < maxIter) {
                                            // n is incremented first, so an odd n is the step into
                                            // an odd index, which subtracts c, as in the
                                            // perturbation loop.
                                            n++;
                                            if (n % 2 == 1) {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull - colCoord;
                                                ziFull = 2 * zrFull * ziFull - rowCoord;
                                            } else {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull + colCoord;
                                                ziFull = 2 * zrFull * ziFull + rowCoord;
                                            }
                                            zrFull = zrFullNext;
                                        }
                                        // n = maxIter means the pixel did not escape, and the
                                        // whole count is stored.
                                        if (n < maxIter) {
                                            // Log base 2 of log base 2 of |z|. For example |z|² =
                                            // 2^16 gives log2|z| = 8, logMod = 3, and a stored
                                            // value of n - 2.
                                            logMod = Math.Log(Math.Log(zrFull * zrFull + ziFull * ziFull) / 2 / Math.Log(2)) / Math.Log(2);
                                            iterFloatC = n + 1 - logMod;
                                            iterFloatC = Math.Round(iterFloatC, 3); // get rid of image artifacts from machine precision.
                                        } else
                                            iterFloatC = n;
                                    } else {
                                        // for non smoothing, we can carry on from where we left off.
                                        while (zrFull * zrFull + ziFull * ziFull < 4 && n < maxIter) {
                                            // Same step and sign rule as the smooth branch, with
                                            // the radius-2 test in place of highBailout.
                                            n++;
                                            if (n % 2 == 1)
                                            {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull - colCoord;
                                                ziFull = 2 * zrFull * ziFull - rowCoord;
                                            } else {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull + colCoord;
                                                ziFull = 2 * zrFull * ziFull + rowCoord;
                                            }
                                            zrFull = zrFullNext;
                                        }
                                        // Without smoothing the stored value is the integer step
                                        // count, which is maxIter when the pixel did not escape.
                                        iterFloatC = n;
                                    }
                                }

                                // When maxPastRef is nonzero, a pixel that ran past it is also
                                // marked for a later pass. Unlike a glitch candidate, its computed
                                // value is still stored, unless flagDebugGlitch replaces it with
                                // maxIter.
                                if (maxPastRef != 0 && n > maxPastRef) {
                                    glitchFlagTemp[rRef + row, cRef + col] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch) {
                                        iterFloatC = maxIter;
                                    }
                                }

                                if (flagGlitched && !flagDebugGlitch) {
                                    // A glitched pixel is left uncomputed for a later pass.
                                } else if (res == 1) {                                    
                                    // The image array is addressed one lower in each dimension
                                    // than the flag arrays.
                                    imageDataTemp[rRef - 1 + row, cRef - 1 + col] = iterFloatC;
                                } else {
                                    // With res above 1 the value is passed to reduceResolution
                                    // along with the flag-array coordinates and res.
                                    reduceResolution(ref imageDataTemp, rRef + row, cRef + col, iterFloatC, res);
                                }
                            }
                         }
                    } //for col
                });
                // Progress is the fraction of chunks finished; for example 2 of 4 shows 50%.
                if (numPointsMP == 1) 
                    excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (j+1)/(double)numOuterLoops, coresTotal, statusBarReport);
                else excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (j + 1) / (double)numOuterLoops, coresTotal, numPointsMP, statusBarReport);
            }

            // Write data from temporary array to output array allocated by calling function
            copyArray(ref imageData, imageDataTemp);
            // The glitch flags are written back to the caller's array the same way.
            copyArray(ref glitchFlag, glitchFlagTemp);
            // flagGlitch tells the caller whether this call marked any pixel, through glitch
            // detection or through maxPastRef.
            if (cntFlagGlitch > 0) flagGlitch = true;
        }
    }
}
