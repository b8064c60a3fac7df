using ExcelDna.Integration;
using FraqcelLib.Example;
using Xunit;

namespace FraqcelLib.Tests
{
    /// <summary>
    /// One view as the host sets it up: a size x size grid (sheet data from index 1) centred on
    /// (Cx, Cy), and for the perturbation and series methods the block of every pixel around the
    /// centre pixel, with the reference orbit that the example computes as the host does.
    /// </summary>
    internal class View
    {
        public string Letter = "m";
        public double Cx = -0.5, Cy = 0, Scale = 0.2, Eqn = 3, Tolerance = 1e-6;
        public int Size = 16, MaxIter = 50, Res = 1, Refresh, PrevMaxIter, R1, C1, Nav, Dll = -1, NumPointsMP = 1;
        public bool Smooth;
        public double[,] Data;
        public int[,] Glitch, PrevGlitchFlag;
        public bool FlagGlitch;
        public int NumSkip;

        public static string Status => (string)((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).StatusBar;

        // Every routine in the library: each letter's direct and perturbation ones, and the
        // series ones of each order (named by the order).
        public static TheoryData<string, string> AllRoutines()
        {
            var data = new TheoryData<string, string>();
            foreach (var letter in new[] { "m", "b", "c", "f", "r", "t", "p" })
            {
                data.Add(letter, "dbl");
                data.Add(letter, "pert");
            }
            foreach (var letter in new[] { "m", "r", "t" })
                foreach (var order in new[] { "0", "3", "5" })
                    data.Add(letter, order);
            return data;
        }

        // Data index of the reference (centre) pixel.
        public int RefIndex => Size / 2 + 1;

        public double[,] Dbl()
        {
            var d = Start();
            new MainClass().fraqcelDbl(ref d, Letter, Eqn, Smooth, Dll, Cx - Scale * (Size / 2), Cy + Scale * (Size / 2), Scale, Res, MaxIter, Refresh, PrevMaxIter, R1, C1, Nav, Size, Size);
            return d;
        }

        public double[,] Pert() => Perturb(false, 0);

        public double[,] Render(string method) => method == "dbl" ? Dbl() : method == "pert" ? Pert() : Series(int.Parse(method));

        public double[,] Series(int order) => Perturb(true, order);

        double[,] Start() => Data == null ? new double[Size + 1, Size + 1] : (double[,])Data.Clone();

        double[,] Perturb(bool series, int order)
        {
            var d = Start();
            var xMP = new double[MaxIter + 1, 2];
            var yMP = new double[MaxIter + 1, 2];
            var glitchDetect = new double[MaxIter + 1, 2];
            int n = Program.Orbit(Letter, series, Cx, Cy, Eqn, MaxIter, Tolerance, xMP, yMP, glitchDetect);
            Glitch = new int[Size + 2, Size + 2];
            int lo = -(Size / 2), hi = Size - 1 - Size / 2, rRef = Size / 2 + 2;
            if (series)
                new MainClass().fraqcelSeries(ref d, ref Glitch, ref FlagGlitch, Letter, Eqn, ref NumSkip, order, Smooth, Dll, Cx, Cy, Scale, Res, MaxIter, Refresh, PrevMaxIter, R1, C1, Nav,
                                              lo, hi, lo, hi, rRef, rRef, NumPointsMP, 1e-6, xMP, yMP, glitchDetect, 4, false, n, 0, PrevGlitchFlag);
            else
                new MainClass().fraqcelPert(ref d, ref Glitch, ref FlagGlitch, Letter, Eqn, Smooth, Dll, Cx, Cy, Scale, Res, MaxIter, Refresh, PrevMaxIter, R1, C1, Nav,
                                            lo, hi, lo, hi, rRef, rRef, NumPointsMP, xMP, yMP, glitchDetect, 4, false, n, 0, PrevGlitchFlag);
            return d;
        }
    }
}
