using System;
using System.Collections.Generic;
using System.Linq;
using CLR_MELTETIXProc;
using MELTETIX.WGT.Models.DBModel.RecipeDB;
using MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel;
using Xunit;

// AnalyzeCore's settings are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELTETIX.CalculateCore.Tests
{
    /// <summary>
    /// Synthetic wafers and recipes: a 100 mm wafer (radius 50 mm) at 1 mm pitch, edge exclusion
    /// 2 mm, a 10 mm Cartesian grid and an 8-sector polar grid.
    /// </summary>
    internal static class Wafer
    {
        public const double Radius = 50;
        public const double EdgeExclusion = 2;

        /// <summary>
        /// A height map (µm) of height(x, y) with x and y in mm from the centre; invalid outside
        /// the wafer.
        /// </summary>
        public static DoublePixelsMapEx Map(Func<double, double, double> height, double pitch = 1000)
        {
            int n = (int)(2 * Radius * 1000 / pitch) + 1;
            double c = (n - 1) / 2.0;
            DoublePixelsMapEx map = new DoublePixelsMapEx { sizeX = (ulong)n, sizeY = (ulong)n, scaleX = pitch, scaleY = pitch, scaleZ = 1, radius = Radius, cowX = c, cowY = c, mapData = new double[n * n] };
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    double x = (col - c) * pitch / 1000, y = (row - c) * pitch / 1000;
                    map.mapData[row * n + col] = Math.Sqrt(x * x + y * y) <= Radius ? height(x, y) : double.MaxValue;
                }
            }
            return map;
        }

        /// <summary>
        /// The height of map at (x, y) mm.
        /// </summary>
        public static double At(DoublePixelsMapEx map, double x, double y)
        {
            int col = (int)Math.Round(map.cowX + x * 1000 / map.scaleX), row = (int)Math.Round(map.cowY + y * 1000 / map.scaleY);
            return map.mapData[row * (int)map.sizeX + col];
        }

        public static IEnumerable<double> Valid(DoublePixelsMapEx map)
        {
            return map.mapData.Where(v => v != double.MaxValue);
        }

        public static R_MetrologyRecipe Recipe(params MetrologyTest[] tests)
        {
            return new R_MetrologyRecipe
            {
                metrologyRecipeData = new MetrologyRecipeData
                {
                    CommonSettings = new CommonSettings { WaferParameters = new WaferParameters { Parameter = new List<Parameter> { P("PixelSize", "100"), P("EdgeExclusion", "2"), P("WaferType", "Front") } } },
                    MetrologyTests = new MetrologyTests { MetrologyTest = tests.ToList() },
                    CartesianGrids = new CartesianGrids { CartesianGrid = new List<CartesianGrid> { new CartesianGrid { Name = "Grid10", Width = 10, Height = 10 } } },
                    PolarGrids = new PolarGrids { PolarGrid = new List<PolarGrid> { new PolarGrid { Name = "Polar8", SiteCount = 8, RadialSize = 5 } } }
                }
            };
        }

        public static MetrologyTest Test(string type, GlobalMetric[] metrics, params SiteMetrics[] sites)
        {
            return new MetrologyTest { Type = type, GlobalMetrics = metrics.ToList(), SiteMetrics = sites.ToList() };
        }

        public static GlobalMetric Metric(string name, string value, string kxaddb = null, params Parameter[] parameters)
        {
            return new GlobalMetric { Name = name, Value = value, KXaddB = kxaddb, Parameter = parameters.ToList() };
        }

        public static SiteMetrics Sites(string type, string grid, params string[] names)
        {
            return new SiteMetrics { Type = type, GridName = grid, SiteMetric = names.Select(n => new SiteMetric { Name = n.Split(':')[0], Unit = n.Contains(':') ? n.Split(':')[1] : "" }).ToList() };
        }

        public static Parameter P(string name, string value)
        {
            return new Parameter { Name = name, Value = value };
        }

        /// <summary>
        /// The wafer thickness (µm) that AnalyzeCore derives from a weight with its density and
        /// radius.
        /// </summary>
        public static double Thickness(double weight)
        {
            return weight / (Math.PI * AnalyzeCore.Wafer_Radius * AnalyzeCore.Wafer_Radius * AnalyzeCore.Wafer_Density) * 10000;
        }
    }
}
