// Stand-in for the native processing library CLR_MELTETIXProc: the map operations.
using System;
using System.Collections.Generic;
using System.Linq;
using static CLR_MELTETIXProc.MapMath;

namespace CLR_MELTETIXProc
{
    public partial class MELTETIXProcEx
    {
        /// <summary>
        /// Thickness variation front - back inside the edge exclusion.
        /// </summary>
        public DoublePixelsMapEx DoGetFlatnessMap(DoublePixelsMapEx front, DoublePixelsMapEx back, double EdgeExclusion, double scale, ref int err)
        {
            if (Fails(ref err, front, back)) return null;
            return Apply(front, EdgeExclusion, p => Difference(p.V, back.mapData[p.Index]));
        }

        /// <summary>
        /// front - back - cavity inside the edge exclusion; a null cavity counts as 0.
        /// </summary>
        public DoublePixelsMapEx DoGetFlatnessMapW(DoublePixelsMapEx front, DoublePixelsMapEx back, DoublePixelsMapEx cavity, double EdgeExclusion, ref int err)
        {
            if (Fails(ref err, front, back)) return null;
            return Apply(front, EdgeExclusion, p => Difference(Difference(p.V, back.mapData[p.Index]), IsEmpty(cavity) ? 0 : cavity.mapData[p.Index]));
        }

        /// <summary>
        /// front - back over the whole map.
        /// </summary>
        public DoublePixelsMapEx DoGetCavityMap(DoublePixelsMapEx front, DoublePixelsMapEx back, ref int err)
        {
            if (Fails(ref err, front, back)) return null;
            return Apply(front, NoEdgeExclusion, p => Difference(p.V, back.mapData[p.Index]));
        }

        public DoublePixelsMapEx DoSubstractMap(DoublePixelsMapEx map1, DoublePixelsMapEx map2, ref int err)
        {
            if (Fails(ref err, map1, map2)) return null;
            return Apply(map1, NoEdgeExclusion, p => Difference(p.V, map2.mapData[p.Index]));
        }

        /// <summary>
        /// The surface (the back is seen from the other side, so negated) less its best-fit plane.
        /// </summary>
        public DoublePixelsMapEx DoGetSingleSideFlatnessMap(DoublePixelsMapEx map, bool isfront, double EdgeExclusion, double scale, ref int err)
        {
            DoublePixelsMapEx surface = DoGetSingleSideShapeMap(map, isfront, EdgeExclusion, scale, ref err);
            if (surface == null) return null;
            double[] plane = FitPlane(Pixels(surface, EdgeExclusion));
            return Apply(surface, EdgeExclusion, p => p.V - Plane(plane, p.X, p.Y));
        }

        /// <summary>
        /// The median surface (front + back) / 2.
        /// </summary>
        public DoublePixelsMapEx DoGetShapeMap(DoublePixelsMapEx front, DoublePixelsMapEx back, double EdgeExclusion, double scale, ref int err)
        {
            if (Fails(ref err, front, back)) return null;
            return Apply(front, EdgeExclusion, p => back.mapData[p.Index] == Invalid ? Invalid : (p.V + back.mapData[p.Index]) / 2.0);
        }

        public DoublePixelsMapEx DoGetSingleSideShapeMap(DoublePixelsMapEx map, bool isfront, double EdgeExclusion, double scale, ref int err)
        {
            if (Fails(ref err, map)) return null;
            return Apply(map, EdgeExclusion, p => isfront ? p.V : -p.V);
        }

        /// <summary>
        /// The mean of the valid pixels subtracted.
        /// </summary>
        public DoublePixelsMapEx WaferNormalization(DoublePixelsMapEx map)
        {
            if (IsEmpty(map)) return null;
            List<Pixel> pixels = Pixels(map, NoEdgeExclusion);
            double mean = pixels.Count > 0 ? pixels.Average(p => p.V) : 0;
            return Apply(map, NoEdgeExclusion, p => p.V - mean);
        }

