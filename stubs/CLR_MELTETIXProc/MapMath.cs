// Stand-in for the native processing library CLR_MELTETIXProc: the helpers that every member shares
// (valid-pixel walk, plane fit, site grid, sector split).
using System;
using System.Collections.Generic;
using System.Linq;

namespace CLR_MELTETIXProc
{
    /// <summary>
    /// One valid pixel: its buffer index, row and column, position in mm from the wafer centre,
    /// and height.
    /// </summary>
    internal struct Pixel
    {
        public int Index;
        public int Row;
        public int Col;
        public double X;
        public double Y;
        public double V;
    }

    /// <summary>
    /// A site of the grid: its number from 1, its row and column in the grid, and its pixels.
    /// </summary>
    internal class Site
    {
        public int SiteID;
        public int RowNo;
        public int ColNo;
        public List<Pixel> Pixels;
    }

    internal static class MapMath
    {
        public const double Invalid = double.MaxValue;

        /// <summary>
        /// An edge exclusion that keeps every valid pixel, for the members that take none.
        /// </summary>
        public const double NoEdgeExclusion = double.NegativeInfinity;

        public static bool IsEmpty(DoublePixelsMapEx map)
        {
            return map == null || map.mapData == null || map.mapData.Length == 0;
        }

        /// <summary>
        /// Sets err to 0 when every map holds data, else to 1 and returns true.
        /// </summary>
        public static bool Fails(ref int err, params DoublePixelsMapEx[] maps)
        {
            err = maps.Any(IsEmpty) ? 1 : 0;
            return err != 0;
        }

        public static double X(DoublePixelsMapEx map, double col)
        {
            return (col - map.cowX) * map.scaleX / 1000.0;
        }

        public static double Y(DoublePixelsMapEx map, double row)
        {
            return (row - map.cowY) * map.scaleY / 1000.0;
        }

        /// <summary>
        /// The angle of a position in degrees, 0 to 360, counted from +x towards +y.
        /// </summary>
        public static double Angle(double x, double y)
        {
            double a = Math.Atan2(y, x) * 180.0 / Math.PI;
            return a < 0 ? a + 360.0 : a;
        }

        /// <summary>
        /// The valid pixels no farther than radius - edgeExclusion from the centre.
        /// </summary>
        public static List<Pixel> Pixels(DoublePixelsMapEx map, double edgeExclusion)
        {
            List<Pixel> pixels = new List<Pixel>();
            int nx = (int)map.sizeX;
            int ny = (int)map.sizeY;
            double limit = map.radius - edgeExclusion;
            for (int row = 0; row < ny; row++)
            {
                double y = Y(map, row);
                for (int col = 0; col < nx; col++)
                {
                    int i = row * nx + col;
                    double x = X(map, col);
                    if (map.mapData[i] != Invalid && Math.Sqrt(x * x + y * y) <= limit)
                    {
                        pixels.Add(new Pixel { Index = i, Row = row, Col = col, X = x, Y = y, V = map.mapData[i] });
                    }
                }
            }
            return pixels;
        }

        /// <summary>
        /// The pixels inside the edge exclusion; null, with err set to 1, when there are none.
        /// </summary>
        public static List<Pixel> PixelsOrFail(DoublePixelsMapEx map, double edgeExclusion, ref int err)
        {
            List<Pixel> pixels = Pixels(map, edgeExclusion);
            err = pixels.Count == 0 ? 1 : 0;
            return pixels.Count == 0 ? null : pixels;
        }

        /// <summary>
        /// A new map with the header of map and a new buffer of the same size.
        /// </summary>
        public static DoublePixelsMapEx Header(DoublePixelsMapEx map)
        {
            return new DoublePixelsMapEx
            {
                sizeX = map.sizeX,
                sizeY = map.sizeY,
                scaleX = map.scaleX,
                scaleY = map.scaleY,
                scaleZ = map.scaleZ,
                radius = map.radius,
                cowX = map.cowX,
                cowY = map.cowY,
                notchAngle = map.notchAngle,
                mapData = new double[map.mapData.Length]
            };
        }

