/*
 * Mirrors a metrology recipe as a tree of plain settable classes: wafer-wide parameters, a list of
 * tests with global and site metrics, and named Cartesian and polar grids. A site metric refers to
 * its grid by name only; nothing in these classes links the two or checks that the name exists.
 */
using System.Collections.Generic;

namespace MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel
{
    public class MetrologyRecipeData
    {
        public CommonSettings CommonSettings { get; set; }
        public MetrologyTests MetrologyTests { get; set; }
        public CartesianGrids CartesianGrids { get; set; }
        public PolarGrids PolarGrids { get; set; }
    }

    public class CommonSettings
    {
        public WaferParameters WaferParameters { get; set; }
    }

    public class WaferParameters
    {
        /// <summary>
        /// Null until set, like every list in these classes.
        /// </summary>
        public List<Parameter> Parameter { get; set; }
    }

    public class Parameter
    {
        public string Name { get; set; }
        /// <summary>
        /// Always a string, even for numbers and flags; the example writes "100", "TRUE" and also
        /// "True".
        /// </summary>
        public string Value { get; set; }
    }

    public class MetrologyTests
    {
        public List<MetrologyTest> MetrologyTest { get; set; }
    }

    public class MetrologyTest
    {
        /// <summary>
        /// The example uses "Flatness", "Shape" and "Thickness".
        /// </summary>
        public string Type { get; set; }
        public List<GlobalMetric> GlobalMetrics { get; set; }
        public List<SiteMetrics> SiteMetrics { get; set; }
    }

    public class GlobalMetric
    {
        public string Name { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The linear correction "k,b" applied as k * result + b.
        /// </summary>
        public string KXaddB { get; set; }
        /// <summary>
        /// Options for one metric; the example gives Warp BestFit, PreFit and Csintervalangle, and
        /// Bow only BestFit.
        /// </summary>
        public List<Parameter> Parameter { get; set; }
    }

    public class SiteMetrics
    {
        /// <summary>
        /// The example uses "CartesianSite" and "PolarSite".
        /// </summary>
        public string Type { get; set; }
        public string GridName { get; set; }
        public List<SiteMetric> SiteMetric { get; set; }
    }

    public class SiteMetric
    {
        public string Name { get; set; }
        public string Unit { get; set; }
    }

    public class CartesianGrids
    {
        public List<CartesianGrid> CartesianGrid { get; set; }
    }

    public class CartesianGrid
    {
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class PolarGrids
    {
        public List<PolarGrid> PolarGrid { get; set; }
    }

    public class PolarGrid
    {
        public string Name { get; set; }
        public int SiteCount { get; set; }
        public double RadialSize { get; set; }
    }
}
