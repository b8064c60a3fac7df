using Microsoft.Office.Interop.Excel;
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FraqcelLib
{
    public partial class CLoop
    {

        /// <summary>
        /// Renders rows rr1..rr2 and columns cc1..cc2, stepping by res, for the rotated iteration z
        /// -&gt; z^2 + c*e^(i*theta*n). Each pixel is a perturbation of the reference orbit (xMP,
        /// yMP) by the offset (j, -r2)*scaleTerm. Results and glitch marks are written into clones,
        /// then copied back into imageData and glitchFlag at the end.
        /// </summary>
        public static void rSeries(ref double[,] imageData, ref int[,] glitchFlag,
            ref bool flagGlitch, ref int numSkip, double eqnParameter, bool flagSmooth,
            int flagDllOption, double x0, double y0, double scaleTerm, int res,
            int maxIter, int refreshType, int prevMaxIter, int dr, int dc, int navSize,
            int rr1, int rr2, int cc1, int cc2, int rRef, int cRef,
            int numPointsMP, double seriesTolerance, double[,] xMP, double[,] yMP,
            double[,] glitchDetect, double divThreshold, bool flagDebugGlitch,
            int iteration, int maxPastRef, int[,] prevGlitchFlag, int prevGlitchInfo2)
        {
            double pixelStepP = scaleTerm * res;
            int r = (rr2 - rr1) / res + 1;
            double zrP = x0 + scaleTerm * cc1;
            double ziP = y0 - scaleTerm * rr1;

            int i1, i3, numRowsInGroup, remainderRows, innerLoopCntr, innerLoopEnd, rowEnd, outerLoopNum;
            double tempD, tempD2;
            double[,] imageDataTemp;

            int[,] glitchFlagTemp;
            int cntFlagGlitch;

            bool skipSeriesFlag = false;
            bool seriesRegularFlag = false;
            bool lowOrderFlag = false;
            bool foundError = false;
            int maxCalcM = 0;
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

            int maxOrder3M = 0;
            int maxOrder4M = 0;
            bool useOrder3Flag = false;

            int maxOrder3M1 = 0;
            int maxOrder3M0 = 0;
            int glitchCorrectM0 = 0;
            int order3StartM = 0;

            int bailout = 4;
            if (flagSmooth == true)
            {
                bailout = highBailout;
            }

            // The constant term is rotated by theta*n at step n, so eqnParameter sets the angle
            // per step. For example, eqnParameter = 4 gives a quarter turn per step. A zero
            // eqnParameter makes theta infinite, and every cos/sin below becomes NaN.
            double theta = 2.0 * Math.PI / (eqnParameter);

            // Work is done on copies while the parallel loop runs. The caller's arrays are only
            // replaced by copyArray after all row groups finish.
            imageDataTemp = (double[,])imageData.Clone();
            glitchFlagTemp = (int[,])glitchFlag.Clone();

            flagGlitch = false;
            cntFlagGlitch = 0;

            double cos1, sin1, cos2, sin2;
            int numThreadsOption = -1;
            int numLogicalProcessors = System.Environment.ProcessorCount;
            string limitStringText = "";

            // flagDllOption is the number of logical processors to leave free. For example, 8
            // processors and an option of 2 give MaxDegreeOfParallelism 6. If the option is
            // negative or would leave no threads, numThreadsOption stays -1, which the Task
            // Parallel Library treats as no limit.
            if (flagDllOption > -1 && numLogicalProcessors - flagDllOption > 0)
            {
                numThreadsOption = numLogicalProcessors - flagDllOption;
                limitStringText = String.Format("      Degree of parallelism limited to {0}.", numThreadsOption);
            }
            ParallelOptions parallelOptions1 = new ParallelOptions();
            parallelOptions1.MaxDegreeOfParallelism = numThreadsOption;

            excelApp = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;

            if (numPointsMP == 1)
            {
                excelApp.StatusBar = String.Format("Calculating... 0%      DLL in use on {0} logical processors.{1}", numLogicalProcessors, limitStringText);
            }
            else
            {
                excelApp.StatusBar = String.Format("Correcting initial results ({1})... 0%      DLL in use on {0} logical processors.{2}", numLogicalProcessors,numPointsMP,limitStringText);
            }


            // The series needs at least 10 reference iterations to be worth using. On a correction
            // pass, prevGlitchInfo2 must also be at least 10.
            if (numPointsMP == 1)
            {
                if (iteration < 10)
                {
                    skipSeriesFlag = true;
                }
                else
                {
                    skipSeriesFlag = false;
                }
            }
            else
            {
                if (iteration < 10 || prevGlitchInfo2 < 10)
                {
                    skipSeriesFlag = true;
                }
                else
                {
                    skipSeriesFlag = false;
                }
            }

            if (skipSeriesFlag == false)
            {
                //*** calculate coefficients of series in terms of parameters r0 = (x,y)

                cos1 = Math.Cos(theta * 2);
                sin1 = Math.Sin(theta * 2);
                cos2 = Math.Cos(theta);
                sin2 = Math.Sin(theta);
                // Coefficients of the first step. The rotation makes the map non-holomorphic in
                // the offset, so the series is kept in the two real offsets x and y separately. A
                // holds the x and y terms, B holds x^2, y^2 and xy, C holds x^3, y^3, x^2y and
                // xy^2, D and E hold the 4th and 5th order terms. Index i gives the offset added
                // to reference point i+1.
                A1r[1] = 2 * (cos2 * xMP[1, 1] - sin2 * yMP[1, 1]) + cos1;
                A2r[1] = -2 * (sin2 * xMP[1, 1] + cos2 * yMP[1, 1]) - sin1;
                B1r[1] = cos2 * cos2 - sin2 * sin2;
                B2r[1] = -B1r[1];
                B3r[1] = -4 * cos2 * sin2;

                A1i[1] = -A2r[1];
                A2i[1] = A1r[1];
                B1i[1] = 2 * cos2 * sin2;
                B2i[1] = -B1i[1];
                B3i[1] = 2 * B1r[1];


                // Stays true only while every order up to E is still finite.
                seriesRegularFlag = true;

                // Each coefficient at step i comes from squaring the series at step i-1 and adding
                // 2*Z_ref times it. It is read from xMP/yMP at index i, which matches the
                // first-step formulas that read index 1. Only the A terms pick up the rotated c
                // term (cos1, sin1).
                for (int i = 2; i <= iteration - 1; i++)
                {
                    maxCalcM = i;

                    // Set before the order-1..3 terms are checked and cleared once they pass. A
                    // break with this flag still true means the low orders overflowed at step i.
                    lowOrderFlag = true;
                    cos1 = Math.Cos(theta * (i + 1));
                    sin1 = Math.Sin(theta * (i + 1));

                    A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + cos1;
                    A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - sin1;
                    B1r[i] = (-A1i[i - 1] * A1i[i - 1]) + (A1r[i - 1] * A1r[i - 1]) + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                    B2r[i] = (-A2i[i - 1] * A2i[i - 1]) + (A2r[i - 1] * A2r[i - 1]) + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                    B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                    C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                    C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                    C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                    C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                    A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + sin1;
                    A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + cos1;
                    B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                    B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                    B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                    C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                    C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                    C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                    C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                    // If any order 1..3 coefficient overflows, the series cannot reach this step
                    // at all.
                    if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) ||
                            double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) ||
                            double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) ||
                            double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) ||
                            double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i])
                            )
                    {
                        foundError = true;
                        break;
                    }

                    lowOrderFlag = false;
                    D1r[i] = (-B1i[i - 1] * B1i[i - 1]) + (B1r[i - 1] * B1r[i - 1]) + 2 * (-A1i[i - 1] * C1i[i - 1] + A1r[i - 1] * C1r[i - 1] - D1i[i - 1] * yMP[i, 1] + D1r[i - 1] * xMP[i, 1]);
                    D2r[i] = (-B2i[i - 1] * B2i[i - 1]) + (B2r[i - 1] * B2r[i - 1]) + 2 * (-A2i[i - 1] * C2i[i - 1] + A2r[i - 1] * C2r[i - 1] - D2i[i - 1] * yMP[i, 1] + D2r[i - 1] * xMP[i, 1]);
                    D3r[i] = 2 * (-A1i[i - 1] * C3i[i - 1] + A1r[i - 1] * C3r[i - 1] - A2i[i - 1] * C1i[i - 1] + A2r[i - 1] * C1r[i - 1] - B1i[i - 1] * B3i[i - 1] + B1r[i - 1] * B3r[i - 1] - D3i[i - 1] * yMP[i, 1] + D3r[i - 1] * xMP[i, 1]);
                    D4r[i] = 2 * (-A1i[i - 1] * C2i[i - 1] + A1r[i - 1] * C2r[i - 1] - A2i[i - 1] * C4i[i - 1] + A2r[i - 1] * C4r[i - 1] - B2i[i - 1] * B3i[i - 1] + B2r[i - 1] * B3r[i - 1] - D4i[i - 1] * yMP[i, 1] + D4r[i - 1] * xMP[i, 1]);
                    D5r[i] = (-B3i[i - 1] * B3i[i - 1]) + (B3r[i - 1] * B3r[i - 1]) + 2 * (-A1i[i - 1] * C4i[i - 1] + A1r[i - 1] * C4r[i - 1] - A2i[i - 1] * C3i[i - 1] + A2r[i - 1] * C3r[i - 1] - B1i[i - 1] * B2i[i - 1] + B1r[i - 1] * B2r[i - 1] - D5i[i - 1] * yMP[i, 1] + D5r[i - 1] * xMP[i, 1]);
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


                    // If only the 4th and 5th order terms overflow, orders 1..3 may still
                    // continue, which is handled after the loop.
                    if (double.IsInfinity(E6i[i]) || double.IsInfinity(E6r[i]) || double.IsInfinity(E5i[i]) || double.IsInfinity(E5r[i]) ||
                            double.IsInfinity(E4i[i]) || double.IsInfinity(E4r[i]) || double.IsInfinity(E3i[i]) || double.IsInfinity(E3r[i]) ||
                            double.IsInfinity(E2i[i]) || double.IsInfinity(E2r[i]) || double.IsInfinity(E1i[i]) || double.IsInfinity(E1r[i]) ||
                            double.IsInfinity(D5i[i]) || double.IsInfinity(D5r[i]) || double.IsInfinity(D4i[i]) || double.IsInfinity(D4r[i]) ||
                            double.IsInfinity(D3i[i]) || double.IsInfinity(D3r[i]) || double.IsInfinity(D2i[i]) || double.IsInfinity(D2r[i]) ||
                            double.IsInfinity(D1i[i]) || double.IsInfinity(D1r[i])
                            )
                    {
                        foundError = true;
                        break;
                    }
                }


                // On a 4th/5th-order overflow at step m, order 4 stays usable up to m-1, and
                // orders 1..3 are rerun from step m without the D and E terms. On a low-order
                // overflow, both limits stop at m-1.
                if (foundError == true)
                {
                    if (lowOrderFlag == false)
                    {
                        maxOrder3M = maxCalcM - 1;
                        foundError = false;
                        seriesRegularFlag = false;
                        order3StartM = maxCalcM;
                    }
                    else
                    {
                        maxOrder4M = maxCalcM - 1;
                        maxCalcM--;
                    }
                }


                if (seriesRegularFlag == false)
                {
                    // Resumes at order3StartM + 1 because the break happened after the A, B and C
                    // terms of step order3StartM were already written and found finite.
                    for (int i = order3StartM + 1; i <= iteration - 1; i++)
                    {
                        maxCalcM = i;

                        cos1 = Math.Cos(theta * (i + 1));
                        sin1 = Math.Sin(theta * (i + 1));

                        A1r[i] = 2 * (-A1i[i - 1] * yMP[i, 1] + A1r[i - 1] * xMP[i, 1]) + cos1;
                        A2r[i] = 2 * (-A2i[i - 1] * yMP[i, 1] + A2r[i - 1] * xMP[i, 1]) - sin1;
                        B1r[i] = (-A1i[i - 1] * A1i[i - 1]) + (A1r[i - 1] * A1r[i - 1]) + 2 * (-B1i[i - 1] * yMP[i, 1] + B1r[i - 1] * xMP[i, 1]);
                        B2r[i] = (-A2i[i - 1] * A2i[i - 1]) + (A2r[i - 1] * A2r[i - 1]) + 2 * (-B2i[i - 1] * yMP[i, 1] + B2r[i - 1] * xMP[i, 1]);
                        B3r[i] = 2 * (-A1i[i - 1] * A2i[i - 1] + A1r[i - 1] * A2r[i - 1] - B3i[i - 1] * yMP[i, 1] + B3r[i - 1] * xMP[i, 1]);
                        C1r[i] = 2 * (-A1i[i - 1] * B1i[i - 1] + A1r[i - 1] * B1r[i - 1] - C1i[i - 1] * yMP[i, 1] + C1r[i - 1] * xMP[i, 1]);
                        C2r[i] = 2 * (-A2i[i - 1] * B2i[i - 1] + A2r[i - 1] * B2r[i - 1] - C2i[i - 1] * yMP[i, 1] + C2r[i - 1] * xMP[i, 1]);
                        C3r[i] = 2 * (-A1i[i - 1] * B3i[i - 1] + A1r[i - 1] * B3r[i - 1] - A2i[i - 1] * B1i[i - 1] + A2r[i - 1] * B1r[i - 1] - C3i[i - 1] * yMP[i, 1] + C3r[i - 1] * xMP[i, 1]);
                        C4r[i] = 2 * (-A1i[i - 1] * B2i[i - 1] + A1r[i - 1] * B2r[i - 1] - A2i[i - 1] * B3i[i - 1] + A2r[i - 1] * B3r[i - 1] - C4i[i - 1] * yMP[i, 1] + C4r[i - 1] * xMP[i, 1]);
                        A1i[i] = 2 * (A1i[i - 1] * xMP[i, 1] + A1r[i - 1] * yMP[i, 1]) + sin1;
                        A2i[i] = 2 * (A2i[i - 1] * xMP[i, 1] + A2r[i - 1] * yMP[i, 1]) + cos1;
                        B1i[i] = 2 * (A1i[i - 1] * A1r[i - 1] + B1i[i - 1] * xMP[i, 1] + B1r[i - 1] * yMP[i, 1]);
                        B2i[i] = 2 * (A2i[i - 1] * A2r[i - 1] + B2i[i - 1] * xMP[i, 1] + B2r[i - 1] * yMP[i, 1]);
                        B3i[i] = 2 * (A1i[i - 1] * A2r[i - 1] + A1r[i - 1] * A2i[i - 1] + B3i[i - 1] * xMP[i, 1] + B3r[i - 1] * yMP[i, 1]);
                        C1i[i] = 2 * (A1i[i - 1] * B1r[i - 1] + A1r[i - 1] * B1i[i - 1] + C1i[i - 1] * xMP[i, 1] + C1r[i - 1] * yMP[i, 1]);
                        C2i[i] = 2 * (A2i[i - 1] * B2r[i - 1] + A2r[i - 1] * B2i[i - 1] + C2i[i - 1] * xMP[i, 1] + C2r[i - 1] * yMP[i, 1]);
                        C3i[i] = 2 * (A1i[i - 1] * B3r[i - 1] + A1r[i - 1] * B3i[i - 1] + A2i[i - 1] * B1r[i - 1] + A2r[i - 1] * B1i[i - 1] + C3i[i - 1] * xMP[i, 1] + C3r[i - 1] * yMP[i, 1]);
                        C4i[i] = 2 * (A1i[i - 1] * B2r[i - 1] + A1r[i - 1] * B2i[i - 1] + A2i[i - 1] * B3r[i - 1] + A2r[i - 1] * B3i[i - 1] + C4i[i - 1] * xMP[i, 1] + C4r[i - 1] * yMP[i, 1]);

                        if (double.IsInfinity(C4i[i]) || double.IsInfinity(C4r[i]) || double.IsInfinity(C3i[i]) || double.IsInfinity(C3r[i]) ||
                                double.IsInfinity(C2i[i]) || double.IsInfinity(C2r[i]) || double.IsInfinity(C1i[i]) || double.IsInfinity(C1r[i]) ||
                                double.IsInfinity(B3i[i]) || double.IsInfinity(B3r[i]) || double.IsInfinity(B2i[i]) || double.IsInfinity(B2r[i]) ||
                                double.IsInfinity(B1i[i]) || double.IsInfinity(B1r[i]) || double.IsInfinity(A2i[i]) || double.IsInfinity(A2r[i]) ||
                                double.IsInfinity(A1i[i]) || double.IsInfinity(A1r[i])
                                )
                        {
                            foundError = true;
                            break;
                        }
                    }

                    if (foundError == true)
                    {
                        maxOrder4M = maxCalcM - 1;
                        maxCalcM--;
                    }
                }
            }

            // A limit still at zero means no overflow was met, so it defaults to the last computed
            // step.
            if (maxOrder4M == 0)
            {
                maxOrder4M = maxCalcM;
            }
            if (maxOrder3M == 0)
            {
                maxOrder3M = maxCalcM;
            }
            // Also catches a series that overflowed before step 10.
            if (maxCalcM < 10)
            {
                skipSeriesFlag = true;
            }
            else
            {
                skipSeriesFlag = false;
            }


            if (skipSeriesFlag == false)
            {
                // The four corners of the region. Each is iterated directly by perturbation and
                // compared with the series, and the smallest usable step count over the corners is
                // kept.
                for (int k = 1; k <= 4; k++)
                {
                    int r1 = 0;
                    int c1 = 0;
                    if (k == 1)
                    {
                        r1 = rr1;
                        c1 = cc1;
                    } else if (k == 2)
                    {
                        r1 = rr1;
                        c1 = cc2;
                    } else if (k == 3)
                    {
                        r1 = rr2;
                        c1 = cc1;
                    } else if (k == 4)
                    {
                        r1 = rr2;
                        c1 = cc2;
                    }
                    double cx0r = x0 + scaleTerm * c1;
                    double cy0r = y0 - scaleTerm * r1;
                    double[] checkCx = new double[iteration];
                    double[] checkCy = new double[iteration];
                    double testCxP, testCyP;
                    int order3MLimit = 1;
                    double cxNew = cx0r;
                    double cyNew = cy0r;
                    // The offset is measured from the grid origin. The reference orbit belongs to
                    // the pixel at column 0, row 0, which is why that pixel is excluded in the
                    // main loop.
                    double cDiffR = c1 * scaleTerm;
                    double cDiffI = -r1 * scaleTerm;
                    double cosD = Math.Cos(theta);
                    double sinD = Math.Sin(theta);
                    // The first perturbed value is the offset rotated by theta, matching the
                    // first-step terms of the series.
                    double deltaCxR = cDiffR * cosD - cDiffI * sinD;
                    double deltaCxI = cDiffR * sinD + cDiffI * cosD;

                    bool foundFlag = false;
                    checkCx[0] = deltaCxR;
                    checkCy[0] = deltaCxI;
                    // checkCx[m] holds the directly iterated offset for reference point m+1. The
                    // loop stops early on a glitch, on bailout, or on an offset larger than
                    // divThreshold, leaving order3MLimit at the last step reached.
                    for (int m = 1; m <= maxCalcM - 1; m++)
                    {
                        order3MLimit = m;
                        testCxP = xMP[m, 1];
                        testCyP = yMP[m, 1];
                        cxNew = deltaCxR + testCxP;
                        cyNew = deltaCxI + testCyP;
                        if (cxNew * cxNew + cyNew * cyNew < glitchDetect[m, 1])
                        {
                            foundFlag = true;
                            break;
                        }
                        else if ((cxNew * cxNew + cyNew * cyNew > bailout))
                        {
                            foundFlag = true;
                            break;
                        }

                        cosD = Math.Cos(theta * (m + 1));
                        sinD = Math.Sin(theta * (m + 1));
                        tempD = 2 * (testCxP * deltaCxR - testCyP * deltaCxI) + deltaCxR * deltaCxR - deltaCxI * deltaCxI + cDiffR * cosD - cDiffI * sinD;
                        deltaCxI = 2 * (testCxP * deltaCxI + testCyP * deltaCxR + deltaCxR * deltaCxI) + cDiffR * sinD + cDiffI * cosD;
                        deltaCxR = tempD;

                        if (deltaCxR * deltaCxR + deltaCxI * deltaCxI > divThreshold)
                        {
                            foundFlag = true;
                            break;
                        }
                        else
                        {
                            checkCx[m] = deltaCxR;
                            checkCy[m] = deltaCxI;
                        }
                    }

                    if (foundFlag == false)
                    {
                        // Running to the end without a stop means every step up to maxCalcM-1 was
                        // recorded, so the limit moves one past it.
                        order3MLimit++;
                    }

                    // *** order 3 test ***
                    if (order3MLimit < 11)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }

                    maxOrder3M1 = Math.Min(maxOrder4M - 1, order3MLimit - 1);
                    i1 = 1;
                    foundFlag = false;

                    // Order-3 test: the relative error of each part must stay within
                    // seriesTolerance. i1 ends as one past the last step that passed.
                    for (int i = 1; i <= maxOrder3M1 - 1; i++)
                    {
                        i1 = i + 1;
                        tempD = A1r[i] * cDiffR + A2r[i] * cDiffI +
                                    B1r[i] * cDiffR * cDiffR + B2r[i] * cDiffI * cDiffI + B3r[i] * cDiffR * cDiffI +
                                    C1r[i] * cDiffR * cDiffR * cDiffR + C2r[i] * cDiffI * cDiffI * cDiffI +
                                    C3r[i] * cDiffR * cDiffR * cDiffI + C4r[i] * cDiffR * cDiffI * cDiffI;

                        tempD2 = A1i[i] * cDiffR + A2i[i] * cDiffI +
                                         B1i[i] * cDiffR * cDiffR + B2i[i] * cDiffI * cDiffI + B3i[i] * cDiffR * cDiffI +
                                         C1i[i] * cDiffR * cDiffR * cDiffR + C2i[i] * cDiffI * cDiffI * cDiffI +
                                         C3i[i] * cDiffR * cDiffR * cDiffI + C4i[i] * cDiffR * cDiffI * cDiffI;

                        // A zero in either part would divide by zero in the relative error, so it
                        // counts as a failure.
                        if (checkCx[i] == 0d || checkCy[i] == 0d)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCx[i] - tempD) / checkCx[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCy[i] - tempD2) / checkCy[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                    }

                    if (foundFlag == true)
                    {
                        i1--;
                    }
                    // The first corner sets the minimum, and later corners can only lower it.
                    if (k == 1)
                    {
                        maxOrder3M0 = i1;
                    }
                    else if (i1 < maxOrder3M0)
                    {
                        maxOrder3M0 = i1;
                    }

                    //*** order 4 test ***
                    maxOrder3M1 = Math.Min(maxOrder3M - 1, order3MLimit - 1);
                    i3 = i1;

                    // A previous corner with no order-4 gain is marked -1. Starting past the end
                    // skips the loop, so this corner also yields -1.
                    if (glitchCorrectM0 == -1)
                    {
                        i3 = maxOrder3M1 + 1;
                    }

                    foundFlag = false;
                    for (int i = i3 - 1; i <= maxOrder3M1 - 1; i++)
                    {
                        i1 = i + 1;

                        tempD = A1r[i] * cDiffR + A2r[i] * cDiffI +
                            B1r[i] * cDiffR * cDiffR + B2r[i] * cDiffI * cDiffI + B3r[i] * cDiffR * cDiffI +
                            C1r[i] * cDiffR * cDiffR * cDiffR + C2r[i] * cDiffI * cDiffI * cDiffI +
                            C3r[i] * cDiffR * cDiffR * cDiffI + C4r[i] * cDiffR * cDiffI * cDiffI +
                            D1r[i] * cDiffR * cDiffR * cDiffR * cDiffR + D2r[i] * cDiffI * cDiffI * cDiffI * cDiffI +
                            D3r[i] * cDiffR * cDiffR * cDiffR * cDiffI + D4r[i] * cDiffR * cDiffI * cDiffI * cDiffI +
                            D5r[i] * cDiffR * cDiffR * cDiffI * cDiffI + E1r[i] * cDiffR * cDiffR * cDiffR * cDiffR * cDiffR +
                            E2r[i] * cDiffI * cDiffI * cDiffI * cDiffI * cDiffI + E3r[i] * cDiffR * cDiffR * cDiffR * cDiffR * cDiffI +
                            E4r[i] * cDiffR * cDiffI * cDiffI * cDiffI * cDiffI + E5r[i] * cDiffR * cDiffR * cDiffR * cDiffI * cDiffI +
                            E6r[i] * cDiffR * cDiffR * cDiffI * cDiffI * cDiffI;

                        tempD2 = A1i[i] * cDiffR + A2i[i] * cDiffI +
                            B1i[i] * cDiffR * cDiffR + B2i[i] * cDiffI * cDiffI + B3i[i] * cDiffR * cDiffI +
                            C1i[i] * cDiffR * cDiffR * cDiffR + C2i[i] * cDiffI * cDiffI * cDiffI +
                            C3i[i] * cDiffR * cDiffR * cDiffI + C4i[i] * cDiffR * cDiffI * cDiffI +
                            D1i[i] * cDiffR * cDiffR * cDiffR * cDiffR + D2i[i] * cDiffI * cDiffI * cDiffI * cDiffI +
                            D3i[i] * cDiffR * cDiffR * cDiffR * cDiffI + D4i[i] * cDiffR * cDiffI * cDiffI * cDiffI +
                            D5i[i] * cDiffR * cDiffR * cDiffI * cDiffI + E1i[i] * cDiffR * cDiffR * cDiffR * cDiffR * cDiffR +
                            E2i[i] * cDiffI * cDiffI * cDiffI * cDiffI * cDiffI + E3i[i] * cDiffR * cDiffR * cDiffR * cDiffR * cDiffI +
                            E4i[i] * cDiffR * cDiffI * cDiffI * cDiffI * cDiffI + E5i[i] * cDiffR * cDiffR * cDiffR * cDiffI * cDiffI +
                            E6i[i] * cDiffR * cDiffR * cDiffI * cDiffI * cDiffI;


                        if (checkCx[i] == 0d || checkCy[i] == 0d)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCx[i] - tempD) / checkCx[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                        else if (Math.Abs((checkCy[i] - tempD2) / checkCy[i]) > seriesTolerance)
                        {
                            foundFlag = true;
                            break;
                        }
                    }

                    // If the loop never advanced, order 4 gave nothing beyond order 3. i1 becomes
                    // 0, or -1 after the failure decrement, and lowers glitchCorrectM0 to match.
                    if (i1 == i3)
                    {
                        i1 = 0;
                    }
                    if (foundFlag == true)
                    {
                        i1--;
                    }
                    if (k == 1)
                    {
                        glitchCorrectM0 = i1;
                    }
                    else if (i1 < glitchCorrectM0)
                    {
                        glitchCorrectM0 = i1;
                    }

                    // If neither order reaches 5 steps at some corner, the series is not used.
                    // skipNumber 0 means every pixel starts from step 1.
                    if (Math.Max(maxOrder3M0, glitchCorrectM0) < 5)
                    {
                        skipSeriesFlag = true;
                        skipNumber = 0;
                        break;
                    }
                }

                if (skipSeriesFlag == false)
                {
                    // Order 4/5 is used only if it saves at least 10 more steps than order 3. For
                    // example, 40 for order 3 and 48 for order 4 picks order 3 with a skip of 40,
                    // while 40 and 52 picks order 4 with a skip of 52.
                    if (maxOrder3M0 > glitchCorrectM0 - 10)
                    {
                        skipNumber = maxOrder3M0;
                        useOrder3Flag = true;
                    }
                    else
                    {
                        skipNumber = glitchCorrectM0;
                        useOrder3Flag = false;
                    }
                }
            }

            // The skip count goes back to the caller only on the first pass, not on correction
            // passes.
            if (numPointsMP == 1)
            {
                numSkip = skipNumber;
            }

            //*** start of main image calculation ***
            //****  Ccalculate points ****
            outerLoopNum = getOuterLoopNum(r);
            // Rows are split into outerLoopNum groups so the status bar can update between them.
            // The first r % outerLoopNum groups get one extra row. For example, 10 rows in 3
            // groups gives 4, 3 and 3.
            numRowsInGroup = r / outerLoopNum;
            remainderRows = r % outerLoopNum;
            rowEnd = 0;
            for (innerLoopCntr = 0; innerLoopCntr < outerLoopNum; innerLoopCntr++)
            {
                if (innerLoopCntr < remainderRows)
                {
                    innerLoopEnd = numRowsInGroup + 1;
                }
                else
                {
                    innerLoopEnd = numRowsInGroup;
                }

                rowEnd += innerLoopEnd;

                Parallel.For(rowEnd - innerLoopEnd, rowEnd, parallelOptions1, (i) => //***********
                {
                    // r2 is the offset in full-resolution rows. i counts computed rows.
                    int r2 = res * i + rr1;
                    double ciP = ziP - pixelStepP * i;
                    // Starts one step left of cc1 because it is advanced before each pixel is
                    // used.
                    double crP = zrP - pixelStepP;
                    double ztmp, mhat;
                    double zr = 0d;
                    double zi = 0d;
                    double cx = 0d;
                    double cy = 0d;
                    double dcr, dci;
                    int iterN = 0;
                    bool glitchFoundFlag;
                    double mu = 0d;
                    double log_zn, nu, cosD, sinD, temp_mx;

                    for (int j = cc1; j <= cc2; j = j + res)
                    {
                        crP += pixelStepP;
                        // The pixel at offset zero is the reference point itself and is left as it
                        // is.
                        if (!(j == 0 && r2 == 0))
                        {
                            // A pixel is computed when refreshType is below 1. With refreshType 2,
                            // it is also computed when its stored value equals prevMaxIter, or on
                            // any correction pass. All other pixels keep their existing value.
                            if (!(refreshType < 1 || (refreshType == 2 && (int)imageDataTemp[rRef - 1 + r2, cRef - 1 + j] == prevMaxIter) || (refreshType == 2 && numPointsMP > 1)))
                            {
                                continue;
                            }
                            // When panning, quickPan decides which pixels can keep their existing
                            // value.
                            if (refreshType == -1 && numPointsMP == 1)
                            {
                                if (quickPan(dr, dc, rRef + r2, cRef + j, navSize))
                                {
                                    continue;
                                }
                            }
                            // On a correction pass, only pixels flagged in the previous pass are
                            // recomputed.
                            if (numPointsMP > 1 && prevGlitchFlag[rRef + r2, cRef + j] == 0)
                            {
                                continue;
                            }

                            int testM = skipNumber;
                            int calcM = 1;
                            bool glitchFlagM = false;
                            bool calcMFlag = true;

                            dcr = j * scaleTerm;
                            dci = -r2 * scaleTerm;

                            if (skipSeriesFlag == false)
                            {
                                // Tries to jump testM steps with the series. If the result is too
                                // large or has escaped, testM is halved and tried once more. A
                                // second failure leaves calcM at 1, so the pixel is iterated from
                                // the start. For example, a skip of 40 retries at 20.
                                while (calcMFlag == true)
                                {
                                    calcMFlag = false;
                                    // Coefficient index testM-1 gives the offset at reference
                                    // point testM, which is then added below.
                                    if (useOrder3Flag == true)
                                    {
                                        cx = A1r[testM - 1] * dcr + A2r[testM - 1] * dci +
                                                   B1r[testM - 1] * dcr * dcr + B2r[testM - 1] * dci * dci + B3r[testM - 1] * dcr * dci +
                                                   C1r[testM - 1] * dcr * dcr * dcr + C2r[testM - 1] * dci * dci * dci +
                                                   C3r[testM - 1] * dcr * dcr * dci + C4r[testM - 1] * dcr * dci * dci;

                                        cy = A1i[testM - 1] * dcr + A2i[testM - 1] * dci +
                                                   B1i[testM - 1] * dcr * dcr + B2i[testM - 1] * dci * dci + B3i[testM - 1] * dcr * dci +
                                                   C1i[testM - 1] * dcr * dcr * dcr + C2i[testM - 1] * dci * dci * dci +
                                                   C3i[testM - 1] * dcr * dcr * dci + C4i[testM - 1] * dcr * dci * dci;
                                    }
                                    else
                                    {
                                        cx = A1r[testM - 1] * dcr + A2r[testM - 1] * dci +
                                                B1r[testM - 1] * dcr * dcr + B2r[testM - 1] * dci * dci + B3r[testM - 1] * dcr * dci +
                                                C1r[testM - 1] * dcr * dcr * dcr + C2r[testM - 1] * dci * dci * dci +
                                                C3r[testM - 1] * dcr * dcr * dci + C4r[testM - 1] * dcr * dci * dci +
                                                D1r[testM - 1] * dcr * dcr * dcr * dcr + D2r[testM - 1] * dci * dci * dci * dci +
                                                D3r[testM - 1] * dcr * dcr * dcr * dci + D4r[testM - 1] * dcr * dci * dci * dci +
                                                D5r[testM - 1] * dcr * dcr * dci * dci + E1r[testM - 1] * dcr * dcr * dcr * dcr * dcr +
                                                E2r[testM - 1] * dci * dci * dci * dci * dci + E3r[testM - 1] * dcr * dcr * dcr * dcr * dci +
                                                E4r[testM - 1] * dcr * dci * dci * dci * dci + E5r[testM - 1] * dcr * dcr * dcr * dci * dci +
                                                E6r[testM - 1] * dcr * dcr * dci * dci * dci;

                                        cy = A1i[testM - 1] * dcr + A2i[testM - 1] * dci +
                                               B1i[testM - 1] * dcr * dcr + B2i[testM - 1] * dci * dci + B3i[testM - 1] * dcr * dci +
                                               C1i[testM - 1] * dcr * dcr * dcr + C2i[testM - 1] * dci * dci * dci +
                                               C3i[testM - 1] * dcr * dcr * dci + C4i[testM - 1] * dcr * dci * dci +
                                               D1i[testM - 1] * dcr * dcr * dcr * dcr + D2i[testM - 1] * dci * dci * dci * dci +
                                               D3i[testM - 1] * dcr * dcr * dcr * dci + D4i[testM - 1] * dcr * dci * dci * dci +
                                               D5i[testM - 1] * dcr * dcr * dci * dci + E1i[testM - 1] * dcr * dcr * dcr * dcr * dcr +
                                               E2i[testM - 1] * dci * dci * dci * dci * dci + E3i[testM - 1] * dcr * dcr * dcr * dcr * dci +
                                               E4i[testM - 1] * dcr * dci * dci * dci * dci + E5i[testM - 1] * dcr * dcr * dcr * dci * dci +
                                               E6i[testM - 1] * dcr * dcr * dci * dci * dci;
                                    }
                                    if ((cx * cx + cy * cy > divThreshold))
                                    {
                                        if (glitchFlagM == true)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            glitchFlagM = true;
                                            calcMFlag = true;
                                        }
                                    }
                                    zr = cx + xMP[testM, 1];
                                    zi = cy + yMP[testM, 1];
                                    if ((zr * zr + zi * zi > bailout))
                                    {
                                        if (glitchFlagM == true && calcMFlag == false)
                                        {
                                            break;
                                        }
                                        else
                                        {
                                            glitchFlagM = true;
                                            calcMFlag = true;
                                        }
                                    }

                                    if (calcMFlag == false)
                                    {
                                        calcM = testM;
                                    }
                                    else
                                    {
                                        testM = testM / 2;
                                    }
                                }
                            }

                            // Without a series jump, iteration starts from the offset rotated by
                            // theta, as in the corner check.
                            if (calcM == 1)
                            {
                                cosD = Math.Cos(theta);
                                sinD = Math.Sin(theta);
                                cx = dcr * cosD - dci * sinD;
                                cy = dcr * sinD + dci * cosD;
                            }

                            glitchFoundFlag = false;
                            // Perturbation loop along the reference orbit up to its end at
                            // iteration. Each pixel's variables are local to the lambda, so rows
                            // can run in parallel.
                            for (int n = calcM; n <= iteration; n++)
                            {
                                iterN = n;
                                ztmp = xMP[n, 1];
                                mhat = yMP[n, 1];

                                zr = cx + ztmp;
                                zi = cy + mhat;
                                // A full value smaller than the reference's glitchDetect level
                                // marks the pixel for correction with another reference. The
                                // counter is shared across threads, so it is incremented with
                                // Interlocked.
                                if (zr * zr + zi * zi < glitchDetect[n, 1])
                                {
                                    glitchFlagTemp[rRef + r2, cRef + j] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);

                                    if (flagDebugGlitch == true)
                                    {
                                        mu = maxIter;
                                    }
                                    glitchFoundFlag = true;
                                    break;
                                }

                                else if ((zr * zr + zi * zi > bailout))
                                {
                                    break;
                                }

                                // The rotation uses n+1 because this step produces the value for
                                // reference point n+1.
                                cosD = Math.Cos(theta * (n + 1));
                                sinD = Math.Sin(theta * (n + 1));
                                temp_mx = 2 * (ztmp * cx - mhat * cy) + cx * cx - cy * cy + dcr * cosD - dci * sinD;
                                cy = 2 * (ztmp * cy + mhat * cx + cx * cy) + dcr * sinD + dci * cosD;
                                cx = temp_mx;

                                // Once the offset exceeds divThreshold, iteration continues
                                // directly with the full value z below.
                                if (cx * cx + cy * cy > divThreshold)
                                {
                                    break;
                                }
                            }

                            // Continues directly from the last full z with the pixel's own c.
                            // iterN carries on from where the perturbation stopped.
                            if (glitchFoundFlag == false)
                            {
                                if (flagSmooth == true)
                                {
                                    // Iterates until |z|^2 reaches 2^20 so that the smooth
                                    // estimate is stable.
                                    while ((zr * zr + zi * zi < highBailout) && (iterN < maxIter))
                                    {
                                        iterN++;
                                        cosD = Math.Cos(theta * iterN);
                                        sinD = Math.Sin(theta * iterN);
                                        temp_mx = zr * zr - zi * zi + crP * cosD - ciP * sinD;
                                        zi = 2 * zr * zi + crP * sinD + ciP * cosD;
                                        zr = temp_mx;
                                    }

                                    if (iterN < maxIter)
                                    {
                                        // log_zn is log2|z|. For example, |z|^2 = 2^20 gives
                                        // log_zn = 10, nu = log2(10) ≈ 3.32, and mu = iterN + 1 -
                                        // 3.32.
                                        log_zn = Math.Log((zr * zr + zi * zi)) / 2.0 / Math.Log(2.0);
                                        nu = Math.Log(log_zn) / Math.Log(2.0);
                                        mu = iterN + 1 - nu;
                                        mu = Math.Round(mu, 3);
                                    }
                                    else
                                    {
                                        // A pixel that reached maxIter keeps the whole count, with
                                        // no fraction.
                                        mu = iterN;
                                    }
                                }
                                else
                                {
                                    while ((zr * zr + zi * zi < 4) && (iterN < maxIter))
                                    {
                                        iterN++;
                                        cosD = Math.Cos(theta * iterN);
                                        sinD = Math.Sin(theta * iterN);
                                        temp_mx = zr * zr - zi * zi + crP * cosD - ciP * sinD;
                                        zi = 2 * zr * zi + crP * sinD + ciP * cosD;
                                        zr = temp_mx;
                                    }
                                    mu = iterN;
                                }
                            }

                            // A pixel that ran past maxPastRef is marked for correction the same
                            // way as a glitch.
                            if (maxPastRef != 0)
                            {
                                if (iterN > maxPastRef)
                                {
                                    glitchFlagTemp[rRef + r2, cRef + j] = 1;
                                    Interlocked.Increment(ref cntFlagGlitch);

                                    if (flagDebugGlitch == true)
                                    {
                                        mu = maxIter;
                                    }
                                }
                            }

                            // At res 1 each pixel fills one cell. Otherwise reduceResolution
                            // spreads mu over the res-by-res block. Indices here are one less than
                            // in glitchFlagTemp.
                            if (glitchFoundFlag && !flagDebugGlitch)
                            {
                                // A glitched pixel is left uncomputed for a later pass.
                            }
                            else if (res == 1)
                            {
                                imageDataTemp[rRef + r2 - 1, cRef + j - 1] = mu;
                            }
                            else
                            {
                                reduceResolution(ref imageDataTemp, rRef + r2, cRef + j, mu, res);
                            }
                        }
                    }
                }); //***********
                if (numPointsMP == 1)
                {
                    // Reports the fraction of row groups completed. For example, after the 2nd of
                    // 4 groups it shows 50%.
                    excelApp.StatusBar = String.Format("Calculating... {0:0%}      DLL in use on {1} logical processors.{2}", ((double)(innerLoopCntr+1)/(double)outerLoopNum),numLogicalProcessors,limitStringText);
                }
                else
                {
                    excelApp.StatusBar = String.Format("Correcting initial results ({2})... {0:0%}      DLL in use on {1} logical processors.{3}", ((double)(innerLoopCntr+1)/(double)outerLoopNum),numLogicalProcessors, numPointsMP,limitStringText);
                }
            }
            // The caller's arrays change only here, after every group has finished.
            copyArray(ref imageData, imageDataTemp);
            copyArray(ref glitchFlag, glitchFlagTemp);

            // flagGlitch was reset at the start, so it reflects only this call.
            if (cntFlagGlitch > 0)
            {
                flagGlitch = true;
            }
        }
    }
}