        /// <summary>
        /// A new map holding value(pixel) at each valid pixel inside the edge exclusion and
        /// Invalid elsewhere; value may itself return Invalid.
        /// </summary>
        public static DoublePixelsMapEx Apply(DoublePixelsMapEx map, double edgeExclusion, Func<Pixel, double> value)
        {
            DoublePixelsMapEx outMap = Header(map);
            Array.Fill(outMap.mapData, Invalid);
            foreach (Pixel p in Pixels(map, edgeExclusion))
            {
                outMap.mapData[p.Index] = value(p);
            }
            return outMap;
        }

        /// <summary>
        /// The value at (row, col), Invalid off the map.
        /// </summary>
        public static double At(DoublePixelsMapEx map, int row, int col)
        {
            if (row < 0 || col < 0 || row >= (int)map.sizeY || col >= (int)map.sizeX)
            {
                return Invalid;
            }
            return map.mapData[row * (int)map.sizeX + col];
        }

        /// <summary>
        /// The value of the pixel nearest to (x, y) mm, Invalid off the map.
        /// </summary>
        public static double Sample(DoublePixelsMapEx map, double x, double y)
        {
            int col = (int)Math.Round(map.cowX + x * 1000.0 / map.scaleX);
            int row = (int)Math.Round(map.cowY + y * 1000.0 / map.scaleY);
            return At(map, row, col);
        }

        /// <summary>
        /// The value at (x, y) mm interpolated bilinearly from the four pixels around it; Invalid
        /// where one of them is invalid or off the map.
        /// </summary>
        public static double Bilinear(DoublePixelsMapEx map, double x, double y)
        {
            double col = map.cowX + x * 1000.0 / map.scaleX, row = map.cowY + y * 1000.0 / map.scaleY;
            int c = (int)Math.Floor(col), r = (int)Math.Floor(row);
            double fc = col - c, fr = row - r;
            double v00 = At(map, r, c), v01 = At(map, r, c + 1), v10 = At(map, r + 1, c), v11 = At(map, r + 1, c + 1);
            if (v00 == Invalid || v01 == Invalid || v10 == Invalid || v11 == Invalid) return Invalid;
            return (v00 * (1 - fc) + v01 * fc) * (1 - fr) + (v10 * (1 - fc) + v11 * fc) * fr;
        }

        /// <summary>
        /// The value at the wafer centre, or fallback where that pixel is invalid.
        /// </summary>
        public static double Centre(DoublePixelsMapEx map, double fallback)
        {
            double v = Sample(map, 0, 0);
            return v == Invalid ? fallback : v;
        }

        /// <summary>
        /// Solves a x = b by Gaussian elimination with partial pivoting; null when a is singular.
        /// </summary>
        public static double[] Solve(double[,] a, double[] b)
        {
            int n = b.Length;
            double[,] m = (double[,])a.Clone();
            double[] x = (double[])b.Clone();
            for (int k = 0; k < n; k++)
            {
                int pivot = k;
                for (int i = k + 1; i < n; i++)
                {
                    if (Math.Abs(m[i, k]) > Math.Abs(m[pivot, k])) pivot = i;
                }
                if (Math.Abs(m[pivot, k]) < 1e-12) return null;
                for (int j = 0; j < n; j++)
                {
                    (m[k, j], m[pivot, j]) = (m[pivot, j], m[k, j]);
                }
                (x[k], x[pivot]) = (x[pivot], x[k]);
                for (int i = k + 1; i < n; i++)
                {
                    double f = m[i, k] / m[k, k];
                    for (int j = k; j < n; j++) m[i, j] -= f * m[k, j];
                    x[i] -= f * x[k];
                }
            }
            for (int k = n - 1; k >= 0; k--)
            {
                for (int j = k + 1; j < n; j++) x[k] -= m[k, j] * x[j];
                x[k] /= m[k, k];
            }
            return x;
        }

