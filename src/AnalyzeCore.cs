/*
 * Turns front and back wafer height maps plus a metrology recipe into result objects for flatness,
 * shape, thickness, in-plane displacement, local shape curvature (normal and pre-warp) and
 * nanotopography. Each public Get method reads EdgeExclusion, and usually PixelSize, from the
 * recipe's wafer parameters. It then picks or combines the maps and hands them to
 * CalculateCoreClass.Instance for the numeric work. The returned numbers go through DoFormula, and
 * per-site arrays are summarized with CalMinMaxMeanSigma. Shared state is the static wafer
 * settings loaded from app config on the first Instance access, plus the whole-wafer metrics that
 * GetFlatnessResult writes out and GetShapeResult reads for THK. Each public method logs its
 * timing, and logs and rethrows any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MELTETIX.WGT.Models.DBModel.RecipeDB;
using MELTETIX.WGT.Models.SelfDefineModel;
using MELTETIX.WGT.Models.SelfDefineModel.MetrologyRecipeModel;
using MELTETIX.WGT.Models.SelfDefineModel.ResultDataManager;
using MELTETIX.WGT.Log;

namespace MELTETIX.CalculateCore
{
    /// <summary>
    /// Singleton that holds the analysis entry points. Its constructor is private, so the only
    /// instance comes from Instance. All wafer settings are static, so every caller in the process
    /// sees the same values.
    /// </summary>
    public class AnalyzeCore
    {
        #region 参数

        /// <summary>
        /// Default kept when the Wafer_Density app setting is absent or does not parse. It is
        /// passed unchanged into the flatness, shape, thickness, IPD and stress calculations below.
        /// </summary>
        public static double Wafer_Density { get; set; } = 2.33;

        /// <summary>
        /// Half the wafer size divided by 10: the default size 300 gives 300 / 2 / 10 = 15. The
        /// value is passed as the radius argument to the metric, IPD and stress calls.
        /// </summary>
        public static double Wafer_Radius { get; set; } = 300.0 / 2.0 / 10;

        /// <summary>
        /// When true, GetShapeResult runs ShapeCalibration on the shape map, and the IPD and normal
        /// LSC paths pass the flag on. The pre-warp LSC path passes false regardless of this value.
        /// </summary>
        public static bool ISShapeCalibration { get; set; } = false;

        /// <summary>
        /// These three coefficients always travel together: ShapeCalibration, DoGetWaferIPD and
        /// DoGetLSCMap each receive coeffA, coeffB and coeffC as a set. Each one keeps 2.33 until
        /// its own app setting is read successfully.
        /// </summary>
        public static double coeffA { get; set; } = 2.33;
        public static double coeffB { get; set; } = 2.33;
        public static double coeffC { get; set; } = 2.33;

        #endregion

        #region 单例模式       

        /// <summary>
        /// Backing field for the lazily created singleton. It stays null until the first read of
        /// Instance.
        /// </summary>
        private static AnalyzeCore _AnalyzeCore;
        /// <summary>
        /// Creates the instance on the first read and, in the same step, loads the six static
        /// settings from app config. A value set through one of the public setters before that
        /// first read is replaced by the config value if that key loads. A value set afterwards is
        /// kept, because the config is never read again.
        /// </summary>
        public static AnalyzeCore Instance
        {
            get
            {
                // Once the field is set, this branch is skipped, so the settings below are loaded
                // only on the first access.
                if (_AnalyzeCore == null)
                {
                    _AnalyzeCore = new AnalyzeCore();

                    // Each setting has its own try block, so one absent or malformed key only logs
                    // an error and does not stop the remaining settings from loading.
                    try
                    {
                        // AppSettings yields null for an absent key, so double.Parse throws and
                        // the catch logs the error while the default stays in place. A value that
                        // is not a number under the current culture also ends in the catch.
                        Wafer_Density = double.Parse(System.Configuration.ConfigurationManager.AppSettings["Wafer_Density"]);
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失Wafer_Density节点，请配置");
                    }

                    try
                    {
                        // A configured size goes through the same halving and division by 10 as
                        // the default, so a WaferSize of 200 becomes 200 / 2 / 10 = 10.
                        Wafer_Radius = double.Parse(System.Configuration.ConfigurationManager.AppSettings["WaferSize"]) / 2.0 / 10;
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失WaferSize节点，请配置");
                    }

                    try
                    {
                        // bool.Parse accepts only true or false, in any letter case and with
                        // surrounding whitespace. Anything else, such as 1 or yes, throws, and the
                        // setting keeps false.
                        ISShapeCalibration = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["ISShapeCalibration"]);
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失ISShapeCalibration节点，请配置");
                    }

                    try
                    {
                        // coeffA, coeffB and coeffC are read independently. A config that lists
                        // only some of them mixes configured values with the 2.33 default for the
                        // rest.
                        coeffA = double.Parse(System.Configuration.ConfigurationManager.AppSettings["coeffA"]);
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失coeffA节点，请配置");
                    }

                    try
                    {
                        coeffB = double.Parse(System.Configuration.ConfigurationManager.AppSettings["coeffB"]);
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失coeffB节点，请配置");
                    }

                    try
                    {
                        coeffC = double.Parse(System.Configuration.ConfigurationManager.AppSettings["coeffC"]);
                    }
                    catch
                    {
                        LogService.Instance.AddLog(eLogType.Error, "appconfig缺失coeffC节点，请配置");
                    }
                }
                return _AnalyzeCore;
            }
        }

        /// <summary>
        /// Private, so callers must go through Instance, which is where the config values are
        /// loaded.
        /// </summary>
        private AnalyzeCore()
        {
        }
        #endregion

        /// <summary>
        /// 获得平坦度的结果数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>
        /// <param name="isw">是否平滑</param>
        /// <param name="isdistorsion">是否是变形</param>
        /// <param name="cavitymap">腔体图</param>
        /// <param name="istfopt">是否TOTF计算</param>
        /// <param name="fronttfmap">总厚度图</param>
        /// <param name="backtfmap">总厚度图</param>
        /// <returns></returns>
        public FlatnessResult GetFlatnessResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight, bool isw, bool isdistorsion, CLR_MELTETIXProc.DoublePixelsMapEx cavitymap, bool istfopt, CLR_MELTETIXProc.DoublePixelsMapEx fronttfmap, CLR_MELTETIXProc.DoublePixelsMapEx backtfmap, string flatnessmapfilename, ref CLR_MELTETIXProc.WholeWaferMetricsEx CacheWholeWaferMetrics)
        {
            // Builds the flatness result in three stages. First it chooses or combines a flatness
            // map. Next it computes whole-wafer metrics (TTV, GFLR, GFLD) and hands them back
            // through CacheWholeWaferMetrics. Last, it computes site and sector values for each
            // CartesianSite and PolarSite grid the Flatness test lists. The stopwatch restarts
            // after the map stage, so the first log line times map building and the last one times
            // the metric stages. Without a Flatness test the result keeps empty fields.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            FlatnessResult result = new FlatnessResult();
            try
            {
                // First throws InvalidOperationException when the recipe has no PixelSize
                // parameter, and double.Parse throws on non-numeric text. Either one ends in the
                // catch at the bottom, is logged and rethrown. Both checks run before the test
                // lookup, so they apply even when the recipe has no Flatness test.
                double _PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                double EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);
                // Only the first metrology test whose Type is Flatness is used; any further ones
                // are ignored.
                MetrologyTest flatnessmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "Flatness");
                if (flatnessmt != null)
                {
                    //获得FlatnessMap
                    CLR_MELTETIXProc.DoublePixelsMapEx flatnessMap = null;

                    // A single map is used as given. Every other combination, both maps present or
                    // both null alike, goes to GetFlatnessMap together with the edge exclusion,
                    // the isw flag and the cavity map.
                    if (frontheightmap != null && backheightmap == null)
                    {
                        flatnessMap = frontheightmap;
                        LogService.Instance.AddLog(eLogType.Debug, "flatnessMap = heightmapfrontDoublePixel;");
                    }
                    else if (frontheightmap == null && backheightmap != null)
                    {
                        flatnessMap = backheightmap;
                        LogService.Instance.AddLog(eLogType.Debug, "flatnessMap = heightmapbackDoublePixel;");
                    }
                    else
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into GetFlatnessMap");
                        flatnessMap = CalculateCoreClass.Instance.GetFlatnessMap(
                           frontheightmap,
                           backheightmap,
                           EdgeExclusion,
                           isw,
                           cavitymap
                          );
                    }

                    // The file is written from flatnessMap before normalization, rotation and
                    // scaling. The saved map is therefore exactly what the single-side choice or
                    // GetFlatnessMap produced.
                    if (isw)
                    {
                        FileHelper.SaveWfmFile_DPX(flatnessMap, flatnessmapfilename);
                    }

                    // The whole-wafer metrics and the first-pass site metrics are read from this
                    // normalized, rotated and PixelSize-scaled copy. flatnessMap itself is kept
                    // unchanged for the tilt-corrected second site pass below.
                    var flatnessheightMap = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(flatnessMap, _PixelSize);

                    sw.Stop();
                    MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetFlatnessheightMap time: {0}  ms", sw.ElapsedMilliseconds));
                    sw.Restart();

                    result.SiteFlatnessResults = new List<SiteFlatnessResult>();
                    result.SectorFlatnessResults = new List<SectorFlatnessResult>();

                    // A fresh metrics value is filled here and only then assigned to the ref
                    // parameter. Whatever the caller passed in is therefore replaced, not merged.
                    CLR_MELTETIXProc.WholeWaferMetricsEx CacheWholeWaferMetricsData = new CLR_MELTETIXProc.WholeWaferMetricsEx();


                    // Metrics come from the scaled map, using the static density and radius and
                    // the measured weight supplied by the caller.
                    CalculateCoreClass.Instance.DoGetFlatnessmetrics(flatnessheightMap, EdgeExclusion, ref CacheWholeWaferMetricsData, Wafer_Density, Wafer_Weight, Wafer_Radius);

                    // The correction of the TTV(GBIR) metric is applied to TTV, GFLR and GFLD
                    // alike. If the recipe has no such metric, DoFormula receives null and returns
                    // the raw value.
                    var globalMetric = flatnessmt.GlobalMetrics.FirstOrDefault(x => x.Name == "TTV(GBIR)");

                    // GetShapeResult reads AvgThk from the value passed to it. When a caller hands
                    // it the same variable after this call, THK there comes from this flatness
                    // map.
                    CacheWholeWaferMetrics = CacheWholeWaferMetricsData;
                    result.TTV = DoFormula(globalMetric, CacheWholeWaferMetricsData.TTV);
                    result.GFLR = DoFormula(globalMetric, CacheWholeWaferMetricsData.TirBf);
                    result.GFLD = DoFormula(globalMetric, CacheWholeWaferMetricsData.FpdBf);

                    #region Site

                    // Each CartesianSite entry names a grid in the recipe's CartesianGrids. First
                    // throws when the name is not there, which aborts the whole flatness result.
                    var collectionscgrid = flatnessmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                    foreach (var cartisangrid in collectionscgrid)
                    {
                        var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                        // Width and height are cast to int, which truncates toward zero: a 26.5 by
                        // 33.0 grid is laid out as 26 by 33.
                        int SizeXmm = (int)cartgrid.Width;
                        int SizeYmm = (int)cartgrid.Height;

                        // xOffset starts at 0 for each grid and is passed by reference through all
                        // six GetSiteMetrics calls. Whatever one call writes into it is the value
                        // the next call receives.
                        int xOffset = 0;

                        // The last integer argument selects which metric the call computes, and
                        // each result lands in the array of the matching name. The four arrays are
                        // read by the same index below, so they must list sites in the same order
                        // and be at least as long as SBIR.
                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SBIR = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap, SizeXmm, SizeYmm, EdgeExclusion, 1, ref xOffset);
                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SFQR = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap, SizeXmm, SizeYmm, EdgeExclusion, 2, ref xOffset);
                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SFQD = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap, SizeXmm, SizeYmm, EdgeExclusion, 3, ref xOffset);
                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SBID = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap, SizeXmm, SizeYmm, EdgeExclusion, 4, ref xOffset);

                        // The second pass starts again from flatnessMap, removes tilt and offset,
                        // and then scales the map exactly like the first pass. Only the SBIR and
                        // SBID values come from it, stored as SBIR2 and SBID2.
                        CLR_MELTETIXProc.DoublePixelsMapEx tmap = CalculateCoreClass.Instance.TiltAndOffset(flatnessMap);

                        CLR_MELTETIXProc.DoublePixelsMapEx flatnessheightMap1 = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(tmap, _PixelSize);

                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SBIR2 = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap1, SizeXmm, SizeYmm, EdgeExclusion, 1, ref xOffset);
                        CLR_MELTETIXProc.WaferSiteInfoExEx[] SBID2 = CalculateCoreClass.Instance.GetSiteMetrics(flatnessheightMap1, SizeXmm, SizeYmm, EdgeExclusion, 4, ref xOffset);

                        SiteFlatnessResult siteFlatnessResult = new SiteFlatnessResult()
                        {
                            GridName = cartisangrid.GridName,
                            SiteResult = new List<SiteResult>()
                        };

                        // SBIR decides the site count and supplies row and column. The other
                        // arrays contribute their value and SiteID at the same index. SiteIndex
                        // counts from one, so the first site gets 1.
                        for (int i = 0; i < SBIR.Length; i++)
                        {
                            siteFlatnessResult.SiteResult.Add(new SiteResult()
                            {
                                SiteIndex = i + 1,
                                Column = SBIR[i].colNo,
                                Row = SBIR[i].rowNo,

                                SFQR_ID = SFQR[i].SiteID,
                                SFQR = SFQR[i].SFQR,
                                SFQD_ID = SFQD[i].SiteID,
                                SFQD = SFQD[i].SFQD,
                                SBIR_ID = SBIR[i].SiteID,
                                SBIR = SBIR[i].SBIR,
                                SBIR2 = SBIR2[i].SBIR,
                                SBID_ID = SBID[i].SiteID,
                                SBID = SBID[i].SBID,
                                SBID2 = SBID2[i].SBID,

                                IsValueOutOfRange = false
                            });
                        }

                        // The four statistics cover every site of this grid and use the n - 1
                        // sigma from CalMinMaxMeanSigma. A grid with no sites makes Min throw,
                        // which aborts the flatness result.
                        double min = 0, max = 0, mean = 0, sigma = 0;
                        CalMinMaxMeanSigma(siteFlatnessResult.SiteResult.Select(x => (double)x.SBIR.Value).ToList(), out min, out max, out mean, out sigma);
                        siteFlatnessResult.SBIR = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(siteFlatnessResult.SiteResult.Select(x => (double)x.SFQR.Value).ToList(), out min, out max, out mean, out sigma);
                        siteFlatnessResult.SFQR = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(siteFlatnessResult.SiteResult.Select(x => (double)x.SFQD.Value).ToList(), out min, out max, out mean, out sigma);
                        siteFlatnessResult.SFQD = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(siteFlatnessResult.SiteResult.Select(x => (double)x.SBID.Value).ToList(), out min, out max, out mean, out sigma);
                        siteFlatnessResult.SBID = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        result.SiteFlatnessResults.Add(siteFlatnessResult);
                    }
                    #endregion

                    #region Sector

                    // The rotated front and back maps are built once, before the grid loop, and
                    // reused for every polar grid. Both use RotateNegative90AndScale with a fixed
                    // scale of 200.0, not the normalizing variant with the recipe PixelSize used
                    // for flatnessheightMap.
                    var collectionspgrid = flatnessmt.SiteMetrics.Where(x => x.Type == "PolarSite");
                    CLR_MELTETIXProc.DoublePixelsMapEx NormFrontheightmap = CalculateCoreClass.Instance.RotateNegative90AndScale(frontheightmap, 200.0);
                    CLR_MELTETIXProc.DoublePixelsMapEx NormBackheightmap = CalculateCoreClass.Instance.RotateNegative90AndScale(backheightmap, 200.0);

                    foreach (var polorgrid in collectionspgrid)
                    {
                        // The polar grid definition supplies the radial size and the sector count.
                        // A grid name not found in PolarGrids makes First throw.
                        var polorgrid_ = metrologyrecipe.metrologyRecipeData.PolarGrids.PolarGrid.First(x => x.Name == polorgrid.GridName);

                        // The limit is parsed from the Unit text of the ZDD site metric. If there
                        // is no ZDD metric, reading Unit off null throws, and non-numeric Unit
                        // text fails to parse. Both are swallowed, and 147.2 stays.
                        double zddLimit = 147.2;
                        try { zddLimit = double.Parse(polorgrid.SiteMetric.FirstOrDefault(x => x.Name == "ZDD").Unit); }
                        catch { }

                        int tempSiteCount = polorgrid_.SiteCount;

                        // Edge sectors are computed three times: on the combined flatness map for
                        // the ES* values, and on the rotated front and back maps for the ZDD values.
                        CLR_MELTETIXProc.WaferEdgeSiteInfoExEx[] edgeSites = CalculateCoreClass.Instance.DoGetEdgeSiteMetrics(flatnessheightMap, polorgrid_.RadialSize, tempSiteCount, EdgeExclusion, zddLimit);
                        CLR_MELTETIXProc.WaferEdgeSiteInfoExEx[] frontEdgeSites = CalculateCoreClass.Instance.DoGetEdgeSiteMetrics(NormFrontheightmap, polorgrid_.RadialSize, tempSiteCount, EdgeExclusion, zddLimit);
                        CLR_MELTETIXProc.WaferEdgeSiteInfoExEx[] backEdgeSites = CalculateCoreClass.Instance.DoGetEdgeSiteMetrics(NormBackheightmap, polorgrid_.RadialSize, tempSiteCount, EdgeExclusion, zddLimit);

                        SectorFlatnessResult sectorFlatnessResult = new SectorFlatnessResult()
                        {
                            GridName = polorgrid.GridName,
                            SectorResult = new List<SectorResult>()
                        };

                        // Sector angles step evenly around the wafer. With 72 sites subAngle is 5,
                        // so the sector at index 3 gets angle 15 and ID 4. A SiteCount of 0 makes
                        // subAngle positive infinity.
                        double subAngle = (360.0 / polorgrid_.SiteCount);

                        // The sector count comes from edgeSites. The front and back arrays, when
                        // present, must be at least that long.
                        for (int i = 0; i < edgeSites.Length; i++)
                        {
                            // A side whose edge-site array is null keeps 0 for its ZDD value.
                            // Those zeros still enter the statistics below.
                            double backZDD = 0, frontZDD = 0;

                            if (frontEdgeSites != null)
                            {
                                frontZDD = frontEdgeSites[i].ZDD_3;
                            }

                            if (backEdgeSites != null)
                            {
                                // The back value is negated before it is stored, so BackZDD
                                // carries the opposite sign to what DoGetEdgeSiteMetrics returned
                                // for the back map. A warning is logged once per sector whenever
                                // back edge sites exist.
                                backZDD = backEdgeSites[i].ZDD_3 * -1.0;
                                LogService.Instance.AddLog(eLogType.Warning, "ZDD_3 * -1.0");
                            }

                            sectorFlatnessResult.SectorResult.Add(new SectorResult()
                            {
                                ID = (UInt32)i + 1,
                                Angle = subAngle * i,
                                ESFQR = edgeSites[i].ESFQR,
                                ESFQD = edgeSites[i].ESFQD,
                                ESBIR = edgeSites[i].ESBIR,
                                ESBID = edgeSites[i].ESBID,
                                FrontZDD = frontZDD,
                                BackZDD = backZDD,
                                IsValueOutOfRange = false
                            });

                        }

                        // Six statistics per polar grid: the four edge-site series and the two ZDD
                        // series. The ZDD series include the zero entries of a side that has no
                        // edge sites.
                        double min = 0, max = 0, mean = 0, sigma = 0;
                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.ESFQR.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.ESFQR = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.ESFQD.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.ESFQD = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.ESBIR.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.ESBIR = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };
                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.ESBID.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.ESBID = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };

                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.FrontZDD.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.FrontZDD = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };

                        CalMinMaxMeanSigma(sectorFlatnessResult.SectorResult.Select(x => (double)x.BackZDD.Value).ToList(), out min, out max, out mean, out sigma);
                        sectorFlatnessResult.BackZDD = new FlatnessStatistics()
                        {
                            Mean = mean,
                            Min = min,
                            Max = max,
                            Sigma = sigma
                        };

                        result.SectorFlatnessResults.Add(sectorFlatnessResult);
                    }

                    #endregion

                }
                // Reached whether or not a Flatness test was found. Without one, this time covers
                // the whole call, because the earlier restart never ran.
                sw.Stop();
                LogService.Instance.AddLog(eLogType.Debug, string.Format("GetFlatnessResult time: {0} ms", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // The exception is logged with its details and rethrown, so the caller gets the
                // failure and no partial result.
                LogService.Instance.AddLog(eLogType.Error, "GetFlatnessResult error:", ex);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// 获得形状的结果数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>       
        /// <returns></returns>
        public ShapeResult GetShapeResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight, ref CLR_MELTETIXProc.WholeWaferMetricsEx CacheWholeWaferMetrics)
        {
            // Computes bow and warp from a shape map. Unlike the flatness path, it normalizes both
            // input maps first. It then builds the shape map, optionally calibrates it, and
            // rotates and scales it. Only the bow and warp variants that the Shape test switches
            // on with TRUE values are read. Metrics left off keep whatever a new ShapeResult
            // holds.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            ShapeResult result = new ShapeResult();
            try
            {
                // Everything below, including parsing EdgeExclusion and PixelSize, is skipped when
                // the recipe has no Shape test. In that case the method returns an empty result
                // without parsing either parameter.
                MetrologyTest shapemt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "Shape");
                if (shapemt != null)
                {
                    double EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);
                    double _PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                    CLR_MELTETIXProc.DoublePixelsMapEx shapeMap = null;

                    // The normalized maps replace the parameters, so the null checks below test
                    // what DoNormalization returned, not the original arguments.
                    frontheightmap = CalculateCoreClass.Instance.DoNormalization(frontheightmap);
                    backheightmap = CalculateCoreClass.Instance.DoNormalization(backheightmap);

                    // Same selection as the flatness path, except that the combined case calls
                    // GetShapeMap, which takes only the two maps and the edge exclusion.
                    if (frontheightmap != null && backheightmap == null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "shapeMap = heightmapfrontDoublePixel;");
                        shapeMap = frontheightmap;
                    }
                    else if (frontheightmap == null && backheightmap != null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "shapeMap = heightmapbackDoublePixel;");
                        shapeMap = backheightmap;
                    }
                    else
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into GetShapeMap");
                        shapeMap = CalculateCoreClass.Instance.GetShapeMap(
                           frontheightmap,
                           backheightmap,
                           EdgeExclusion
                          );
                    }
                    
                    sw.Stop();
                    MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetShapeheightMap time: {0}  ms", sw.ElapsedMilliseconds));
                    sw.Restart();

                    // coeff stays 0.0 unless calibration runs and writes it through ref. It is
                    // copied to result.coeff in both cases.
                    double coeff = 0.0;

                    if (ISShapeCalibration)
                    {
                        shapeMap = CalculateCoreClass.Instance.ShapeCalibration(shapeMap, EdgeExclusion, coeffA, coeffB, coeffC, ref coeff);
                    }

                    // ShapeCalibration, when it runs, receives the map before this rotation and
                    // PixelSize scaling.
                    shapeMap = CalculateCoreClass.Instance.RotateNegative90AndScale(shapeMap, _PixelSize);

                    result.coeff = coeff;

                    // THK is the AvgThk of the metrics the caller passed in, times 1000; this
                    // method never fills that value itself. A caller that first ran
                    // GetFlatnessResult with the same variable therefore gets the flatness map's
                    // average thickness here. Unlike the other shape values, THK gets no DoFormula
                    // correction.
                    result.THK = CacheWholeWaferMetrics.AvgThk * 1000;

                    CLR_MELTETIXProc.WholeWaferMetricsEx CacheWholeWaferMetricsData = new CLR_MELTETIXProc.WholeWaferMetricsEx();

                    // Shape metrics are written into a local value, and the ref parameter is not
                    // updated with them.
                    CalculateCoreClass.Instance.DoGetShapeMetrics(shapeMap, EdgeExclusion, ref CacheWholeWaferMetricsData, Wafer_Density, Wafer_Weight, Wafer_Radius);

                    if (shapemt != null)
                    {
                        var globalMetricBow = shapemt.GlobalMetrics.FirstOrDefault(x => x.Name == "Bow");

                        // Equals is called on the metric's Value, so a null Value throws and fails
                        // the whole shape result. TRUE in any letter case enables the bow block.
                        if (globalMetricBow != null && globalMetricBow.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                        {
                            var parameter = globalMetricBow.Parameter.FirstOrDefault(x => x.Name == "BestFit");

                            if (parameter != null && parameter.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                // BowBF is multiplied by 1000 before the correction, while Bow3P
                                // below is taken unscaled. The same k and b from the Bow metric
                                // apply to both.
                                result.BowBF = CacheWholeWaferMetricsData.BowBf * 1000;
                                result.BowBF = DoFormula(globalMetricBow, result.BowBF);
                            }

                            parameter = globalMetricBow.Parameter.FirstOrDefault(x => x.Name == "3-Point");

                            if (parameter != null && parameter.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Bow3P = CacheWholeWaferMetricsData.Bow3P;
                                result.Bow3P = DoFormula(globalMetricBow, result.Bow3P);
                            }
                        }

                        // Warp follows the bow pattern for BestFit and 3-Point, and again only the
                        // best-fit value is multiplied by 1000.
                        var globalMetricWarp = shapemt.GlobalMetrics.FirstOrDefault(x => x.Name == "Warp");

                        if (globalMetricWarp != null && globalMetricWarp.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                        {
                            var parameter = globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "BestFit");

                            if (parameter != null && parameter.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                result.WarpBF = CacheWholeWaferMetricsData.WarpBf * 1000;
                                result.WarpBF = DoFormula(globalMetricWarp, result.WarpBF);
                            }

                            parameter = globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "3-Point");

                            if (parameter != null && parameter.Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Warp3P = CacheWholeWaferMetricsData.Warp3P;
                                result.Warp3P = DoFormula(globalMetricWarp, result.Warp3P);
                            }

                            // PreFit and Csintervalangle default to 5.0 and 10.0 when the
                            // parameter is absent. When the parameter is present, its Value must
                            // parse as a number, or the shape result fails.
                            parameter = globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "PreFit");

                            double PreFit = 5.0;

                            if (parameter != null)
                            {
                                PreFit = double.Parse(globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "PreFit").Value);
                            }

                            parameter = globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "Csintervalangle");

                            double CSIntervalAngle = 10.0;

                            if (parameter != null)
                            {
                                CSIntervalAngle = double.Parse(globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "Csintervalangle").Value);
                            }

                            // DoGetWarpCfTheta writes Warp_CF, its X, Y and XY parts and the
                            // Warp_CF_CS list directly into result, which is passed by reference.
                            int _CSsNum = CalculateCoreClass.Instance.DoGetWarpCfTheta(shapeMap, EdgeExclusion, PreFit, CSIntervalAngle, ref result);

                            // The correction is applied to each list entry's value, and its key is
                            // kept. This line needs DoGetWarpCfTheta to have left Warp_CF_CS
                            // non-null.
                            result.Warp_CF_CS = result.Warp_CF_CS.Select(x => new KeyValuePair<double, double>(x.Key, DoFormula(globalMetricWarp, x.Value))).ToList();
                            result.Warp_CF = DoFormula(globalMetricWarp, result.Warp_CF);
                            result.Warp_CF_X = DoFormula(globalMetricWarp, result.Warp_CF_X);
                            result.Warp_CF_Y = DoFormula(globalMetricWarp, result.Warp_CF_Y);
                            result.Warp_CF_XY = DoFormula(globalMetricWarp, result.Warp_CF_XY);

                            parameter = globalMetricWarp.Parameter.FirstOrDefault(x => x.Name == "CS");

                            // Only an explicit FALSE clears the list. Without a CS parameter, the
                            // corrected list from above stays in place.
                            if (parameter != null && parameter.Value.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                            {
                                result.Warp_CF_CS = new List<KeyValuePair<double, double>>();
                            }
                        }
                    }
                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetShapeResult time: {0} ms", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetShapeResult error:", ex);
                throw ex;
            }

            return result;
        }

        /// <summary>
        /// 获得厚度的结果数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>
        /// <param name="isw">是否平滑</param>
        /// <param name="cavitymap">腔体图</param>
        /// <returns></returns>
        public ThicknessResult GetThicknessResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight, bool isw, CLR_MELTETIXProc.DoublePixelsMapEx cavitymap, ref CLR_MELTETIXProc.WholeWaferMetricsEx CacheWholeWaferMetrics)
        {
            // Computes average, minimum, maximum and centre thickness from the same map choice as
            // the flatness path: one side alone, or GetFlatnessMap of both with the isw flag and
            // cavity map. The map is normalized, rotated and scaled by PixelSize before
            // DoGetThicknessmetrics runs. Each of the four values is reported only when its
            // metric's Value parses as true.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            ThicknessResult result = new ThicknessResult();
            try
            {
                var PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                var thicknessmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "Thickness");
                if (thicknessmt != null)
                {
                    CLR_MELTETIXProc.WholeWaferMetricsEx cache = new CLR_MELTETIXProc.WholeWaferMetricsEx();
                    var EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);
                    var WaferType = metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.FirstOrDefault(x => x.Name == "WaferType").Value;
                    CLR_MELTETIXProc.DoublePixelsMapEx heightMap = null;
                    // A single map is used as given. Two maps, or two nulls, go through
                    // GetFlatnessMap, the same combination GetFlatnessResult uses.
                    if (frontheightmap != null && backheightmap == null)
                    {
                        heightMap = frontheightmap;
                        LogService.Instance.AddLog(eLogType.Debug, "heightMap = heightmapfrontDoublePixel;");
                    }
                    else if (frontheightmap == null && backheightmap != null)
                    {
                        heightMap = backheightmap;
                        LogService.Instance.AddLog(eLogType.Debug, "heightMap = heightmapbackDoublePixel;");
                    }
                    else
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into GetFlatnessMap");
                        heightMap = CalculateCoreClass.Instance.GetFlatnessMap(
                           frontheightmap,
                           backheightmap,
                           EdgeExclusion,
                           isw,
                           cavitymap);
                    }

                    // The local heightMap is replaced by its normalized, rotated and scaled copy.
                    // Nothing later in this method reads the unrotated map.
                    heightMap = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(heightMap, PixelSize);

                    sw.Stop();
                    MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetThicknessheightMap time: {0}  ms", sw.ElapsedMilliseconds));
                    sw.Restart();

                    CalculateCoreClass.Instance.DoGetThicknessmetrics(heightMap, EdgeExclusion, ref cache, Wafer_Density, Wafer_Weight, Wafer_Radius);


                    // This one correction, taken from the AverageWaferThickness metric, is applied
                    // to all four thickness values.
                    var globalMetricThickness = thicknessmt.GlobalMetrics.FirstOrDefault(x => x.Name == "AverageWaferThickness");
                    // Each switch uses First and bool.Parse, so all four metrics must exist with
                    // true or false as their Value, or the method throws. Values are multiplied by
                    // 1000 before the correction: an AvgThk of 0.775 becomes 775.
                    if (bool.Parse(thicknessmt.GlobalMetrics.First(x => x.Name == "AverageWaferThickness").Value))
                    {
                        result.AverageWaferThickness = cache.AvgThk * 1000;
                        result.AverageWaferThickness = DoFormula(globalMetricThickness, result.AverageWaferThickness);
                    }

                    if (bool.Parse(thicknessmt.GlobalMetrics.First(x => x.Name == "MinimumWaferThickness").Value))
                    {
                        result.MinimumWaferThickness = cache.MinThk * 1000;
                        result.MinimumWaferThickness = DoFormula(globalMetricThickness, result.MinimumWaferThickness);
                    }

                    if (bool.Parse(thicknessmt.GlobalMetrics.First(x => x.Name == "MaximumWaferThickness").Value))
                    {
                        result.MaximumWaferThickness = cache.MaxThk * 1000;
                        result.MaximumWaferThickness = DoFormula(globalMetricThickness, result.MaximumWaferThickness);
                    }

                    if (bool.Parse(thicknessmt.GlobalMetrics.First(x => x.Name == "CenterWaferThickness").Value))
                    {
                        result.CenterWaferThickness = cache.CtrThk * 1000;
                        result.CenterWaferThickness = DoFormula(globalMetricThickness, result.CenterWaferThickness);
                    }                    
                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetThicknessResult time: {0}  ms", sw.ElapsedMilliseconds));

            }
            catch (Exception ex)
            {
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetThicknessResult error:", ex);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// 获得IPD数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>
        /// <returns></returns>
        public IPDResults GetIPDMapResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight)
        {
            // Produces one IPDResult per side that has a map. For each such side it computes three
            // IPD maps, keyed by side name and types 1, 2 and 3. Each map is reduced to a wafer
            // three-sigma, and per-grid site statistics come from GetSiteIpd. All values share the
            // correction of the YIPD3Sigma metric.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            IPDResults results = new IPDResults()
            {
                Results = new List<IPDResult>()
            };
            try
            {
                double PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                double EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);

                MetrologyTest ipdmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "InPlaneDisplacement");

                // Both maps are normalized before the test is looked up, so this work runs even
                // when the recipe has no InPlaneDisplacement test.
                CLR_MELTETIXProc.DoublePixelsMapEx NormFrontheightmap = CalculateCoreClass.Instance.DoNormalization(frontheightmap);
                CLR_MELTETIXProc.DoublePixelsMapEx NormBackheightmap = CalculateCoreClass.Instance.DoNormalization(backheightmap);


                if (ipdmt != null)
                {
                    //不同IPD的结果
                    List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> maptemp = new List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>>();
                    //IPD类型,1,2,3，对应水平，垂直，放射


                    if (NormFrontheightmap != null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetWaferIPD");
                        // The three calls differ only in the type argument; the pixel size, edge
                        // exclusion, calibration flag, coefficients, density, weight and radius
                        // are the same for each.
                        CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(
                            NormFrontheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 1, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        // Entries are keyed by the side string and the type number. The Find calls
                        // below and in GetSiteIpd depend on these exact keys.
                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 1, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(NormFrontheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 2, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 2, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(NormFrontheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 3, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 3, tempDoublePixelsMapEx));

                    }

                    if (NormBackheightmap != null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetWaferIPD");
                        CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(
                            NormBackheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 1, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 1, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(NormBackheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 2, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 2, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetWaferIPD(NormBackheightmap,
                            PixelSize, EdgeExclusion, ISShapeCalibration, 3, coeffA, coeffB, coeffC, Wafer_Density, Wafer_Weight, Wafer_Radius);

                        maptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 3, tempDoublePixelsMapEx));
                    }

                    // Only the first YIPD3Sigma metric is looked up. Its correction is applied to
                    // the X, Y and magnitude three-sigmas and to every site value. Without that
                    // metric, the values pass through unchanged.
                    var globalMetricIPD = ipdmt.GlobalMetrics.FirstOrDefault(x => x.Name == "YIPD3Sigma");

                    double ipd3sigma = 0.0;
                    double ipdmean = 0.0;


                    if (NormFrontheightmap != null)
                    {
                        IPDResult result = new IPDResult()
                        {
                            WaferType = "Front",
                            SiteIPDResults = new List<CartesianGridIPDResult>()
                        };

                        ipd3sigma = 0.0;
                        ipdmean = 0.0;

                        // Find cannot come back empty here: this block runs under the same null
                        // check that added the three Front entries. The mean output is discarded,
                        // and only three-sigma is kept.
                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Front" && x.Item2 == 1).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.XIPD3Sigma = ipd3sigma;
                        result.XIPD3Sigma = DoFormula(globalMetricIPD, result.XIPD3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Front" && x.Item2 == 2).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.YIPD3Sigma = ipd3sigma;
                        result.YIPD3Sigma = DoFormula(globalMetricIPD, result.YIPD3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Front" && x.Item2 == 3).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.MagIPD3Sigma = ipd3sigma;
                        result.MagIPD3Sigma = DoFormula(globalMetricIPD, result.MagIPD3Sigma);

                        // Each CartesianSite entry yields its own CartesianGridIPDResult. The grid
                        // name must exist in CartesianGrids, or First throws.
                        var site_ipd_metrics = ipdmt.SiteMetrics.Where(x => x.Type == "CartesianSite");

                        foreach (var cartisangrid in site_ipd_metrics)
                        {
                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            // Width and height are truncated to whole numbers before being passed
                            // as the site size.
                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            var siteIPD = new CartesianGridIPDResult()
                            {
                                GridName = cartisangrid.GridName,
                                SiteResult = new List<SiteIPDResult>()
                            };

                            // GetSiteIpd appends the site rows and writes the nine grid summaries
                            // into siteIPD.
                            GetSiteIpd(maptemp, "Front", SizeXmm, SizeYmm, EdgeExclusion, cartisangrid, globalMetricIPD, ref siteIPD);

                            result.SiteIPDResults.Add(siteIPD);

                        }

                        results.Results.Add(result);
                    }

                    // The back block mirrors the front block with the Back keys. When both maps
                    // exist, Results holds Front first and Back second.
                    if (NormBackheightmap != null)
                    {
                        IPDResult result = new IPDResult()
                        {
                            WaferType = "Back",
                            SiteIPDResults = new List<CartesianGridIPDResult>()
                        };

                        ipd3sigma = 0.0;
                        ipdmean = 0.0;

                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.XIPD3Sigma = ipd3sigma;
                        result.XIPD3Sigma = DoFormula(globalMetricIPD, result.XIPD3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.YIPD3Sigma = ipd3sigma;
                        result.YIPD3Sigma = DoFormula(globalMetricIPD, result.YIPD3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(maptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, EdgeExclusion, out ipd3sigma, out ipdmean);
                        result.MagIPD3Sigma = ipd3sigma;
                        result.MagIPD3Sigma = DoFormula(globalMetricIPD, result.MagIPD3Sigma);

                        var site_ipd_metrics = ipdmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                        foreach (var cartisangrid in site_ipd_metrics)
                        {
                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            var siteIPD = new CartesianGridIPDResult()
                            {
                                GridName = cartisangrid.GridName,
                                SiteResult = new List<SiteIPDResult>()
                            };

                            GetSiteIpd(maptemp, "Back", SizeXmm, SizeYmm, EdgeExclusion, cartisangrid, globalMetricIPD, ref siteIPD);

                            result.SiteIPDResults.Add(siteIPD);
                        }

                        results.Results.Add(result);
                    }

                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetOutIPDMapSites time: {0}  ms", sw.ElapsedMilliseconds));

            }
            catch (Exception ex)
            {
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetOutIPDMapSites error:", ex);
                throw ex;
            }
            return results;
        }

        /// <summary>
        /// 获得LCS的结果数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>
        /// <returns></returns>
        public LSCResults GetLSCMapResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight, double filmthickness)
        {
            // Produces one LSCResult per side that has a map. Each holds four curvature series
            // (types 1 to 4), reduced to a wafer mean and three-sigma. Stress means are derived
            // from those same curvature maps, and per-grid site statistics come from GetSiteLSC.
            // Stress is computed only when the Stress metric is true and the resolved film
            // thickness is positive.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LSCResults results = new LSCResults()
            {
                Results = new List<LSCResult>()
            };
            try
            {
                double PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                double EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);

                MetrologyTest lscmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "LocalShapeCurvature");

                CLR_MELTETIXProc.DoublePixelsMapEx NormFrontheightmap = CalculateCoreClass.Instance.DoNormalization(frontheightmap);
                CLR_MELTETIXProc.DoublePixelsMapEx NormBackheightmap = CalculateCoreClass.Instance.DoNormalization(backheightmap);


                if (lscmt != null)
                {
                    // Stress defaults to off. When the metric exists, its Value must parse as a
                    // boolean, or the method throws.
                    bool iscalstress = false;
                    if (lscmt.GlobalMetrics.Any(x => x.Name == "Stress"))
                    {
                        iscalstress = bool.Parse(lscmt.GlobalMetrics.First(x => x.Name == "Stress").Value);

                    }

                    // Film thickness is resolved in order: 0.5, then the recipe's FilmThickness
                    // metric, then the filmthickness argument if it is above zero. An argument of
                    // 0 therefore keeps the recipe value, and an argument of 1.2 replaces it.
                    double _filmthickness = 0.5;
                    if (lscmt.GlobalMetrics.Any(x => x.Name == "FilmThickness"))
                    {
                        _filmthickness = double.Parse(lscmt.GlobalMetrics.First(x => x.Name == "FilmThickness").Value);
                    }
                    if (filmthickness > 0.0)
                    {
                        _filmthickness = filmthickness;
                        LogService.Instance.AddLog(eLogType.Warning, string.Format("_filmthickness = {0}", filmthickness));
                    }

                    // lscmaptemp holds the curvature maps and stressmaptemp the stress maps
                    // derived from them. Both are keyed by side and type.
                    List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> lscmaptemp = new List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>>();

                    List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> stressmaptemp = new List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>>();



                    if (NormFrontheightmap != null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetLSCMap");
                        // Types 1 to 4 feed the X, Y, mean and magnitude fields, in that order,
                        // when the maps are read back below.
                        CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 1,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 1, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 2,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 2, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 3,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 3, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 4,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 4, tempDoublePixelsMapEx));

                        if (iscalstress && _filmthickness > 0.0)
                        {
                            // Front stress maps read lscmaptemp by position 0 to 3. This works
                            // because the list is empty on entry and the four Front entries are
                            // the first ones added. The back block uses Find because its entries
                            // follow any front ones.
                            var strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[0].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 1, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[1].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 2, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[2].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 3, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[3].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 4, strMap));
                        }
                    }

                    if (NormBackheightmap != null)
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetLSCMap");
                        CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 1,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 1, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 2,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 2, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 3,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 3, tempDoublePixelsMapEx));

                        tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 4,
                            PixelSize, EdgeExclusion, ISShapeCalibration, coeffA, coeffB, coeffC);

                        lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 4, tempDoublePixelsMapEx));

                        if (iscalstress && _filmthickness > 0.0)
                        {
                            // Stress maps are derived from the curvature maps by type, with the
                            // same weight, film thickness, density, radius and two fixed constants
                            // for every map.
                            var strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 1, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 2, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 3, strMap));
                            strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                            stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 4, strMap));
                        }
                    }

                    // The correction of the YLSCMean metric is applied to every LSC mean,
                    // three-sigma and stress value and to every site value.
                    var globalMetricLSC = lscmt.GlobalMetrics.FirstOrDefault(x => x.Name == "YLSCMean");

                    double threeSigma = 0.0;
                    double mean = 0.0;


                    if (NormFrontheightmap != null)
                    {
                        LSCResult result = new LSCResult()
                        {
                            WaferType = "Front",
                            SiteLSCResults = new List<CartesianGridLSCResult>()
                        };

                        threeSigma = 0.0;
                        mean = 0.0;

                        // Each GetThreeSigmaMean call overwrites threeSigma and mean, so both are
                        // copied into the result before the next call.
                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.XLSCMean = mean;
                        result.XLSC3Sigma = threeSigma;
                        result.XLSCMean = DoFormula(globalMetricLSC, result.XLSCMean);
                        result.XLSC3Sigma = DoFormula(globalMetricLSC, result.XLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.YLSCMean = mean;
                        result.YLSC3Sigma = threeSigma;
                        result.YLSCMean = DoFormula(globalMetricLSC, result.YLSCMean);
                        result.YLSC3Sigma = DoFormula(globalMetricLSC, result.YLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.MeanLSCMean = mean;
                        result.MeanLSC3Sigma = threeSigma;
                        result.MeanLSCMean = DoFormula(globalMetricLSC, result.MeanLSCMean);
                        result.MeanLSC3Sigma = DoFormula(globalMetricLSC, result.MeanLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.MagLSCMean = mean;
                        result.MagLSC3Sigma = threeSigma;
                        result.MagLSCMean = DoFormula(globalMetricLSC, result.MagLSCMean);
                        result.MagLSC3Sigma = DoFormula(globalMetricLSC, result.MagLSC3Sigma);

                        // For stress, only the mean of each map is stored. Its three-sigma is
                        // overwritten by the next call.
                        if (iscalstress && _filmthickness > 0.0)
                        {
                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressXMean = mean;
                            result.StressXMean = DoFormula(globalMetricLSC, result.StressXMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressYMean = mean;
                            result.StressYMean = DoFormula(globalMetricLSC, result.StressYMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressMeanMean = mean;
                            result.StressMeanMean = DoFormula(globalMetricLSC, result.StressMeanMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressMagMean = mean;
                            result.StressMagMean = DoFormula(globalMetricLSC, result.StressMagMean);
                        }

                        // Site results come only from this side's four curvature maps; the stress
                        // maps add nothing per site.
                        var site_lsc_metrics = lscmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                        foreach (var cartisangrid in site_lsc_metrics)
                        {
                            var siteLSC = new CartesianGridLSCResult()
                            {
                                GridName = cartisangrid.GridName,
                                SiteResult = new List<SiteLSCResult>()
                            };

                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            // GetSiteLSC appends the site rows and the twelve grid summaries to
                            // siteLSC.
                            GetSiteLSC(lscmaptemp, "Front", SizeXmm, SizeYmm, EdgeExclusion, cartisangrid, globalMetricLSC, ref siteLSC);

                            result.SiteLSCResults.Add(siteLSC);

                        }

                        results.Results.Add(result);
                    }

                    // The back block mirrors the front block with the Back keys, so when both maps
                    // exist, Results holds Front first.
                    if (NormBackheightmap != null)
                    {
                        LSCResult result = new LSCResult()
                        {
                            WaferType = "Back",
                            SiteLSCResults = new List<CartesianGridLSCResult>()
                        };

                        threeSigma = 0.0;
                        mean = 0.0;

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.XLSCMean = mean;
                        result.XLSC3Sigma = threeSigma;
                        result.XLSCMean = DoFormula(globalMetricLSC, result.XLSCMean);
                        result.XLSC3Sigma = DoFormula(globalMetricLSC, result.XLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.YLSCMean = mean;
                        result.YLSC3Sigma = threeSigma;
                        result.YLSCMean = DoFormula(globalMetricLSC, result.YLSCMean);
                        result.YLSC3Sigma = DoFormula(globalMetricLSC, result.YLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.MeanLSCMean = mean;
                        result.MeanLSC3Sigma = threeSigma;
                        result.MeanLSCMean = DoFormula(globalMetricLSC, result.MeanLSCMean);
                        result.MeanLSC3Sigma = DoFormula(globalMetricLSC, result.MeanLSC3Sigma);

                        CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                        result.MagLSCMean = mean;
                        result.MagLSC3Sigma = threeSigma;
                        result.MagLSCMean = DoFormula(globalMetricLSC, result.MagLSCMean);
                        result.MagLSC3Sigma = DoFormula(globalMetricLSC, result.MagLSC3Sigma);

                        if (iscalstress && _filmthickness > 0.0)
                        {
                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressXMean = mean;
                            result.StressXMean = DoFormula(globalMetricLSC, result.StressXMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressYMean = mean;
                            result.StressYMean = DoFormula(globalMetricLSC, result.StressYMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressMeanMean = mean;
                            result.StressMeanMean = DoFormula(globalMetricLSC, result.StressMeanMean);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.StressMagMean = mean;
                            result.StressMagMean = DoFormula(globalMetricLSC, result.StressMagMean);
                        }

                        var site_lsc_metrics = lscmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                        foreach (var cartisangrid in site_lsc_metrics)
                        {

                            var siteLSC = new CartesianGridLSCResult()
                            {
                                GridName = cartisangrid.GridName,
                                SiteResult = new List<SiteLSCResult>()
                            };

                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            GetSiteLSC(lscmaptemp, "Back", SizeXmm, SizeYmm, EdgeExclusion, cartisangrid, globalMetricLSC, ref siteLSC);

                            result.SiteLSCResults.Add(siteLSC);

                        }

                        results.Results.Add(result);
                    }



                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetOutLSCMapSites time: {0}  ms", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetLSCMapSites error:", ex);
                throw ex;
            }

            return results;

        }

        /// <summary>
        /// 获得LCS的结果数据for预翘曲
        /// </summary>
        /// <param name="heightmapfrontDoublePixel">前表面高度图Map</param>
        /// <param name="heightmapbackDoublePixel">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="Wafer_Weight">量测后的重量</param>
        /// <returns></returns>
        public LSCResults GetLSCMapResultForPre(CLR_MELTETIXProc.DoublePixelsMapEx heightmapfrontDoublePixel, CLR_MELTETIXProc.DoublePixelsMapEx heightmapbackDoublePixel, R_MetrologyRecipe metrologyrecipe, double Wafer_Weight, double filmthickness)
        {
            // Runs the same curvature and stress computation as GetLSCMapResult, with three
            // differences. It also requires the Pre metric, it forces shape calibration off, and
            // it stores results in each LSCResult's Pre object. No site grids are computed. A
            // side's result is added only when that side's map is present.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LSCResults results = new LSCResults()
            {
                Results = new List<LSCResult>()
            };
            try
            {
                double PixelSize = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "PixelSize").Value);

                double EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);

                MetrologyTest lscmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "LocalShapeCurvature");

                if (lscmt != null)
                {
                    // Normalization runs only after the test is found, so a recipe without
                    // LocalShapeCurvature does no map work here.
                    CLR_MELTETIXProc.DoublePixelsMapEx NormFrontheightmap = CalculateCoreClass.Instance.DoNormalization(heightmapfrontDoublePixel);
                    CLR_MELTETIXProc.DoublePixelsMapEx NormBackheightmap = CalculateCoreClass.Instance.DoNormalization(heightmapbackDoublePixel);

                    // Pre results are produced only when the "Pre" metric is present and parses as
                    // a boolean.
                    if (lscmt.GlobalMetrics.Any(x => x.Name == "Pre") && bool.Parse(lscmt.GlobalMetrics.First(x => x.Name == "Pre").Value))
                    {
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into GetLSCMapResultForPre");

                        bool iscalstress = false;
                        if (lscmt.GlobalMetrics.Any(x => x.Name == "Stress"))
                        {
                            iscalstress = bool.Parse(lscmt.GlobalMetrics.First(x => x.Name == "Stress").Value);

                        }

                        double _filmthickness = 0.5;
                        if (lscmt.GlobalMetrics.Any(x => x.Name == "FilmThickness"))
                        {
                            _filmthickness = double.Parse(lscmt.GlobalMetrics.First(x => x.Name == "FilmThickness").Value);
                        }
                        if (filmthickness > 0.0)
                        {
                            _filmthickness = filmthickness;
                            LogService.Instance.AddLog(eLogType.Warning, string.Format("_filmthickness = {0}", filmthickness));
                        }

                        List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> lscmaptemp = new List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>>();

                        List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> stressmaptemp = new List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>>();

                        // Always false here, so ISShapeCalibration does not affect the pre maps,
                        // even though the coefficients are still passed.
                        bool _isShapeCalibration = false;

                        if (NormFrontheightmap != null)
                        {
                            MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetLSCMap");
                            CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 1,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 1, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 2,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 2, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 3,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 3, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormFrontheightmap, 4,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 4, tempDoublePixelsMapEx));

                            if (iscalstress && _filmthickness > 0.0)
                            {
                                // The same positional read as in GetLSCMapResult: the Front
                                // entries occupy positions 0 to 3, because they are added to an
                                // empty list first.
                                var strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[0].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 1, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[1].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 2, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[2].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 3, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp[3].Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Front", 4, strMap));
                            }
                        }

                        if (NormBackheightmap != null)
                        {
                            MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetLSCMap");
                            CLR_MELTETIXProc.DoublePixelsMapEx tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 1,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 1, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 2,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 2, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 3,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 3, tempDoublePixelsMapEx));

                            tempDoublePixelsMapEx = CalculateCoreClass.Instance.DoGetLSCMap(NormBackheightmap, 4,
                                PixelSize, EdgeExclusion, _isShapeCalibration, coeffA, coeffB, coeffC);

                            lscmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 4, tempDoublePixelsMapEx));

                            if (iscalstress && _filmthickness > 0.0)
                            {
                                var strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 1, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 2, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 3, strMap));
                                strMap = CalculateCoreClass.Instance.GetLSCtoStressMap(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, Wafer_Weight, _filmthickness, Wafer_Density, Wafer_Radius, 130000.0, 0.28);
                                stressmaptemp.Add(new Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>("Back", 4, strMap));
                            }
                        }

                        // The YLSCMean correction again covers every pre mean, three-sigma and
                        // stress value.
                        var globalMetricLSC = lscmt.GlobalMetrics.FirstOrDefault(x => x.Name == "YLSCMean");

                        double threeSigma = 0.0;
                        double mean = 0.0;


                        // Each result gets a new Pre object and leaves SiteLSCResults unset.
                        // Callers reading site data must use GetLSCMapResult.
                        if (NormFrontheightmap != null)
                        {
                            LSCResult result = new LSCResult()
                            {
                                WaferType = "Front",
                                Pre = new Pre()
                            };

                            threeSigma = 0.0;
                            mean = 0.0;

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_XLSCMean = mean;
                            result.Pre.Pre_XLSC3Sigma = threeSigma;
                            result.Pre.Pre_XLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_XLSCMean);
                            result.Pre.Pre_XLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_XLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_YLSCMean = mean;
                            result.Pre.Pre_YLSC3Sigma = threeSigma;
                            result.Pre.Pre_YLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_YLSCMean);
                            result.Pre.Pre_YLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_YLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_MeanLSCMean = mean;
                            result.Pre.Pre_MeanLSC3Sigma = threeSigma;
                            result.Pre.Pre_MeanLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_MeanLSCMean);
                            result.Pre.Pre_MeanLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_MeanLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_MagLSCMean = mean;
                            result.Pre.Pre_MagLSC3Sigma = threeSigma;
                            result.Pre.Pre_MagLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_MagLSCMean);
                            result.Pre.Pre_MagLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_MagLSC3Sigma);

                            if (iscalstress && _filmthickness > 0.0)
                            {
                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressXMean = mean;
                                result.Pre.Pre_StressXMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressXMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressYMean = mean;
                                result.Pre.Pre_StressYMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressYMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressMeanMean = mean;
                                result.Pre.Pre_StressMeanMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressMeanMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Front" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressMagMean = mean;
                                result.Pre.Pre_StressMagMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressMagMean);
                            }

                            results.Results.Add(result);
                        }

                        if (NormBackheightmap != null)
                        {
                            LSCResult result = new LSCResult()
                            {
                                WaferType = "Back",
                                Pre = new Pre()
                            };

                            threeSigma = 0.0;
                            mean = 0.0;

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_XLSCMean = mean;
                            result.Pre.Pre_XLSC3Sigma = threeSigma;
                            result.Pre.Pre_XLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_XLSCMean);
                            result.Pre.Pre_XLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_XLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_YLSCMean = mean;
                            result.Pre.Pre_YLSC3Sigma = threeSigma;
                            result.Pre.Pre_YLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_YLSCMean);
                            result.Pre.Pre_YLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_YLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_MeanLSCMean = mean;
                            result.Pre.Pre_MeanLSC3Sigma = threeSigma;
                            result.Pre.Pre_MeanLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_MeanLSCMean);
                            result.Pre.Pre_MeanLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_MeanLSC3Sigma);

                            CalculateCoreClass.Instance.GetThreeSigmaMean(lscmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                            result.Pre.Pre_MagLSCMean = mean;
                            result.Pre.Pre_MagLSC3Sigma = threeSigma;
                            result.Pre.Pre_MagLSCMean = DoFormula(globalMetricLSC, result.Pre.Pre_MagLSCMean);
                            result.Pre.Pre_MagLSC3Sigma = DoFormula(globalMetricLSC, result.Pre.Pre_MagLSC3Sigma);

                            if (iscalstress && _filmthickness > 0.0)
                            {
                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 1).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressXMean = mean;
                                result.Pre.Pre_StressXMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressXMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 2).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressYMean = mean;
                                result.Pre.Pre_StressYMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressYMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 3).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressMeanMean = mean;
                                result.Pre.Pre_StressMeanMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressMeanMean);

                                CalculateCoreClass.Instance.GetThreeSigmaMean(stressmaptemp.Find(x => x.Item1 == "Back" && x.Item2 == 4).Item3, EdgeExclusion, out threeSigma, out mean);
                                result.Pre.Pre_StressMagMean = mean;
                                result.Pre.Pre_StressMagMean = DoFormula(globalMetricLSC, result.Pre.Pre_StressMagMean);
                            }

                            results.Results.Add(result);
                        }


                    }
                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetLSCMapResultForPre time: {0}  ms", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetLSCMapResultForPre error:", ex);
                throw ex;
            }

            return results;

        }

        /// <summary>
        /// 获得NT的结果数据
        /// </summary>
        /// <param name="frontheightmap">前表面高度图Map</param>
        /// <param name="backheightmap">后表面高度图Map</param>
        /// <param name="metrologyrecipe">metrologyrecipe</param>
        /// <param name="PixelSize">像素尺寸大小</param>
        /// <returns></returns>
        public NTResults GetNTMapResult(CLR_MELTETIXProc.DoublePixelsMapEx frontheightmap, CLR_MELTETIXProc.DoublePixelsMapEx backheightmap, R_MetrologyRecipe metrologyrecipe, double PixelSize)
        {
            // Produces nanotopography results for each side that has a map. THA comes from a map
            // scaled by the PixelSize argument. Per-grid site statistics come from a second NT map
            // built with a fixed 200.0 scale, taken both raw and median-filtered. Recipe metrics
            // can override the edge exclusion, cutoff, THA options and sample window. Each
            // override is optional and falls back silently to its default.
            Stopwatch sw = new Stopwatch();
            sw.Start();
            NTResults results = new NTResults()
            {
                Results = new List<NTResult>()
            };
            try
            {
                // This EdgeExclusion is replaced by the EdgeCutOff metric when that parses, and
                // every NT map below uses the replaced value.
                var EdgeExclusion = double.Parse(metrologyrecipe.metrologyRecipeData.CommonSettings.WaferParameters.Parameter.First(x => x.Name == "EdgeExclusion").Value);
                var ntmt = metrologyrecipe.metrologyRecipeData.MetrologyTests.MetrologyTest.FirstOrDefault(x => x.Type == "Nanotopography");
                List<string> NTSiteWaferTypes = new List<string>();

                if (ntmt != null)
                {
                    // Defaults apply when a metric is absent or unparsable: cutoff 5, THA flag
                    // false, THA percent 95, window size 2 and window type 1. Each try block
                    // covers one metric, so a bad one leaves the others unaffected.
                    double cutoff_Global = 5;

                    try
                    {
                        EdgeExclusion = double.Parse(ntmt.GlobalMetrics.First(X => X.Name == "EdgeCutOff").Value);
                    }
                    catch
                    {

                    }

                    try
                    {
                        cutoff_Global = double.Parse(ntmt.GlobalMetrics.First(X => X.Name == "CutOff").Value);
                    }
                    catch
                    {

                    }

                    bool ntha = false;

                    try
                    {
                        // The THA flag is passed as the second argument to both GetTHA calls for
                        // each side.
                        ntha = bool.Parse(ntmt.GlobalMetrics.First(X => X.Name == "THA").Value);
                    }
                    catch
                    {

                    }
                    double THAPercent = 95;

                    try
                    {
                        // When THAValue parses, the percent becomes that number plus 0.95: a
                        // THAValue of 90 yields 90.95.
                        THAPercent = double.Parse(ntmt.GlobalMetrics.First(X => X.Name == "THAValue").Value) + 0.95;
                    }
                    catch
                    {

                    }

                    double samplewindowsize = 2;

                    try
                    {
                        samplewindowsize = double.Parse(ntmt.GlobalMetrics.First(X => X.Name == "SampleWindowSize").Value);
                    }
                    catch
                    {

                    }
                    int samplewindowtype = 1;

                    try
                    {
                        // Only Circle, in any letter case under the current culture, gives type 2.
                        // Any other text gives 1.
                        samplewindowtype = string.Equals(ntmt.GlobalMetrics.First(X => X.Name == "SampleWindowType").Value, "Circle", StringComparison.CurrentCultureIgnoreCase) ? 2 : 1;
                    }
                    catch
                    {

                    }
                    // The CutOff correction is applied to every site value and the THA correction
                    // to the THA result. If either metric is absent, its values stay uncorrected.
                    var globalMetricCutOff = ntmt.GlobalMetrics.FirstOrDefault(x => x.Name == "CutOff");

                    var globalMetricTHA = ntmt.GlobalMetrics.FirstOrDefault(x => x.Name == "THA");

                    if (frontheightmap != null)
                    {
                        NTResult result = new NTResult()
                        {
                            WaferType = "Front",
                            SiteNTResults = new List<CartesianGridNTResult>()
                        };

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Warning, "Enter into DoGetTHAMap");
                        // THA uses a map scaled by the PixelSize argument rather than the recipe
                        // value, while the site maps below use 200.0.
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMap = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(frontheightmap, PixelSize);
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMapTHA = CalculateCoreClass.Instance.DoGetNTMap(
                            pOutMap,
                            cutoff_Global,
                            EdgeExclusion,
                            PixelSize);

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Warning, "DoGetTHAMap  Successed");

                        // The third argument is fixed at 0 and the percent comes from the recipe.
                        result.THA = CalculateCoreClass.Instance.GetTHA(pOutMapTHA, ntha, 0, samplewindowsize, THAPercent, samplewindowtype);
                        result.THA = DoFormula(globalMetricTHA, result.THA);
                        // THA2 starts as the corrected THA. It is lowered by 2.5 only when a
                        // second, uncorrected THA at a fixed 80 percent falls between 2.0 and 2.2
                        // inclusive. For example, 2.1 turns a THA of 10 into a THA2 of 7.5, while
                        // 2.25 leaves THA2 at 10.
                        result.THA2 = result.THA;

                        double temptha = CalculateCoreClass.Instance.GetTHA(pOutMapTHA, ntha, 0, samplewindowsize, 80, samplewindowtype);
                        if (temptha >= 2.0 && temptha <= 2.2)
                        {
                            result.THA2 = result.THA2 - 2.5;
                            LogService.Instance.AddLog(eLogType.Warning, "THA2 - 2.5;");
                        }


                        #region Site

                        var collectionscgrid = ntmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                        // The site map is rebuilt from the raw frontheightmap with scale 200.0,
                        // not derived from pOutMap.
                        CLR_MELTETIXProc.DoublePixelsMapEx NormFrontheightmap = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(frontheightmap, 200.0);

                        LogService.Instance.AddLog(eLogType.Warning, "Enter into DoGetNTMap");
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMapNTTemp = CalculateCoreClass.Instance.DoGetNTMap(
                                    NormFrontheightmap,
                                    cutoff_Global,
                                    EdgeExclusion,
                                    PixelSize);

                        LogService.Instance.AddLog(eLogType.Warning, "DoGetNTMap  Successed");
                        // The median filter writes a separate map; pOutMapNTTemp stays unfiltered
                        // for the plain site fields.
                        var pOutMapNT = CalculateCoreClass.Instance.DoMedianFilter(pOutMapNTTemp);
                        LogService.Instance.AddLog(eLogType.Warning, "DoGetNTMap midfilter  Successed");

                        foreach (var cartisangrid in collectionscgrid)
                        {
                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            // Both site arrays use the same grid size and a last argument of 0, so
                            // GetSiteNTResult can pair them by index. Unfiltered sites fill the
                            // plain fields and filtered sites fill the 2 fields.
                            var ntSites = CalculateCoreClass.Instance.DoGetNTMapSites(pOutMapNTTemp, SizeXmm, SizeYmm, 0);
                            var filteredNtSites = CalculateCoreClass.Instance.DoGetNTMapSites(pOutMapNT, SizeXmm, SizeYmm, 0);
                            GetSiteNTResult(cartisangrid, ntSites, filteredNtSites, globalMetricCutOff, ref result);
                        }
                        #endregion
                        results.Results.Add(result);
                    }

                    // The back block repeats the front steps on backheightmap. When both maps
                    // exist, Results holds Front first and Back second.
                    if (backheightmap != null)
                    {
                        NTResult result = new NTResult()
                        {
                            WaferType = "Back",
                            SiteNTResults = new List<CartesianGridNTResult>()
                        };

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Warning, "Enter into DoGetTHAMap");
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMapBack = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(backheightmap, PixelSize);
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMapTHABack = CalculateCoreClass.Instance.DoGetNTMap(
                            pOutMapBack,
                            cutoff_Global,
                            EdgeExclusion,
                            PixelSize);

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Warning, "DoGetTHAMap  Successed");
                        result.THA = CalculateCoreClass.Instance.GetTHA(pOutMapTHABack, ntha, 0, samplewindowsize, THAPercent, samplewindowtype);
                        result.THA = DoFormula(globalMetricTHA, result.THA);
                        result.THA2 = result.THA;


                        // The same 80 percent check and 2.5 reduction as the front side, applied
                        // to the back THA map.
                        double temptha = CalculateCoreClass.Instance.GetTHA(pOutMapTHABack, ntha, 0, samplewindowsize, 80, samplewindowtype);
                        if (temptha >= 2.0 && temptha <= 2.2)
                        {
                            result.THA2 = result.THA2 - 2.5;
                            LogService.Instance.AddLog(eLogType.Warning, "THA2 - 2.5;");
                        }

                        #region Site

                        var collectionscgrid = ntmt.SiteMetrics.Where(x => x.Type == "CartesianSite");
                        CLR_MELTETIXProc.DoublePixelsMapEx NormBackheightmap = CalculateCoreClass.Instance.NormalizationAndRotateNegative90AndScale(backheightmap, 200.0);

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "Enter into DoGetNTMap");
                        CLR_MELTETIXProc.DoublePixelsMapEx pOutMapNTBackTemp = CalculateCoreClass.Instance.DoGetNTMap(
                                    NormBackheightmap,
                                    cutoff_Global,
                                    EdgeExclusion,
                                    PixelSize);

                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, "DoGetNTMap  Successed");
                        var pOutMapNTBack = CalculateCoreClass.Instance.DoMedianFilter(pOutMapNTBackTemp);
                        MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Warning, "DoGetNTMap midfilter  Successed");

                        foreach (var cartisangrid in collectionscgrid)
                        {
                            var cartgrid = metrologyrecipe.metrologyRecipeData.CartesianGrids.CartesianGrid.First(x => x.Name == cartisangrid.GridName);

                            int SizeXmm = (int)cartgrid.Width;
                            int SizeYmm = (int)cartgrid.Height;

                            var ntSites = CalculateCoreClass.Instance.DoGetNTMapSites(pOutMapNTBackTemp, SizeXmm, SizeYmm, 0);
                            var filteredNtSites = CalculateCoreClass.Instance.DoGetNTMapSites(pOutMapNTBack, SizeXmm, SizeYmm, 0);
                            GetSiteNTResult(cartisangrid, ntSites, filteredNtSites, globalMetricCutOff, ref result);
                        }
                        #endregion

                        results.Results.Add(result);
                    }
                }

                sw.Stop();
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Debug, string.Format("GetOutNTMapSites time: {0}  ms", sw.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the exception object, before it
                // is rethrown.
                MELTETIX.WGT.Log.LogService.Instance.AddLog(eLogType.Error, "GetOutNTMapSites error: " + ex.Message);
                throw ex;
            }

            return results;
        }






        #region 辅助函数

        /// <summary>
        /// Applies a linear correction k * value + b, where the metric's KXaddB text holds k and b
        /// separated by a comma. With 1.02,-0.5 a value of 10 becomes 10.2 - 0.5 = 9.7. A null
        /// metric, empty text, anything other than exactly two parts, or a part that fails to parse
        /// leaves the value unchanged.
        /// </summary>
        private double DoFormula(GlobalMetric gm, double oldResult)
        {
            double k = 1.0;
            double b = 0.0;
            if (gm != null && !string.IsNullOrEmpty(gm.KXaddB))
            {
                // Split keeps empty parts, so text with a trailing comma such as 1.5, gives two
                // parts, and the empty second part fails TryParse.
                string[] cc = gm.KXaddB.Split(new char[] { ',' });

                if (cc.Length == 2)
                {
                    double k1 = 0;
                    // TryParse uses the current culture, so the decimal separator in the recipe
                    // text must match it.
                    bool k1flag = double.TryParse(cc[0], out k1);

                    double b1 = 0;
                    bool b1flag = double.TryParse(cc[1], out b1);

                    // Both parts must parse. A single valid part is not applied on its own.
                    if (k1flag && b1flag)
                    {
                        k = k1;
                        b = b1;
                    }
                }
            }

            // With the defaults k = 1 and b = 0, this returns oldResult unchanged.
            return k * oldResult + b;
        }

        /// <summary>
        /// 计算最大最小和平均值和均方差
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="mean"></param>
        /// <param name="sigma"></param>
        private void CalMinMaxMeanSigma(List<double> datas, out double min, out double max, out double mean, out double sigma)
        {
            // Computes min, max, mean and the standard deviation with n - 1 in the denominator.
            // For 1, 2, 3 the mean is 2, the squared deviations sum to 2, and sigma = sqrt(2 / 2)
            // = 1. An empty list makes Min throw InvalidOperationException.
            min = 0;
            max = 0;
            mean = 0;
            sigma = 0;

            min = datas.Min();
            max = datas.Max();
            mean = datas.Average();
            double total = 0;
            foreach (double data in datas)
            {
                total += Math.Pow((data - mean), 2);
            }
            // total is a double, so the division is floating point. With a single value this is
            // 0.0 / 0, and sigma becomes NaN instead of an exception.
            sigma = Math.Sqrt(total / (datas.Count - 1));
        }

        /// <summary>
        /// 获取Site的结果
        /// </summary>
        /// <param name="maptemp"></param>
        /// <param name="wafertype"></param>
        /// <param name="SizeXmm"></param>
        /// <param name="SizeYmm"></param>
        /// <param name="EdgeExclusion"></param>
        /// <param name="cartisangrid"></param>
        /// <param name="gm"></param>
        /// <param name="sipdr"></param>
        private void GetSiteIpd(List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> maptemp, string wafertype,
            int SizeXmm, int SizeYmm, double EdgeExclusion, SiteMetrics cartisangrid, GlobalMetric gm, ref CartesianGridIPDResult sipdr)
        {

            // Splits the three IPD maps of one side into sites of this grid size and turns them
            // into rows plus nine grid summaries. maptemp must hold types 1, 2 and 3 for
            // wafertype, or Find returns null and reading Item3 throws. Each value is filled only
            // when the grid lists the matching site metric name. Otherwise it is stored as 0.0,
            // and those zeros still enter the summaries.
            var cc1 = CalculateCoreClass.Instance.DoGetIPDMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 1).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            var cc2 = CalculateCoreClass.Instance.DoGetIPDMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 2).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            var cc3 = CalculateCoreClass.Instance.DoGetIPDMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 3).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);
            //SiteXIPD3Sigma  SiteXIPDMean SiteXIPDPV SiteYIPD3Sigma SiteYIPDMean SiteYIPDPV SiteMagIPD3Sigma SiteMagIPDMean SiteMagIPDPV

            var isflag = new bool[]{cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXIPD3Sigma"), cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXIPDMean"),
                                            cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXIPDPV"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYIPD3Sigma"),
                                            cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYIPDMean"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYIPDPV"),
                                            cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagIPD3Sigma"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagIPDMean"),
                                            cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagIPDPV")};

            // cc1 decides the site count and supplies ID, row and column. cc2 and cc3 are read at
            // the same index and must be at least as long. A three-sigma is Sigma * 3, so a site
            // sigma of 0.4 gives 1.2 before correction.
            for (int i = 0; i < cc1.Length; i++)
            {
                sipdr.SiteResult.Add(new SiteIPDResult()
                {
                    ID = (UInt32)cc1[i].SiteID,
                    SiteIndex = (i + 1),
                    Row = (int)cc1[i].RowNo,
                    Column = (int)cc1[i].ColNo,

                    SiteXIPD3Sigma = isflag[0] ? DoFormula(gm, cc1[i].Sigma * 3) : 0.0,
                    SiteXIPDMean = isflag[1] ? DoFormula(gm, cc1[i].Mean) : 0.0,
                    SiteXIPDPV = isflag[2] ? DoFormula(gm, cc1[i].PV) : 0.0,

                    SiteYIPD3Sigma = isflag[3] ? DoFormula(gm, cc2[i].Sigma * 3) : 0.0,
                    SiteYIPDMean = isflag[4] ? DoFormula(gm, cc2[i].Mean) : 0.0,
                    SiteYIPDPV = isflag[5] ? DoFormula(gm, cc2[i].PV) : 0.0,

                    SiteMagIPD3Sigma = isflag[6] ? DoFormula(gm, cc3[i].Sigma * 3) : 0.0,
                    SiteMagIPDMean = isflag[7] ? DoFormula(gm, cc3[i].Mean) : 0.0,
                    SiteMagIPDPV = isflag[8] ? DoFormula(gm, cc3[i].PV) : 0.0
                });
            }

            // Nine summaries, one per site column. Each covers every row of this grid and works on
            // values DoFormula has already corrected. No PV is set here, unlike GetSiteLSC.
            double min22 = 0.0, max22 = 0.0, mean22 = 0.0, sigma22 = 0.0;

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteXIPD3Sigma).ToList()
            , out min22, out max22, out mean22, out sigma22);

            sipdr.XIPD3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteXIPDMean).ToList()
           , out min22, out max22, out mean22, out sigma22);

            sipdr.XIPDMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteXIPDPV).ToList()
           , out min22, out max22, out mean22, out sigma22);

            sipdr.XIPDPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteYIPD3Sigma).ToList()
          , out min22, out max22, out mean22, out sigma22);

            sipdr.YIPD3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteYIPDMean).ToList()
               , out min22, out max22, out mean22, out sigma22);

            sipdr.YIPDMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteYIPDPV).ToList()
          , out min22, out max22, out mean22, out sigma22);

            sipdr.YIPDPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteMagIPD3Sigma).ToList()
        , out min22, out max22, out mean22, out sigma22);

            sipdr.MagIPD3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteMagIPDMean).ToList()
          , out min22, out max22, out mean22, out sigma22);

            sipdr.MagIPDMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };

            CalMinMaxMeanSigma(sipdr.SiteResult.Select(x => x.SiteMagIPDPV).ToList()
         , out min22, out max22, out mean22, out sigma22);

            sipdr.MagIPDPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22
            };
        }

        /// <summary>
        /// 获取Site的结果
        /// </summary>
        /// <param name="maptemp"></param>
        /// <param name="wafertype"></param>
        /// <param name="SizeXmm"></param>
        /// <param name="SizeYmm"></param>
        /// <param name="EdgeExclusion"></param>
        /// <param name="cartisangrid"></param>
        /// <param name="gm"></param>
        /// <param name="siteLSC"></param>
        private void GetSiteLSC(List<Tuple<string, int, CLR_MELTETIXProc.DoublePixelsMapEx>> maptemp, string wafertype,
            int SizeXmm, int SizeYmm, double EdgeExclusion, SiteMetrics cartisangrid, GlobalMetric gm, ref CartesianGridLSCResult siteLSC)
        {
            // Follows the GetSiteIpd pattern for the four curvature maps of one side. Types 1 to 4
            // map to X, Y, mean and magnitude, twelve flags select which values are filled, and
            // unselected values stay 0.0. maptemp must contain all four types for wafertype, or
            // reading Item3 of a null Find result throws.
            var cc1 = CalculateCoreClass.Instance.DoGetLscMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 1).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            var cc2 = CalculateCoreClass.Instance.DoGetLscMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 2).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            var cc3 = CalculateCoreClass.Instance.DoGetLscMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 3).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            var cc4 = CalculateCoreClass.Instance.DoGetLscMapSites(maptemp.Find(x => x.Item1 == wafertype && x.Item2 == 4).Item3,
                                                                                       SizeXmm, SizeYmm, EdgeExclusion);

            //SiteXLSCMean SiteXLSC3Sigma SiteXLSCPV SiteYLSCMean SiteYLSC3Sigma SiteYLSCPV SiteMeanLSCMean SiteMeanLSC3Sigma
            //SiteMeanLSCPV SiteMagLSCMean  SiteMagLSC3Sigma  SiteMagLSCPV

            var isflag = new bool[]{cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXLSCMean"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXLSC3Sigma"),
                                    cartisangrid.SiteMetric.Any(x=>x.Name=="SiteXLSCPV"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYLSCMean"),
                                    cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYLSC3Sigma"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteYLSCPV"),
                                    cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMeanLSCMean"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMeanLSC3Sigma"),
                                    cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMeanLSCPV"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagLSCMean"),
                                    cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagLSC3Sigma"),cartisangrid.SiteMetric.Any(x=>x.Name=="SiteMagLSCPV")
            };

            // cc1 supplies the site count, ID, row and column. cc2, cc3 and cc4 are read at the
            // same index, so all four arrays must list sites in the same order.
            for (int i = 0; i < cc1.Length; i++)
            {
                siteLSC.SiteResult.Add(new SiteLSCResult()
                {
                    ID = (UInt32)cc1[i].SiteID,
                    SiteIndex = (i + 1),
                    Row = (int)cc1[i].RowNo,
                    Column = (int)cc1[i].ColNo,

                    SiteXLSCMean = isflag[0] ? DoFormula(gm, cc1[i].Mean) : 0.0,
                    SiteXLSC3Sigma = isflag[1] ? DoFormula(gm, cc1[i].Sigma * 3) : 0.0,
                    SiteXLSCPV = isflag[2] ? DoFormula(gm, cc1[i].PV) : 0.0,

                    SiteYLSCMean = isflag[3] ? DoFormula(gm, cc2[i].Mean) : 0.0,
                    SiteYLSC3Sigma = isflag[4] ? DoFormula(gm, cc2[i].Sigma * 3) : 0.0,
                    SiteYLSCPV = isflag[5] ? DoFormula(gm, cc2[i].PV) : 0.0,

                    SiteMeanLSCMean = isflag[6] ? DoFormula(gm, cc3[i].Mean) : 0.0,
                    SiteMeanLSC3Sigma = isflag[7] ? DoFormula(gm, cc3[i].Sigma * 3) : 0.0,
                    SiteMeanLSCPV = isflag[8] ? DoFormula(gm, cc3[i].PV) : 0.0,

                    SiteMagLSCMean = isflag[9] ? DoFormula(gm, cc4[i].Mean) : 0.0,
                    SiteMagLSC3Sigma = isflag[10] ? DoFormula(gm, cc4[i].Sigma * 3) : 0.0,
                    SiteMagLSCPV = isflag[11] ? DoFormula(gm, cc4[i].PV) : 0.0
                });
            }

            // Each of the twelve summaries also gets PV as max minus min of its column: site
            // values 0.2, 0.5 and 0.9 give a PV of 0.7.
            double min22 = 0.0, max22 = 0.0, mean22 = 0.0, sigma22 = 0.0;

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteXLSCMean).ToList()
            , out min22, out max22, out mean22, out sigma22);

            siteLSC.XLSCMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteXLSC3Sigma).ToList()
           , out min22, out max22, out mean22, out sigma22);

            siteLSC.XLSC3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };
            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteXLSCPV).ToList()
           , out min22, out max22, out mean22, out sigma22);

            siteLSC.XLSCPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };


            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteYLSCMean).ToList()
          , out min22, out max22, out mean22, out sigma22);

            siteLSC.YLSCMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteYLSC3Sigma).ToList()
               , out min22, out max22, out mean22, out sigma22);

            siteLSC.YLSC3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteYLSCPV).ToList()
          , out min22, out max22, out mean22, out sigma22);

            siteLSC.YLSCPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMeanLSCMean).ToList()
        , out min22, out max22, out mean22, out sigma22);

            siteLSC.MeanLSCMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMeanLSC3Sigma).ToList()
          , out min22, out max22, out mean22, out sigma22);

            siteLSC.MeanLSC3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMeanLSCPV).ToList()
         , out min22, out max22, out mean22, out sigma22);

            siteLSC.MeanLSCPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMagLSCMean).ToList()
     , out min22, out max22, out mean22, out sigma22);

            siteLSC.MagLSCMean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMagLSC3Sigma).ToList()
          , out min22, out max22, out mean22, out sigma22);

            siteLSC.MagLSC3Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };

            CalMinMaxMeanSigma(siteLSC.SiteResult.Select(x => x.SiteMagLSCPV).ToList()
         , out min22, out max22, out mean22, out sigma22);

            siteLSC.MagLSCPV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = sigma22,
                PV = max22 - min22
            };
        }

        /// <summary>
        /// Builds one grid's NT result. result1 fills the plain site fields and result2 fills the
        /// "2" fields. Both arrays must be aligned and at least as long as result1. Every site value
        /// takes the recipe correction of gm.
        /// </summary>
        private void GetSiteNTResult(SiteMetrics cartisangrid,
            CLR_MELTETIXProc.WaferSiteStatsEx[] result1,
            CLR_MELTETIXProc.WaferSiteStatsEx[] result2, GlobalMetric gm,
            ref NTResult ntresult)
        {
            var cartresult = new CartesianGridNTResult()
            {
                GridName = cartisangrid.GridName,
                SiteResult = new List<SiteNTResult>()
            };
            // SiteIndex counts from 1, and ID, row and column come from the unfiltered array only.
            for (int i = 0; i < result1.Length; i++)
            {
                cartresult.SiteResult.Add(new SiteNTResult()
                {
                    ID = (UInt32)result1[i].SiteID,
                    SiteIndex = (i + 1),
                    Row = (int)result1[i].RowNo,
                    Column = (int)result1[i].ColNo,

                    SiteMin = DoFormula(gm, result1[i].Min),
                    SiteMax = DoFormula(gm, result1[i].Max),
                    SiteMean = DoFormula(gm, result1[i].Mean),
                    SitePV = DoFormula(gm, result1[i].PV),
                    SiteSigma = DoFormula(gm, result1[i].Sigma),

                    SiteMin2 = DoFormula(gm, result2[i].Min),
                    SiteMax2 = DoFormula(gm, result2[i].Max),
                    SiteMean2 = DoFormula(gm, result2[i].Mean),
                    SitePV2 = DoFormula(gm, result2[i].PV),
                    SiteSigma2 = DoFormula(gm, result2[i].Sigma)
                });

            }

            // Only the plain site columns are summarized, using values DoFormula has already
            // corrected. The 2 fields get no grid summary.
            double at = 0.0;
            double min22 = 0.0, max22 = 0.0, mean22 = 0.0;

            CalMinMaxMeanSigma(cartresult.SiteResult.Select(x => x.SiteMean).ToList()
            , out min22, out max22, out mean22, out at);

            cartresult.Mean = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = at
            };

            CalMinMaxMeanSigma(cartresult.SiteResult.Select(x => x.SiteMin).ToList()
            , out min22, out max22, out mean22, out at);

            cartresult.Min = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = at
            };

            CalMinMaxMeanSigma(cartresult.SiteResult.Select(x => x.SiteMax).ToList()
            , out min22, out max22, out mean22, out at);

            cartresult.Max = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = at
            };

            CalMinMaxMeanSigma(cartresult.SiteResult.Select(x => x.SiteSigma).ToList()
            , out min22, out max22, out mean22, out at);

            cartresult.Sigma = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = at
            };

            CalMinMaxMeanSigma(cartresult.SiteResult.Select(x => x.SitePV).ToList()
            , out min22, out max22, out mean22, out at);

            cartresult.PV = new GlobalStatistic()
            {
                Mean = mean22,
                Min = min22,
                Max = max22,
                Sigma = at
            };

            // The finished grid is appended to the NTResult passed in, so calls for several grids
            // accumulate in SiteNTResults in recipe order.
            ntresult.SiteNTResults.Add(cartresult);
        }

        #endregion
    }
}