        /// <summary>
        /// The best-fit plane subtracted.
        /// </summary>
        public DoublePixelsMapEx TiltAndOffset(DoublePixelsMapEx map, ref int err)
        {
            if (Fails(ref err, map)) return null;
            double[] plane = FitPlane(Pixels(map, NoEdgeExclusion));
            return Apply(map, NoEdgeExclusion, p => p.V - Plane(plane, p.X, p.Y));
        }

        /// <summary>
        /// Each valid pixel becomes the median of the valid pixels in its k×k window.
        /// </summary>
        public DoublePixelsMapEx DoMedianFilter(DoublePixelsMapEx map, int k, ref int err)
        {
            if (Fails(ref err, map)) return null;
            return Apply(map, NoEdgeExclusion, p =>
            {
                List<double> window = Window(map, p.Row, p.Col, k);
                window.Sort();
                int n = window.Count;
                return n % 2 == 1 ? window[n / 2] : (window[n / 2 - 1] + window[n / 2]) / 2.0;
            });
        }

        /// <summary>
        /// Invalid pixels inside radius - EdgeExclusion take the mean of the valid pixels in their
        /// k×k window; pixels outside it become invalid.
        /// </summary>
        public DoublePixelsMapEx DoPixelRepair(DoublePixelsMapEx map, double EdgeExclusion, int k)
        {
            if (IsEmpty(map)) return null;
            DoublePixelsMapEx outMap = Header(map);
            int nx = (int)map.sizeX;
            for (int i = 0; i < outMap.mapData.Length; i++)
            {
                int row = i / nx, col = i % nx;
                double x = X(map, col), y = Y(map, row);
                List<double> window = map.mapData[i] == Invalid ? Window(map, row, col, k) : null;
                outMap.mapData[i] = Math.Sqrt(x * x + y * y) > map.radius - EdgeExclusion ? Invalid
                    : window == null ? map.mapData[i]
                    : window.Count > 0 ? window.Average() : Invalid;
            }
            return outMap;
        }

        /// <summary>
        /// Rotated 90° clockwise: out(r, c) = in(sizeY-1-c, r).
        /// </summary>
        public void RotateNegative90(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, ref int err)
        {
            if (Fails(ref err, map)) return;
            outMap = Rotate(map);
        }

        public void RotateNegative90AndScaleTo200um(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, ref int err)
        {
            if (Fails(ref err, map)) return;
            outMap = Resample(Rotate(map), 200.0);
        }

        public void RotateNegative90AndScaleTo500um(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, ref int err)
        {
            if (Fails(ref err, map)) return;
            outMap = Resample(Rotate(map), 500.0);
        }

        /// <summary>
        /// The plain calibration: identity plus the shift that moves each map's valid-pixel
        /// centroid onto its centre; A from the front, B from the back.
        /// </summary>
        public void DoDistorsionCalib(DoublePixelsMapEx front, DoublePixelsMapEx back, ref double[] CxA, ref double[] CyA, ref double[] CxB, ref double[] CyB, ref int err)
        {
            if (Fails(ref err, front, back)) return;
            Calibrate(front, out CxA, out CyA);
            Calibrate(back, out CxB, out CyB);
        }

        /// <summary>
        /// Each output pixel takes the input pixel nearest to (Σ Cx·term, Σ Cy·term), in pixels
        /// from the centre.
        /// </summary>
        public DoublePixelsMapEx DoDistorsionCorrection(DoublePixelsMapEx map, double[] Cx, double[] Cy, ref int err)
        {
            if (Fails(ref err, map)) return null;
            if (Cx == null || Cy == null)
            {
                err = 1;
                return null;
            }
            DoublePixelsMapEx outMap = Header(map);
            int nx = (int)map.sizeX;
            for (int i = 0; i < outMap.mapData.Length; i++)
            {
                double[] terms = Terms(i % nx - map.cowX, i / nx - map.cowY);
                double col = map.cowX + terms.Zip(Cx, (t, c) => t * c).Sum();
                double row = map.cowY + terms.Zip(Cy, (t, c) => t * c).Sum();
                outMap.mapData[i] = At(map, (int)Math.Round(row), (int)Math.Round(col));
            }
            return outMap;
        }

