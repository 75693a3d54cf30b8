/*
 * Each test builds synthetic front and back height maps, wraps a recipe test in a recipe, runs one
 * entry point of the shared AnalyzeCore singleton and checks the numbers against values worked out
 * by hand from the map formulas. The tests cover flatness, shape, thickness, in-plane
 * displacement, local shape curvature and nanotopography. Recipe helpers and map builders come
 * from the statically imported Wafer class. Recipe flags decide which metrics are filled, and an
 * optional kxaddb string on a metric rescales its result. ShapeCalibrationRunsWhenSwitchedOn
 * changes static AnalyzeCore fields and puts them back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using CLR_MELTETIXProc;
using MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel;
using MELTETIX.WGT.Models.SelfDefineModel.ResultDataManager;
using Xunit;
using static MELTETIX.CalculateCore.Tests.Wafer;

namespace MELTETIX.CalculateCore.Tests
{
    public class AnalyzeCoreTests
    {
        /// <summary>
        /// One instance serves every test, so anything it keeps between calls is shared across
        /// them.
        /// </summary>
        private static readonly AnalyzeCore Core = AnalyzeCore.Instance;

        // A bowl with an edge roll-off on the +x half only, and a back 700 µm below it with a
        // thickness taper of 0.01 µm/mm along x.
        private static readonly DoublePixelsMapEx Front = Map((x, y) => 0.003 * (x * x + y * y) + (x > 0 && Math.Sqrt(x * x + y * y) > 40 ? -0.01 * Math.Pow(Math.Sqrt(x * x + y * y) - 40, 2) : 0));
        /// <summary>
        /// Thickness is Front minus Back, 700 + 0.01·x µm, so the roll-off and the bowl cancel and
        /// only the linear taper remains in the thickness map.
        /// </summary>
        private static readonly DoublePixelsMapEx Back = Map((x, y) => At(Front, x, y) - 700 - 0.01 * x);

        /// <summary>
        /// Builds a flatness test with one TTV(GBIR) metric, which carries the optional kxaddb
        /// correction, one Cartesian site grid reporting SBIR and one polar layout named Polar8
        /// reporting ZDD at 45°.
        /// </summary>
        private static MetrologyTest FlatnessTest(string kxaddb = null, string grid = "Grid10")
        {
            return Test("Flatness", new[] { Metric("TTV(GBIR)", "TRUE", kxaddb) }, Sites("CartesianSite", grid, "SBIR"), Sites("PolarSite", "Polar8", "ZDD:45"));
        }

        private static FlatnessResult Flatness(DoublePixelsMapEx front, DoublePixelsMapEx back, MetrologyTest test, bool isw = false, string file = null)
        {
            // A fresh cache on each call keeps whole-wafer figures from one test out of the next.
            WholeWaferMetricsEx cache = new WholeWaferMetricsEx();
            return Core.GetFlatnessResult(front, back, Recipe(test), 53, isw, false, null, false, null, null, file, ref cache);
        }

        [Fact]
        public void FlatnessGivesTheThicknessVariationPerWaferSiteAndSector()
        {
            // A unique temporary name lets the written map be read back without clashing with
            // other runs.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wfm");
            FlatnessResult result = Flatness(Front, Back, FlatnessTest(), true, file);

            // The thickness is 700 + 0.01·x over x from -48 to 48 mm, so TTV = 0.01·96 = 0.96 µm.
            Assert.Equal(0.96, result.TTV, 1e-6);
            Assert.Equal(0, result.GFLR, 1e-6);
            SiteFlatnessResult sites = Assert.Single(result.SiteFlatnessResults);
            Assert.Equal(88, sites.SiteResult.Count);
            Assert.Equal(0.09, sites.SBIR.Max, 1e-6);
            // Every site's thickness is a plane, so a site-level fit leaves no residual and SFQR
            // and SBIR2 are zero at every site.
            Assert.All(sites.SiteResult, s => Assert.Equal(0, s.SFQR.Value, 1e-6));
            Assert.All(sites.SiteResult, s => Assert.Equal(0, s.SBIR2, 1e-6));

            SectorFlatnessResult sectors = Assert.Single(result.SectorFlatnessResults);
            Assert.Equal(8, sectors.SectorResult.Count);
            Assert.All(sectors.SectorResult, s => Assert.True(s.ESBIR > 0));
            // The bowl gives 6 nm/mm² everywhere and the roll-off -20 on +x, which the -90°
            // rotation turns to +y: sector 2 (90° to 135°) sees it, sector 6 does not; the back's
            // sign is reversed.
            Assert.Equal(-14, sectors.SectorResult[2].FrontZDD.Value, 1.0);
            Assert.Equal(14, sectors.SectorResult[2].BackZDD.Value, 1.0);
            Assert.Equal(6, sectors.SectorResult[6].FrontZDD.Value, 1.0);

            // With isw set, the file holds the thickness map, so at x = 30 mm it reads 700 + 0.3
            // µm.
            DoublePixelsMapEx written = new IntFileReader().WfmFileReader(file);
            Assert.Equal(700.0 + 0.01 * 30, At(written, 30, 0), 1e-5);
            File.Delete(file);
        }

        [Fact]
        public void FlatnessOfOneSideUsesThatSideAlone()
        {
            // Without a back side, TTV is the front's own range: 0.02 µm/mm over 96 mm gives 1.92.
            FlatnessResult result = Flatness(Map((x, y) => 0.02 * x), null, FlatnessTest());

            Assert.Equal(1.92, result.TTV, 1e-6);
            // No back map means every sector's back ZDD stays zero.
            Assert.All(result.SectorFlatnessResults[0].SectorResult, s => Assert.Equal(0, s.BackZDD.Value));
        }

        [Fact]
        public void ZDDOfASaddleFollowsItsRadialCurvaturePerSector()
        {
            // The saddle's radial second derivative is 4·cos2θ nm/mm², ±2.55 over a 45° sector,
            // at any pitch; the -90° rotation reverses its sign, and the back's sign is reversed.
            Func<double, double, double> saddle = (x, y) => 0.002 * (x * x - y * y);
            DoublePixelsMapEx front = Map(saddle, 500);
            double[] expected = { -2.55, 2.55, 2.55, -2.55, -2.55, 2.55, 2.55, -2.55 };

            SectorFlatnessResult sectors = Flatness(front, Map((x, y) => saddle(x, y) - 600 - 0.005 * y, 500), FlatnessTest()).SectorFlatnessResults[0];

            Assert.All(Enumerable.Range(0, 8), i =>
            {
                Assert.Equal(expected[i], sectors.SectorResult[i].FrontZDD.Value, 0.3);
                Assert.Equal(-expected[i], sectors.SectorResult[i].BackZDD.Value, 0.3);
            });
            // The direct edge-site call on the front alone is expected to give the same ±2.55
            // magnitude as the sector results.
            Assert.Equal(2.55, CalculateCoreClass.Instance.DoGetEdgeSiteMetrics(front, 5, 8, 2, 45)[0].ZDD_3, 0.3);
        }

        /// <summary>
        /// Only "2,0.5" is a complete pair, so TTV becomes 2·0.96 + 0.5. A single number or a
        /// non-numeric second part leaves TTV unchanged.
        /// </summary>
        [Theory]
        [InlineData("2,0.5", 2 * 0.96 + 0.5)]
        [InlineData("2", 0.96)]
        [InlineData("2,b", 0.96)]
        public void RecipeCorrectionAppliesOnlyAWellFormedPair(string kxaddb, double ttv)
        {
            Assert.Equal(ttv, Flatness(Front, Back, FlatnessTest(kxaddb)).TTV, 1e-6);
        }

        [Fact]
        public void ARecipeThatNamesAMissingGridFailsAndIsLogged()
        {
            // A grid name that the recipe cannot resolve makes the call throw instead of returning
            // a partial result.
            Assert.Throws<InvalidOperationException>(() => Flatness(Front, Back, FlatnessTest(grid: "NoSuchGrid")));

            // The error is expected in a per-day log file under the program folder, named by the
            // current date.
            string log = Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("GetFlatnessResult error:", File.ReadAllText(log));
        }

        /// <summary>
        /// Sets up a bowl on both sides 700 µm apart and asks for best-fit and 3-point bow and
        /// warp, with warp cross-sections every 30° when the CS flag is on.
        /// </summary>
        private static ShapeResult Shape(string bow, string cs)
        {
            DoublePixelsMapEx front = Map((x, y) => 0.005 * (x * x + y * y));
            DoublePixelsMapEx back = Map((x, y) => 0.005 * (x * x + y * y) - 700);
            MetrologyTest test = Test("Shape", new[]
            {
                Metric("Bow", bow, null, P("BestFit", "TRUE"), P("3-Point", "TRUE")),
                Metric("Warp", "TRUE", null, P("BestFit", "TRUE"), P("3-Point", "TRUE"), P("PreFit", "5"), P("Csintervalangle", "30"), P("CS", cs))
            });
            // The cache starts with AvgThk already set. The test expects THK at 700, which matches
            // the 700 µm gap between the maps.
            WholeWaferMetricsEx cache = new WholeWaferMetricsEx { AvgThk = 0.7 };
            return Core.GetShapeResult(front, back, Recipe(test), 53, ref cache);
        }

        [Fact]
        public void ShapeGivesTheBowAndWarpOfABowl()
        {
            ShapeResult result = Shape("TRUE", "TRUE");

            // A bowl 0.005·r² µm over r <= 48 mm: its best-fit plane lies 5.76 µm above the
            // centre, and the edge 11.52 µm above it.
            Assert.Equal(-5.76, result.BowBF, 0.05);
            Assert.Equal(11.52, result.WarpBF, 0.05);
            Assert.Equal(-11.52, result.Bow3P, 0.3);
            Assert.Equal(11.52, result.Warp3P, 0.3);
            Assert.Equal(700, result.THK, 1e-9);
            // A 30° interval over a half turn gives six cross-section angles, 0 to 150.
            Assert.Equal(new double[] { 0, 30, 60, 90, 120, 150 }, result.Warp_CF_CS.Select(x => x.Key));
            Assert.All(result.Warp_CF_CS, x => Assert.InRange(x.Value, 10.5, 11.6));
            // The overall warp must be at least the largest per-angle warp.
            Assert.True(result.Warp_CF >= result.Warp_CF_CS.Max(x => x.Value));
            // The XY warp is the larger of the X and Y warps.
            Assert.Equal(Math.Max(result.Warp_CF_X, result.Warp_CF_Y), result.Warp_CF_XY);
        }

        [Fact]
        public void MetricsSwitchedOffByTheirRecipeFlagsStayEmpty()
        {
            // Turning Bow off leaves both bow figures at zero, while warp is still computed.
            // Turning CS off leaves the cross-section list empty.
            ShapeResult shape = Shape("FALSE", "FALSE");
            Assert.Equal(0, shape.BowBF);
            Assert.Equal(0, shape.Bow3P);
            Assert.NotEqual(0, shape.WarpBF);
            Assert.Empty(shape.Warp_CF_CS);

            // The same holds for thickness: the average is filled, and the switched-off minimum
            // stays zero.
            ThicknessResult thickness = Thickness("True", "False");
            Assert.NotEqual(0, thickness.AverageWaferThickness);
            Assert.Equal(0, thickness.MinimumWaferThickness);
        }

        [Fact]
        public void ShapeCalibrationRunsWhenSwitchedOn()
        {
            // The reference is twice the normalized bowl, so k = 0.5 and, with coeff = k, the
            // calibrated maps are flat.
            DoublePixelsMapEx bowl = Map((x, y) => 0.005 * (x * x + y * y));
            // Normalizing the bowl and doubling every valid pixel makes a reference exactly twice
            // the normalized map, while invalid pixels keep double.MaxValue.
            DoublePixelsMapEx reference = CalculateCoreClass.Instance.DoNormalization(bowl);
            reference.mapData = reference.mapData.Select(v => v == double.MaxValue ? v : 2 * v).ToArray();
            string file = Path.Combine(AppContext.BaseDirectory, "ShapeCalibration.wfm");
            FileHelper.SaveWfmFile_DPX(reference, file);
            (AnalyzeCore.ISShapeCalibration, AnalyzeCore.coeffA, AnalyzeCore.coeffB, AnalyzeCore.coeffC) = (true, 0, 1, 0);
            // The static calibration switch and coefficients are changed for this test only, and
            // the finally block switches calibration back off and removes the reference file.
            try
            {
                MetrologyTest test = Test("Shape", new[] { Metric("Bow", "TRUE", null, P("BestFit", "TRUE")) });
                WholeWaferMetricsEx cache = new WholeWaferMetricsEx();
                ShapeResult shape = Core.GetShapeResult(bowl, null, Recipe(test), 53, ref cache);
                // IPD runs through the same calibration, so a flattened map gives zero
                // displacement spread.
                IPDResults ipd = Core.GetIPDMapResult(bowl, null, Recipe(Test("InPlaneDisplacement", new GlobalMetric[0])), 53);

                // With coeffA = 0, coeffB = 1 and coeffC = 0, the reported coefficient equals the
                // scale factor k = 0.5.
                Assert.Equal(0.5, shape.coeff, 1e-6);
                Assert.Equal(0, shape.BowBF, 1e-3);
                Assert.Equal(0, ipd.Results[0].MagIPD3Sigma, 1e-3);
            }
            finally
            {
                (AnalyzeCore.ISShapeCalibration, AnalyzeCore.coeffA, AnalyzeCore.coeffB, AnalyzeCore.coeffC) = (false, 2.33, 2.33, 2.33);
                File.Delete(file);
            }
        }

        private static ThicknessResult Thickness(string average, string minimum)
        {
            MetrologyTest test = Test("Thickness", new[] { Metric("AverageWaferThickness", average), Metric("MinimumWaferThickness", minimum), Metric("MaximumWaferThickness", "True"), Metric("CenterWaferThickness", "True") });
            WholeWaferMetricsEx cache = new WholeWaferMetricsEx();
            return Core.GetThicknessResult(Front, Back, Recipe(test), 100, false, null, ref cache);
        }

        [Fact]
        public void ThicknessFollowsTheWeightAndTheTaper()
        {
            ThicknessResult result = Thickness("True", "True");

            // The expected average comes from the same Wafer helper with the same argument of 100.
            double t = Wafer.Thickness(100);
            Assert.Equal(t, result.AverageWaferThickness, 1e-6);
            // The taper of 0.01 µm/mm reaches ±0.48 at x = ±48 mm, so the minimum and maximum lie
            // that far either side of the average. The centre, where the taper is zero, equals the
            // average.
            Assert.Equal(t - 0.48, result.MinimumWaferThickness, 1e-6);
            Assert.Equal(t + 0.48, result.MaximumWaferThickness, 1e-6);
            Assert.Equal(t, result.CenterWaferThickness, 1e-6);
        }

        [Fact]
        public void IPDOfATiltedWaferIsConstantOnBothSides()
        {
            DoublePixelsMapEx tilted = Map((x, y) => 0.002 * x + 0.001 * y);
            MetrologyTest test = Test("InPlaneDisplacement", new[] { Metric("YIPD3Sigma", "TRUE") }, Sites("CartesianSite", "Grid10", "SiteXIPDMean", "SiteYIPDMean", "SiteMagIPDMean"));

            // The same tilted map is passed for both sides, so both results must agree.
            IPDResults results = Core.GetIPDMapResult(tilted, tilted, Recipe(test), 80);

            // After the -90° rotation the slopes are -1e-6 along x and 2e-6 along y, and
            // IPD = -(t/2)·slope in nm.
            double t = Wafer.Thickness(80);
            // Results come out front first, then back.
            Assert.Equal(new[] { "Front", "Back" }, results.Results.Select(r => r.WaferType));
            foreach (IPDResult result in results.Results)
            {
                Assert.Equal(0, result.XIPD3Sigma, 1e-6);
                CartesianGridIPDResult grid = Assert.Single(result.SiteIPDResults);
                Assert.Equal(88, grid.SiteResult.Count);
                // X mean = -(t/2)·(-1e-6)·1000 nm = t·5e-4. Y = -(t/2)·2e-6·1000 = -t·1e-3.
                Assert.Equal(t * 5e-4, grid.XIPDMean.Mean, 1e-6);
                Assert.Equal(-t * 1e-3, grid.YIPDMean.Max, 1e-6);
                // The magnitude is t·5e-4·√(1 + 4) = t·√1.25e-6.
                Assert.Equal(t * Math.Sqrt(1.25e-6), grid.MagIPDMean.Min, 1e-6);
                // Constant displacement gives zero peak-to-valley inside each site.
                Assert.All(grid.SiteResult, s => Assert.Equal(0, s.SiteXIPDPV));
            }
        }

        // A sphere of radius 100 m: z = r² / 200 µm with r in mm, curvature 0.01 1/m.
        private static readonly DoublePixelsMapEx Sphere = Map((x, y) => (x * x + y * y) / 200);

        private static double Stoney(double film)
        {
            // Evaluates Stoney's relation for the sphere's curvature of 0.01 1/m. The wafer
            // thickness is converted from µm to m, and the film thickness enters in µm.
            double t = Wafer.Thickness(53) * 1e-6;
            return 130000 * t * t * 0.01 / (6 * (1 - 0.28) * film * 1e-6);
        }

        [Fact]
        public void LSCOfASphereGivesItsCurvatureAndStoneyStress()
        {
            MetrologyTest test = Test("LocalShapeCurvature", new[] { Metric("YLSCMean", "TRUE"), Metric("Stress", "True"), Metric("FilmThickness", "2") }, Sites("CartesianSite", "Grid10", "SiteXLSCMean", "SiteMagLSCPV"));

            // The film argument of 0 leaves the film thickness to the recipe's value of 2.
            LSCResult result = Assert.Single(Core.GetLSCMapResult(Sphere, null, Recipe(test), 53, 0).Results);

            Assert.Equal(0.01, result.XLSCMean, 1e-9);
            Assert.Equal(0.01, result.MeanLSCMean, 1e-9);
            // The curvature is 0.01 along both x and y, so its magnitude is 0.01·√2 and the mean
            // of the two is 0.01.
            Assert.Equal(0.01 * Math.Sqrt(2), result.MagLSCMean, 1e-9);
            Assert.Equal(0, result.YLSC3Sigma, 1e-9);
            Assert.Equal(Stoney(2), result.StressXMean, 1e-6);
            // Stress follows curvature, so the magnitude of stress is also √2 times the x stress.
            Assert.Equal(Stoney(2) * Math.Sqrt(2), result.StressMagMean, 1e-6);
            CartesianGridLSCResult grid = Assert.Single(result.SiteLSCResults);
            Assert.Equal(0.01, grid.XLSCMean.Mean, 1e-9);
            Assert.Equal(0, grid.MagLSCPV.Max, 1e-9);
        }

        [Theory]
        [InlineData(0.0, "2", 2.0)]
        [InlineData(1.0, "2", 1.0)]
        [InlineData(0.0, null, 0.5)]
        public void FilmThicknessComesFromTheArgumentThenTheRecipeThenTheDefault(double argument, string recipe, double film)
        {
            // A null recipe value drops the FilmThickness metric entirely, so the third case has
            // neither an argument nor a recipe value.
            GlobalMetric[] metrics = new[] { Metric("Stress", "True"), Metric("FilmThickness", recipe) }.Where(m => m.Value != null).ToArray();

            // A non-zero argument wins over the recipe, so an argument of 1 gives film 1 even with
            // "2" in the recipe.
            LSCResult result = Core.GetLSCMapResult(Sphere, null, Recipe(Test("LocalShapeCurvature", metrics)), 53, argument).Results[0];

            Assert.Equal(Stoney(film), result.StressXMean, 1e-6);
        }

        [Fact]
        public void LSCForPreFillsThePreFigures()
        {
            // The Pre flag is what makes the Pre figures appear. The last call in this test leaves
            // it out and expects no results.
            MetrologyTest test = Test("LocalShapeCurvature", new[] { Metric("Pre", "True"), Metric("Stress", "True"), Metric("YLSCMean", "TRUE", "2,0") });

            LSCResults results = Core.GetLSCMapResultForPre(Sphere, Sphere, Recipe(test), 53, 2);

            Assert.Equal(2, results.Results.Count);
            Assert.All(results.Results, r =>
            {
                // Each Pre figure is expected at twice the sphere's own value, for both the front
                // and back results.
                Assert.Equal(0.02, r.Pre.Pre_XLSCMean, 1e-9);
                Assert.Equal(0.02 * Math.Sqrt(2), r.Pre.Pre_MagLSCMean, 1e-9);
                Assert.Equal(2 * Stoney(2), r.Pre.Pre_StressYMean, 1e-6);
            });
            Assert.Empty(Core.GetLSCMapResultForPre(Sphere, Sphere, Recipe(Test("LocalShapeCurvature", new[] { Metric("Stress", "True") })), 53, 2).Results);
        }

        [Fact]
        public void NTKeepsTheShortWaveAndDropsTheLongWave()
        {
            // A gentle bowl on both sides; the front also carries a 0.2 µm bump 1 mm wide.
            DoublePixelsMapEx front = Map((x, y) => 0.0001 * (x * x + y * y) + 0.2 * Math.Exp(-((x - 25) * (x - 25) + (y + 5) * (y + 5)) / 2));
            DoublePixelsMapEx back = Map((x, y) => 0.0001 * (x * x + y * y));
            // A 5 mm cut-off keeps the 1 mm-wide bump and suppresses the bowl. THA at 99 and 2 mm
            // square windows set how the height amplitude is sampled.
            Func<string, MetrologyTest> test = kxaddb => Test("Nanotopography", new[] { Metric("CutOff", "5", kxaddb), Metric("THA", "True"), Metric("THAValue", "99"), Metric("SampleWindowSize", "2"), Metric("SampleWindowType", "Square") }, Sites("CartesianSite", "Grid10", "PV"));

            NTResults results = Core.GetNTMapResult(front, back, Recipe(test(null)), 100);
            // The second run adds a kxaddb of "2,0.1" to the CutOff metric, which is expected to
            // rescale the site PV.
            NTResults corrected = Core.GetNTMapResult(front, back, Recipe(test("2,0.1")), 100);

            NTResult frontResult = results.Results.Single(r => r.WaferType == "Front");
            NTResult backResult = results.Results.Single(r => r.WaferType == "Back");
            Assert.InRange(frontResult.THA, 0.05, 0.25);
            // THA2 is expected to repeat THA for this recipe.
            Assert.Equal(frontResult.THA, frontResult.THA2);
            Assert.InRange(backResult.THA, 0, 0.02);
            CartesianGridNTResult frontSites = Assert.Single(frontResult.SiteNTResults);
            Assert.InRange(frontSites.PV.Max, 0.1, 0.25);
            // The corrected site PV is 2·PV + 0.1 of the uncorrected run.
            Assert.Equal(2 * frontSites.PV.Max + 0.1, corrected.Results[0].SiteNTResults[0].PV.Max, 1e-9);
            Assert.InRange(Assert.Single(backResult.SiteNTResults).PV.Max, 0, 0.03);
        }
    }
}
