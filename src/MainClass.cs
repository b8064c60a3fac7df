using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FraqcelLib
{
    /// <summary>
    /// AutoDual makes COM publish a dual interface built from the public members in their declared
    /// order, so reordering, renaming or adding public methods or parameters changes the layout
    /// that early-bound COM clients compiled against.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class MainClass
    {
        /// <summary>
        ///  fraqcelDbl (fraqcel refers to Fraqcel executable, DLL refers to backend to DLL, DBL refers to double precision FP)
        ///  INPUTS
        //   imageData - double precision, row vector of (x,y) and aggregate data
        //   typeOption - string, type of Mandelbrot set calculation
        //   eqnParameter - double precision, exponent of zn
        //   smoothFlag - logical, flag to calculate smoothing
        //   flagDllOption - int, Matlab or Fraqcel executable calls the dll?
        //   scaleTerm - double precision, scale term
        //   res - int, resolution
        //   maxIter - int, maximum Iterations
        //   refreshType - int, refresh screen, either COMPLETE_LOOP_TYPE, BUMP_LOOP_TYPE, NAVIGATOR_LOOP_TYPE, or REFERENCE_LOOP_TYPE
        //   prevMaxIter - int, maximum Iterations of previous screen
        //   r1, c1 - int, row and column of origin if BUMP_LOOP_TYPE
        //   navSize - int, pixels of navigator frame
        //   rSize, cSize - int, size of row and column
        /// OUTPUTS
        //   imageData - double precision, row vector of initial m0 values (of size rMax*cMax x 3)
        /// NOTES
        //   Assume Matlab always calls the dll
        /// UPDATES
        //   added COMPLETE_LOOP_TYPE, BUMP_LOOP_TYPE, NAVIGATOR_LOOP_TYPE, REFERENCE_LOOP_TYPE
        /// </summary>
        /// <param name="imageData">(double) row vector of (x,y) coordinates with m values</param>
        /// <param name="typeOption">(string)</param>
        /// <param name="eqnParameter">(double) exponent c</param>
        /// <param name="flagSmooth">(bool) calculate and return normalized i count for field line coloring</param>
        /// <param name="flagDllOption">(int) for debugging, flag from Fraqcel exe or not, currently not in use</param>
        /// <param name="zr">(double) starting z value, real part</param>
        /// <param name="zi">(double) starting z value, imaginary part</param>
        /// <param name="scaleTerm">(double) scale term</param>
        /// <param name="res">(int) pixels per unit distance</param>
        /// <param name="maxIter">(int) max number of Mandelbrot iterations</param>
        /// <param name="refreshType">(int) refresh screen, either COMPLETE_LOOP_TYPE, BUMP_LOOP_TYPE, NAVIGATOR_LOOP_TYPE, or REFERENCE_LOOP_TYPE</param>
        /// <param name="prevMaxIter">(int) max number of Mandelbrot iterations in previous screen</param>
        /// <param name="r1">(int) row of origin for BUMP_LOOP_TYPE</param>
        /// <param name="c1">(int) column of origin for BUMP_LOOP_TYPE</param>
        /// <param name="navSize">(int) navigator size</param>
        /// <param name="rSize">(int) number of rows in screen</param>
        /// <param name="cSize">(int) number of columns in screen</param>
        public void fraqcelDbl(ref double[,] imageData,
                          [MarshalAs(UnmanagedType.BStr)] string typeOption,
                          [MarshalAs(UnmanagedType.R8)] double eqnParameter,
                          [MarshalAs(UnmanagedType.Bool)] bool flagSmooth,
                          [MarshalAs(UnmanagedType.I2)] int flagDllOption,
                          [MarshalAs(UnmanagedType.R8)] double zr,
                          [MarshalAs(UnmanagedType.R8)] double zi,
                          [MarshalAs(UnmanagedType.R8)] double scaleTerm,
                          [MarshalAs(UnmanagedType.I2)] int res,
                          [MarshalAs(UnmanagedType.I4)] int maxIter,
                          [MarshalAs(UnmanagedType.I2)] int refreshType,
                          [MarshalAs(UnmanagedType.I4)] int prevMaxIter,
                          [MarshalAs(UnmanagedType.I2)] int r1,
                          [MarshalAs(UnmanagedType.I2)] int c1,
                          [MarshalAs(UnmanagedType.I2)] int navSize,
                          [MarshalAs(UnmanagedType.I2)] int rSize,
                          [MarshalAs(UnmanagedType.I2)] int cSize)
        {
            // typeOption is compared by exact, case-sensitive string equality, so "M", "m", an
            // empty string and null all reach the final else branch and render with the m routine.
            if (typeOption == "b")
            {
                // Each branch passes the same fifteen arguments in the same order as the
                // fraqcelDbl signature, so a parameter added to the signature has to be added to
                // all seven calls, or the type routines will fall out of step with one another.
                CLoop.bDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else if (typeOption == "c")
            {
                // The return that follows each call leaves the method at once; the else-if chain
                // already stops any second branch from running, so the returns only make that exit
                // plain to the reader.
                CLoop.cDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else if (typeOption == "f")
            {
                CLoop.fDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else if (typeOption == "r")
            {
                // "r" is the only type here that is given eqnParameter; every other branch leaves
                // it out, so a value the host sends for another type has no effect in this method.
                CLoop.rDbl(ref imageData, eqnParameter, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else if (typeOption == "t")
            {
                CLoop.tDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else if (typeOption == "p")
            {
                // Only "b", "c", "f", "r", "t" and "p" have their own double precision routines;
                // each test is an exact string match.
                CLoop.pDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
            else
            {
                // The m routine is the fallback for every unmatched typeOption.
                CLoop.mDbl(ref imageData, flagSmooth, flagDllOption, zr, zi, scaleTerm, res, maxIter, refreshType, prevMaxIter, r1, c1, navSize, rSize, cSize);
                return;
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        ///  fraqcelPert (fraqcel refers to Fraqcel executable, DLL is the backend to DLL, PERT refers to perturbation-referenced arbitrary precision FP)
        ///  INPUTS
        //   imageData - double precision, row vector of (x,y) and aggregate data
        //   glitchData - int, matrix of 
        //   flagGlitch - logical, any glitches exist?
        //   typeOption - string, type of Mandelbrot set calculation
        //   dr - int, distance from origin, no negative values
        //   dc - int, distance from origin, no negative values
        //   navSize - int, pixels of navigator frame
        //   eqnParameter - double precision, exponent of zn
        //   smoothFlag - logical, flag to calculate smoothing
        //   flagDllOption - int, Matlab or Fraqcel executable calls the dll?
        //   scaleTerm - double precision, scale term
        //   res - int, resolution
        //   maxIter - int, maximum Iterations
        //   refreshType - int, refresh screen, either FRESH_CALC_TYPE or NAVIGATOR_REFRESH_TYPE
        //   prevMaxIter - int, maximum Iterations of previous screen
        //   numPointsMP - number of (x,y) coordinates in reference calculation
        //   xMP, yMP - double precision (x,y) orbit from multiple precision calculation
        //// OUTPUTS
        //   imageData - double precision, row vector of initial m0 values (of size rMax*cMax x 3)
        //   glitchData - output from fraqcel.exe if no glitches
        // NOTES
        //   Assume Matlab always calls the dll
        // UPDATES
        //   added NAVIGATOR_REFRESH_TYPE and REFERENCE_LOOP_TYPE
        /// </summary>
        /// <param name="imageData">(double) row vector of m values</param>
        /// <param name="glitchFlag">(int) glitch matrix</param>
        /// <param name="flagGlitch">flag to iterate glitch detection</param>
        /// <param name="typeOption">(string) type of fractal</param>
        /// <param name="eqnParameter">(double) non-analytic parameter</param>
        /// <param name="flagSmooth">(bool) flag to calculate field line coloring</param>
        /// <param name="flagDllOption">(int) for debugging</param>
        /// <param name="x0">(double) center x value in arbitrary precision</param>
        /// <param name="y0">(double) center y value in arbitrary precision</param>
        /// <param name="scaleTerm">(double) double precision scale term</param>
        /// <param name="res">(int) resolution or pixels per unit length</param>
        /// <param name="maxIter">(int) maximum number of iterations or max color</param>
        /// <param name="refreshType">(int) refresh type</param>
        /// <param name="prevMaxIter">(int) maximum number of iterations in the previous image</param>
        /// <param name="dr">(int) pixels from origin</param>
        /// <param name="dc">(int) pixels from origin</param>
        /// <param name="navSize">(int) navigator size</param>
        /// <param name="rr1">(int) minimum row of reference loop</param>
        /// <param name="rr2">(int) maximum row of reference loop</param>
        /// <param name="cc1">(int) minimum column of reference loop</param>
        /// <param name="cc2">(int) maximum column of reference loop</param>
        /// <param name="rRef">(int) row of reference</param>
        /// <param name="cRef">(int) column of reference</param>
        /// <param name="numPointsMP">(int) number of points (x,y) in reference</param>
        /// <param name="xMP">(double) real part x of reference orbit</param>
        /// <param name="yMP">(double) imaginary part y of reference orbit</param>
        /// <param name="glitchDetect">(double) matrix of data used to detect glitches</param>
        /// <param name="divThreshold">(double) divergence threshold</param>
        /// <param name="flagDebugGlitch">(bool) debug flag to initiate glitch detection</param>
        /// <param name="iteration">(int) iteration</param>
        /// <param name="maxPastRef">(int) maximum number of past iterations for alternate references</param>
        // prevGlitchFlag is optional
        public void fraqcelPert(ref double[,] imageData,
                          ref int[,] glitchFlag,
                          [MarshalAs(UnmanagedType.Bool)] ref bool flagGlitch,
                          [MarshalAs(UnmanagedType.BStr)] string typeOption,
                          [MarshalAs(UnmanagedType.R8)] double eqnParameter,
                          [MarshalAs(UnmanagedType.Bool)] bool flagSmooth,
                          [MarshalAs(UnmanagedType.I2)] int flagDllOption,
                          [MarshalAs(UnmanagedType.R8)] double x0,
                          [MarshalAs(UnmanagedType.R8)] double y0,
                          [MarshalAs(UnmanagedType.R8)] double scaleTerm,
                          [MarshalAs(UnmanagedType.I2)] int res,
                          [MarshalAs(UnmanagedType.I4)] int maxIter,
                          [MarshalAs(UnmanagedType.I2)] int refreshType,
                          [MarshalAs(UnmanagedType.I4)] int prevMaxIter,
                          [MarshalAs(UnmanagedType.I2)] int dr,
                          [MarshalAs(UnmanagedType.I2)] int dc,
                          [MarshalAs(UnmanagedType.I2)] int navSize,
                          [MarshalAs(UnmanagedType.I2)] int rr1,
                          [MarshalAs(UnmanagedType.I2)] int rr2,
                          [MarshalAs(UnmanagedType.I2)] int cc1,
                          [MarshalAs(UnmanagedType.I2)] int cc2,
                          [MarshalAs(UnmanagedType.I2)] int rRef,
                          [MarshalAs(UnmanagedType.I2)] int cRef,
                          [MarshalAs(UnmanagedType.I4)] int numPointsMP,
                          Double[,] xMP,
                          Double[,] yMP,
                          Double[,] glitchDetect,
                          [MarshalAs(UnmanagedType.R8)] double divThreshold,
                          [MarshalAs(UnmanagedType.Bool)] bool flagDebugGlitch,
                          [MarshalAs(UnmanagedType.I4)] int iteration,
                          [MarshalAs(UnmanagedType.I4)] int maxPastRef,
                          int[,] prevGlitchFlag = null)
        {
            // Same letter table as fraqcelDbl, and again anything unmatched, including null or a
            // different case such as "B", goes to the m routine, so a mistyped option still
            // renders an image with no error raised.
            if (typeOption == "b")
            {
                // imageData, glitchFlag and flagGlitch are passed by ref, so the called routine
                // can replace the arrays or change the flag, and the host gets those results back
                // through the same COM arguments.
                CLoop.bPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else if (typeOption == "c")
            {
                CLoop.cPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else if (typeOption == "f")
            {
                CLoop.fPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else if (typeOption == "r")
            {
                // As in fraqcelDbl, only the "r" branch passes eqnParameter on; the other types
                // ignore it.
                CLoop.rPert(ref imageData, ref glitchFlag, ref flagGlitch, eqnParameter, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else if (typeOption == "t")
            {
                CLoop.tPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else if (typeOption == "p")
            {
                CLoop.pPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
            else
            {
                // The m routine is the fallback for every unmatched typeOption in the perturbation
                // path.
                CLoop.mPert(ref imageData, ref glitchFlag, ref flagGlitch, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize, rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, xMP, yMP,
                                 glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag);
                return;
            }
        }

        //---------------------------------
        /// <summary>
        ///// fraqcelSeries (fraqcel refers to Fraqcel executable, DLL refers to backend to DLL, SERIES refers to series approximation)
        /// ///// INPUTS
        //   imageData - double precision, row vector of (x,y) and aggregate data
        //   glitchData - int, matrix of 
        //   flagGlitch - logical, any glitches exist?
        //   typeOption - string, type of Mandelbrot set calculation
        //   numSkip - number of iterations to skip series
        //   eqnParameter - double precision, exponent of zn
        //   smoothFlag - logical, flag to calculate smoothing
        //   flagDllOption - int, Matlab or Fraqcel executable calls the dll?
        //   scaleTerm - double precision, scale term ... or xMP if NAVIGATOR_REFRESH_TYPE
        //   res - int, resolution
        //   maxIter - int, maximum Iterations
        //   refreshType - int, refresh screen, either FRESH_CALC_TYPE or NAVIGATOR_REFRESH_TYPE
        //   prevMaxIter - int, maximum Iterations of previous screen
        //   dr - int, distance from origin, no negative values
        //   dc - int, distance from origin, no negative values
        //   navSize - int, pixels of navigator frame
        //   numPointsMP - number of (x,y) coordinates in reference calculation
        //   xMP, yMP - double precision (x,y) orbit from multiple precision calculation
        // OUTPUTS
        //   imageData - double precision, row vector of initial m0 values (of size rMax*cMax x 3) or navigator matrix
        //   glitchData - output from fraqcel.exe if no glitches
        /// NOTES
        //  Assume Matlab always calls the dll
        //  02/20/2021  implemented navigator refresh type
        /// </summary>
        /// <param name="imageData">(double) row vector of complex m values</param>
        /// <param name="glitchFlag">(int) glitch matrix</param>
        /// <param name="flagGlitch">(bool) any glitches found in previous screen?</param>
        /// <param name="typeOption">(string) type of fractal</param>
        /// <param name="eqnParameter">(double) non-analytic parameter</param>
        /// <param name="numSkip">(int) number of iterations to skip series calculation</param>
        /// <param name="orderOption">(int) circle calculation</param>
        /// <param name="flagSmooth">(bool) </param>
        /// <param name="flagDllOption">(int) </param>
        /// <param name="x0">(double) </param>
        /// <param name="y0">(double) </param>
        /// <param name="scaleTerm">(double) </param>
        /// <param name="res">(int)</param>
        /// <param name="maxIter">(int) </param>
        /// <param name="refreshType">(int) </param>
        /// <param name="prevMaxIter">(int) </param>
        /// <param name="dr">(int)</param>
        /// <param name="dc">(int)</param>
        /// <param name="navSize">(int) </param>
        /// <param name="rr1">(int) </param>
        /// <param name="rr2">(int) </param>
        /// <param name="cc1">(int) </param>
        /// <param name="cc2">(int) </param>
        /// <param name="rRef">(int) </param>
        /// <param name="cRef">(int) </param>
        /// <param name="numPointsMP">(int) </param>
        /// <param name="seriesTolerance">(double) </param>
        /// <param name="xMP">(double) </param>
        /// <param name="yMP">(double) </param>
        /// <param name="glitchDetect">(double) </param>
        /// <param name="divThreshold">(double) </param>
        /// <param name="flagDebugGlitch">(bool) </param>
        /// <param name="iteration">(int) </param>
        /// <param name="maxPastRef">(int) </param>
        public void fraqcelSeries(ref double[,] imageData,
                          ref int[,] glitchFlag,
                          [MarshalAs(UnmanagedType.Bool)] ref bool flagGlitch,
                          [MarshalAs(UnmanagedType.BStr)] string typeOption,
                          [MarshalAs(UnmanagedType.R8)] double eqnParameter,
                          [MarshalAs(UnmanagedType.I4)] ref int numSkip,
                          [MarshalAs(UnmanagedType.I2)] int orderOption,
                          [MarshalAs(UnmanagedType.Bool)] bool flagSmooth,
                          [MarshalAs(UnmanagedType.I2)] int flagDllOption,
                          [MarshalAs(UnmanagedType.R8)] double x0,
                          [MarshalAs(UnmanagedType.R8)] double y0,
                          [MarshalAs(UnmanagedType.R8)] double scaleTerm,
                          [MarshalAs(UnmanagedType.I2)] int res,
                          [MarshalAs(UnmanagedType.I4)] int maxIter,
                          [MarshalAs(UnmanagedType.I2)] int refreshType,
                          [MarshalAs(UnmanagedType.I4)] int prevMaxIter,
                          [MarshalAs(UnmanagedType.I2)] int dr,
                          [MarshalAs(UnmanagedType.I2)] int dc,
                          [MarshalAs(UnmanagedType.I2)] int navSize,
                          [MarshalAs(UnmanagedType.I2)] int rr1,
                          [MarshalAs(UnmanagedType.I2)] int rr2,
                          [MarshalAs(UnmanagedType.I2)] int cc1,
                          [MarshalAs(UnmanagedType.I2)] int cc2,
                          [MarshalAs(UnmanagedType.I2)] int rRef,
                          [MarshalAs(UnmanagedType.I2)] int cRef,
                          [MarshalAs(UnmanagedType.I4)] int numPointsMP,
                          [MarshalAs(UnmanagedType.R8)] double seriesTolerance,
                          Double[,] xMP,
                          Double[,] yMP,
                          Double[,] glitchDetect,
                          [MarshalAs(UnmanagedType.R8)] double divThreshold,
                          [MarshalAs(UnmanagedType.Bool)] bool flagDebugGlitch,
                          [MarshalAs(UnmanagedType.I4)] int iteration,
                          [MarshalAs(UnmanagedType.I4)] int maxPastRef,
                          int[,] prevGlitchFlag = null,
                          [MarshalAs(UnmanagedType.I4)] int prevGlitchInfo2 = 0)
        {
            // Only "r" and "t" have their own series routines; every other typeOption, including
            // "b", "c", "f" and "p", falls through to the m series routines here, unlike
            // fraqcelDbl and fraqcelPert, which give those letters their own routines.
            if (typeOption == "r")
            {
                // orderOption picks the series routine: 3 calls rSeries3, 5 calls rSeries5, and
                // any other value, 0 or negative included, calls rSeries, so a host that sends an
                // order the code does not know gets the default series without any warning.
                if(orderOption==3)
                {
                    // numSkip is passed by ref so the series routine can send back the skip count
                    // it settled on; a host that reads numSkip after the call sees that value, not
                    // the one it sent.
                    CLoop.rSeries3(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, eqnParameter, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else if(orderOption==5)
                {
                    CLoop.rSeries5(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, eqnParameter, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else
                {
                    // The default series routine takes the same arguments as the order 3 and order
                    // 5 routines, so switching between orders changes only which routine runs.
                    CLoop.rSeries(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, eqnParameter, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                } 
            }
            else if (typeOption == "t")
            {
                // Same order rule as the "r" branch: only 3 and 5 have their own routines and
                // every other value calls tSeries.
                if(orderOption==3)
                {
                    CLoop.tSeries3(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else if(orderOption==5)
                {
                    CLoop.tSeries5(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect,divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else
                {
                    CLoop.tSeries(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                } 
            }
            else
            {
                // Same order rule for the m branch, which also serves every type letter other than
                // "r" and "t".
                if(orderOption==3)
                {
                    CLoop.mSeries3(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else if(orderOption==5)
                {
                    CLoop.mSeries5(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                }
                else
                {
                    // prevGlitchInfo2 defaults to 0 when the host leaves it out, and it is passed
                    // on to the series routine unchanged along with prevGlitchFlag.
                    CLoop.mSeries(ref imageData, ref glitchFlag, ref flagGlitch, ref numSkip, flagSmooth, flagDllOption, x0, y0, scaleTerm, res, maxIter, refreshType, prevMaxIter, dr, dc, navSize,
                              rr1, rr2, cc1, cc2, rRef, cRef, numPointsMP, seriesTolerance, xMP, yMP, glitchDetect, divThreshold, flagDebugGlitch, iteration, maxPastRef, prevGlitchFlag,
                              prevGlitchInfo2);
                } 
            }
        }
    }
}
