// Does the host's part for one render: sizes the grid, computes the reference orbit for the
// perturbation and series methods, calls MainClass and prints the grid and the status bar.
// Usage: Example.exe dbl|pert|series [letter] [order] [centre x] [centre y] [width] [size] [maxIter]
using System;
using System.Globalization;
using System.Text;
using ExcelDna.Integration;

namespace FraqcelLib.Example
{
    public static class Program
    {
        static int Main(string[] args)
        {
            string method = args.Length > 0 ? args[0] : "dbl";
            string letter = args.Length > 1 ? args[1] : "m";
            int order = args.Length > 2 ? int.Parse(args[2]) : 0;
            double cx = Arg(args, 3, -0.5), cy = Arg(args, 4, 0), width = Arg(args, 5, 3.2);
            int size = (int)Arg(args, 6, 40), maxIter = (int)Arg(args, 7, 100);
            double eqnParameter = 3;

            // The reference is the centre pixel: offset 0 in the block, sheet row and column i0 + 2.
            int i0 = size / 2;
            double scale = width / size;
            var data = new double[size + 1, size + 1];
            var glitchFlag = new int[size + 2, size + 2];
            bool flagGlitch = false;
            int numSkip = 0;
            var lib = new MainClass();

            if (method == "dbl")
            {
                lib.fraqcelDbl(ref data, letter, eqnParameter, false, -1, cx - scale * i0, cy + scale * i0, scale, 1, maxIter, 0, 0, 0, 0, 0, size, size);
            }
            else if (method == "pert" || method == "series")
            {
                var xMP = new double[maxIter + 1, 2];
                var yMP = new double[maxIter + 1, 2];
                var glitchDetect = new double[maxIter + 1, 2];
                int n = Orbit(letter, method == "series", cx, cy, eqnParameter, maxIter, 1e-6, xMP, yMP, glitchDetect);
                int lo = -i0, hi = size - 1 - i0;
                if (method == "pert")
                    lib.fraqcelPert(ref data, ref glitchFlag, ref flagGlitch, letter, eqnParameter, false, -1, cx, cy, scale, 1, maxIter, 0, 0, 0, 0, 0,
                                    lo, hi, lo, hi, i0 + 2, i0 + 2, 1, xMP, yMP, glitchDetect, 4, false, n, 0);
                else
                    lib.fraqcelSeries(ref data, ref glitchFlag, ref flagGlitch, letter, eqnParameter, ref numSkip, order, false, -1, cx, cy, scale, 1, maxIter, 0, 0, 0, 0, 0,
                                      lo, hi, lo, hi, i0 + 2, i0 + 2, 1, 1e-6, xMP, yMP, glitchDetect, 4, false, n, 0);
                // The routines leave the reference pixel to the host.
                data[i0 + 1, i0 + 1] = n;
            }
            else
            {
                Console.Error.WriteLine("method must be dbl, pert or series");
                return 2;
            }

            const string bands = ".,:;-=+*";
            for (int r = 1; r <= size; r++)
            {
                var line = new StringBuilder();
                for (int c = 1; c <= size; c++)
                    line.Append(data[r, c] >= maxIter ? '#' : bands[(int)data[r, c] % bands.Length]);
                Console.WriteLine(line);
            }
            Console.WriteLine(((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).StatusBar);
            if (method != "dbl")
            {
                int glitches = 0;
                foreach (int g in glitchFlag) glitches += g;
                Console.WriteLine("Glitch-flagged pixels: " + glitches);
            }
            if (method == "series")
                Console.WriteLine("numSkip: " + numSkip);
            return 0;
        }

        static double Arg(string[] args, int i, double fallback)
        {
            return args.Length > i ? double.Parse(args[i], CultureInfo.InvariantCulture) : fallback;
        }

        // Reference orbit Z1..Zn at c = (x, y) for the letter's iteration, stopping at escape or
        // maxIter, with glitchDetect at |Z|^2 times the tolerance; returns n. The series routines
        // of every letter but r and t are the m ones, so their orbit is m's.
        public static int Orbit(string letter, bool series, double x, double y, double p, int maxIter, double tolerance, double[,] xMP, double[,] yMP, double[,] glitchDetect)
        {
            if (series && letter != "r" && letter != "t") letter = "m";
            double th = 2 * Math.PI / p;
            double zr = x, zi = y, t;
            if (letter == "b") zi = -y;
            else if (letter == "t") { zr = -x; zi = -y; }
            else if (letter == "r") { zr = x * Math.Cos(th) - y * Math.Sin(th); zi = x * Math.Sin(th) + y * Math.Cos(th); }
            int n = 1;
            while (true)
            {
                xMP[n, 1] = zr;
                yMP[n, 1] = zi;
                glitchDetect[n, 1] = (zr * zr + zi * zi) * tolerance;
                if (n == maxIter || zr * zr + zi * zi >= 4) return n;
                n++;
                double re = zr * zr - zi * zi, im = 2 * zr * zi;
                switch (letter)
                {
                    case "b": t = re + x; zi = 2 * Math.Abs(zr * zi) - y; break;
                    case "c": t = Math.Abs(re) + x; zi = im + y; break;
                    case "f": t = Math.Abs(re) + x; zi = 2 * Math.Abs(zr * zi) + y; break;
                    case "p": t = re + x; zi = 2 * zr * Math.Abs(zi) + y; break;
                    case "t": double s = n % 2 == 1 ? -1 : 1; t = re + s * x; zi = im + s * y; break;
                    case "r": t = re + x * Math.Cos(th * n) - y * Math.Sin(th * n); zi = im + x * Math.Sin(th * n) + y * Math.Cos(th * n); break;
                    default: t = re + x; zi = im + y; break;
                }
                zr = t;
            }
        }
    }
}
