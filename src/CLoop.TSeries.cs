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
            
            // One pixel step in plane units. With res > 1 only every res-th row and column is
            // computed, so the step grows by the same factor.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows. For example, rr1 = 0, rr2 = 9 and res = 2 give 9/2 + 1 = 5
            // rows (0, 2, 4, 6, 8).
            int r = ((rr2 - rr1) / res) + 1;
            // Plane coordinate of the first column and first row. Imaginary values decrease as the
            // row index grows, so rows are subtracted.
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;
            bool skipSeriesFlag = false, breakLoop1=false;
            int jL1=0, skipNumber = 0;
            // Series coefficients indexed by iteration. A* are first order, B* second, C* third,
            // D* fourth and E* fifth order. Each order has one coefficient per monomial in the
            // real and imaginary parts of the pixel offset, with r and i holding the real and
            // imaginary results.
            double[] A1r = new double[iteration], A2r = new double[iteration], A1i = new double[iteration], A2i = new double[iteration];
            double[] B1r = new double[iteration], B2r = new double[iteration], B3r = new double[iteration], B1i = new double[iteration], B2i = new double[iteration], B3i = new double[iteration];
            double[] C1r = new double[iteration], C2r = new double[iteration], C3r = new double[iteration], C4r = new double[iteration], C1i = new double[iteration], C2i = new double[iteration], C3i = new double[iteration], C4i = new double[iteration];
            double[] D1r = new double[iteration], D2r = new double[iteration], D3r = new double[iteration], D4r = new double[iteration], D5r = new double[iteration];
            double[] D1i = new double[iteration], D2i = new double[iteration], D3i = new double[iteration], D4i = new double[iteration], D5i = new double[iteration];
            double[] E1r = new double[iteration], E2r = new double[iteration], E3r = new double[iteration], E4r = new double[iteration], E5r = new double[iteration], E6r = new double[iteration];
            double[] E1i = new double[iteration], E2i = new double[iteration], E3i = new double[iteration], E4i = new double[iteration], E5i = new double[iteration], E6i = new double[iteration];
            bool flag2=false, useOrder3 = false, flag3=false;
            int j1=0, j2=0, jA=0, jB=0, total=0;
            int bailout = 4;
            // Smoothing needs a larger escape radius so that the fractional iteration count is
            // stable. Without it the plain radius-2 test (|z|^2 > 4) is used.
            if (flagSmooth) bailout = highBailout;

            // Create temporary work array
            double[,] imageDataTemp = (double[,])imageData.Clone();
            // All writes go to these copies and are copied back only at the end. The caller's
            // arrays therefore keep their old content until every row is done, and the quick-pan
            // and refresh checks below read the copy.
            int[,] glitchFlagTemp = (int[,])glitchFlag.Clone();

            // Reset before the render. It is set again only if at least one pixel is flagged.
            flagGlitch = false;
            int cntFlagGlitch = 0;
            
            // DLL options, degree of parallelism
            double temp;
            // -1 tells the Task Parallel Library to use no limit.
            int degreeOfParallelism = -1, coresTotal = Environment.ProcessorCount;
            string statusBarReport = "";
            // flagDllOption is the number of logical processors to leave free. The limit applies
            // only when at least one processor would remain. For example, 8 cores with
            // flagDllOption = 2 use 6 threads, and flagDllOption = 8 leaves the limit off.
            if (flagDllOption > -1 && coresTotal - flagDllOption > 0) {
                degreeOfParallelism = coresTotal - flagDllOption;
                statusBarReport = string.Format("      Degree of parallelism limited to {0}.", degreeOfParallelism);
            }
            var options = new ParallelOptions();
            
            // Parallelization options
            options.MaxDegreeOfParallelism = degreeOfParallelism;

            // Set up interface to Excel
            excelApp = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // numPointsMP == 1 is the first pass over the image. Larger values are correction
            // passes with a further reference point, so the status text differs.
            if (numPointsMP == 1) 
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", coresTotal, statusBarReport);
            else excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", coresTotal, numPointsMP, statusBarReport);
            
            //-------------------------
            // Compute series info
            //-------------------------
            if (numPointsMP == 1) {
                // Fewer than 10 reference iterations make the series not worth fitting. On a
                // correction pass the series is also skipped when prevGlitchInfo2 is below 10.
                if (iteration < 10) skipSeriesFlag = true;
            } else if (iteration < 10 || prevGlitchInfo2 < 10) {
                skipSeriesFlag = true;
            }
            if (!skipSeriesFlag) {
                // Seed values at iteration 1 for the first and second order coefficients.
                // Iteration 0 is left at zero, so each recurrence below starts from these values.
                A1r[0+1] = -2 * xMP[0 + 1, 0 + 1] + 1;
                A2r[0+1] = 2 * yMP[0 + 1, 0 + 1];
                B1r[0+1] = 1;
                B2r[0+1] = -1;

                A1i[0+1] = -A2r[0+1];
                A2i[0+1] = A1r[0+1];
                B3i[0+1] = 2;

                // flag3 stays true only if the order 5 pass reaches the end without overflow.
                // Otherwise an order 3 pass resumes where it stopped.
                flag3 = true;
                for (int j = 2; j <= iteration - 1; j++) {
                    jL1 = j;
                    // flag2 is true while the order 1 to 3 terms of this step are unchecked. After
                    // a break it shows which group overflowed.
                    flag2 = true;

                    // The recurrence alternates between adding and subtracting the pixel offset on
                    // odd and even iterations. The constant term of the first order coefficient
                    // flips sign with it, so this must match the parity test in the pixel loop.
                    if ((j + 1) % 2 == 1) {
                        temp = -1;
                    } else {
                        temp = 1;
                    }

                    A1r[j] = 2 * (-A1i[j - 1] * yMP[j,0 + 1] + A1r[j - 1] * xMP[j,0 + 1]) + temp;
                    A2r[j] = 2 * (-A2i[j - 1] * yMP[j,0 + 1] + A2r[j - 1] * xMP[j,0 + 1]);
                    
                    B1r[j] = -A1i[j - 1]*A1i[j - 1] + A1r[j - 1]*A1r[j - 1] + 2 * (-B1i[j - 1] * yMP[j,0 + 1] + B1r[j - 1] * xMP[j,0 + 1]);
                    B2r[j] = -A2i[j - 1]*A2i[j - 1] + A2r[j - 1]*A2r[j - 1] + 2 * (-B2i[j - 1] * yMP[j,0 + 1] + B2r[j - 1] * xMP[j,0 + 1]);
                    B3r[j] = 2 * (-A1i[j - 1]*A2i[j - 1] + A1r[j - 1]*A2r[j - 1] - B3i[j - 1] * yMP[j,0 + 1] + B3r[j - 1] * xMP[j,0 + 1]);

                    C1r[j] = 2 * (-A1i[j - 1]*B1i[j - 1] + A1r[j - 1]*B1r[j - 1] - C1i[j - 1] * yMP[j, 0 + 1] + C1r[j - 1] * xMP[j, 0 + 1]);
                    C2r[j] = 2 * (-A2i[j - 1]*B2i[j - 1] + A2r[j - 1]*B2r[j - 1] - C2i[j - 1] * yMP[j, 0 + 1] + C2r[j - 1] * xMP[j, 0 + 1]);
                    C3r[j] = 2 * (-A1i[j - 1]*B3i[j - 1] + A1r[j - 1]*B3r[j - 1] - A2i[j - 1]*B1i[j - 1] + A2r[j - 1]*B1r[j - 1] - C3i[j - 1] * yMP[j, 0 + 1] + C3r[j - 1] * xMP[j, 0 + 1]);
                    C4r[j] = 2 * (-A1i[j - 1]*B2i[j - 1] + A1r[j - 1]*B2r[j - 1] - A2i[j - 1]*B3i[j - 1] + A2r[j - 1]*B3r[j - 1] - C4i[j - 1] * yMP[j, 0 + 1] + C4r[j - 1] * xMP[j, 0 + 1]);
                    
                    A1i[j] = 2 * (A1i[j - 1] * xMP[j,0 + 1] + A1r[j - 1] * yMP[j,0 + 1]);
                    A2i[j] = 2 * (A2i[j - 1] * xMP[j,0 + 1] + A2r[j - 1] * yMP[j,0 + 1]) + temp;

                    B1i[j] = 2 * (A1i[j - 1]*A1r[j - 1] + B1i[j - 1] * xMP[j,0 + 1] + B1r[j - 1] * yMP[j,0 + 1]);
                    B2i[j] = 2 * (A2i[j - 1]*A2r[j - 1] + B2i[j - 1] * xMP[j,0 + 1] + B2r[j - 1] * yMP[j,0 + 1]);
                    B3i[j] = 2 * (A1i[j - 1]*A2r[j - 1] + A1r[j - 1]*A2i[j - 1] + B3i[j - 1] * xMP[j,0 + 1] + B3r[j - 1] * yMP[j,0 + 1]);

                    C1i[j] = 2 * (A1i[j - 1]*B1r[j - 1] + A1r[j - 1]*B1i[j - 1] + C1i[j - 1] * xMP[j, 0 + 1] + C1r[j - 1] * yMP[j, 0 + 1]);
                    C2i[j] = 2 * (A2i[j - 1]*B2r[j - 1] + A2r[j - 1]*B2i[j - 1] + C2i[j - 1] * xMP[j, 0 + 1] + C2r[j - 1] * yMP[j, 0 + 1]);
                    C3i[j] = 2 * (A1i[j - 1]*B3r[j - 1] + A1r[j - 1]*B3i[j - 1] + A2i[j - 1]*B1r[j - 1] + A2r[j - 1]*B1i[j - 1] + C3i[j - 1] * xMP[j, 0 + 1] + C3r[j - 1] * yMP[j, 0 + 1]);
                    C4i[j] = 2 * (A1i[j - 1]*B2r[j - 1] + A1r[j - 1]*B2i[j - 1] + A2i[j - 1]*B3r[j - 1] + A2r[j - 1]*B3i[j - 1] + C4i[j - 1] * xMP[j, 0 + 1] + C4r[j - 1] * yMP[j, 0 + 1]);

                    // Once a coefficient overflows, every later one is useless. The loop stops
                    // here, and the index reached is used as the limit of the order 3 series.
                    if (double.IsInfinity(C4i[j]) || double.IsInfinity(C4r[j]) || double.IsInfinity(C3i[j]) || double.IsInfinity(C3r[j]) || double.IsInfinity(C2i[j]) || double.IsInfinity(C2r[j]) || 
                        double.IsInfinity(C1i[j]) || double.IsInfinity(C1r[j]) || double.IsInfinity(B3i[j]) || double.IsInfinity(B3r[j]) || double.IsInfinity(B2i[j]) || double.IsInfinity(B2r[j]) || 
                        double.IsInfinity(B1i[j]) || double.IsInfinity(B1r[j]) || double.IsInfinity(A2i[j]) || double.IsInfinity(A2r[j]) || double.IsInfinity(A1i[j]) || double.IsInfinity(A1r[j]) ) {
                            breakLoop1 = true;
                        break;
                    }

                    flag2 = false;

                    //------------------
                    // order 5
                    //------------------
                    D1r[j] = -B1i[j - 1]*B1i[j - 1] + B1r[j - 1]*B1r[j - 1] + 2 * (-A1i[j - 1]*C1i[j - 1] + A1r[j - 1]*C1r[j - 1] - D1i[j - 1] * yMP[j, 0 + 1] + D1r[j - 1] * xMP[j, 0 + 1]);
                    D2r[j] = -B2i[j - 1]*B2i[j - 1] + B2r[j - 1]*B2r[j - 1] + 2 * (-A2i[j - 1]*C2i[j - 1] + A2r[j - 1]*C2r[j - 1] - D2i[j - 1] * yMP[j, 0 + 1] + D2r[j - 1] * xMP[j, 0 + 1]);
                    D3r[j] = 2 * (-A1i[j - 1]*C3i[j - 1] + A1r[j - 1]*C3r[j - 1] - A2i[j - 1]*C1i[j - 1] + A2r[j - 1]*C1r[j - 1] - B1i[j - 1]*B3i[j - 1] + B1r[j - 1]*B3r[j - 1] - D3i[j - 1] * yMP[j, 0 + 1] + D3r[j - 1] * xMP[j, 0 + 1]);
                    D4r[j] = 2 * (-A1i[j - 1]*C2i[j - 1] + A1r[j - 1]*C2r[j - 1] - A2i[j - 1]*C4i[j - 1] + A2r[j - 1]*C4r[j - 1] - B2i[j - 1]*B3i[j - 1] + B2r[j - 1]*B3r[j - 1] - D4i[j - 1] * yMP[j, 0 + 1] + D4r[j - 1] * xMP[j, 0 + 1]);
                    D5r[j] = -B3i[j - 1]*B3i[j - 1] + B3r[j - 1]*B3r[j - 1] + 2 * (-A1i[j - 1]*C4i[j - 1] + A1r[j - 1]*C4r[j - 1] - A2i[j - 1]*C3i[j - 1] + A2r[j - 1]*C3r[j - 1] - B1i[j - 1]*B2i[j - 1] + B1r[j - 1]*B2r[j - 1] - D5i[j - 1] * yMP[j, 0 + 1] + D5r[j - 1] * xMP[j, 0 + 1]);

                    E1r[j] = 2 * (-A1i[j - 1]*D1i[j - 1] + A1r[j - 1]*D1r[j - 1] - B1i[j - 1]*C1i[j - 1] + B1r[j - 1]*C1r[j - 1] - E1i[j - 1] * yMP[j, 0 + 1] + E1r[j - 1] * xMP[j, 0 + 1]);
                    E2r[j] = 2 * (-A2i[j - 1]*D2i[j - 1] + A2r[j - 1]*D2r[j - 1] - B2i[j - 1]*C2i[j - 1] + B2r[j - 1]*C2r[j - 1] - E2i[j - 1] * yMP[j, 0 + 1] + E2r[j - 1] * xMP[j, 0 + 1]);
                    E3r[j] = 2 * (-A1i[j - 1]*D3i[j - 1] + A1r[j - 1]*D3r[j - 1] - A2i[j - 1]*D1i[j - 1] + A2r[j - 1]*D1r[j - 1] - B1i[j - 1]*C3i[j - 1] + B1r[j - 1]*C3r[j - 1] - B3i[j - 1]*C1i[j - 1] + B3r[j - 1]*C1r[j - 1] - E3i[j - 1] * yMP[j, 0 + 1] + E3r[j - 1] * xMP[j, 0 + 1]);
                    E4r[j] = 2 * (-A1i[j - 1]*D2i[j - 1] + A1r[j - 1]*D2r[j - 1] - A2i[j - 1]*D4i[j - 1] + A2r[j - 1]*D4r[j - 1] - B2i[j - 1]*C4i[j - 1] + B2r[j - 1]*C4r[j - 1] - B3i[j - 1]*C2i[j - 1] + B3r[j - 1]*C2r[j - 1] - E4i[j - 1] * yMP[j, 0 + 1] + E4r[j - 1] * xMP[j, 0 + 1]);
                    E5r[j] = 2 * (-A1i[j - 1]*D5i[j - 1] + A1r[j - 1]*D5r[j - 1] - A2i[j - 1]*D3i[j - 1] + A2r[j - 1]*D3r[j - 1] - B1i[j - 1]*C4i[j - 1] + B1r[j - 1]*C4r[j - 1] - B2i[j - 1]*C1i[j - 1] + B2r[j - 1]*C1r[j - 1] - B3i[j - 1]*C3i[j - 1] + B3r[j - 1]*C3r[j - 1] - E5i[j - 1] * yMP[j, 0 + 1] + E5r[j - 1] * xMP[j, 0 + 1]);
                    E6r[j] = 2 * (-A1i[j - 1]*D4i[j - 1] + A1r[j - 1]*D4r[j - 1] - A2i[j - 1]*D5i[j - 1] + A2r[j - 1]*D5r[j - 1] - B1i[j - 1]*C2i[j - 1] + B1r[j - 1]*C2r[j - 1] - B2i[j - 1]*C3i[j - 1] + B2r[j - 1]*C3r[j - 1] - B3i[j - 1]*C4i[j - 1] + B3r[j - 1]*C4r[j - 1] - E6i[j - 1] * yMP[j, 0 + 1] + E6r[j - 1] * xMP[j, 0 + 1]);
                    
                    D1i[j] = 2 * (A1i[j - 1]*C1r[j - 1] + A1r[j - 1]*C1i[j - 1] + B1i[j - 1]*B1r[j - 1] + D1i[j - 1] * xMP[j, 0 + 1] + D1r[j - 1] * yMP[j, 0 + 1]);
                    D2i[j] =  2 * (A2i[j - 1]*C2r[j - 1] + A2r[j - 1]*C2i[j - 1] + B2i[j - 1]*B2r[j - 1] + D2i[j - 1] * xMP[j, 0 + 1] + D2r[j - 1] * yMP[j, 0 + 1]);
                    D3i[j] = 2 * (A1i[j - 1]*C3r[j - 1] + A1r[j - 1]*C3i[j - 1] + A2i[j - 1]*C1r[j - 1] + A2r[j - 1]*C1i[j - 1] + B1i[j - 1]*B3r[j - 1] + B1r[j - 1]*B3i[j - 1] + D3i[j - 1] * xMP[j, 0 + 1] + D3r[j - 1] * yMP[j, 0 + 1]);
                    D4i[j] = 2 * (A1i[j - 1]*C2r[j - 1] + A1r[j - 1]*C2i[j - 1] + A2i[j - 1]*C4r[j - 1] + A2r[j - 1]*C4i[j - 1] + B2i[j - 1]*B3r[j - 1] + B2r[j - 1]*B3i[j - 1] + D4i[j - 1] * xMP[j, 0 + 1] + D4r[j - 1] * yMP[j, 0 + 1]);
                    D5i[j] = 2 * (A1i[j - 1]*C4r[j - 1] + A1r[j - 1]*C4i[j - 1] + A2i[j - 1]*C3r[j - 1] + A2r[j - 1]*C3i[j - 1] + B1i[j - 1]*B2r[j - 1] + B1r[j - 1]*B2i[j - 1] + B3i[j - 1]*B3r[j - 1] + D5i[j - 1] * xMP[j, 0 + 1] + D5r[j - 1] * yMP[j, 0 + 1]);

                    E1i[j] = 2 * (A1i[j - 1]*D1r[j - 1] + A1r[j - 1]*D1i[j - 1] + B1i[j - 1]*C1r[j - 1] + B1r[j - 1]*C1i[j - 1] + E1i[j - 1] * xMP[j, 0 + 1] + E1r[j - 1] * yMP[j, 0 + 1]);
                    E2i[j] = 2 * (A2i[j - 1]*D2r[j - 1] + A2r[j - 1]*D2i[j - 1] + B2i[j - 1]*C2r[j - 1] + B2r[j - 1]*C2i[j - 1] + E2i[j - 1] * xMP[j, 0 + 1] + E2r[j - 1] * yMP[j, 0 + 1]);
                    E3i[j] = 2 * (A1i[j - 1]*D3r[j - 1] + A1r[j - 1]*D3i[j - 1] + A2i[j - 1]*D1r[j - 1] + A2r[j - 1]*D1i[j - 1] + B1i[j - 1]*C3r[j - 1] + B1r[j - 1]*C3i[j - 1] + B3i[j - 1]*C1r[j - 1] + B3r[j - 1]*C1i[j - 1] + E3i[j - 1] * xMP[j, 0 + 1] + E3r[j - 1] * yMP[j, 0 + 1]);
                    E4i[j] = 2 * (A1i[j - 1]*D2r[j - 1] + A1r[j - 1]*D2i[j - 1] + A2i[j - 1]*D4r[j - 1] + A2r[j - 1]*D4i[j - 1] + B2i[j - 1]*C4r[j - 1] + B2r[j - 1]*C4i[j - 1] + B3i[j - 1]*C2r[j - 1] + B3r[j - 1]*C2i[j - 1] + E4i[j - 1] * xMP[j, 0 + 1] + E4r[j - 1] * yMP[j, 0 + 1]);
                    E5i[j] = 2 * (A1i[j - 1]*D5r[j - 1] + A1r[j - 1]*D5i[j - 1] + A2i[j - 1]*D3r[j - 1] + A2r[j - 1]*D3i[j - 1] + B1i[j - 1]*C4r[j - 1] + B1r[j - 1]*C4i[j - 1] + B2i[j - 1]*C1r[j - 1] + B2r[j - 1]*C1i[j - 1] + B3i[j - 1]*C3r[j - 1] + B3r[j - 1]*C3i[j - 1] + E5i[j - 1] * xMP[j, 0 + 1] + E5r[j - 1] * yMP[j, 0 + 1]);
                    E6i[j] = 2 * (A1i[j - 1]*D4r[j - 1] + A1r[j - 1]*D4i[j - 1] + A2i[j - 1]*D5r[j - 1] + A2r[j - 1]*D5i[j - 1] + B1i[j - 1]*C2r[j - 1] + B1r[j - 1]*C2i[j - 1] + B2i[j - 1]*C3r[j - 1] + B2r[j - 1]*C3i[j - 1] + B3i[j - 1]*C4r[j - 1] + B3r[j - 1]*C4i[j - 1] + E6i[j - 1] * xMP[j, 0 + 1] + E6r[j - 1] * yMP[j, 0 + 1]);

                    // Overflow in the order 4 or 5 terms only ends the order 5 series. The lower
                    // orders stay valid, so the order 3 loop carries on from here.
                    if (double.IsInfinity(E6i[j]) || double.IsInfinity(E6r[j]) || double.IsInfinity(E5i[j]) || double.IsInfinity(E5r[j]) || double.IsInfinity(E4i[j]) || double.IsInfinity(E4r[j]) || 
                        double.IsInfinity(E3i[j]) || double.IsInfinity(E3r[j]) || double.IsInfinity(E2i[j]) || double.IsInfinity(E2r[j]) || double.IsInfinity(E1i[j]) || double.IsInfinity(E1r[j]) || 
                        double.IsInfinity(D5i[j]) || double.IsInfinity(D5r[j]) || double.IsInfinity(D4i[j]) || double.IsInfinity(D4r[j]) || double.IsInfinity(D3i[j]) || double.IsInfinity(D3r[j]) || 
                        double.IsInfinity(D2i[j]) || double.IsInfinity(D2r[j]) || double.IsInfinity(D1i[j]) || double.IsInfinity(D1r[j])) {
                            breakLoop1 = true;
                        break;
                    }
                }
                if (breakLoop1) {
                    // An order 4 or 5 overflow sets j1, the last usable order 5 index, and reopens
                    // the order 3 loop from total + 1. An order 1 to 3 overflow sets j2 directly.
                    if (!flag2) {
                        j1 = jL1 - 1;
                        breakLoop1 = false;
                        flag3 = false;
                        total = jL1;
                    } else {
                        j2 = jL1 - 1;
                        jL1--;
                    }
                }
                // order 3
                if (!flag3) {
                    // Continues only the order 1 to 3 coefficients past the point where order 5
                    // overflowed. D* and E* beyond j1 are never read.
                    for (int j = total + 1; j <= iteration - 1; j++) {
                        jL1 = j;

                        if ((j + 1) % 2 == 1) {
                            temp = -1;
                        } else {
                            temp = 1;
                        }

                        A1r[j] = 2 * (-A1i[j - 1] * yMP[j,0 + 1] + A1r[j - 1] * xMP[j,0 + 1]) + temp;
                        A2r[j] = 2 * (-A2i[j - 1] * yMP[j,0 + 1] + A2r[j - 1] * xMP[j,0 + 1]);
                    
                        B1r[j] = -A1i[j - 1]*A1i[j - 1] + A1r[j - 1]*A1r[j - 1] + 2 * (-B1i[j - 1] * yMP[j,0 + 1] + B1r[j - 1] * xMP[j,0 + 1]);
                        B2r[j] = -A2i[j - 1]*A2i[j - 1] + A2r[j - 1]*A2r[j - 1] + 2 * (-B2i[j - 1] * yMP[j,0 + 1] + B2r[j - 1] * xMP[j,0 + 1]);
                        B3r[j] = 2 * (-A1i[j - 1]*A2i[j - 1] + A1r[j - 1]*A2r[j - 1] - B3i[j - 1] * yMP[j,0 + 1] + B3r[j - 1] * xMP[j,0 + 1]);

                        C1r[j] = 2 * (-A1i[j - 1]*B1i[j - 1] + A1r[j - 1]*B1r[j - 1] - C1i[j - 1] * yMP[j, 0 + 1] + C1r[j - 1] * xMP[j, 0 + 1]);
                        C2r[j] = 2 * (-A2i[j - 1]*B2i[j - 1] + A2r[j - 1]*B2r[j - 1] - C2i[j - 1] * yMP[j, 0 + 1] + C2r[j - 1] * xMP[j, 0 + 1]);
                        C3r[j] = 2 * (-A1i[j - 1]*B3i[j - 1] + A1r[j - 1]*B3r[j - 1] - A2i[j - 1]*B1i[j - 1] + A2r[j - 1]*B1r[j - 1] - C3i[j - 1] * yMP[j, 0 + 1] + C3r[j - 1] * xMP[j, 0 + 1]);
                        C4r[j] = 2 * (-A1i[j - 1]*B2i[j - 1] + A1r[j - 1]*B2r[j - 1] - A2i[j - 1]*B3i[j - 1] + A2r[j - 1]*B3r[j - 1] - C4i[j - 1] * yMP[j, 0 + 1] + C4r[j - 1] * xMP[j, 0 + 1]);

                        A1i[j] = 2 * (A1i[j - 1] * xMP[j,0 + 1] + A1r[j - 1] * yMP[j,0 + 1]);
                        A2i[j] = 2 * (A2i[j - 1] * xMP[j,0 + 1] + A2r[j - 1] * yMP[j,0 + 1]) + temp;

                        B1i[j] = 2 * (A1i[j - 1]*A1r[j - 1] + B1i[j - 1] * xMP[j,0 + 1] + B1r[j - 1] * yMP[j,0 + 1]);
                        B2i[j] = 2 * (A2i[j - 1]*A2r[j - 1] + B2i[j - 1] * xMP[j,0 + 1] + B2r[j - 1] * yMP[j,0 + 1]);
                        B3i[j] = 2 * (A1i[j - 1]*A2r[j - 1] + A1r[j - 1]*A2i[j - 1] + B3i[j - 1] * xMP[j,0 + 1] + B3r[j - 1] * yMP[j,0 + 1]);

                        C1i[j] = 2 * (A1i[j - 1]*B1r[j - 1] + A1r[j - 1]*B1i[j - 1] + C1i[j - 1] * xMP[j, 0 + 1] + C1r[j - 1] * yMP[j, 0 + 1]);
                        C2i[j] = 2 * (A2i[j - 1]*B2r[j - 1] + A2r[j - 1]*B2i[j - 1] + C2i[j - 1] * xMP[j, 0 + 1] + C2r[j - 1] * yMP[j, 0 + 1]);
                        C3i[j] = 2 * (A1i[j - 1]*B3r[j - 1] + A1r[j - 1]*B3i[j - 1] + A2i[j - 1]*B1r[j - 1] + A2r[j - 1]*B1i[j - 1] + C3i[j - 1] * xMP[j, 0 + 1] + C3r[j - 1] * yMP[j, 0 + 1]);
                        C4i[j] = 2 * (A1i[j - 1]*B2r[j - 1] + A1r[j - 1]*B2i[j - 1] + A2i[j - 1]*B3r[j - 1] + A2r[j - 1]*B3i[j - 1] + C4i[j - 1] * xMP[j, 0 + 1] + C4r[j - 1] * yMP[j, 0 + 1]);

                        if (double.IsInfinity(C4i[j]) || double.IsInfinity(C4r[j]) || double.IsInfinity(C3i[j]) || double.IsInfinity(C3r[j]) || double.IsInfinity(C2i[j]) || double.IsInfinity(C2r[j]) || 
                            double.IsInfinity(C1i[j]) || double.IsInfinity(C1r[j]) || double.IsInfinity(B3i[j]) || double.IsInfinity(B3r[j]) || double.IsInfinity(B2i[j]) || double.IsInfinity(B2r[j]) || 
                            double.IsInfinity(B1i[j]) || double.IsInfinity(B1r[j]) || double.IsInfinity(A2i[j]) || double.IsInfinity(A2r[j]) || double.IsInfinity(A1i[j]) || double.IsInfinity(A1r[j]) ) {
                                breakLoop1 = true;
                            break;
                        }
                    }
                    if (breakLoop1) {
                        j2 = jL1 - 1;
                        jL1--;
                    }
                }
            }
            // Without an overflow, j1 and j2 are still 0 and take the last index reached, so both
            // series may be used up to the end of the reference orbit.
            if (j2 == 0) j2 = jL1;
            if (j1 == 0) j1 = jL1;
            // Too few usable coefficients, so iterate every pixel from the start.
            if (jL1 < 10) skipSeriesFlag = true;

            if (!skipSeriesFlag) {
                // Test the series at the four corners of the region. These have the largest
                // offsets from the reference, so a term count that holds there is taken for the
                // whole image.
                for (int j = 1; j <= 4; j++) {
                    int lrRef;
                    int lcRef;
                    double lzrP;
                    double lziP;
                    if (j == 1) {
                        lrRef = rr1;
                        lcRef = cc1;
                    } else if (j == 2) {
                        lrRef = rr1;
                        lcRef = cc2;
                    } else if (j == 3) {
                        lrRef = rr2;
                        lcRef = cc1;
                    } else {
                        lrRef = rr2;
                        lcRef = cc2;
                    }
                    lzrP = x0 + scaleTerm * lcRef;
                    lziP = y0 - scaleTerm * lrRef;
                    double[] Zr = new double[iteration], Zi= new double[iteration];
                    double zAr, zAi, zA1;
                    int j922 = 1;
                    double zrPA = lzrP, ziPA = lziP;
                    // Corner offset from the reference point. The direct perturbation orbit Zr/Zi
                    // below is the exact value the series must reproduce.
                    double deltaCr2 = lcRef * scaleTerm, deltaCi2 = -lrRef * scaleTerm;
                    // The perturbed orbit starts at minus the offset, matching the start used for
                    // pixels without a series skip.
                    double dzAr = -deltaCr2, dzAi = -deltaCi2;
                    double dzr7 = -deltaCr2, dzi7 = -deltaCi2;
                    bool flag9 = false;
                    Zr[0] = dzr7;
                    Zi[0] = dzi7;
                    // Direct perturbation of the corner orbit. It stops early on a glitch
                    // candidate, on escape of the full value, or when the delta exceeds
                    // divThreshold. j922 records how far the comparison may go.
                    for (int n = 1; n <= jL1 - 1; n++) {
                        j922 = n;
                        zAr = xMP[n,0 + 1];
                        zAi = yMP[n,0 + 1];
                        zrPA = dzAr + zAr;
                        ziPA = dzAi + zAi;
                        if (zrPA * zrPA + ziPA * ziPA < glitchDetect[n,0 + 1]) {
                            flag9 = true;
                            break;
                        } else if (zrPA * zrPA + ziPA * ziPA > bailout) {
                            flag9 = true;
                            break;
                        }
                        if ((n + 1) % 2 == 1) {
                            zA1 = 2 * (zAr * dzAr - zAi * dzAi) + dzAr * dzAr - dzAi * dzAi - deltaCr2; // Even order
                            dzAi = 2 * (zAr * dzAi + zAi * dzAr + dzAr * dzAi) - deltaCi2;
                        } else {
                            zA1 = 2 * (zAr * dzAr - zAi * dzAi) + dzAr * dzAr - dzAi * dzAi + deltaCr2; //Odd order
                            dzAi = 2 * (zAr * dzAi + zAi * dzAr + dzAr * dzAi) + deltaCi2;
                        }
                        
                        dzAr = zA1;
                        if (dzAr * dzAr + dzAi * dzAi > divThreshold)
                        {
                            flag9 = true;
                            break;
                        }
                        Zr[n] = dzAr;
                        Zi[n] = dzAi;
                    }
                    // A run that ended without a break counts its last step as usable.
                    if (!flag9) j922++;

                    // A corner orbit shorter than 11 steps leaves too few terms to test, so the
                    // series is dropped for the whole image.
                    if (j922 < 11) {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    int loopArg1 = Math.Min(j2 - 1, j922 - 1);
                    int j9 = 1;
                    flag9 = false;
                    // Find the first iteration where the order 3 series departs from the exact
                    // corner orbit by more than seriesTolerance in relative terms. For example, Zr
                    // = 1e-6 and c9r = 1.0001e-6 give a relative error of 1e-4.
                    for (int n1 = 1; n1 <= loopArg1 - 1; n1++) {  //terms of c for which to check error
                        j9 = n1 + 1;
                        double c9r = A1r[n1] * deltaCr2 + A2r[n1] * deltaCi2 +  // First order
                                        B1r[n1] * deltaCr2 * deltaCr2 + B2r[n1] * deltaCi2 * deltaCi2 + B3r[n1] * deltaCr2 * deltaCi2 + // 2nd order
                                        C1r[n1] * deltaCr2 * deltaCr2 * deltaCr2 + C2r[n1] * deltaCi2 * deltaCi2 * deltaCi2 + C3r[n1] * deltaCr2 * deltaCr2 * deltaCi2 + C4r[n1] * deltaCr2 * deltaCi2 * deltaCi2; // 3rd
                        double c9i = A1i[n1] * deltaCr2 + A2i[n1] * deltaCi2 + // First order
                                    B1i[n1] * deltaCr2 * deltaCr2 + B2i[n1] * deltaCi2 * deltaCi2 + 
                                    B3i[n1] * deltaCr2 * deltaCi2 + // 2nd order
                                    C1i[n1] * deltaCr2 * deltaCr2 * deltaCr2 + C2i[n1] * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    C3i[n1] * deltaCr2 * deltaCr2 * deltaCi2 + C4i[n1] * deltaCr2 * deltaCi2 * deltaCi2; // 3rd

                        //check for zeroes
                        if (Zr[n1] == 0 || Zi[n1] == 0) {
                            flag9 = true;
                            break;
                        }
                        if (Math.Abs((Zr[n1] - c9r) / Zr[n1]) > seriesTolerance) {
                            flag9 = true;
                            break;
                        }
                        if (Math.Abs((Zi[n1] - c9i) / Zi[n1]) > seriesTolerance) {
                            flag9 = true;
                            break;
                        }
                    }
                    // After a failure, step back to the last index that passed.
                    if (flag9) j9--;

//Next, we run a variant on the same process for the order 5 series, up to
//the value of j1.  The order 5 series is generally accurate for at least
//100 terms; we just need to find out how many.
                    if (j == 1) jA = j9;
                    else if (j9 < jA) jA = j9;

                    int loopArg2 = Math.Min(j1 - 1, j922 - 1);
                    int j10 = j9;
                    if (jB == -1) {
                        j10 = loopArg2 + 1;
                    }

                    flag9 = false;
                    // The order 5 test starts where the order 3 test stopped. Indices below j10
                    // are taken as already checked, since a higher order series is at least as
                    // accurate there.
                    for (int n1 = j10 - 1; n1 <= loopArg2-1; n1++) {
                        j9 = n1 + 1;
                        double c9r = A1r[n1] * deltaCr2 + A2r[n1] * deltaCi2 + // First order
                                    B1r[n1] * deltaCr2 * deltaCr2 + B2r[n1] * deltaCi2 * deltaCi2 + 
                                    B3r[n1] * deltaCr2 * deltaCi2 + // 2nd order
                                    C1r[n1] * deltaCr2 * deltaCr2 * deltaCr2 + C2r[n1] * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    C3r[n1] * deltaCr2 * deltaCr2 * deltaCi2 + C4r[n1] * deltaCr2 * deltaCi2 * deltaCi2 + // 3rd
                                    D1r[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 + D2r[n1] * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    D3r[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 + 
                                    D4r[n1] * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    D5r[n1] * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 + // 4th
                                    E1r[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 + E2r[n1] * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    E3r[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 +  
                                    E4r[n1] * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    E5r[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 +  
                                    E6r[n1] * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2; // 5th
                        double c9i = A1i[n1] * deltaCr2 + A2i[n1] * deltaCi2 + // First order
                                    B1i[n1] * deltaCr2 * deltaCr2 + B2i[n1] * deltaCi2 * deltaCi2 + B3i[n1] * deltaCr2 * deltaCi2 + // 2nd order
                                    C1i[n1] * deltaCr2 * deltaCr2 * deltaCr2 + C2i[n1] * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    C3i[n1] * deltaCr2 * deltaCr2 * deltaCi2 + C4i[n1] * deltaCr2 * deltaCi2 * deltaCi2 + // 3rd
                                    D1i[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 + D2i[n1] * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    D3i[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 + D4i[n1] * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    D5i[n1] * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 + // 4th
                                    E1i[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 + E2i[n1] * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    E3i[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 +  
                                    E4i[n1] * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2 * deltaCi2 + 
                                    E5i[n1] * deltaCr2 * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 +  
                                    E6i[n1] * deltaCr2 * deltaCr2 * deltaCi2 * deltaCi2 * deltaCi2; // 5th

                        //check for zeroes
                        if (Zr[n1] == 0 || Zi[n1] == 0) {
                            flag9 = true;
                            break;
                        }
                        if (Math.Abs((Zr[n1] - c9r) / Zr[n1]) > seriesTolerance) {
                            flag9 = true;
                            break;
                        }
                        if (Math.Abs((Zi[n1] - c9i) / Zi[n1]) > seriesTolerance) {
                            flag9 = true;
                            break;
                        }
                    }
                    // No order 5 index passed beyond where order 3 stopped, so this corner gives
                    // no order 5 count.
                    if (j9 == j10) j9 = 0;

                    if (flag9)j9--;
                    // jB is the minimum order 5 count over the corners, in the same way as jA.
                    if (j == 1) jB = j9;
                    else if (j9 < jB) jB = j9;

                    // If neither series holds for at least 5 terms at this corner, the skip would
                    // gain nothing, so the series is dropped.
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
                        skipNumber = jA;
                        useOrder3 = true;
                    } else {
                        skipNumber = jB; // Most typical use is the order 5 series.
                        useOrder3 = false; // arbitrary, essentially.
                    }
                }
            }
            // Only the first pass reports the skip count back to the caller.
            if (numPointsMP == 1) numSkip = skipNumber;
            //******************************************************************************        
            //---------------------------
            // Z-iteration hybrid loop
            //---------------------------
            int numOuterLoops = getOuterLoopNum(r);
            // Rows are split into numOuterLoops batches, with the remainder going to the first
            // batches. For example, r = 10 and 3 loops give batches of 4, 3 and 3 rows.
            int numRowsPerLoop = r / numOuterLoops;
            int numRowsRemainder = r % numOuterLoops;
            int total11 = 0;
            for (int j = 0; j < numOuterLoops; j++) {
                int count;
                if (j < numRowsRemainder) {
                    count = numRowsPerLoop + 1;
                } else {
                    count = numRowsPerLoop;
                }
                total11 += count;
                // Each batch runs in parallel, and the calling thread waits for it before updating
                // the status bar. The Excel object is therefore only touched between batches.
                Parallel.For(total11 - count, total11, options, ri => {
                    // c is the row offset from the reference in full-resolution rows.
                    int c = res * ri + rr1;
                    double rowCoord = ziP - pixelStepP * ri;
                    // Starts one step left of the first column because the step is added at the
                    // top of each column.
                    double colCoord = zrP - pixelStepP;
                    double ba, bb, za = 0, zr = 0;
                    double temp1;
                    double zi7 = 0;
                    double zi = 0;
                    double zr0;
                    double zrD, ziD;
                    int n = 0;
                    bool flagInit, flagTemp;
                    double iterFloatC = 0;
                    double l2;
                    for (int col = cc1; col <= cc2; col += res) {
                        flagInit = false;
                        colCoord += pixelStepP;
                        // The pixel at zero offset from the reference is skipped and left
                        // unchanged.
                        if (col == 0 && c == 0) continue;
                        //Check to see if quick-pan was done
                        if ((refreshType < 1 || (refreshType == 2 &&((Int32)imageDataTemp[rRef - 1 + c, cRef - 1 + col] == prevMaxIter ||  
                                        refreshType == 2 && numPointsMP > 1)) ) ) {
                            if (refreshType == -1 && numPointsMP == 1) {
                                // After a quick pan, quickPan decides whether the pixel already
                                // holds a usable value and can be left alone.
                                flagInit = quickPan(dr, dc, rRef + c, cRef + col, navSize);
                            }
                            // A correction pass only recomputes pixels flagged as glitched on the
                            // previous pass. Unflagged pixels are skipped.
                            if (numPointsMP > 1 && prevGlitchFlag[rRef + c, cRef + col] == 0) {
                                flagInit = true;
                            }
                            
                            if (!flagInit) {
//**** CHOICE OF STARTING POINT FOR ITERATION ****************************************
                                int startingIter = skipNumber;
                                int nn = 1;
                                bool flagHalve = false;
                                bool flagLoop = true;
                                // Pixel offset from the reference in plane units, with the
                                // imaginary part negated because rows run downward.
                                zrD = col * scaleTerm; 
                                ziD = -c * scaleTerm;

                        //       (does this point qualify for use?)
                                //generally start at skipNumber (1 if no series).
                                if (!skipSeriesFlag) {
                                    // Evaluate the series at startingIter. If the result exceeds
                                    // divThreshold or the full value has escaped, startingIter is
                                    // halved once and tried again. A second failure breaks with nn
                                    // still 1, so the pixel is then iterated from the start.
                                    while (flagLoop) {
                                        flagLoop = false;
                                        if (useOrder3) {
                                            // The coefficients are read at startingIter - 1 and
                                            // the reference values at startingIter.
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

                                        if (zr * zr + zi * zi > divThreshold) {
                                            if (flagHalve) break;
                                            flagHalve = true;
                                            flagLoop = true;
                                        }

                                        // Full orbit value is the reference plus the delta.
                                        za = zr + xMP[startingIter,0 + 1];
                                        zi7 = zi + yMP[startingIter,0 + 1];

                                        if (za * za + zi7 * zi7 > bailout) {
                                            if (flagHalve && !flagLoop) break;
                                            flagHalve = true;
                                            flagLoop = true;
                                        }
                                        if (!flagLoop)
                                            nn = startingIter;
                                        else
                                            startingIter /= 2;
                                    }
                                }
                                // No usable skip, so start from minus the offset, matching Zr[0]
                                // in the corner test.
                                if (nn == 1) {
                                    zr = -zrD;
                                    zi = -ziD;
                                }
//**** END OF CHOICE OF STARTING POINT FOR ITERATION *********************************

                                // Z-iteration calculation begins here
                                // loop from nn to iteration
                                flagTemp = false;
                                // Perturbation loop: only the delta is iterated against the stored
                                // reference orbit. The parity test must agree with the sign
                                // convention used to build the series.
                                for (int k = nn; k <= iteration; k++) {
                                    n = k;
                                    ba = xMP[k,0 + 1];
                                    bb = yMP[k,0 + 1];
                                    za = zr + ba;
                                    zi7 = zi + bb;
                                    // check for glitch detection candidates
                                    if (za * za + zi7 * zi7 < glitchDetect[k,0 + 1])
                                    {
                                        glitchFlagTemp[rRef + c, cRef + col] = 1;
                                        // Interlocked because rows run on several threads.
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch) {
                                            // In debug mode a flagged pixel is painted at maxIter
                                            // so that glitches are visible.
                                            iterFloatC = maxIter;
                                        }
                                        flagTemp = true;
                                        break;
                                    }
                                    if (za * za + zi7 * zi7 > bailout) break;

                                    if ((k + 1) % 2 == 1) {
                                        zr0 = 2 * (ba * zr - bb * zi) + zr * zr - zi * zi - zrD; // Even order
                                        zi = 2 * (ba * zi + bb * zr + zr * zi) - ziD;
                                    } else {
                                        zr0 = 2 * (ba * zr - bb * zi) + zr * zr - zi * zi + zrD; // Odd order
                                        zi = 2 * (ba * zi + bb * zr + zr * zi) + ziD;
                                    }
                                    
                                    zr = zr0;
                                    // A delta that grows past divThreshold is no longer small
                                    // relative to the reference. Iteration then continues from the
                                    // full value below.
                                    if (zr * zr + zi * zi > divThreshold) {
                                        break;
                                    }  
                                }
                                
                                if (!flagTemp) {
                                    if (flagSmooth) {
                                        // Continue on the full value with the same alternating
                                        // sign, until |z|^2 reaches highBailout (2^20) or maxIter. The
                                        // large radius keeps the log-log smoothing accurate.
                                        while ((za * za + zi7 * zi7) < highBailout && n < maxIter) {
                                            n++;
                                            if (n % 2 == 1) {
                                                temp1 = za * za - zi7 * zi7 - colCoord;
                                                zi7 = 2 * za * zi7 - rowCoord;
                                            } else {
                                                temp1 = za * za - zi7 * zi7 + colCoord;
                                                zi7 = 2 * za * zi7 + rowCoord;
                                            }
                                            za = temp1;
                                        }
                                        if (n < maxIter) {
                                            // Fractional escape count. At |z|^2 = 2^20,
                                            // log(|z|^2)/2/log 2 = 10 and log2(10) ≈ 3.32, so the
                                            // value is n + 1 - 3.32.
                                            l2 = Math.Log(Math.Log(za * za + zi7 * zi7) / 2 / Math.Log(2)) / Math.Log(2);
                                            iterFloatC = (double)n + 1 - l2;
                                            iterFloatC = Math.Round(iterFloatC, 3); // get rid of image artifacts from machine precision.
                                        } else
                                            iterFloatC = n;
                                    } else {
                                        // for non smoothing, we can carry on from where we left off.
                                        while (za * za + zi7 * zi7 < 4 && n < maxIter) {
                                            n++;
                                            if (n % 2 == 1)
                                            {
                                                temp1 = za * za - zi7 * zi7 - colCoord;
                                                zi7 = 2 * za * zi7 - rowCoord;
                                            } else {
                                                temp1 = za * za - zi7 * zi7 + colCoord;
                                                zi7 = 2 * za * zi7 + rowCoord;
                                            }
                                            za = temp1;
                                        }
                                        iterFloatC = n;
                                    }
                                }

                                // A pixel that iterates beyond maxPastRef is also flagged as
                                // unreliable. A value of 0 turns this check off.
                                if (maxPastRef != 0 && n > maxPastRef) {
                                    glitchFlagTemp[rRef + c, cRef + col] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);
                                    if (flagDebugGlitch) {
                                        iterFloatC = maxIter;
                                    }
                                }

                                // At res > 1 the value is spread over the res-by-res block by
                                // reduceResolution. Otherwise it is stored at the single cell,
                                // with the -1 adjusting the image array's base index.
                                if (flagTemp && !flagDebugGlitch) {
                                    // A glitched pixel is left uncomputed for a later pass.
                                } else if (res == 1) {                                    
                                    imageDataTemp[rRef - 1 + c, cRef - 1 + col] = iterFloatC;
                                } else {
                                    reduceResolution(ref imageDataTemp, rRef + c, cRef + col, iterFloatC, res);
                                }
                            }
                         }
                    } //for col
                });
                // Progress is the fraction of batches done. For example, the 2nd of 4 shows 50%.
                if (numPointsMP == 1) 
                    excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", (j+1)/(double)numOuterLoops, coresTotal, statusBarReport);
                else excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", (j + 1) / (double)numOuterLoops, coresTotal, numPointsMP, statusBarReport);
            }

            // Write data from temporary array to output array allocated by calling function
            copyArray(ref imageData, imageDataTemp);
            // Copy results into the caller's arrays only after every batch has finished.
            copyArray(ref glitchFlag, glitchFlagTemp);
            // Set only if some pixel was flagged, either by glitch detection or by maxPastRef.
            if (cntFlagGlitch > 0) flagGlitch = true;
        }
    }
}
