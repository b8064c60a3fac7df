/*
 * Renders one block of the image by perturbation around a reference orbit, first fitting a
 * fifth-order series in the pixel offset so that most pixels can skip their early iterations. The
 * coefficients are built step by step from the reference values in xMP and yMP. They are then
 * tested at the four corners of the block against direct perturbation, which decides how many
 * steps may be skipped. Rows are spread across threads in batches: each pixel resumes from the
 * series, perturbs against the reference, finishes in plain double precision, and is marked for
 * another pass if it fails the glitch test. Results go into copies of the image and flag arrays,
 * which are copied back after every batch has run, while the Excel status bar reports progress.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Numerics;


namespace FraqcelLib
{
    public partial class CLoop
    {
        /// <summary>
        /// Results come back through imageData, glitchFlag, flagGlitch and numSkip. rr1..rr2 and
        /// cc1..cc2 are row and column offsets from the reference pixel, which sits at offset 0,0,
        /// and rRef and cRef place that pixel in the arrays. xMP, yMP and glitchDetect are read in
        /// column 1 at the step index up to iteration, so they need at least iteration+1 rows. A
        /// numPointsMP above 1 marks a correction pass that recomputes only pixels set in
        /// prevGlitchFlag.
        /// </summary>
        public static void mSeries5(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {

            // Spacing in the complex plane between computed pixels; at res 2 with scaleTerm 0.001,
            // neighbours lie 0.002 apart.
            double pixelStepP = scaleTerm * res;
            // Number of computed rows, both ends included: rr1 = -100, rr2 = 100 and res = 2 give
            // 200 / 2 + 1 = 101.
            int r = (rr2 - rr1) / res + 1;


            // c of the first pixel in each row, at column cc1; with x0 = -0.5, scaleTerm = 0.01
            // and cc1 = -100, zrP is -1.5.
            double zrP  = x0 + scaleTerm * cc1;
            // Row offsets grow downward while the imaginary axis grows upward, hence the minus
            // sign; the same convention gives deltaCi and ziD later.
            double ziP = y0 - scaleTerm * rr1;

            // Optimizations
            bool skipSeriesFlag = false;

            // A1r[i] =      A_i series
            // A2r[i] =      A_i+1 series
            // B1r[i] =      B_i series

            bool seriesError = false;
            // Highest step whose coefficients were computed; it stays 0 if the series is skipped,
            // and it equals iteration-1 when the recurrence finishes without overflow.
            long maxSeriesCalc = 0;

            // Number of reference steps each pixel may skip through the series, taken as the
            // smallest value found over the four corners; it stays 0 whenever the series is not
            // used.
            int skipNumber = 0;


            // Calculate series approximations

            double[] A1r = new double[iteration];
            // Each coefficient has a real (r) and an imaginary (i) array indexed by step. Index 0
            // is never written and stays zero, and the steps run to iteration-1. A has two entries
            // for the linear powers of deltaCr and deltaCi, B has three for the quadratic ones, C
            // four, D five and E six, one per monomial.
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

            // Escape radius squared for the perturbation loops; when smoothing, highBailout is
            // used instead, matching the test in the smooth loop further down.
            int bailout = 4;
            if (flagSmooth) bailout = highBailout;

            // Workers write only into these copies. The caller's arrays get the results through
            // copyArray after all batches, and the refresh test at each pixel reads the copy of
            // imageData.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            // Reset here, and set again at the end only if some pixel was counted as glitched.
            flagGlitch = false;
            int cntFlagGlitch = 0;
            int degreeOfParallelism = -1;
            int numProcessors = System.Environment.ProcessorCount;
            string strMessage = "";
            // flagDllOption is the number of processors to leave free. With 8 logical processors
            // and flagDllOption 2, at most 6 threads run; -1, or a value of 8 or more, keeps the
            // parallelism at -1, which ParallelOptions treats as no limit.
            if ((flagDllOption > -1) && ((numProcessors - flagDllOption) > 0))
            {
                degreeOfParallelism = numProcessors - flagDllOption;
                strMessage = String.Format("      Degree of parallelism limited to {0}.", degreeOfParallelism);
            }

            ParallelOptions options = new ParallelOptions();
            options.MaxDegreeOfParallelism = degreeOfParallelism;
            // The Excel instance hosting the add-in, taken from ExcelDna, so that progress can be
            // shown in its status bar; the second message form labels a correction pass.
            excelApp = (Microsoft.Office.Interop.Excel.Application)
                   ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", numProcessors, strMessage);
            else excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", numProcessors, numPointsMP,strMessage);




            // Don't attempt series approximation if iterations are small

            if (numPointsMP == 1)
            {
                // With fewer than 10 reference steps the series has too little to skip; in a
                // correction pass, a prevGlitchInfo2 below 10 also disables it.
                if (iteration < 10) skipSeriesFlag = true;
            }
            else
            {
                if ((iteration < 10)||(prevGlitchInfo2 < 10)) skipSeriesFlag = true;
            }

            if (!skipSeriesFlag)
            {
                // Initial values
                A1r[1] = 2 * xMP[1, 1] + 1;
                // Step-1 coefficients are the expansion of (2Z+1)·dc + dc², with Z from xMP[1,1]
                // and yMP[1,1] and dc = deltaCr + i·deltaCi. A1 is 2Z+1, and A2 is i times A1
                // because a deltaCi term carries a factor i. dc² = deltaCr² − deltaCi² +
                // 2i·deltaCr·deltaCi gives B1 = 1, B2 = −1 and B3 = 2i, and all other coefficients
                // start at zero.
                A2r[1] = -2 * yMP[1, 1];

                B1r[1] = 1;
                B2r[1] = -1;

                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B3i[1] = 2;



                // Series values
                for (long i = 2; i <= iteration - 1; i++)
                {
                    // Recorded before the overflow test, so after a break it names the step that
                    // overflowed.
                    maxSeriesCalc = i;

                    // The recurrences come from substituting the polynomial in dc into the
                    // perturbation step δ' = 2Zδ + δ² + dc and matching powers of deltaCr and deltaCi. A
                    // holds the linear terms and E the fifth-order terms, and each step uses only
                    // the previous step's values.
                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + 1;
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]);

                    // Each real part has the form of Re(X·Y) = Xr·Yr − Xi·Yi. A product of lower
                    // coefficients appears once when a monomial comes from one coefficient times
                    // itself, as A1² in B1, and twice for a cross product, as A1·A2 in B3.
                    B1r[i] = -A1i[i - 1] * A1i[i - 1] + A1r[i - 1] * A1r[i - 1] + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = -A2i[i - 1] * A2i[i - 1] + A2r[i - 1] * A2r[i - 1] + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);

                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);

                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]);
                    // The +1 here and in A1r is the dc term of the step: dc adds 1 to the deltaCr
                    // coefficient and i to the deltaCi coefficient, so A2 gains it in its
                    // imaginary part.
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + 1;

                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);

                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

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

                    // Once any coefficient overflows, the series stops. maxSeriesCalc holds the step where it
                    // overflowed, and is pulled back by one so that only finite coefficients are
                    // used.
                    if (double.IsInfinity(E6i[i]) || double.IsInfinity(E6r[i]) || double.IsInfinity(E5i[i]) || double.IsInfinity(E5r[i]) || double.IsInfinity(E4i[i]) || double.IsInfinity(E4r[i]) || double.IsInfinity(E3i[i]) || double.IsInfinity(E3r[i]) || double.IsInfinity(E2i[i]) || double.IsInfinity(E2r[i]) || double.IsInfinity(E1i[i]) || double.IsInfinity(E1r[i]) || double.IsInfinity(D5i[i]) || double.IsInfinity(D5r[i]) ||
                    double.IsInfinity(D4i[i]) || double.IsInfinity(D4r[i]) || double.IsInfinity(D3i[i]) || double.IsInfinity(D3r[i]) || double.IsInfinity(D2i[i]) || double.IsInfinity(D2r[i]) || double.IsInfinity(D1i[i]) || double.IsInfinity(D1r[i]) || double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) || double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) || double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) ||
                    double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) || double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) || double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i]))
                    {
                        seriesError = true;
                        break;
                    }
                }

                if (seriesError)
                {
                    // A series that overflows before step 10 is dropped entirely, the same limit
                    // used for short reference orbits.
                    if (maxSeriesCalc < 10) skipSeriesFlag = true;
                    maxSeriesCalc = maxSeriesCalc - 1;
                }
            }



            // Main pixel loops


            // Check series tolerances if skipSeriesFlag = false

            if (!skipSeriesFlag)
            {
                // Each corner of the block is run by direct perturbation and checked against the
                // series, and skipNumber becomes the smallest count of reliable steps among them.
                // The first corner that fails stops the loop and turns the series off for the
                // whole block.
                for (int corner = 1; corner <= 4; corner++)
                {

                    
                    int cornerRow = 0;
                    int cornerCol = 0;

                    // Corners 1 to 4 take (row, column) as (rr1, cc1), (rr1, cc2), (rr2, cc1) and
                    // (rr2, cc2).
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


                    // Zr and Zi keep the corner's delta, not its full value; index 0 holds dc
                    // itself.
                    double[] Zr = new double[iteration];
                    double[] Zi = new double[iteration];

                    double ziRef = 0;
                    double zrRef = 0;

                    double zrFull = 0;
                    double ziFull = 0;

                    int cornerSteps = 1;
                    double seriesR;
                    double seriesI;

                    // Offsets are measured from the reference pixel at column 0, row 0, so a
                    // corner at column 50 and row -20 with scaleTerm 0.001 has dc = 0.05 + 0.02i.
                    double deltaCr = cornerCol * scaleTerm;
                    double deltaCi =  -cornerRow * scaleTerm;
                    double dzr = deltaCr;
                    double dzi = deltaCi;

                    bool flagBreak = false;

                    Zr[0] = dzr;
                    Zi[0] = dzi;

                    // Direct perturbation at the corner, only up to maxSeriesCalc-1, the last step where the
                    // series coefficients are still finite. Zr/Zi keep the delta after each step
                    // for comparison with the series.
                    for (int i2 = 1; i2 <= maxSeriesCalc-1; i2++)
                    {
                        cornerSteps = i2;

                        zrRef = xMP[i2, 1];
                        ziRef = yMP[i2, 1];

                        zrFull = dzr + zrRef;
                        ziFull = dzi + ziRef;

                        
                        // A full value below the reference's glitch threshold at this step, or one
                        // past bailout, ends the run without storing this step.
                        if ((zrFull * zrFull + ziFull * ziFull) < glitchDetect[i2, 1])
                        {
                            flagBreak = true;
                            break;
                        }
                        if ((zrFull * zrFull + ziFull * ziFull) > bailout)
                        {
                            flagBreak = true;
                            break;
                        }

                        // The perturbation step is split into real and imaginary parts; dzrNext
                        // holds the new real part so that dzi is computed from the old dzr.
                        double dzrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + deltaCr;
                        dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + deltaCi;
                        dzr = dzrNext;

                        if ((dzr * dzr + dzi * dzi) > divThreshold)
                        {
                            flagBreak = true;
                            break;
                        }

                        Zr[cornerSteps] = dzr;
                        Zi[cornerSteps] = dzi;


                    }

                    // When the loop runs to the end without a break, cornerSteps is one more than the last
                    // stored step. Fewer than 11 clean steps is too short to test the series
                    // against.
                    if (!flagBreak) cornerSteps = cornerSteps + 1;
                    // Skip series if glitching
                    if (cornerSteps < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // Calculate the series comparison
                    int validTerms = 1;
                    flagBreak = false;
                    // Only steps 1 to cornerSteps-2 are compared, all of which the run above
                    // stored.
                    for (int i2 = 1; i2 <= cornerSteps - 2; i2++)
                    {
                        // If the check fails at i2 = 7, validTerms ends at 7; if every step passes
                        // with cornerSteps = 30, the last i2 is 28 and validTerms is 29.
                        validTerms = i2 + 1;
                        // The fitted polynomial is evaluated at this corner's dc for step i2, one
                        // term per monomial in deltaCr and deltaCi.
                        seriesR = A1r[i2] * deltaCr + A2r[i2] * deltaCi +
                                 B1r[i2] * deltaCr * deltaCr + B2r[i2] * deltaCi * deltaCi + B3r[i2] * deltaCr * deltaCi +
                                 C1r[i2] * deltaCr * deltaCr * deltaCr + C2r[i2] * deltaCi * deltaCi * deltaCi + C3r[i2] * deltaCr * deltaCr * deltaCi + C4r[i2] * deltaCr * deltaCi * deltaCi +
                                 D1r[i2] * deltaCr * deltaCr * deltaCr * deltaCr + D2r[i2] * deltaCi * deltaCi * deltaCi * deltaCi + D3r[i2] * deltaCr * deltaCr * deltaCr * deltaCi + D4r[i2] * deltaCr * deltaCi * deltaCi * deltaCi + D5r[i2] * deltaCr * deltaCr * deltaCi * deltaCi +
                                 E1r[i2] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2r[i2] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3r[i2] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi + E4r[i2] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5r[i2] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi + E6r[i2] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;

                        seriesI = A1i[i2] * deltaCr + A2i[i2] * deltaCi +
                                 B1i[i2] * deltaCr * deltaCr + B2i[i2] * deltaCi * deltaCi + B3i[i2] * deltaCr * deltaCi +
                                 C1i[i2] * deltaCr * deltaCr * deltaCr + C2i[i2] * deltaCi * deltaCi * deltaCi + C3i[i2] * deltaCr * deltaCr * deltaCi + C4i[i2] * deltaCr * deltaCi * deltaCi +
                                 D1i[i2] * deltaCr * deltaCr * deltaCr * deltaCr + D2i[i2] * deltaCi * deltaCi * deltaCi * deltaCi + D3i[i2] * deltaCr * deltaCr * deltaCr * deltaCi + D4i[i2] * deltaCr * deltaCi * deltaCi * deltaCi + D5i[i2] * deltaCr * deltaCr * deltaCi * deltaCi +
                                 E1i[i2] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCr + E2i[i2] * deltaCi * deltaCi * deltaCi * deltaCi * deltaCi + E3i[i2] * deltaCr * deltaCr * deltaCr * deltaCr * deltaCi + E4i[i2] * deltaCr * deltaCi * deltaCi * deltaCi * deltaCi + E5i[i2] * deltaCr * deltaCr * deltaCr * deltaCi * deltaCi + E6i[i2] * deltaCr * deltaCr * deltaCi * deltaCi * deltaCi;

                        // A zero component would make the relative error divide by zero, so it
                        // ends the test.
                        if (Zi[i2] == 0 || Zr[i2] == 0)
                        {
                            flagBreak = true;
                            break;
                        }
                        // Relative error per component: Zr = 0.010 with seriesR = 0.0101 gives
                        // 0.01, which fails a tolerance of 0.001.
                        if (Math.Abs((Zr[i2] - seriesR) / Zr[i2]) > seriesTolerance)
                        {
                            flagBreak = true;
                            break;
                        }
                        if (Math.Abs((Zi[i2] - seriesI) / Zi[i2]) > seriesTolerance)
                        {
                            flagBreak = true;
                            break;
                        }


                    }

                    // validTerms ends up as the last step where the series still held. Under 5, the
                    // series is dropped and skipNumber goes back to 0.
                    if (flagBreak) validTerms = validTerms - 1;
                    // Skip series if maximum tolerance is too small
                    if (validTerms < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                    else
                    {
                        // skipNumber is the minimum over the corners: results of 40, 35, 52 and 38
                        // leave it at 35.
                        if (corner == 1) skipNumber = validTerms;
                        else if (validTerms < skipNumber) skipNumber = validTerms;
                    }

                }
            }

            // Only a first pass reports the skip count back; correction passes leave numSkip
            // unchanged.
            if (numPointsMP == 1) numSkip = skipNumber;




            // Rows are split into outerLoopNum batches so the status bar can update between them. The
            // first numRowsRemainder batches get one extra row; for example, 10 rows in 3 batches gives 4, 3,
            // 3.
            int outerLoopNum = getOuterLoopNum(r);
            int rowsPerLoop = r / outerLoopNum;
            int numRowsRemainder = r % outerLoopNum;
            int rowsInLoop;
            int rowEnd = 0;

            

            // Batches run one after another. Within a batch, rows are spread over threads, and the
            // status bar is updated once the whole batch is done.
            for (int i = 0; i < outerLoopNum; i++)
            {
                if (i < numRowsRemainder) rowsInLoop = rowsPerLoop + 1;
                else rowsInLoop = rowsPerLoop;
                // rowEnd accumulates the batch sizes, so each batch covers rows rowEnd -
                // rowsInLoop up to rowEnd - 1.
                rowEnd = rowEnd + rowsInLoop;
                Parallel.For(rowEnd - rowsInLoop, rowEnd, options, ri =>
                {
                    // ri counts computed rows, and row is the offset from the reference: res = 2,
                    // rr1 = -100 and ri = 3 give row -94 and cImag = y0 + 94·scaleTerm.
                    int row = res * ri + rr1;
                    double cImag = ziP - pixelStepP * ri;
                    // Starts one step to the left because the column loop adds the step before it
                    // uses cReal.
                    double cReal = zrP - pixelStepP;

                    // These locals are declared inside the lambda, so each row's invocation has
                    // its own; iterValue keeps its value from one column to the next within a row.
                    double zrRef;
                    double ziRef;
                    double ziFull = 0;
                    double zrFull = 0;
                    double iterValue=0, dzi = 0, dzr = 0;
                    int iter=0;
                    bool flagNoRecalc;
                    double zrFullNext=0;
                    double zrD;
                    double ziD;
                    bool flagGlitched;
                    double logMod;

                    for (int col = cc1; col <= cc2; col = col + res)
                    {
                        flagNoRecalc = false;
                        cReal = cReal + pixelStepP;
                        // The reference pixel itself, at offset 0,0, is not computed here.
                        if (col != 0 || row != 0) {
                            // A pixel is recomputed when refreshType is below 1, when refreshType
                            // is 2 and its current value equals prevMaxIter, or on any
                            // refreshType-2 correction pass; every other pixel keeps its value.
                            if (refreshType < 1 || (refreshType == 2 && ((int)imageDataTemp[rRef - 1 + row, cRef - 1 + col] == prevMaxIter) || (refreshType == 2 && numPointsMP>1))) {
                                if (refreshType == -1 && numPointsMP == 1) {
                                    // On refreshType -1 in a first pass, a true result from
                                    // quickPan skips the pixel.
                                    flagNoRecalc = quickPan(dr, dc, rRef + row, cRef + col, navSize);
                                }
                                if (numPointsMP > 1)
                                {
                                    // In a correction pass, only pixels flagged as glitched in the
                                    // previous pass are recomputed.
                                    if (prevGlitchFlag[rRef + row, cRef + col] == 0) flagNoRecalc = true;
                                }
                                if (!flagNoRecalc) {



                                    // Optimizations
                                    int currentSkipNumber = skipNumber;
                                    // loopStart 1 means iterating from the start; any larger value
                                    // is the reference step at which the pixel resumes after the
                                    // series.
                                    int loopStart = 1;
                                    bool flagHalve = false;
                                    bool flagLoop = true;
                                    // The pixel's dc relative to the reference, built the same way
                                    // as the corners' dc.
                                    zrD = col * scaleTerm;
                                    ziD = -row * scaleTerm;
                                    if (!skipSeriesFlag)
                                    {
                                        while (flagLoop)
                                        {
                                            flagLoop = false;
                                            // Evaluates the series at step currentSkipNumber-1,
                                            // giving the pixel's delta, which is then added to the
                                            // reference point at currentSkipNumber. If that delta
                                            // passes divThreshold or the full value passes
                                            // bailout, the skip is halved once and retried; a
                                            // second failure leaves loopStart at 1 and the pixel
                                            // iterates from the start.
                                            dzr = A1r[currentSkipNumber - 1] * zrD + A2r[currentSkipNumber - 1] * ziD +
                                                    B1r[currentSkipNumber - 1] * zrD * zrD + B2r[currentSkipNumber - 1] * ziD * ziD + B3r[currentSkipNumber - 1] * zrD * ziD +
                                                    C1r[currentSkipNumber - 1] * zrD * zrD * zrD + C2r[currentSkipNumber - 1] * ziD * ziD * ziD + C3r[currentSkipNumber - 1] * zrD * zrD * ziD + C4r[currentSkipNumber - 1] * zrD * ziD * ziD +
                                                    D1r[currentSkipNumber - 1] * zrD * zrD * zrD * zrD + D2r[currentSkipNumber - 1] * ziD * ziD * ziD * ziD + D3r[currentSkipNumber - 1] * zrD * zrD * zrD * ziD + D4r[currentSkipNumber - 1] * zrD * ziD * ziD * ziD + D5r[currentSkipNumber - 1] * zrD * zrD * ziD * ziD +
                                                    E1r[currentSkipNumber - 1] * zrD * zrD * zrD * zrD * zrD + E2r[currentSkipNumber - 1] * ziD * ziD * ziD * ziD * ziD + E3r[currentSkipNumber - 1] * zrD * zrD * zrD * zrD * ziD + E4r[currentSkipNumber - 1] * zrD * ziD * ziD * ziD * ziD + E5r[currentSkipNumber - 1] * zrD * zrD * zrD * ziD * ziD + E6r[currentSkipNumber - 1] * zrD * zrD * ziD * ziD * ziD;

                                            dzi = A1i[currentSkipNumber - 1] * zrD + A2i[currentSkipNumber - 1] * ziD +
                                                   B1i[currentSkipNumber - 1] * zrD * zrD + B2i[currentSkipNumber - 1] * ziD * ziD + B3i[currentSkipNumber - 1] * zrD * ziD +
                                                   C1i[currentSkipNumber - 1] * zrD * zrD * zrD + C2i[currentSkipNumber - 1] * ziD * ziD * ziD + C3i[currentSkipNumber - 1] * zrD * zrD * ziD + C4i[currentSkipNumber - 1] * zrD * ziD * ziD +
                                                   D1i[currentSkipNumber - 1] * zrD * zrD * zrD * zrD + D2i[currentSkipNumber - 1] * ziD * ziD * ziD * ziD + D3i[currentSkipNumber - 1] * zrD * zrD * zrD * ziD + D4i[currentSkipNumber - 1] * zrD * ziD * ziD * ziD + D5i[currentSkipNumber - 1] * zrD * zrD * ziD * ziD +
                                                   E1i[currentSkipNumber - 1] * zrD * zrD * zrD * zrD * zrD + E2i[currentSkipNumber - 1] * ziD * ziD * ziD * ziD * ziD + E3i[currentSkipNumber - 1] * zrD * zrD * zrD * zrD * ziD + E4i[currentSkipNumber - 1] * zrD * ziD * ziD * ziD * ziD + E5i[currentSkipNumber - 1] * zrD * zrD * zrD * ziD * ziD + E6i[currentSkipNumber - 1] * zrD * zrD * ziD * ziD * ziD;

                                            
                                            if ((dzr * dzr + dzi * dzi) > divThreshold)
                                            {
                                                if (flagHalve) break;
                                                else
                                                {
                                                    flagHalve = true;
                                                    flagLoop = true;
                                                }
                                            }

                                            // The coefficients come from index currentSkipNumber -
                                            // 1 while the reference comes from currentSkipNumber:
                                            // with skipNumber 29, coefficients at index 28 are
                                            // combined with xMP[29], and the loop resumes at k =
                                            // 29.
                                            zrFull = dzr + xMP[currentSkipNumber, 1];
                                            ziFull = dzi + yMP[currentSkipNumber, 1];
                                            if ((zrFull * zrFull + ziFull * ziFull) > bailout)
                                            {
                                                if (flagHalve && !flagLoop) break;
                                                else
                                                {
                                                    flagHalve = true;
                                                    flagLoop = true;
                                                }
                                            }

                                            if (!flagLoop) loopStart = currentSkipNumber;
                                            else
                                            {
                                                // Halving uses integer division, so a skip of 29 is
                                                // retried at 14.
                                                currentSkipNumber = currentSkipNumber / 2;
                                            }
                                        }
                                    }
                                    // Without a skip, the delta starts at dc, as in the corner
                                    // runs.
                                    if (loopStart == 1)
                                    {
                                        dzr = zrD;
                                        dzi = ziD;
                                    }

                                    flagGlitched = false;
                                    // The loop walks the reference orbit from loopStart; iter
                                    // keeps the step at which the loop left, and the plain loop
                                    // below continues from it.
                                    for (int k = loopStart; k <= iteration; k++)
                                    {
                                        iter = k;
                                        zrRef = xMP[k, 1];
                                        ziRef = yMP[k, 1];
                                        zrFull = dzr + zrRef;
                                        ziFull = dzi + ziRef;
                                        
                                        // On a glitch, the pixel is flagged in glitchFlagTemp and
                                        // counted with Interlocked because rows run on several
                                        // threads.
                                        if ((zrFull * zrFull + ziFull * ziFull) < glitchDetect[k, 1])
                                        {
                                            glitchFlagTemp[rRef + row, cRef + col] = 1;
                                            Interlocked.Increment(ref cntFlagGlitch);
                                            if (flagDebugGlitch) iterValue = maxIter;
                                            flagGlitched = true;
                                            break;
                                        }
                                        if ((zrFull * zrFull + ziFull * ziFull) > bailout)
                                        {
                                            break;
                                        }

                                        double zrNext = 2 * (zrRef * dzr - ziRef * dzi) + dzr * dzr - dzi * dzi + zrD;
                                        dzi = 2 * (zrRef * dzi + ziRef * dzr + dzr * dzi) + ziD;
                                        dzr = zrNext;


                                        // On this exit, dzr and dzi already hold the next step,
                                        // but zrFull, ziFull and iter still describe step k, so
                                        // the plain loop redoes that step from the full value.
                                        if (dzr * dzr + dzi * dzi > divThreshold)
                                        {
                                            break;
                                        }




                                    }

                                    // After leaving the perturbation loop, iteration goes on in
                                    // plain double precision from the full value, using the
                                    // pixel's own c in cReal and cImag.
                                    if (!flagGlitched)
                                    {
                                        if (flagSmooth)
                                        {
                                            // Smooth shading
                                            while ((zrFull * zrFull + ziFull * ziFull) < highBailout && iter < maxIter)
                                            {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull + cReal;
                                                ziFull = 2 * zrFull * ziFull + cImag;
                                                zrFull = zrFullNext;
                                                iter = iter + 1;
                                            }

                                            // The smooth value subtracts log2(log2|z|), since
                                            // log(|z|²)/2/ln 2 equals log2|z|. A final |z| of 256
                                            // gives log2 8 = 3, so iterValue = iter + 1 − 3.
                                            // Points that reach maxIter keep the integer count.
                                            if (iter < maxIter)
                                            {
                                                logMod = Math.Log(Math.Log(zrFull * zrFull + ziFull * ziFull) / 2 / Math.Log(2)) / Math.Log(2);
                                                iterValue = iter + 1 - logMod;
                                                iterValue = Math.Round(iterValue, 3);

                                            }
                                            else iterValue = iter;
                                        }
                                        else
                                        {
                                            // No smooth shading
                                            while ((zrFull * zrFull + ziFull * ziFull) < 4.0 && iter < maxIter)
                                            {
                                                zrFullNext = zrFull * zrFull - ziFull * ziFull + cReal;
                                                ziFull = 2 * zrFull * ziFull + cImag;
                                                zrFull = zrFullNext;
                                                iter = iter + 1;
                                            }
                                            // Without smoothing, the escape radius squared is
                                            // fixed at 4 and the value is the raw step count.
                                            iterValue = iter;
                                        }
                                    }

                                    // A pixel that runs more than maxPastRef steps is also flagged
                                    // and counted as a glitch. Unlike a pixel flagged in the loop
                                    // above, its value is still written below.
                                    if (maxPastRef != 0 && iter > maxPastRef)
                                    {
                                        glitchFlagTemp[rRef + row, cRef + col] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch) iterValue = maxIter;

                                    }

                                    // At res > 1 one computed value covers a res×res block through
                                    // reduceResolution. The image array is indexed one lower than
                                    // the glitch arrays, so the two use different origins.
                                    // A glitched pixel is left uncomputed for a later pass.
                                    if (flagGlitched && !flagDebugGlitch) { }
                                    else if (res == 1) imageDataTemp[rRef - 1 + row, cRef - 1 + col] = iterValue;
                                    else reduceResolution(ref imageDataTemp, rRef + row, cRef + col, iterValue, res);
                                    
                                }
                            }
                        }

                    }

                });
                // Progress is the share of finished batches: after 3 of 8 it reads 38%.
                if (numPointsMP == 1) excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {2} logical processors.{3}", (double)(i+1) / outerLoopNum, outerLoopNum,numProcessors,strMessage);
                else excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {3} logical processors.{4}", (double)(i + 1) / outerLoopNum, outerLoopNum, numPointsMP,numProcessors,strMessage);
            }

            // The caller's arrays receive the results only here, after every batch has finished.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            // flagGlitch tells the caller that at least one pixel was flagged in this call.
            if (cntFlagGlitch > 0) flagGlitch = true;

        }
    }
}
