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
        /// Renders rows rr1..rr2 and columns cc1..cc2 (step res) by perturbation against the
        /// reference orbit in xMP/yMP, optionally skipping early iterations with a fifth-order
        /// series in dc. Results go into copies and are written back to imageData and glitchFlag
        /// only at the end; flagGlitch is set when any pixel was flagged. xMP, yMP and glitchDetect
        /// are read from index 1 up to iteration, so they need at least iteration+1 rows.
        /// </summary>
        public static void mSeries5(ref double[,] imageData, ref int[,] glitchFlag, ref bool flagGlitch, ref int numSkip, bool flagSmooth, int flagDllOption, double x0, double y0, double scaleTerm, int res, int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize, int rr1, int rr2, int cc1, int cc2, int rRef, int cRef, int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect, double divThreshold, bool flagDebugGlitch, int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {

            double pixelStepP = scaleTerm * res;
            int r = (rr2 - rr1) / res + 1;


            double zrP  = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            // Optimizations
            bool skipSeriesFlag = false;

            // A1r[i] =      A_i series
            // A2r[i] =      A_i+1 series
            // B1r[i] =      B_i series

            bool seriesError = false;
            long bu = 0;

            int skipNumber = 0;


            // Calculate series approximations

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

            // A bailout of 4 is |z| > 2. Smooth shading uses a larger radius taken from
            // highBailout.
            int bailout = 4;
            if (flagSmooth) bailout = highBailout;

            // Workers write into copies, so imageData and glitchFlag stay unchanged until every
            // row has finished.
            double[,] imageDataTemp = imageData.Clone() as double[,];
            int[,] glitchFlagTemp = glitchFlag.Clone() as int[,];
            flagGlitch = false;
            int cntFlagGlitch = 0;
            int degreeOfParallelism = -1;
            int numProcessors = System.Environment.ProcessorCount;
            string strMessage = "";
            // flagDllOption holds back that many logical processors. -1 (no limit) stays in effect
            // when it is negative or not smaller than the processor count.
            if ((flagDllOption > -1) && ((numProcessors - flagDllOption) > 0))
            {
                degreeOfParallelism = numProcessors - flagDllOption;
                strMessage = String.Format("      Degree of parallelism limited to {0}.", degreeOfParallelism);
            }

            ParallelOptions po = new ParallelOptions();
            po.MaxDegreeOfParallelism = degreeOfParallelism;
            // Needs a running Excel instance; the status bar shows progress.
            excelApp = (Microsoft.Office.Interop.Excel.Application)
                   ExcelDna.Integration.ExcelDnaUtil.Application;
            if (numPointsMP == 1)
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", numProcessors, strMessage);
            else excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", numProcessors, numPointsMP,strMessage);




            // Don't attempt series approximation if iterations are small

            if (numPointsMP == 1)
            {
                if (iteration < 10) skipSeriesFlag = true;
            }
            else
            {
                // When correcting, the earlier run's prevGlitchInfo2 also sets a lower limit for
                // the series.
                if ((iteration < 10)||(prevGlitchInfo2 < 10)) skipSeriesFlag = true;
            }

            if (!skipSeriesFlag)
            {
                // Initial values
                A1r[1] = 2 * xMP[1, 1] + 1;
                A2r[1] = -2 * yMP[1, 1];

                B1r[1] = 1;
                B2r[1] = -1;

                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B3i[1] = 2;



                // Series values
                for (long i = 2; i <= iteration - 1; i++)
                {
                    bu = i;

                    // The recurrences come from substituting the polynomial in dc into the
                    // perturbation step δ' = 2Zδ + δ² + dc and matching powers of dc_r and dc_i. A
                    // holds the linear terms and E the fifth-order terms, and each step uses only
                    // the previous step's values.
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

                    // Once any coefficient overflows, the series stops. bu holds the step where it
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
                    // An overflow before step 10 leaves too few terms to be worth skipping.
                    if (bu < 10) skipSeriesFlag = true;
                    bu = bu - 1;
                }
            }



            // Main pixel loops


            // Check series tolerances if skipSeriesFlag = false

            if (!skipSeriesFlag)
            {
                // Tests the series at the four corners of the region. The usable skip is the
                // smallest tolerance among them; any corner that fails turns off the series for
                // every pixel.
                for (int refCorners = 1; refCorners <= 4; refCorners++)
                {

                    
                    int rIter = 0;
                    int cIter = 0;

                    if (refCorners == 1)
                    {
                        rIter = rr1;
                        cIter = cc1;
                    }
                    if (refCorners == 2)
                    {
                        rIter = rr1;
                        cIter = cc2;
                    }
                    if (refCorners == 3)
                    {
                        rIter = rr2;
                        cIter = cc1;
                    }
                    if (refCorners == 4)
                    {
                        rIter = rr2;
                        cIter = cc2;
                    }

                    double ztr = x0 + scaleTerm * cIter;
                    double zti = y0 - scaleTerm * rIter;


                    double[] Zr = new double[iteration];
                    double[] Zi = new double[iteration];

                    double zi = 0;
                    double zr = 0;

                    double dr0 = 0;
                    double di0 = 0;

                    int i = 1;
                    double zrTemp;
                    double ziTemp;

                    // Check initial glitch conditions
                    double c_r = ztr;
                    double c_i = zti;
                    // dc is the offset from the reference point in pixel units times scaleTerm.
                    // Rows grow downward, so the imaginary part takes a minus sign.
                    double dc_r = cIter * scaleTerm;
                    double dc_i =  -rIter * scaleTerm;
                    double dz_r = dc_r;
                    double dz_i = dc_i;

                    bool glitchFlag2 = false;

                    Zr[0] = dz_r;
                    Zi[0] = dz_i;

                    // Direct perturbation at the corner, only up to bu-1, the last step where the
                    // series coefficients are still finite. Zr/Zi keep the delta after each step
                    // for comparison with the series.
                    for (int i2 = 1; i2 <= bu-1; i2++)
                    {
                        i = i2;

                        zr = xMP[i2, 1];
                        zi = yMP[i2, 1];

                        dr0 = dz_r + zr;
                        di0 = dz_i + zi;

                        
                        if ((dr0 * dr0 + di0 * di0) < glitchDetect[i2, 1])
                        {
                            glitchFlag2 = true;
                            break;
                        }
                        if ((dr0 * dr0 + di0 * di0) > bailout)
                        {
                            glitchFlag2 = true;
                            break;
                        }

                        double dr1 = 2 * (zr * dz_r - zi * dz_i) + dz_r * dz_r - dz_i * dz_i + dc_r;
                        dz_i = 2 * (zr * dz_i + zi * dz_r + dz_r * dz_i) + dc_i;
                        dz_r = dr1;

                        if ((dz_r * dz_r + dz_i * dz_i) > divThreshold)
                        {
                            glitchFlag2 = true;
                            break;
                        }

                        Zr[i] = dz_r;
                        Zi[i] = dz_i;


                    }

                    // When the loop runs to the end without a break, i is one more than the last
                    // stored step. Fewer than 11 clean steps is too short to test the series
                    // against.
                    if (!glitchFlag2) i = i + 1;
                    // Skip series if glitching
                    if (i < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    // Calculate the series comparison
                    int tol = 1;
                    glitchFlag2 = false;
                    // Compares the series with the directly iterated delta, using relative error
                    // on each part. A zero component would divide by zero, so it stops the check.
                    for (int i2 = 1; i2 <= i - 2; i2++)
                    {
                        tol = i2 + 1;
                        zrTemp = A1r[i2] * dc_r + A2r[i2] * dc_i +
                                 B1r[i2] * dc_r * dc_r + B2r[i2] * dc_i * dc_i + B3r[i2] * dc_r * dc_i +
                                 C1r[i2] * dc_r * dc_r * dc_r + C2r[i2] * dc_i * dc_i * dc_i + C3r[i2] * dc_r * dc_r * dc_i + C4r[i2] * dc_r * dc_i * dc_i +
                                 D1r[i2] * dc_r * dc_r * dc_r * dc_r + D2r[i2] * dc_i * dc_i * dc_i * dc_i + D3r[i2] * dc_r * dc_r * dc_r * dc_i + D4r[i2] * dc_r * dc_i * dc_i * dc_i + D5r[i2] * dc_r * dc_r * dc_i * dc_i +
                                 E1r[i2] * dc_r * dc_r * dc_r * dc_r * dc_r + E2r[i2] * dc_i * dc_i * dc_i * dc_i * dc_i + E3r[i2] * dc_r * dc_r * dc_r * dc_r * dc_i + E4r[i2] * dc_r * dc_i * dc_i * dc_i * dc_i + E5r[i2] * dc_r * dc_r * dc_r * dc_i * dc_i + E6r[i2] * dc_r * dc_r * dc_i * dc_i * dc_i;

                        ziTemp = A1i[i2] * dc_r + A2i[i2] * dc_i +
                                 B1i[i2] * dc_r * dc_r + B2i[i2] * dc_i * dc_i + B3i[i2] * dc_r * dc_i +
                                 C1i[i2] * dc_r * dc_r * dc_r + C2i[i2] * dc_i * dc_i * dc_i + C3i[i2] * dc_r * dc_r * dc_i + C4i[i2] * dc_r * dc_i * dc_i +
                                 D1i[i2] * dc_r * dc_r * dc_r * dc_r + D2i[i2] * dc_i * dc_i * dc_i * dc_i + D3i[i2] * dc_r * dc_r * dc_r * dc_i + D4i[i2] * dc_r * dc_i * dc_i * dc_i + D5i[i2] * dc_r * dc_r * dc_i * dc_i +
                                 E1i[i2] * dc_r * dc_r * dc_r * dc_r * dc_r + E2i[i2] * dc_i * dc_i * dc_i * dc_i * dc_i + E3i[i2] * dc_r * dc_r * dc_r * dc_r * dc_i + E4i[i2] * dc_r * dc_i * dc_i * dc_i * dc_i + E5i[i2] * dc_r * dc_r * dc_r * dc_i * dc_i + E6i[i2] * dc_r * dc_r * dc_i * dc_i * dc_i;

                        if (Zi[i2] == 0 || Zr[i2] == 0)
                        {
                            glitchFlag2 = true;
                            break;
                        }
                        if (Math.Abs((Zr[i2] - zrTemp) / Zr[i2]) > seriesTolerance)
                        {
                            glitchFlag2 = true;
                            break;
                        }
                        if (Math.Abs((Zi[i2] - ziTemp) / Zi[i2]) > seriesTolerance)
                        {
                            glitchFlag2 = true;
                            break;
                        }


                    }

                    // tol ends up as the last step where the series still held. Under 5, the
                    // series is dropped and skipNumber goes back to 0.
                    if (glitchFlag2) tol = tol - 1;
                    // Skip series if maximum tolerance is too small
                    if (tol < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                    else
                    {
                        if (refCorners == 1) skipNumber = tol;
                        else if (tol < skipNumber) skipNumber = tol;
                    }

                }
            }

            // numSkip is reported only on the first pass, not during correction passes.
            if (numPointsMP == 1) numSkip = skipNumber;




            // Rows are split into outerNumP batches so the status bar can update between them. The
            // first rem batches get one extra row; for example, 10 rows in 3 batches gives 4, 3,
            // 3.
            int outerNumP = getOuterLoopNum(r);
            int innerNum = r / outerNumP;
            int rem = r % outerNumP;
            int innerNumM;
            int cumSum = 0;

            

            for (int i = 0; i < outerNumP; i++)
            {
                if (i < rem) innerNumM = innerNum + 1;
                else innerNumM = innerNum;
                cumSum = cumSum + innerNumM;
                // Each row is independent. Shared writes go to separate pixel cells, and the
                // glitch count uses Interlocked.
                Parallel.For(cumSum - innerNumM, cumSum, po, ri =>
                {
                    int row = res * ri + rr1;
                    double zi = ziP - pixelStepP * ri;
                    // Starts one step to the left because the column loop adds the step before it
                    // uses zr.
                    double zr = zrP - pixelStepP;

                    double zrRef;
                    double ziRef;
                    double zi_0 = 0;
                    double zr_0 = 0;
                    double orbit=0, zi_1 = 0, zr_1 = 0;
                    int iCountP=0;
                    bool flagQuickPanP;
                    double iCountPTemp=0;
                    double dc_I;
                    double dc_i;
                    bool glitchFound;
                    double nsmooth;

                    for (int col = cc1; col <= cc2; col = col + res)
                    {
                        flagQuickPanP = false;
                        zr = zr + pixelStepP;
                        // The pixel at offset (0,0) is the reference itself and is left as it is.
                        if (col != 0 || row != 0) {
                            // Recomputes only on a full refresh (refreshType < 1), on refreshType
                            // 2 for pixels that were at the previous maxIter, or on any correction
                            // pass.
                            if (refreshType < 1 || (refreshType == 2 && ((int)imageDataTemp[rRef - 1 + row, cRef - 1 + col] == prevMaxIter) || (refreshType == 2 && numPointsMP>1))) {
                                if (refreshType == -1 && numPointsMP == 1) {
                                    flagQuickPanP = quickPan(dr, dc, rRef + row, cRef + col, navSize);
                                }
                                if (numPointsMP > 1)
                                {
                                    // On correction passes, only pixels flagged as glitched
                                    // earlier are recomputed.
                                    if (prevGlitchFlag[rRef + row, cRef + col] == 0) flagQuickPanP = true;
                                }
                                if (!flagQuickPanP) {



                                    // Optimizations
                                    int currentSkipNumber = skipNumber;
                                    int iSkipPrev = 1;
                                    bool skippedP = false;
                                    bool iterationLoop = true;
                                    dc_I = col * scaleTerm;
                                    dc_i = -row * scaleTerm;
                                    if (!skipSeriesFlag)
                                    {
                                        while (iterationLoop)
                                        {
                                            iterationLoop = false;
                                            // Evaluates the series at step currentSkipNumber-1,
                                            // giving the pixel's delta, which is then added to the
                                            // reference point at currentSkipNumber. If that delta
                                            // passes divThreshold or the full value passes
                                            // bailout, the skip is halved once and retried; a
                                            // second failure leaves iSkipPrev at 1 and the pixel
                                            // iterates from the start.
                                            zr_1 = A1r[currentSkipNumber - 1] * dc_I + A2r[currentSkipNumber - 1] * dc_i +
                                                    B1r[currentSkipNumber - 1] * dc_I * dc_I + B2r[currentSkipNumber - 1] * dc_i * dc_i + B3r[currentSkipNumber - 1] * dc_I * dc_i +
                                                    C1r[currentSkipNumber - 1] * dc_I * dc_I * dc_I + C2r[currentSkipNumber - 1] * dc_i * dc_i * dc_i + C3r[currentSkipNumber - 1] * dc_I * dc_I * dc_i + C4r[currentSkipNumber - 1] * dc_I * dc_i * dc_i +
                                                    D1r[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I + D2r[currentSkipNumber - 1] * dc_i * dc_i * dc_i * dc_i + D3r[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_i + D4r[currentSkipNumber - 1] * dc_I * dc_i * dc_i * dc_i + D5r[currentSkipNumber - 1] * dc_I * dc_I * dc_i * dc_i +
                                                    E1r[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I * dc_I + E2r[currentSkipNumber - 1] * dc_i * dc_i * dc_i * dc_i * dc_i + E3r[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I * dc_i + E4r[currentSkipNumber - 1] * dc_I * dc_i * dc_i * dc_i * dc_i + E5r[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_i * dc_i + E6r[currentSkipNumber - 1] * dc_I * dc_I * dc_i * dc_i * dc_i;

                                            zi_1 = A1i[currentSkipNumber - 1] * dc_I + A2i[currentSkipNumber - 1] * dc_i +
                                                   B1i[currentSkipNumber - 1] * dc_I * dc_I + B2i[currentSkipNumber - 1] * dc_i * dc_i + B3i[currentSkipNumber - 1] * dc_I * dc_i +
                                                   C1i[currentSkipNumber - 1] * dc_I * dc_I * dc_I + C2i[currentSkipNumber - 1] * dc_i * dc_i * dc_i + C3i[currentSkipNumber - 1] * dc_I * dc_I * dc_i + C4i[currentSkipNumber - 1] * dc_I * dc_i * dc_i +
                                                   D1i[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I + D2i[currentSkipNumber - 1] * dc_i * dc_i * dc_i * dc_i + D3i[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_i + D4i[currentSkipNumber - 1] * dc_I * dc_i * dc_i * dc_i + D5i[currentSkipNumber - 1] * dc_I * dc_I * dc_i * dc_i +
                                                   E1i[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I * dc_I + E2i[currentSkipNumber - 1] * dc_i * dc_i * dc_i * dc_i * dc_i + E3i[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_I * dc_i + E4i[currentSkipNumber - 1] * dc_I * dc_i * dc_i * dc_i * dc_i + E5i[currentSkipNumber - 1] * dc_I * dc_I * dc_I * dc_i * dc_i + E6i[currentSkipNumber - 1] * dc_I * dc_I * dc_i * dc_i * dc_i;

                                            
                                            if ((zr_1 * zr_1 + zi_1 * zi_1) > divThreshold)
                                            {
                                                if (skippedP) break;
                                                else
                                                {
                                                    skippedP = true;
                                                    iterationLoop = true;
                                                }
                                            }

                                            zr_0 = zr_1 + xMP[currentSkipNumber, 1];
                                            zi_0 = zi_1 + yMP[currentSkipNumber, 1];
                                            if ((zr_0 * zr_0 + zi_0 * zi_0) > bailout)
                                            {
                                                if (skippedP && !iterationLoop) break;
                                                else
                                                {
                                                    skippedP = true;
                                                    iterationLoop = true;
                                                }
                                            }

                                            if (!iterationLoop) iSkipPrev = currentSkipNumber;
                                            else
                                            {
                                                // Halving rounds down; for example a skip of 37
                                                // retries at 18, and 18 retries at 9. skipNumber is
                                                // at least 5 when the series is used, so the retry
                                                // index stays at 1 or above.
                                                currentSkipNumber = currentSkipNumber / 2;
                                            }
                                        }
                                    }
                                    // With no accepted skip, the delta starts at dc, which is the
                                    // first perturbation step from a zero delta.
                                    if (iSkipPrev == 1)
                                    {
                                        zr_1 = dc_I;
                                        zi_1 = dc_i;
                                    }

                                    glitchFound = false;
                                    // Perturbation loop: the delta follows the recurrence against
                                    // the reference point, and the full value is reference plus
                                    // delta. A full value smaller than glitchDetect for that step
                                    // marks the pixel as a glitch, to be recomputed against
                                    // another reference.
                                    for (int i3 = iSkipPrev; i3 <= iteration; i3++)
                                    {
                                        iCountP = i3;
                                        zrRef = xMP[i3, 1];
                                        ziRef = yMP[i3, 1];
                                        zr_0 = zr_1 + zrRef;
                                        zi_0 = zi_1 + ziRef;
                                        
                                        if ((zr_0 * zr_0 + zi_0 * zi_0) < glitchDetect[i3, 1])
                                        {
                                            glitchFlagTemp[rRef + row, cRef + col] = 1;
                                            Interlocked.Increment(ref cntFlagGlitch);
                                            if (flagDebugGlitch) orbit = maxIter;
                                            glitchFound = true;
                                            break;
                                        }
                                        if ((zr_0 * zr_0 + zi_0 * zi_0) > bailout)
                                        {
                                            break;
                                        }

                                        double zrNext = 2 * (zrRef * zr_1 - ziRef * zi_1) + zr_1 * zr_1 - zi_1 * zi_1 + dc_I;
                                        zi_1 = 2 * (zrRef * zi_1 + ziRef * zr_1 + zr_1 * zi_1) + dc_i;
                                        zr_1 = zrNext;


                                        if (zr_1 * zr_1 + zi_1 * zi_1 > divThreshold)
                                        {
                                            break;
                                        }




                                    }

                                    // After leaving the perturbation loop, iteration goes on in
                                    // plain double precision from the full value, using the
                                    // pixel's own c in zr and zi.
                                    if (!glitchFound)
                                    {
                                        if (flagSmooth)
                                        {
                                            // Smooth shading
                                            while ((zr_0 * zr_0 + zi_0 * zi_0) < highBailout && iCountP < maxIter)
                                            {
                                                iCountPTemp = zr_0 * zr_0 - zi_0 * zi_0 + zr;
                                                zi_0 = 2 * zr_0 * zi_0 + zi;
                                                zr_0 = iCountPTemp;
                                                iCountP = iCountP + 1;
                                            }

                                            if (iCountP < maxIter)
                                            {
                                                nsmooth = Math.Log(Math.Log(zr_0 * zr_0 + zi_0 * zi_0) / 2 / Math.Log(2)) / Math.Log(2);
                                                orbit = iCountP + 1 - nsmooth;
                                                orbit = Math.Round(orbit, 3);

                                            }
                                            else orbit = iCountP;
                                        }
                                        else
                                        {
                                            // No smooth shading
                                            while ((zr_0 * zr_0 + zi_0 * zi_0) < 4.0 && iCountP < maxIter)
                                            {
                                                iCountPTemp = zr_0 * zr_0 - zi_0 * zi_0 + zr;
                                                zi_0 = 2 * zr_0 * zi_0 + zi;
                                                zr_0 = iCountPTemp;
                                                iCountP = iCountP + 1;
                                            }
                                            orbit = iCountP;
                                        }
                                    }

                                    // Pixels that ran past maxPastRef iterations are also flagged
                                    // as glitched; a value of 0 turns this check off.
                                    if (maxPastRef != 0 && iCountP > maxPastRef)
                                    {
                                        glitchFlagTemp[rRef + row, cRef + col] = 1;
                                        Interlocked.Increment(ref cntFlagGlitch);
                                        if (flagDebugGlitch) orbit = maxIter;

                                    }

                                    // At res > 1 one computed value covers a res×res block through
                                    // reduceResolution. The image array is indexed one lower than
                                    // the glitch arrays, so the two use different origins.
                                    // A glitched pixel is left uncomputed for a later pass.
                                    if (glitchFound && !flagDebugGlitch) { }
                                    else if (res == 1) imageDataTemp[rRef - 1 + row, cRef - 1 + col] = orbit;
                                    else reduceResolution(ref imageDataTemp, rRef + row, cRef + col, orbit, res);
                                    
                                }
                            }
                        }

                    }

                });
                if (numPointsMP == 1) excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {2} logical processors.{3}", (double)(i+1) / outerNumP, outerNumP,numProcessors,strMessage);
                else excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {3} logical processors.{4}", (double)(i + 1) / outerNumP, outerNumP, numPointsMP,numProcessors,strMessage);
            }

            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);
            if (cntFlagGlitch > 0) flagGlitch = true;

        }
    }
}
