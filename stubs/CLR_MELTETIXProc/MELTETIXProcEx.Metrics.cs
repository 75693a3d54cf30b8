// Stand-in for the native processing library CLR_MELTETIXProc: the metrics, over the pixels inside
// the edge exclusion.
using System;
using System.Collections.Generic;
using System.Linq;
using static CLR_MELTETIXProc.MapMath;

namespace CLR_MELTETIXProc
{
    public partial class MELTETIXProcEx
    {
        /// <summary>
        /// TTV, the best-fit range and deviation, and the thickness figures in mm from
        /// m.WaferThick (µm), which the caller sets.
        /// </summary>
        public void DoGetFlatnessmetrics(DoublePixelsMapEx map, ref WholeWaferMetricsEx m, double EdgeExclusion, ref int err)
        {
            List<Pixel> pixels = Fails(ref err, map) ? null : PixelsOrFail(map, EdgeExclusion, ref err);
            if (pixels == null) return;
            double min = pixels.Min(p => p.V), max = pixels.Max(p => p.V), mean = pixels.Average(p => p.V);
            double[] residuals = Residuals(pixels);
            m.TTV = max - min;
            m.TirBf = Range(residuals);
            m.FpdBf = LargestMagnitude(residuals);
            m.AvgThk = m.WaferThick / 1000.0;
            m.MinThk = (m.WaferThick + min - mean) / 1000.0;
            m.MaxThk = (m.WaferThick + max - mean) / 1000.0;
            m.CtrThk = (m.WaferThick + Centre(map, mean) - mean) / 1000.0;
        }

        /// <summary>
        /// Bow and warp from the best-fit plane (mm) and from the plane through the three points
        /// at 90°, 210° and 330° on radius - EdgeExclusion (µm).
        /// </summary>
        public void DoGetShapeMetrics(DoublePixelsMapEx map, ref WholeWaferMetricsEx m, double EdgeExclusion, ref int err)
        {
            List<Pixel> pixels = Fails(ref err, map) ? null : PixelsOrFail(map, EdgeExclusion, ref err);
            if (pixels == null) return;
            double[] plane = FitPlane(pixels);
            double centre = Centre(map, Plane(plane, 0, 0));
            m.BowBf = (centre - Plane(plane, 0, 0)) / 1000.0;
            m.WarpBf = Range(Residuals(pixels)) / 1000.0;

            double[,] a = new double[3, 3];
            double[] z = new double[3];
            double[] angles = { 90, 210, 330 };
            for (int i = 0; i < 3; i++)
            {
                double t = angles[i] * Math.PI / 180.0;
                double r = map.radius - EdgeExclusion;
                double step = Math.Min(map.scaleX, map.scaleY) / 1000.0;
                // The nearest valid pixel on the way in from that point.
                while (r > 0 && Sample(map, r * Math.Cos(t), r * Math.Sin(t)) == Invalid) r -= step;
                a[i, 0] = 1;
                a[i, 1] = r * Math.Cos(t);
                a[i, 2] = r * Math.Sin(t);
                double v = Sample(map, a[i, 1], a[i, 2]);
                z[i] = v == Invalid ? 0 : v;
            }
            double[] plane3 = Solve(a, z) ?? new double[] { 0, 0, 0 };
            m.Bow3P = centre - Plane(plane3, 0, 0);
            m.Warp3P = Range(pixels.Select(p => p.V - Plane(plane3, p.X, p.Y)));
        }

