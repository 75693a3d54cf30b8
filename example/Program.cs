/*
 * Builds two synthetic height maps of one wafer, saves them as .wfm files in a temp folder and
 * reads them back. It then runs AnalyzeCore's flatness, shape and thickness calculations on them
 * with a hand-built recipe and prints selected figures. Map turns a height function of centred
 * pixel coordinates into a 101×101 map. Recipe assembles the recipe tree that the three
 * calculations receive. The three Get…Result calls share one WholeWaferMetricsEx, created before
 * the first call and passed by ref to each in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CLR_MELTETIXProc;
using MELTETIX.CalculateCore;
using MELTETIX.WGT.Models.DBModel.RecipeDB;
using MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel;
using MELTETIX.WGT.Models.SelfDefineModel.ResultDataManager;

namespace MELTETIX.CalculateCore.Example
{
    /// <summary>
    /// Makes a small synthetic wafer, writes and reads its .wfm height maps, and prints its
    /// flatness, shape and thickness.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// The steps run once, in order, and nothing is caught, so a failing write, read or
        /// calculation ends the program with its exception.
        /// </summary>
        public static void Main()
        {
            // A 100 mm wafer at 1 mm pitch: a bow of 0.004·r² µm, 725 µm thick with a taper of
            // 0.01 µm/mm along x.
            DoublePixelsMapEx front = Map((x, y) => 0.004 * (x * x + y * y));
            // Both maps share the same bow term, so front minus back is 725 + 0.01·x with no bow
            // in it: 724.5 at x = -50 and 725.5 at x = 50.
            DoublePixelsMapEx back = Map((x, y) => 0.004 * (x * x + y * y) - 725 - 0.01 * x);

            // The same folder under the system temp path is used on every run, and CreateDirectory
            // does nothing if it already exists.
            string folder = Path.Combine(Path.GetTempPath(), "MELTETIX.Example");
            Directory.CreateDirectory(folder);
            FileHelper.SaveWfmFile_DPX(front, Path.Combine(folder, "front.wfm"));
            FileHelper.SaveWfmFile_DPX(back, Path.Combine(folder, "back.wfm"));
            // Reading the files back replaces the in-memory maps, so the calculations see only
            // what the .wfm writer and reader kept, not the arrays Map built.
            front = new IntFileReader().WfmFileReader(Path.Combine(folder, "front.wfm"));
            back = new IntFileReader().WfmFileReader(Path.Combine(folder, "back.wfm"));

            R_MetrologyRecipe recipe = Recipe();
            // Because each call takes the cache by ref, any of them may fill it or replace it with
            // another instance before the next call sees it.
            WholeWaferMetricsEx cache = new WholeWaferMetricsEx();
            FlatnessResult flatness = AnalyzeCore.Instance.GetFlatnessResult(front, back, recipe, 53, false, false, null, false, null, null, null, ref cache);
            ShapeResult shape = AnalyzeCore.Instance.GetShapeResult(front, back, recipe, 53, ref cache);
            ThicknessResult thickness = AnalyzeCore.Instance.GetThicknessResult(front, back, recipe, 53, false, null, ref cache);

            Console.WriteLine($"TTV: {flatness.TTV:F3} µm, GFLR: {flatness.GFLR:F3} µm");
            // Only the first entry of each result list is printed. An empty list would throw
            // ArgumentOutOfRangeException here, and a null list or statistics object a
            // NullReferenceException.
            Console.WriteLine($"SBIR max: {flatness.SiteFlatnessResults[0].SBIR.Max:F3} µm over {flatness.SiteFlatnessResults[0].SiteResult.Count} sites");
            Console.WriteLine($"ESBIR max: {flatness.SectorFlatnessResults[0].ESBIR.Max:F3} µm over {flatness.SectorFlatnessResults[0].SectorResult.Count} sectors");
            Console.WriteLine($"Bow BF: {shape.BowBF:F3} µm, Warp BF: {shape.WarpBF:F3} µm, Warp CF: {shape.Warp_CF:F3} µm");
            Console.WriteLine($"Thickness average: {thickness.AverageWaferThickness:F3} µm, min: {thickness.MinimumWaferThickness:F3} µm, max: {thickness.MaximumWaferThickness:F3} µm");
        }

        /// <summary>
        /// The header is fixed: both scales 1000, scaleZ 1, radius 50 and centre (50, 50). Only the
        /// heights come from the lambda, which is called once for each pixel inside the circle.
        /// </summary>
        private static DoublePixelsMapEx Map(Func<double, double, double> height)
        {
            const int n = 101;
            DoublePixelsMapEx map = new DoublePixelsMapEx { sizeX = n, sizeY = n, scaleX = 1000, scaleY = 1000, scaleZ = 1, radius = 50, cowX = 50, cowY = 50, mapData = new double[n * n] };
            for (int i = 0; i < n * n; i++)
            {
                // Pixel i lies at column i % n and row i / n, shifted so (0, 0) is the centre
                // pixel. For example, i = 5150 gives column 100 and row 50, so x = 50, y = 0.
                double x = i % n - 50, y = i / n - 50;
                // Pixels farther than 50 from the centre get double.MaxValue instead of a height,
                // and the lambda is not called for them. For example, i = 0 sits at (-50, -50),
                // 70.7 away. A pixel exactly 50 away, such as i = 5150, still gets a height: 10.
                map.mapData[i] = Math.Sqrt(x * x + y * y) <= 50 ? height(x, y) : double.MaxValue;
            }
            return map;
        }

        /// <summary>
        /// Every value in the tree is a string, even numbers and flags. The site metrics name their
        /// grids, and those grids are declared at the end of the tree.
        /// </summary>
        private static R_MetrologyRecipe Recipe()
        {
            // Bow receives warp.Take(1).ToList(), a new list holding only BestFit. That Parameter
            // object is still the same one in Warp's list, so changing its Value changes it for
            // both metrics.
            List<Parameter> warp = new List<Parameter> { new Parameter { Name = "BestFit", Value = "TRUE" }, new Parameter { Name = "PreFit", Value = "5" }, new Parameter { Name = "Csintervalangle", Value = "30" } };
            return new R_MetrologyRecipe
            {
                metrologyRecipeData = new MetrologyRecipeData
                {
                    CommonSettings = new CommonSettings
                    {
                        WaferParameters = new WaferParameters
                        {
                            Parameter = new List<Parameter> { new Parameter { Name = "PixelSize", Value = "100" }, new Parameter { Name = "EdgeExclusion", Value = "2" }, new Parameter { Name = "WaferType", Value = "Front" } }
                        }
                    },
                    MetrologyTests = new MetrologyTests
                    {
                        MetrologyTest = new List<MetrologyTest>
                        {
                            new MetrologyTest
                            {
                                // The GridName values of the site metrics below equal the Name of
                                // the grids declared at the end ("Grid10", "Polar8").
                                Type = "Flatness",
                                GlobalMetrics = new List<GlobalMetric> { new GlobalMetric { Name = "TTV(GBIR)", Value = "TRUE" } },
                                SiteMetrics = new List<SiteMetrics>
                                {
                                    new SiteMetrics { Type = "CartesianSite", GridName = "Grid10", SiteMetric = new List<SiteMetric> { new SiteMetric { Name = "SBIR" } } },
                                    new SiteMetrics { Type = "PolarSite", GridName = "Polar8", SiteMetric = new List<SiteMetric> { new SiteMetric { Name = "ZDD", Unit = "45" } } }
                                }
                            },
                            new MetrologyTest
                            {
                                Type = "Shape",
                                GlobalMetrics = new List<GlobalMetric>
                                {
                                    new GlobalMetric { Name = "Bow", Value = "TRUE", Parameter = warp.Take(1).ToList() },
                                    new GlobalMetric { Name = "Warp", Value = "TRUE", Parameter = warp }
                                },
                                SiteMetrics = new List<SiteMetrics>()
                            },
                            new MetrologyTest
                            {
                                Type = "Thickness",
                                GlobalMetrics = new[] { "AverageWaferThickness", "MinimumWaferThickness", "MaximumWaferThickness", "CenterWaferThickness" }.Select(name => new GlobalMetric { Name = name, Value = "True" }).ToList(),
                                SiteMetrics = new List<SiteMetrics>()
                            }
                        }
                    },
                    CartesianGrids = new CartesianGrids { CartesianGrid = new List<CartesianGrid> { new CartesianGrid { Name = "Grid10", Width = 10, Height = 10 } } },
                    PolarGrids = new PolarGrids { PolarGrid = new List<PolarGrid> { new PolarGrid { Name = "Polar8", SiteCount = 8, RadialSize = 5 } } }
                }
            };
        }
    }
}