        /// <summary>
        /// Least squares z = a + b·x + c·y over the pixels; with too few pixels for a plane, the
        /// level plane at their mean.
        /// </summary>
        public static double[] FitPlane(IList<Pixel> pixels)
        {
            double[,] m = new double[3, 3];
            double[] r = new double[3];
            foreach (Pixel p in pixels)
            {
                double[] t = { 1, p.X, p.Y };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++) m[i, j] += t[i] * t[j];
                    r[i] += t[i] * p.V;
                }
            }
            double[] plane = pixels.Count >= 3 ? Solve(m, r) : null;
            return plane ?? new double[] { pixels.Count > 0 ? r[0] / pixels.Count : 0, 0, 0 };
        }

        public static double Plane(double[] plane, double x, double y)
        {
            return plane[0] + plane[1] * x + plane[2] * y;
        }

        /// <summary>
        /// Each pixel's height less its best-fit plane.
        /// </summary>
        public static double[] Residuals(IList<Pixel> pixels)
        {
            double[] plane = FitPlane(pixels);
            return pixels.Select(p => p.V - Plane(plane, p.X, p.Y)).ToArray();
        }

        public static double Range(IEnumerable<double> values)
        {
            return values.Any() ? values.Max() - values.Min() : 0;
        }

        /// <summary>
        /// The value of largest magnitude, with its sign.
        /// </summary>
        public static double LargestMagnitude(IEnumerable<double> values)
        {
            return values.Any() ? values.MaxBy(Math.Abs) : 0;
        }

        /// <summary>
        /// The largest deviation from the mean, with its sign.
        /// </summary>
        public static double LargestFromMean(IList<Pixel> pixels)
        {
            if (pixels.Count == 0) return 0;
            double mean = pixels.Average(p => p.V);
            return LargestMagnitude(pixels.Select(p => p.V - mean));
        }

        /// <summary>
        /// Mean and population standard deviation.
        /// </summary>
        public static void MeanSigma(IList<double> values, out double mean, out double sigma)
        {
            mean = values.Count > 0 ? values.Average() : 0;
            double m = mean;
            sigma = values.Count > 0 ? Math.Sqrt(values.Average(v => (v - m) * (v - m))) : 0;
        }

        /// <summary>
        /// Sites of sizeX × sizeY mm tiling the plane with the wafer centre on a site corner; a site
        /// is kept when it holds a pixel inside the edge exclusion; numbered from 1 row by row from
        /// the top, with row and column counted from the first kept ones.
        /// </summary>
        public static List<Site> SiteGrid(DoublePixelsMapEx map, double sizeX, double sizeY, double edgeExclusion)
        {
            SortedDictionary<(int, int), List<Pixel>> tiles = new SortedDictionary<(int, int), List<Pixel>>();
            foreach (Pixel p in Pixels(map, edgeExclusion))
            {
                (int, int) key = ((int)Math.Floor(p.Y / sizeY), (int)Math.Floor(p.X / sizeX));
                if (!tiles.TryGetValue(key, out List<Pixel> list))
                {
                    tiles[key] = list = new List<Pixel>();
                }
                list.Add(p);
            }
            List<Site> sites = new List<Site>();
            if (tiles.Count == 0) return sites;
            int row0 = tiles.Keys.Min(k => k.Item1);
            int col0 = tiles.Keys.Min(k => k.Item2);
            foreach (KeyValuePair<(int, int), List<Pixel>> tile in tiles)
            {
                sites.Add(new Site { SiteID = sites.Count + 1, RowNo = tile.Key.Item1 - row0, ColNo = tile.Key.Item2 - col0, Pixels = tile.Value });
            }
            return sites;
        }

        /// <summary>
        /// Splits pixels into sectors: sector i holds the angles [i, i+1)·360/sectors.
        /// </summary>
        public static List<Pixel>[] Sectors(IEnumerable<Pixel> pixels, int sectors)
        {
            List<Pixel>[] split = Enumerable.Range(0, sectors).Select(i => new List<Pixel>()).ToArray();
            foreach (Pixel p in pixels)
            {
                split[Math.Min(sectors - 1, (int)(Angle(p.X, p.Y) / (360.0 / sectors)))].Add(p);
            }
            return split;
        }
    }
}