        /// <summary>
        /// The range (µm) of the profile along the diameter at thetaDeg, smoothed with a moving
        /// average of prefit mm, its least-squares line removed.
        /// </summary>
        public double DoGetWarpCfTheta(DoublePixelsMapEx map, double prefit, double EdgeExclusion, double thetaDeg)
        {
            if (IsEmpty(map)) return 0;
            double t = thetaDeg * Math.PI / 180.0;
            double reach = map.radius - EdgeExclusion;
            double step = Math.Min(map.scaleX, map.scaleY) / 1000.0;
            List<double> s = new List<double>();
            List<double> z = new List<double>();
            for (double d = -reach; d <= reach; d += step)
            {
                double v = Sample(map, d * Math.Cos(t), d * Math.Sin(t));
                if (v != Invalid)
                {
                    s.Add(d);
                    z.Add(v);
                }
            }
            int n = s.Count;
            if (n < 2) return 0;
            double[] smooth = new double[n];
            double windowSum = 0;
            int lo = 0, hi = 0;
            for (int i = 0; i < n; i++)
            {
                while (hi < n && s[hi] <= s[i] + prefit / 2.0) windowSum += z[hi++];
                while (s[lo] < s[i] - prefit / 2.0) windowSum -= z[lo++];
                smooth[i] = windowSum / (hi - lo);
            }
            double ms = s.Average(), mz = smooth.Average();
            double slope = s.Select((d, i) => (d - ms) * (smooth[i] - mz)).Sum() / s.Sum(d => (d - ms) * (d - ms));
            return Range(s.Select((d, i) => smooth[i] - mz - slope * (d - ms)));
        }

        /// <summary>
        /// The largest cross-section warp over 0° to 179° in 1° steps.
        /// </summary>
        public double DoGetWarpCf(DoublePixelsMapEx map, double prefit, double EdgeExclusion)
        {
            return Enumerable.Range(0, 180).Max(theta => DoGetWarpCfTheta(map, prefit, EdgeExclusion, theta));
        }

        public double GetWarpCFXY(double warpX, double warpY)
        {
            return Math.Max(warpX, warpY);
        }

        /// <summary>
        /// Per site, only the figure that sel names: 1 SBIR, 2 SFQR, 3 SFQD, 4 SBID.
        /// </summary>
        public WaferSiteInfoExEx[] DoGetSiteMetric(DoublePixelsMapEx map, int SizeXmm, int SizeYmm, double EdgeExclusion, int sel, ref int nSites, ref int err)
        {
            if (Fails(ref err, map)) return null;
            List<Site> sites = SiteGrid(map, SizeXmm, SizeYmm, EdgeExclusion);
            nSites = sites.Count;
            return sites.Select(site =>
            {
                WaferSiteInfoExEx info = new WaferSiteInfoExEx { SiteID = site.SiteID, rowNo = site.RowNo, colNo = site.ColNo };
                switch (sel)
                {
                    case 1: info.SBIR = Range(site.Pixels.Select(p => p.V)); break;
                    case 2: info.SFQR = Range(Residuals(site.Pixels)); break;
                    case 3: info.SFQD = LargestMagnitude(Residuals(site.Pixels)); break;
                    case 4: info.SBID = LargestFromMean(site.Pixels); break;
                }
                return info;
            }).ToArray();
        }

        public WaferSiteStatsEx[] GetSiteStatistics(DoublePixelsMapEx map, int SizeXmm, int SizeYmm, double EdgeExclusion, ref int err)
        {
            if (Fails(ref err, map)) return null;
            return SiteGrid(map, SizeXmm, SizeYmm, EdgeExclusion).Select(site =>
            {
                List<double> values = site.Pixels.Select(p => p.V).ToList();
                MeanSigma(values, out double mean, out double sigma);
                return new WaferSiteStatsEx
                {
                    SiteID = site.SiteID,
                    RowNo = site.RowNo,
                    ColNo = site.ColNo,
                    Min = values.Min(),
                    Max = values.Max(),
                    Mean = mean,
                    Sigma = sigma,
                    PV = values.Max() - values.Min()
                };
            }).ToArray();
        }