        /// <summary>
        /// Scanning the range in 0.5° steps, the angle at which the outermost valid pixel lies
        /// nearest the centre.
        /// </summary>
        public double GetWaferNotch(DoublePixelsMapEx map, double angleStart, double angleEnd)
        {
            double step = Math.Min(map.scaleX, map.scaleY) / 2000.0;
            double reach = Math.Max(map.sizeX * map.scaleX, map.sizeY * map.scaleY) / 1000.0;
            double notch = angleStart;
            double nearest = double.MaxValue;
            for (double angle = angleStart; angle <= angleEnd; angle += 0.5)
            {
                double t = angle * Math.PI / 180.0;
                double outer = 0;
                for (double r = 0; r <= reach; r += step)
                {
                    if (Sample(map, r * Math.Cos(t), r * Math.Sin(t)) != Invalid) outer = r;
                }
                if (outer < nearest)
                {
                    nearest = outer;
                    notch = angle;
                }
            }
            return notch;
        }

        /// <summary>
        /// The correction for the best-fit plane's slopes, in µm per mm, rounded.
        /// </summary>
        public void AutoTiltControl(DoublePixelsMapEx map, ref int TiltNum, ref int[] hx, ref int[] hy, ref int err)
        {
            if (Fails(ref err, map)) return;
            double[] plane = FitPlane(Pixels(map, NoEdgeExclusion));
            TiltNum = 1;
            hx = new int[] { (int)Math.Round(-plane[1]) };
            hy = new int[] { (int)Math.Round(-plane[2]) };
        }

        /// <summary>
        /// Sub-map k is placed shifted by k·(motor 2 - motor 1) mm on one canvas, its piston
        /// levelled to the canvas over their overlap; overlapping valid pixels are averaged.
        /// </summary>
        public DoublePixelsMapEx DoMapStitching(StitchMapEx[] subMaps, int total, double pixelSize, double Motor1X, double Motor1Y, double Motor2X, double Motor2Y)
        {
            int n = subMaps == null ? 0 : Math.Min(total, subMaps.Length);
            if (n == 0 || IsEmpty(subMaps[0].subMap)) return null;
            DoublePixelsMapEx[] maps = subMaps.Take(n).Select(s => s.subMap).ToArray();
            int[] dx = Enumerable.Range(0, n).Select(k => (int)Math.Round(k * (Motor2X - Motor1X) * 1000.0 / pixelSize)).ToArray();
            int[] dy = Enumerable.Range(0, n).Select(k => (int)Math.Round(k * (Motor2Y - Motor1Y) * 1000.0 / pixelSize)).ToArray();
            int x0 = dx.Min(), y0 = dy.Min();
            int width = Enumerable.Range(0, n).Max(k => dx[k] + (int)maps[k].sizeX) - x0;
            int height = Enumerable.Range(0, n).Max(k => dy[k] + (int)maps[k].sizeY) - y0;
            double[] sum = new double[width * height];
            int[] count = new int[width * height];
            for (int k = 0; k < n; k++)
            {
                List<(int, double)> placed = Pixels(maps[k], NoEdgeExclusion)
                    .Select(p => ((p.Row + dy[k] - y0) * width + p.Col + dx[k] - x0, p.V)).ToList();
                List<double> overlap = placed.Where(q => count[q.Item1] > 0).Select(q => q.Item2 - sum[q.Item1] / count[q.Item1]).ToList();
                double piston = overlap.Count > 0 ? overlap.Average() : 0;
                foreach ((int i, double v) in placed)
                {
                    sum[i] += v - piston;
                    count[i]++;
                }
            }
            DoublePixelsMapEx canvas = Header(maps[0]);
            canvas.sizeX = (ulong)width;
            canvas.sizeY = (ulong)height;
            canvas.cowX = maps[0].cowX + dx[0] - x0;
            canvas.cowY = maps[0].cowY + dy[0] - y0;
            canvas.mapData = sum.Select((s, i) => count[i] > 0 ? s / count[i] : Invalid).ToArray();
            return canvas;
        }

