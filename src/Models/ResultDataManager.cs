/*
 * Plain containers for analysis results. Flatness, shape and thickness results cover one wafer.
 * IPD, LSC and NT results are grouped by wafer type, then by Cartesian grid, then by site. None of
 * the classes holds logic: each member is a public auto-property that stays 0, false or null until
 * a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace MELTETIX.WGT.Models.SelfDefineModel.ResultDataManager
{
    /// <summary>
    /// Holds four figures per metric inside SiteFlatnessResult and SectorFlatnessResult; unlike
    /// GlobalStatistic it has no PV.
    /// </summary>
    public class FlatnessStatistics
    {
        public double Mean { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Sigma { get; set; }
    }

    /// <summary>
    /// Holds the same figures as FlatnessStatistics plus PV; the IPD, LSC and NT grid results use
    /// it.
    /// </summary>
    public class GlobalStatistic
    {
        public double Mean { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Sigma { get; set; }
        public double PV { get; set; }
    }

    public class FlatnessResult
    {
        /// <summary>
        /// The example prints TTV and GFLR in µm with three decimals.
        /// </summary>
        public double TTV { get; set; }
        public double GFLR { get; set; }
        public double GFLD { get; set; }
        /// <summary>
        /// Each entry carries its own GridName, site list and four statistics objects; the example
        /// reads SBIR.Max and SiteResult.Count of the first entry.
        /// </summary>
        public List<SiteFlatnessResult> SiteFlatnessResults { get; set; }
        /// <summary>
        /// Like the site list, but each entry holds sectors and six statistics objects; the example
        /// reads ESBIR.Max and SectorResult.Count of the first entry.
        /// </summary>
        public List<SectorFlatnessResult> SectorFlatnessResults { get; set; }
    }

    public class SiteFlatnessResult
    {
        public string GridName { get; set; }
        public List<SiteResult> SiteResult { get; set; }
        public FlatnessStatistics SBIR { get; set; }
        public FlatnessStatistics SFQR { get; set; }
        public FlatnessStatistics SFQD { get; set; }
        public FlatnessStatistics SBID { get; set; }
    }

    public class SiteResult
    {
        public int SiteIndex { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
        public int SFQR_ID { get; set; }
        /// <summary>
        /// SFQR, SFQD, SBIR and SBID are nullable, so a site can hold no value, which is distinct
        /// from 0. SBIR2 and SBID2 are plain doubles and read 0 when unset.
        /// </summary>
        public double? SFQR { get; set; }
        public int SFQD_ID { get; set; }
        public double? SFQD { get; set; }
        public int SBIR_ID { get; set; }
        public double? SBIR { get; set; }
        public double SBIR2 { get; set; }
        public int SBID_ID { get; set; }
        public double? SBID { get; set; }
        public double SBID2 { get; set; }
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool IsValueOutOfRange { get; set; }
    }

    public class SectorFlatnessResult
    {
        public string GridName { get; set; }
        public List<SectorResult> SectorResult { get; set; }
        public FlatnessStatistics ESFQR { get; set; }
        public FlatnessStatistics ESFQD { get; set; }
        public FlatnessStatistics ESBIR { get; set; }
        public FlatnessStatistics ESBID { get; set; }
        public FlatnessStatistics FrontZDD { get; set; }
        public FlatnessStatistics BackZDD { get; set; }
    }

    public class SectorResult
    {
        /// <summary>
        /// ID is unsigned here, while SiteResult identifies a site by an int SiteIndex.
        /// </summary>
        public UInt32 ID { get; set; }
        public double Angle { get; set; }
        public double? ESFQR { get; set; }
        public double? ESFQD { get; set; }
        public double? ESBIR { get; set; }
        public double? ESBID { get; set; }
        public double? FrontZDD { get; set; }
        public double? BackZDD { get; set; }
        public bool IsValueOutOfRange { get; set; }
    }

    public class ShapeResult
    {
        /// <summary>
        /// The example prints BowBF, WarpBF and Warp_CF. Warp_CF has X, Y and XY companions plus
        /// the per-angle list below.
        /// </summary>
        public double coeff { get; set; }
        public double THK { get; set; }
        public double BowBF { get; set; }
        public double Bow3P { get; set; }
        public double WarpBF { get; set; }
        public double Warp3P { get; set; }
        public double Warp_CF { get; set; }
        public double Warp_CF_X { get; set; }
        public double Warp_CF_Y { get; set; }
        public double Warp_CF_XY { get; set; }
        /// <summary>
        /// Cross-section warp per angle: the key is the angle in degrees, the value the warp.
        /// </summary>
        public List<KeyValuePair<double, double>> Warp_CF_CS { get; set; }
    }

    /// <summary>
    /// The four fields bear the same names as the four thickness metrics the example recipe
    /// enables, and each reads 0 if it is never filled.
    /// </summary>
    public class ThicknessResult
    {
        public double AverageWaferThickness { get; set; }
        public double MinimumWaferThickness { get; set; }
        public double MaximumWaferThickness { get; set; }
        public double CenterWaferThickness { get; set; }
    }

    /// <summary>
    /// Results holds one IPDResult per entry, each tagged by a WaferType string. LSCResults and
    /// NTResults follow the same layout: wafer-level figures, then per-grid lists of per-site
    /// figures.
    /// </summary>
    public class IPDResults
    {
        public List<IPDResult> Results { get; set; }
    }

    public class IPDResult
    {
        public string WaferType { get; set; }
        public double XIPD3Sigma { get; set; }
        public double YIPD3Sigma { get; set; }
        public double MagIPD3Sigma { get; set; }
        /// <summary>
        /// In each grid result, every one of the nine site figures (X, Y and Mag, each as 3Sigma,
        /// Mean and PV) has a GlobalStatistic of the same name without the Site prefix.
        /// </summary>
        public List<CartesianGridIPDResult> SiteIPDResults { get; set; }
    }

    public class CartesianGridIPDResult
    {
        public string GridName { get; set; }
        public List<SiteIPDResult> SiteResult { get; set; }
        public GlobalStatistic XIPD3Sigma { get; set; }
        public GlobalStatistic XIPDMean { get; set; }
        public GlobalStatistic XIPDPV { get; set; }
        public GlobalStatistic YIPD3Sigma { get; set; }
        public GlobalStatistic YIPDMean { get; set; }
        public GlobalStatistic YIPDPV { get; set; }
        public GlobalStatistic MagIPD3Sigma { get; set; }
        public GlobalStatistic MagIPDMean { get; set; }
        public GlobalStatistic MagIPDPV { get; set; }
    }

    public class SiteIPDResult
    {
        public UInt32 ID { get; set; }
        public int SiteIndex { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public double SiteXIPD3Sigma { get; set; }
        public double SiteXIPDMean { get; set; }
        public double SiteXIPDPV { get; set; }
        public double SiteYIPD3Sigma { get; set; }
        public double SiteYIPDMean { get; set; }
        public double SiteYIPDPV { get; set; }
        public double SiteMagIPD3Sigma { get; set; }
        public double SiteMagIPDMean { get; set; }
        public double SiteMagIPDPV { get; set; }
    }

    public class LSCResults
    {
        public List<LSCResult> Results { get; set; }
    }

    public class LSCResult
    {
        public string WaferType { get; set; }
        public double XLSCMean { get; set; }
        public double XLSC3Sigma { get; set; }
        public double YLSCMean { get; set; }
        public double YLSC3Sigma { get; set; }
        public double MeanLSCMean { get; set; }
        public double MeanLSC3Sigma { get; set; }
        public double MagLSCMean { get; set; }
        public double MagLSC3Sigma { get; set; }
        public double StressXMean { get; set; }
        public double StressYMean { get; set; }
        public double StressMeanMean { get; set; }
        public double StressMagMean { get; set; }
        /// <summary>
        /// Null unless set. Its twelve Pre_ fields mirror the twelve wafer-level figures above one
        /// for one.
        /// </summary>
        public Pre Pre { get; set; }
        public List<CartesianGridLSCResult> SiteLSCResults { get; set; }
    }

    /// <summary>
    /// The LSC figures measured before warping.
    /// </summary>
    public class Pre
    {
        public double Pre_XLSCMean { get; set; }
        public double Pre_XLSC3Sigma { get; set; }
        public double Pre_YLSCMean { get; set; }
        public double Pre_YLSC3Sigma { get; set; }
        public double Pre_MeanLSCMean { get; set; }
        public double Pre_MeanLSC3Sigma { get; set; }
        public double Pre_MagLSCMean { get; set; }
        public double Pre_MagLSC3Sigma { get; set; }
        public double Pre_StressXMean { get; set; }
        public double Pre_StressYMean { get; set; }
        public double Pre_StressMeanMean { get; set; }
        public double Pre_StressMagMean { get; set; }
    }

    public class CartesianGridLSCResult
    {
        public string GridName { get; set; }
        public List<SiteLSCResult> SiteResult { get; set; }
        public GlobalStatistic XLSCMean { get; set; }
        public GlobalStatistic XLSC3Sigma { get; set; }
        public GlobalStatistic XLSCPV { get; set; }
        public GlobalStatistic YLSCMean { get; set; }
        public GlobalStatistic YLSC3Sigma { get; set; }
        public GlobalStatistic YLSCPV { get; set; }
        public GlobalStatistic MeanLSCMean { get; set; }
        public GlobalStatistic MeanLSC3Sigma { get; set; }
        public GlobalStatistic MeanLSCPV { get; set; }
        public GlobalStatistic MagLSCMean { get; set; }
        public GlobalStatistic MagLSC3Sigma { get; set; }
        public GlobalStatistic MagLSCPV { get; set; }
    }

    public class SiteLSCResult
    {
        public UInt32 ID { get; set; }
        public int SiteIndex { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public double SiteXLSCMean { get; set; }
        public double SiteXLSC3Sigma { get; set; }
        public double SiteXLSCPV { get; set; }
        public double SiteYLSCMean { get; set; }
        public double SiteYLSC3Sigma { get; set; }
        public double SiteYLSCPV { get; set; }
        public double SiteMeanLSCMean { get; set; }
        public double SiteMeanLSC3Sigma { get; set; }
        public double SiteMeanLSCPV { get; set; }
        public double SiteMagLSCMean { get; set; }
        public double SiteMagLSC3Sigma { get; set; }
        public double SiteMagLSCPV { get; set; }
    }

    public class NTResults
    {
        public List<NTResult> Results { get; set; }
    }

    public class NTResult
    {
        public string WaferType { get; set; }
        public double THA { get; set; }
        public double THA2 { get; set; }
        public List<CartesianGridNTResult> SiteNTResults { get; set; }
    }

    public class CartesianGridNTResult
    {
        public string GridName { get; set; }
        public List<SiteNTResult> SiteResult { get; set; }
        /// <summary>
        /// Only the five plain site figures (Mean, Min, Max, Sigma, PV) have a grid-level statistic
        /// here.
        /// </summary>
        public GlobalStatistic Mean { get; set; }
        public GlobalStatistic Min { get; set; }
        public GlobalStatistic Max { get; set; }
        public GlobalStatistic Sigma { get; set; }
        public GlobalStatistic PV { get; set; }
    }

    public class SiteNTResult
    {
        public UInt32 ID { get; set; }
        public int SiteIndex { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public double SiteMin { get; set; }
        public double SiteMax { get; set; }
        public double SiteMean { get; set; }
        public double SitePV { get; set; }
        public double SiteSigma { get; set; }
        /// <summary>
        /// The five figures ending in 2 have no GlobalStatistic in CartesianGridNTResult.
        /// </summary>
        public double SiteMin2 { get; set; }
        public double SiteMax2 { get; set; }
        public double SiteMean2 { get; set; }
        public double SitePV2 { get; set; }
        public double SiteSigma2 { get; set; }
    }
}