        /// <summary>
        /// Per sector of the ring [radius - EE - radialSize, radius - EE]: the ES* figures, and
        /// ZDD_3, the second derivative (nm/mm²) of the sector's mean radial profile at zddRadius.
        /// </summary>
        public WaferEdgeSiteInfoExEx[] DoGetEdgeMetrics(DoublePixelsMapEx map, double radialSize, int sectors, double EdgeExclusion, double zddRadius, ref int err)
        {
            if (Fails(ref err, map)) return null;
            double outer = map.radius - EdgeExclusion;
            List<Pixel>[] split = Sectors(Pixels(map, NoEdgeExclusion), sectors);
            return split.Select((sector, i) =>
            {
                List<Pixel> ring = sector.Where(p => Math.Sqrt(p.X * p.X + p.Y * p.Y) is double r && r <= outer && r >= outer - radialSize).ToList();
                double[] residuals = Residuals(ring);
                return new WaferEdgeSiteInfoExEx
                {
                    ESBIR = Range(ring.Select(p => p.V)),
                    ESFQR = Range(residuals),
                    ESBID = LargestFromMean(ring),
                    ESFQD = LargestMagnitude(residuals),
                    ZDD_3 = Zdd(map, i, sectors, zddRadius)
                };
            }).ToArray();
        }

        public void GetMapMeanRMSwithEE(DoublePixelsMapEx map, ref double mean, ref double rms, double EdgeExclusion)
        {
            if (IsEmpty(map)) return;
            MeanSigma(Pixels(map, EdgeExclusion).Select(p => p.V).ToList(), out mean, out rms);
        }

        /// <summary>
        /// The percent percentile (linear between ranks) of the PVs of windows of windowMm (type 1
        /// square, type 2 circle) tiling the wafer.
        /// </summary>
        public void GetTHAThres(DoublePixelsMapEx map, double EdgeExclusion, double windowMm, double percent, int windowType, ref double thres, ref int err)
        {
            if (Fails(ref err, map)) return;
            List<double> pvs = SiteGrid(map, windowMm, windowMm, EdgeExclusion)
                .Select(site => site.Pixels.Where(p => windowType != 2 || InCircle(p, windowMm)).Select(p => p.V).ToList())
                .Where(values => values.Count > 0)
                .Select(values => values.Max() - values.Min())
                .OrderBy(pv => pv).ToList();
            if (pvs.Count == 0) return;
            double position = Math.Min(percent, 100.0) / 100.0 * (pvs.Count - 1);
            int below = (int)Math.Floor(position);
            int above = Math.Min(below + 1, pvs.Count - 1);
            thres = pvs[below] + (pvs[above] - pvs[below]) * (position - below);
        }

        /// <summary>
        /// The second difference (nm/mm²) of sector i's mean radial profile at r - 1, r and r + 1 mm,
        /// interpolated along rays in 0.5° steps from the sector's start + 0.25°, over the rays where
        /// all three points interpolate; 0 where none does.
        /// </summary>
        private static double Zdd(DoublePixelsMapEx map, int i, int sectors, double r)
        {
            double width = 360.0 / sectors;
            List<double[]> rays = new List<double[]>();
            for (double a = i * width + 0.25; a < (i + 1) * width; a += 0.5)
            {
                double t = a * Math.PI / 180.0;
                double[] h = new[] { r - 1, r, r + 1 }.Select(d => Bilinear(map, d * Math.Cos(t), d * Math.Sin(t))).ToArray();
                if (!h.Contains(Invalid)) rays.Add(h);
            }
            return rays.Count == 0 ? 0 : (rays.Average(h => h[2]) - 2 * rays.Average(h => h[1]) + rays.Average(h => h[0])) * 1000.0;
        }

        /// <summary>
        /// Whether the pixel lies in the circle inscribed in its window.
        /// </summary>
        private static bool InCircle(Pixel p, double windowMm)
        {
            double cx = (Math.Floor(p.X / windowMm) + 0.5) * windowMm;
            double cy = (Math.Floor(p.Y / windowMm) + 0.5) * windowMm;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)) <= windowMm / 2.0;
        }
    }
}