        private static double Difference(double a, double b)
        {
            return a == Invalid || b == Invalid ? Invalid : a - b;
        }

        /// <summary>
        /// The valid values in the k×k window centred on (row, col).
        /// </summary>
        private static List<double> Window(DoublePixelsMapEx map, int row, int col, int k)
        {
            List<double> values = new List<double>();
            for (int r = row - k / 2; r <= row + k / 2; r++)
            {
                for (int c = col - k / 2; c <= col + k / 2; c++)
                {
                    double v = At(map, r, c);
                    if (v != Invalid) values.Add(v);
                }
            }
            return values;
        }

        private static DoublePixelsMapEx Rotate(DoublePixelsMapEx map)
        {
            int nx = (int)map.sizeX, ny = (int)map.sizeY;
            DoublePixelsMapEx outMap = Header(map);
            outMap.sizeX = map.sizeY;
            outMap.sizeY = map.sizeX;
            outMap.scaleX = map.scaleY;
            outMap.scaleY = map.scaleX;
            outMap.cowX = ny - 1 - map.cowY;
            outMap.cowY = map.cowX;
            for (int r = 0; r < nx; r++)
            {
                for (int c = 0; c < ny; c++)
                {
                    outMap.mapData[r * ny + c] = map.mapData[(ny - 1 - c) * nx + r];
                }
            }
            return outMap;
        }

        /// <summary>
        /// Resampled to the pitch (µm) bilinearly, by the nearest pixel where one of the four around
        /// a point is invalid.
        /// </summary>
        private static DoublePixelsMapEx Resample(DoublePixelsMapEx map, double pitch)
        {
            double fx = pitch / map.scaleX, fy = pitch / map.scaleY;
            int nx = Math.Max(1, (int)(map.sizeX / fx)), ny = Math.Max(1, (int)(map.sizeY / fy));
            DoublePixelsMapEx outMap = Header(map);
            outMap.sizeX = (ulong)nx;
            outMap.sizeY = (ulong)ny;
            outMap.scaleX = outMap.scaleY = pitch;
            outMap.cowX = map.cowX / fx;
            outMap.cowY = map.cowY / fy;
            outMap.mapData = new double[nx * ny];
            for (int r = 0; r < ny; r++)
            {
                for (int c = 0; c < nx; c++)
                {
                    double x = X(outMap, c), y = Y(outMap, r), v = Bilinear(map, x, y);
                    outMap.mapData[r * nx + c] = v != Invalid ? v : Sample(map, x, y);
                }
            }
            return outMap;
        }

        /// <summary>
        /// The 15 terms of the 4th-order polynomial in (x, y).
        /// </summary>
        private static double[] Terms(double x, double y)
        {
            return new double[] { 1, x, y, x * x, x * y, y * y, x * x * x, x * x * y, x * y * y, y * y * y, x * x * x * x, x * x * x * y, x * x * y * y, x * y * y * y, y * y * y * y };
        }

        private static void Calibrate(DoublePixelsMapEx map, out double[] cx, out double[] cy)
        {
            List<Pixel> pixels = Pixels(map, NoEdgeExclusion);
            cx = new double[15];
            cy = new double[15];
            cx[0] = pixels.Count > 0 ? pixels.Average(p => p.Col) - map.cowX : 0;
            cy[0] = pixels.Count > 0 ? pixels.Average(p => p.Row) - map.cowY : 0;
            cx[1] = 1;
            cy[2] = 1;
        }
    }
}
