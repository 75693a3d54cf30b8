// Stand-in for the native processing library CLR_MELTETIXProc: IPD, curvature, stress, the NT
// filter and the shape calibration.
using System;
using System.Collections.Generic;
using System.Linq;
using static CLR_MELTETIXProc.MapMath;

namespace CLR_MELTETIXProc
{
    public partial class MELTETIXProcEx
    {
        /// <summary>
        /// In-plane displacement -(t/2)·slope in nm, the slope by central differences: sel 1 along
        /// x, 2 along y, 3 the magnitude of both.
        /// </summary>
        public void DoGetWaferIPD(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, double EdgeExclusion, double thickness, int sel, ref int err)
        {
            if (Fails(ref err, map)) return;
            outMap = Apply(map, EdgeExclusion, p =>
            {
                double sx = Derivative(map, p, 0, 1, map.scaleX, 1);
                double sy = Derivative(map, p, 1, 0, map.scaleY, 1);
                if (double.IsNaN(sx) || double.IsNaN(sy)) return Invalid;
                double ipdX = -thickness / 2.0 * sx * 1000.0, ipdY = -thickness / 2.0 * sy * 1000.0;
                return sel == 1 ? ipdX : sel == 2 ? ipdY : Math.Sqrt(ipdX * ipdX + ipdY * ipdY);
            });
        }

        /// <summary>
        /// Curvature in 1/m from second differences: sel 1 kx, 2 ky, 3 (kx + ky) / 2,
        /// 4 sqrt(kx² + ky²).
        /// </summary>
        public void GetWaferLocalSurfaceCurvatures(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, int sel, ref int err)
        {
            if (Fails(ref err, map)) return;
            outMap = Apply(map, NoEdgeExclusion, p =>
            {
                double kx = Derivative(map, p, 0, 1, map.scaleX, 2) * 1e6;
                double ky = Derivative(map, p, 1, 0, map.scaleY, 2) * 1e6;
                if (double.IsNaN(kx) || double.IsNaN(ky)) return Invalid;
                return sel == 1 ? kx : sel == 2 ? ky : sel == 3 ? (kx + ky) / 2.0 : Math.Sqrt(kx * kx + ky * ky);
            });
        }

        /// <summary>
        /// Stoney: σ = E·ts²·k / (6·(1 - ν)·tf) in MPa, lengths in m; a new buffer replaces
        /// map.mapData.
        /// </summary>
        public void DoTransferLSCtoStress(ref DoublePixelsMapEx map, double thickness, double filmThickness, double youngModulus, double poisson, ref int err)
        {
            if (Fails(ref err, map)) return;
            double ts = thickness * 1e-6, tf = filmThickness * 1e-6;
            map.mapData = map.mapData.Select(k => k == Invalid ? Invalid : youngModulus * ts * ts * k / (6.0 * (1.0 - poisson) * tf)).ToArray();
        }

        /// <summary>
        /// The map less a Gaussian low-pass applied twice, σ = 0.1874 · cutoff.
        /// </summary>
        public void DoDoubleGaussHighPassFilter(DoublePixelsMapEx map, ref DoublePixelsMapEx outMap, double cutoff, double EdgeExclusion, ref int err)
        {
            if (Fails(ref err, map)) return;
            double sigma = 0.1874 * cutoff * 1000.0 / map.scaleX;
            DoublePixelsMapEx inside = Apply(map, EdgeExclusion, p => p.V);
            double[] low = inside.mapData;
            for (int pass = 0; pass < 2; pass++)
            {
                low = Gauss(low, (int)map.sizeX, (int)map.sizeY, sigma, 1);
                low = Gauss(low, (int)map.sizeX, (int)map.sizeY, sigma, (int)map.sizeX);
            }
            outMap = Apply(inside, NoEdgeExclusion, p => p.V - low[p.Index]);
        }

        /// <summary>
        /// k is the least-squares factor of the reference onto the map; coeff = A + B·k + C·k²,
        /// and the result is map - coeff·reference.
        /// </summary>
        public DoublePixelsMapEx DoShapeCalibration(DoublePixelsMapEx map, DoublePixelsMapEx reference, double EdgeExclusion, double coeffA, double coeffB, double coeffC, ref double coeff, ref int err)
        {
            if (Fails(ref err, map, reference)) return null;
            List<Pixel> pixels = Pixels(map, EdgeExclusion).Where(p => reference.mapData[p.Index] != Invalid).ToList();
            double mr = pixels.Sum(p => p.V * reference.mapData[p.Index]);
            double rr = pixels.Sum(p => reference.mapData[p.Index] * reference.mapData[p.Index]);
            double k = rr > 0 ? mr / rr : 0;
            double c = coeffA + coeffB * k + coeffC * k * k;
            coeff = c;
            return Apply(map, EdgeExclusion, p => reference.mapData[p.Index] == Invalid ? Invalid : p.V - c * reference.mapData[p.Index]);
        }

        /// <summary>
        /// The first (order 1) or second (order 2) central difference along a row (dc = 1) or a
        /// column (dr = 1), per µm; NaN where a neighbour is missing.
        /// </summary>
        private static double Derivative(DoublePixelsMapEx map, Pixel p, int dr, int dc, double pitch, int order)
        {
            double before = At(map, p.Row - dr, p.Col - dc), after = At(map, p.Row + dr, p.Col + dc);
            if (before == Invalid || after == Invalid) return double.NaN;
            return order == 1 ? (after - before) / (2.0 * pitch) : (after - 2.0 * p.V + before) / (pitch * pitch);
        }

        /// <summary>
        /// One pass of a normalised Gaussian along rows (stride 1) or columns (stride = width) over
        /// the valid values; invalid values stay invalid.
        /// </summary>
        private static double[] Gauss(double[] values, int width, int height, double sigma, int stride)
        {
            int half = Math.Max(1, (int)Math.Ceiling(3 * sigma));
            double[] kernel = Enumerable.Range(-half, 2 * half + 1).Select(j => Math.Exp(-j * j / (2 * sigma * sigma))).ToArray();
            double[] result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = Invalid;
                if (values[i] == Invalid) continue;
                int position = stride == 1 ? i % width : i / width;
                int length = stride == 1 ? width : height;
                double sum = 0, weight = 0;
                for (int j = -half; j <= half; j++)
                {
                    if (position + j < 0 || position + j >= length) continue;
                    double v = values[i + j * stride];
                    if (v == Invalid) continue;
                    sum += kernel[j + half] * v;
                    weight += kernel[j + half];
                }
                result[i] = sum / weight;
            }
            return result;
        }
    }
}
