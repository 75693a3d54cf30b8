/*
 * Wraps a native wafer-map processing library behind one lazily created shared instance. Each
 * public method builds a fresh MELTETIXProcEx, forwards the caller's maps and parameters, logs the
 * call together with the error code the native side wrote, and returns a map, a site array, a
 * scalar, or values through ref/out parameters. No state is kept between calls except the
 * singleton reference. The only file input is a reference map that ShapeCalibration reads from the
 * executable's folder. Frame-based methods turn intensity frames into maps through
 * MELTETIXOutDataExToDoublePixelEx. DoGetWaferIPD and DoGetLSCMap chain ShapeCalibration and
 * RotateNegative90AndScale before their own native step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MELTETIX.WGT.Models.SelfDefineModel.ResultDataManager;

namespace MELTETIX.CalculateCore
{
    /// <summary>
    /// This is a singleton facade over MELTETIXProcEx. Each method creates a new native wrapper,
    /// calls it, logs the arguments and the error code, and, with the exception of the metric
    /// methods, returns the map while discarding the code.
    /// </summary>
    public class CalculateCoreClass
    {
        /// <summary>
        /// Holds the single instance; stays null until Instance is first read.
        /// </summary>
        private static CalculateCoreClass _CalculateCoreClass = null;
        /// <summary>
        /// Creates the instance on first access and returns that same object on every later access;
        /// the constructor is private, so this is the only way to obtain one.
        /// </summary>
        public static CalculateCoreClass Instance
        {
            get
            {
                if (_CalculateCoreClass == null)
                {
                    _CalculateCoreClass = new CalculateCoreClass();
                }
                return _CalculateCoreClass;
            }
        }

        private CalculateCoreClass()
        {

        }
        /// <summary>
        /// Loads a map file through IntFileReader. It is used only by ShapeCalibration. If the
        /// reader returns null, reading sizeX throws before the success line is logged, and
        /// ShapeCalibration's catch handles it.
        /// </summary>
        private CLR_MELTETIXProc.DoublePixelsMapEx ReadWfmfile(string intfilename)
        {
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, "Enter into ReadWfmfile");
            IntFileReader intFileReader = new IntFileReader();
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = intFileReader.WfmFileReader(intfilename);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"sizeX:{DataMap.sizeX},sizeY:{DataMap.sizeY}");
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, "ReadWfmfile:" + intfilename + " successed");
            return DataMap;
        }

        /// <summary>
        /// Combines front and back height maps into a flatness map, with one of two native routines
        /// chosen by isw. Without isw, CavityMap is ignored and the front map's scaleX is passed as
        /// the pixel scale, so MapDataFront must be non-null. With isw, CavityMap (null by default)
        /// is passed instead of a scale.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetFlatnessMap(CLR_MELTETIXProc.DoublePixelsMapEx MapDataFront, CLR_MELTETIXProc.DoublePixelsMapEx MapDataBack, double EdgeExclusion, bool isw = false, CLR_MELTETIXProc.DoublePixelsMapEx CavityMap = null)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx maptemp2;
            // The native error code is logged in either branch but not returned, so callers can't
            // tell a failed result from a good one.
            if (!isw)
            {
                maptemp2 = meltetixEX.DoGetFlatnessMap(MapDataFront, MapDataBack, EdgeExclusion, MapDataFront.scaleX, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetFlatnessMap(MapDataFront, MapDataBack, {EdgeExclusion}, {MapDataFront.scaleX},ref {DErrCode})");
            }
            else
            {
                // This variant takes no scale argument; it receives the cavity map, for example
                // one built by GetCavityMap.
                maptemp2 = meltetixEX.DoGetFlatnessMapW(MapDataFront, MapDataBack, CavityMap, EdgeExclusion, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetFlatnessMapW(MapDataFront, MapDataBack, {EdgeExclusion},ref {DErrCode})");
            }
            return maptemp2;
        }

        /// <summary>
        /// Single-side form: isfront tells the native routine which surface MapData comes from, and
        /// the map's own scaleX is passed as the scale.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetSingleFlatnessMap(CLR_MELTETIXProc.DoublePixelsMapEx MapData, Boolean isfront, double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx maptemp2 = meltetixEX.DoGetSingleSideFlatnessMap(MapData, isfront, EdgeExclusion, MapData.scaleX, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetSingleSideFlatnessMap(MapData, {isfront}, {EdgeExclusion}, {MapData.scaleX}, ref {DErrCode})");
            return maptemp2;
        }

        /// <summary>
        /// Same inputs as the non-isw flatness path, but calls the native shape routine; the front
        /// map's scaleX is used, so MapDataFront must be non-null.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetShapeMap(CLR_MELTETIXProc.DoublePixelsMapEx MapDataFront, CLR_MELTETIXProc.DoublePixelsMapEx MapDataBack, double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx maptemp2 = meltetixEX.DoGetShapeMap(MapDataFront, MapDataBack, EdgeExclusion, MapDataFront.scaleX, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetShapeMap(MapDataFront, MapDataBack, {EdgeExclusion}, {MapDataFront.scaleX}, ref {DErrCode})");
            return maptemp2;
        }

        /// <summary>
        /// Single-side shape map; like GetSingleFlatnessMap it takes the scale from MapData.scaleX.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetSingleShapeMap(CLR_MELTETIXProc.DoublePixelsMapEx MapData,Boolean isfront,double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx maptemp2 = meltetixEX.DoGetSingleSideShapeMap(MapData, isfront, EdgeExclusion, MapData.scaleX, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetSingleSideShapeMap(MapData, {isfront}, {EdgeExclusion}, {MapData.scaleX}, ref {DErrCode})");
            return maptemp2;
        }
        /// <summary>
        /// The second native argument is fixed at 5 here, so callers can't choose it; the result is
        /// a new map returned from the native call.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoMedianFilter(CLR_MELTETIXProc.DoublePixelsMapEx inmap)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int Errcode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx returnmap = meltetixEX.DoMedianFilter(
                                                                   inmap,
                                                                   5,
                                                                   ref Errcode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoMedianFilter(inmap, 5, ref {Errcode})");
            return returnmap;
        }
        /// <summary>
        /// Forwards the map unchanged to the native TiltAndOffset and returns its result. The error
        /// code is logged only.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx TiltAndOffset(CLR_MELTETIXProc.DoublePixelsMapEx inmap)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int Errcode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx returnmap = meltetixEX.TiltAndOffset(inmap,
                                                                 ref Errcode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"TiltAndOffset(inmap,  ref {Errcode})");
            return returnmap;
        }


        /// <summary>
        /// Returns per-site results for a grid of SizeXmm by SizeYmm sites. nSites is read and
        /// written by the native side, so the logged value is the one after the call. sel is
        /// forwarded but not logged.
        /// </summary>
        public CLR_MELTETIXProc.WaferSiteInfoExEx[] GetSiteMetrics(CLR_MELTETIXProc.DoublePixelsMapEx heightMap_dpx, int SizeXmm, int SizeYmm, double edgeexclusion, int sel, ref int nSites)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.WaferSiteInfoExEx[] wsis = meltetixEX.DoGetSiteMetric(
                heightMap_dpx,
                SizeXmm,
                SizeYmm,
                edgeexclusion,
                sel,
                ref nSites,
                ref DErrCode
                );
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetSiteMetrics(heightMap_dpx, {SizeXmm}, {SizeYmm}, {edgeexclusion},ref {nSites}, ref {DErrCode})");
            return wsis;
        }

        /// <summary>
        /// Returns null without any native call when InMap or its mapData is null; otherwise it
        /// returns whatever array the native edge-metrics routine produces.
        /// </summary>
        public CLR_MELTETIXProc.WaferEdgeSiteInfoExEx[] DoGetEdgeSiteMetrics(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double Radius, int TotalSector, double edgeexclusion, double r)
        {
            if (InMap != null && InMap.mapData != null)
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                int ErrorCode = 0;
                CLR_MELTETIXProc.WaferEdgeSiteInfoExEx[] result = meltetixEX.DoGetEdgeMetrics(
                                                                            InMap,
                                                                            Radius,
                                                                            TotalSector,
                                                                            edgeexclusion,
                                                                            r,
                                                                            ref ErrorCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetEdgeMetrics(InMap, {Radius}, {TotalSector}, {edgeexclusion},{r}, ref {ErrorCode})");
                return result;
            }
            return null;
        }

        /// <summary>
        /// Fills waferMetrics and returns the native error code, unlike the map methods. The
        /// default density, weight and radius feed the thickness formula below.
        /// </summary>
        public int DoGetShapeMetrics(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double EdgeExclusion, ref CLR_MELTETIXProc.WholeWaferMetricsEx waferMetrics, double wafer_density = 2.33, double wafer_weight = 53, double radius = 10.0)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            const double PI = Math.PI;
            // Thickness is mass divided by (area times density), times 10000. With the defaults:
            // 53 / (π·10²·2.33) = 53 / 731.99 ≈ 0.07241, times 10000 ≈ 724.05. If the inputs are
            // grams, centimetres and g/cm³, that is micrometres. The value is written before the
            // native call, so the routine receives it inside the same structure.
            waferMetrics.WaferThick = wafer_weight / ((PI * radius * radius) * wafer_density) * 10000;
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $" waferMetrics.WaferThick :{waferMetrics.WaferThick}");
            int DErrCode = 0;
            // waferMetrics is passed by ref, so the bow and warp fields logged next are the values
            // the native routine wrote.
            meltetixEX.DoGetShapeMetrics(InMap, ref waferMetrics, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetShapeMetrics(InMap, ref waferMetrics.BowBf:{waferMetrics.BowBf},waferMetrics.WarpBf:{waferMetrics.WarpBf},waferMetrics.Bow3P:{waferMetrics.Bow3P},waferMetrics.Warp3P:{waferMetrics.Warp3P}, {EdgeExclusion}, ref {DErrCode})");
            return DErrCode;
        }
        /// <summary>
        /// Corrects InMap against a stored reference map using coefficients A, B and C. The fitted
        /// coefficient is returned through coeff.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx ShapeCalibration(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double edgeexclusion, double coeffA, double coeffB, double coeffC, ref double coeff)
        {
            // Reset first, so a caller that gets the fallback map sees 0 unless the native call
            // had already written coeff before an exception.
            coeff = 0.0;
            try
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                int ErrorCode = 0;
                // The reference map is read from the executable's folder. When it is missing the
                // read fails, and the method then falls back to InMap.
                string path = System.IO.Path.Combine(AppContext.BaseDirectory, "ShapeCalibration.wfm");
                CLR_MELTETIXProc.DoublePixelsMapEx DataMap = ReadWfmfile(path);
                CLR_MELTETIXProc.DoublePixelsMapEx outmap = meltetixEX.DoShapeCalibration(InMap, DataMap, edgeexclusion, coeffA, coeffB, coeffC, ref coeff, ref ErrorCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoShapeCalibration(coeff:{coeff} ref {ErrorCode})");
                return outmap;
            }
            catch(Exception ex)
            {
                // Any exception, whether from the file read or from the native call, is logged and
                // the uncorrected input map is returned. Callers therefore always get a map back,
                // never an exception from this method.
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Error,"DoShapeCalibration() error,use orignal map" , ex);
                return InMap;
            }
        }
        /// <summary>
        /// Same thickness step as DoGetShapeMetrics, but the flatness routine fills waferMetrics.
        /// The native error code is returned to the caller.
        /// </summary>
        public int DoGetFlatnessmetrics(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double EdgeExclusion, ref CLR_MELTETIXProc.WholeWaferMetricsEx waferMetrics, double wafer_density = 2.33, double wafer_weight = 53, double radius = 10.0)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            const double PI = Math.PI;
            waferMetrics.WaferThick = wafer_weight / ((PI * radius * radius) * wafer_density) * 10000;
            int DErrCode = 0;
            meltetixEX.DoGetFlatnessmetrics(InMap, ref waferMetrics, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetFlatnessmetrics(InMap, ref waferMetrics, {EdgeExclusion}, ref {DErrCode})");
            return DErrCode;
        }

        /// <summary>
        /// Body matches DoGetFlatnessmetrics: it calls the same native flatness routine with the
        /// same arguments, so for the same input both return the same metrics and code.
        /// </summary>
        public int DoGetThicknessmetrics(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double EdgeExclusion, ref CLR_MELTETIXProc.WholeWaferMetricsEx waferMetrics, double wafer_density = 2.33, double wafer_weight = 53, double radius = 10.0)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            const double PI = Math.PI;
            waferMetrics.WaferThick = wafer_weight / ((PI * radius * radius) * wafer_density) * 10000;
            int DErrCode = 0;
            meltetixEX.DoGetFlatnessmetrics(InMap, ref waferMetrics, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetFlatnessmetrics(InMap, ref waferMetrics, {EdgeExclusion}, ref {DErrCode})");
            return DErrCode;
        }

        /// <summary>
        /// Fills sr with warp values: one per angle step over the half-turn, an overall value, X
        /// and Y values at 0 and 90 degrees, and a combined XY value. Always returns 0; no native
        /// error code is read here.
        /// </summary>
        public int DoGetWarpCfTheta(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double edgeexclusion,double Prefit,double Theta, ref ShapeResult sr)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            // A new list replaces any earlier one, so repeated calls don't append to old results.
            sr.Warp_CF_CS = new List<KeyValuePair<double, double>>();
            // Angles start at 0 and stop before 180, so Theta must be positive. Step 15 gives 0,
            // 15, …, 165 (12 entries). Step 50 gives 0, 50, 100, 150 (4 entries), and 180 itself
            // is never included.
            for (double theta = 0; theta < 180; theta += Theta)
            {
                double warp_cfs = meltetixEX.DoGetWarpCfTheta(InMap, Prefit, edgeexclusion, theta);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetWarpCfTheta(InMap, {Prefit}, {edgeexclusion}, {theta})");
                sr.Warp_CF_CS.Add(new KeyValuePair<double, double>(theta, warp_cfs));
            }
            // These calls run after the loop, and the 0 and 90 degree values are computed again
            // rather than taken from the list.
            sr.Warp_CF = meltetixEX.DoGetWarpCf(InMap, Prefit, edgeexclusion);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetWarpCf(InMap, {Prefit}, {edgeexclusion})");
            sr.Warp_CF_X = meltetixEX.DoGetWarpCfTheta(InMap, Prefit, edgeexclusion, 0);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetWarpCfTheta(InMap, {Prefit}, {edgeexclusion}, 0)");
            sr.Warp_CF_Y = meltetixEX.DoGetWarpCfTheta(InMap, Prefit, edgeexclusion, 90);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetWarpCfTheta(InMap, {Prefit}, {edgeexclusion}, 90)");
            // The XY value depends on the two values just stored, so it must come after the X and
            // Y calls.
            sr.Warp_CF_XY = meltetixEX.GetWarpCFXY(sr.Warp_CF_X, sr.Warp_CF_Y);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetWarpCFXY({sr.Warp_CF_X}, {sr.Warp_CF_Y})");
            return 0;
        }

        /// <summary>
        /// Builds an IPD map in three steps: optional shape calibration, then rotation/scaling by
        /// pixelsize, then the native IPD call with a thickness from the weight formula. sel is
        /// forwarded to the native call unchanged.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoGetWaferIPD(CLR_MELTETIXProc.DoublePixelsMapEx inputMap, double pixelsize, double EdgeExclusion,bool isshapecalibrate, int sel,double coeffA,double coeffB,double coeffC, double wafer_density = 2.33, double wafer_weight = 53, double radius = 10.0)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.DoublePixelsMapEx inmap = inputMap;
            // The calibration coefficient is local and dropped; only the corrected map (or the
            // input, on calibration failure) goes on.
            if (isshapecalibrate)
            {
                double coeff = 0.0;
                inmap = ShapeCalibration(inputMap, EdgeExclusion, coeffA, coeffB, coeffC, ref coeff);
            }
            // For a pixelsize other than ≤100, 200 or 500, this returns an empty new map, and that
            // empty map is what reaches the native IPD call.
            CLR_MELTETIXProc.DoublePixelsMapEx imap = RotateNegative90AndScale(inmap, pixelsize);
            const double PI = Math.PI;
            // Same formula as the metrics methods; defaults give about 724.05. Here it is only
            // passed to the native call, not stored.
            double thickness = wafer_weight / ((PI * radius * radius) * wafer_density)*10000;
            CLR_MELTETIXProc.DoublePixelsMapEx outputMap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            int DErrCode = 0;
            // outputMap is created empty and passed by ref, so the native routine fills or
            // replaces it; the error code is logged only.
            meltetixEX.DoGetWaferIPD(imap, ref outputMap, EdgeExclusion, thickness, sel,
                ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetWaferIPD(inputMap, ref outputMap, {EdgeExclusion}, {thickness}, {sel}, ref {DErrCode})");
            return outputMap;
        }

        /// <summary>
        /// Per-site statistics for an IPD map over a sitex by sitey grid, excluding EdgeExclusion
        /// at the rim. DoGetLscMapSites and DoGetNTMapSites make the same native call and differ
        /// only in the log text.
        /// </summary>
        public CLR_MELTETIXProc.WaferSiteStatsEx[] DoGetIPDMapSites(CLR_MELTETIXProc.DoublePixelsMapEx IPDMap, int sitex, int sitey, double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.WaferSiteStatsEx[] IPDSites = meltetixEX.GetSiteStatistics(IPDMap, sitex, sitey, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetSiteStatistics(IPDMap, {sitex}, {sitey}, {EdgeExclusion}, ref {DErrCode})");
            return IPDSites;
        }

        /// <summary>
        /// Gets mean and RMS over the map inside the edge exclusion and reports three times the
        /// RMS. For example, a Sigma of 0.4 gives ThreeSigma 1.2.
        /// </summary>
        public void GetThreeSigmaMean(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double EdgeExclusion, out double ThreeSigma, out double Mean)
        {
            double Mean1 = 0.0;
            double Sigma = 0.0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            meltetixEX.GetMapMeanRMSwithEE(InMap, ref Mean1, ref Sigma, EdgeExclusion);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetMapMeanRMSwithEE(InMap, ref {Mean1}, ref {Sigma}, {EdgeExclusion})");
            // Out parameters are assigned only after the native call returns, so an exception
            // there leaves the caller's variables unassigned.
            ThreeSigma = 3 * Sigma;
            Mean = Mean1;
        }

        /// <summary>
        /// Same preparation as DoGetWaferIPD (optional calibration, then rotation/scaling by
        /// pixelsize), followed by the native local surface curvature calculation, with sel
        /// forwarded.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoGetLSCMap(CLR_MELTETIXProc.DoublePixelsMapEx InMap, int sel, double pixelsize,double EdgeExclusion,bool isshapecalibrate,double coeffA,double coeffB,double coeffC)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.DoublePixelsMapEx inmap = InMap;
            if (isshapecalibrate)
            {
                double coeff = 0.0;
                inmap = ShapeCalibration(InMap, EdgeExclusion, coeffA, coeffB, coeffC, ref coeff);
            }
            int DErrCode = 0;
            // Calibration happens before rotation, so the stored reference map is applied in the
            // input orientation.
            CLR_MELTETIXProc.DoublePixelsMapEx imap = RotateNegative90AndScale(inmap, pixelsize);
            CLR_MELTETIXProc.DoublePixelsMapEx outlscMap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            // outlscMap is filled through ref; an unsupported pixelsize means imap is empty when
            // it gets here.
            meltetixEX.GetWaferLocalSurfaceCurvatures(imap, ref outlscMap, sel, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetWaferLocalSurfaceCurvatures(outrsMap, ref outlscMap, {sel}, ref {DErrCode})");
            return outlscMap;
        }
        /// <summary>
        /// Site statistics for a curvature map; same native call and grid rules as
        /// DoGetIPDMapSites.
        /// </summary>
        public CLR_MELTETIXProc.WaferSiteStatsEx[] DoGetLscMapSites(CLR_MELTETIXProc.DoublePixelsMapEx LSCMap, int sitex, int sitey, double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.WaferSiteStatsEx[] LscSites = meltetixEX.GetSiteStatistics(LSCMap, sitex, sitey, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetSiteStatistics(LSCMap, {sitex}, {sitey}, {EdgeExclusion}, ref {DErrCode})");
            return LscSites;
        }

        /// <summary>
        /// Produces a high-pass filtered map: the edge exclusion is applied in both steps, and
        /// cutoff is passed only to the filter.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoGetNTMap(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double cutoff, double edgeexclusion,double pixelsize)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            // Pixel repair runs before high-pass filtering, so the filter works on the repaired
            // map. The log text records different arguments from the ones actually passed.
            CLR_MELTETIXProc.DoublePixelsMapEx ntmap = meltetixEX.DoPixelRepair(InMap, edgeexclusion, 5);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoPixelRepair(InMap, 2, 2)");
            CLR_MELTETIXProc.DoublePixelsMapEx outMap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            int DErrCode = 0;
            meltetixEX.DoDoubleGaussHighPassFilter(ntmap, ref outMap, cutoff, edgeexclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoDoubleGaussHighPassFilter(InMap, ref outMap, cutoff:{cutoff}, edgeexclusion:{edgeexclusion} ref {DErrCode})");
            return outMap;
        }
        /// <summary>
        /// Site statistics for the filtered map from DoGetNTMap; identical to the other
        /// site-statistics wrappers apart from the log label.
        /// </summary>
        public CLR_MELTETIXProc.WaferSiteStatsEx[] DoGetNTMapSites(CLR_MELTETIXProc.DoublePixelsMapEx NtMap, int sitex, int sitey, double EdgeExclusion)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.WaferSiteStatsEx[] NtSites = meltetixEX.GetSiteStatistics(NtMap, sitex, sitey, EdgeExclusion, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetSiteStatistics(NtMap, {sitex}, {sitey}, {EdgeExclusion}, ref {DErrCode})");
            return NtSites;
        }

        /// <summary>
        /// Returns a threshold from the native routine when tha is true. When tha is false it
        /// returns 0 without creating a native object.
        /// </summary>
        public double GetTHA(CLR_MELTETIXProc.DoublePixelsMapEx InMap, bool tha, double EdegeExclusion, double THACalD, double THAPercent, int WindowType)
        {
            // curT starts at 0, so if the native call leaves it unchanged the caller receives 0,
            // the same as the disabled case.
            if (tha)
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                
                int ErrorCode = 0;
                double curT = 0;
                meltetixEX.GetTHAThres(InMap, EdegeExclusion, THACalD, THAPercent,WindowType, ref curT, ref ErrorCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"GetTHAThres(InMap, {EdegeExclusion}, {THACalD}, {THAPercent},{WindowType}, ref  {curT}, ref {ErrorCode})");
                return curT;
            }
            else { return 0; }
        }

        /// <summary>
        /// Null input returns null with no native call; otherwise it returns the map produced by
        /// the native normalization.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoNormalization(CLR_MELTETIXProc.DoublePixelsMapEx InMap)
        {
            if (InMap != null)
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                CLR_MELTETIXProc.DoublePixelsMapEx imap = meltetixEX.WaferNormalization(InMap);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"WaferNormalization(InMap)");
                return imap;
            }
            return null;
        }

        /// <summary>
        /// Rotates by −90° and, for the coarser sizes, rescales. Unlike RotateNegative90, a null
        /// InMap yields an empty new map rather than null.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx RotateNegative90AndScale(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double pixelsize)
        {
            CLR_MELTETIXProc.DoublePixelsMapEx remap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            if (InMap != null)
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                int DErrCode = 0;
                // Exact comparisons pick the branch: 100 or less rotates only, exactly 200 or 500
                // also rescales. Values such as 150 or 300 match no branch, so no native call runs
                // and the empty remap is returned.
                if (pixelsize <= 100.0)
                {
                    meltetixEX.RotateNegative90(InMap, ref remap, ref DErrCode);
                    WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90(InMap, ref OutMap, ref {DErrCode})");
                }
                else if (pixelsize == 200)
                {
                    meltetixEX.RotateNegative90AndScaleTo200um(InMap, ref remap, ref DErrCode);
                    WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90AndScaleTo200um(InMap, ref OutMap, ref {DErrCode})");
                }
                else if (pixelsize == 500)
                {
                    meltetixEX.RotateNegative90AndScaleTo500um(InMap, ref remap, ref DErrCode);
                    WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90AndScaleTo500um(InMap, ref OutMap, ref {DErrCode})");
                }
            }
            return remap;
        }

        /// <summary>
        /// Plain −90° rotation with no scaling; null input returns null.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx RotateNegative90(CLR_MELTETIXProc.DoublePixelsMapEx InMap)
        {
            if (InMap == null) return null;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            CLR_MELTETIXProc.DoublePixelsMapEx remap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            meltetixEX.RotateNegative90(InMap, ref remap, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90(NormalizationMap, ref OutMap, ref {DErrCode})");
            return remap;
        }

        /// <summary>
        /// Normalizes first and then applies the same pixelsize branches as
        /// RotateNegative90AndScale, so rotation always works on the normalized map. There is no
        /// null check here, and an unmatched pixelsize returns an empty map.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx NormalizationAndRotateNegative90AndScale(CLR_MELTETIXProc.DoublePixelsMapEx InMap, double pixelsize)
        {
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            // Normalization comes before rotation so the rotated output is built from the
            // normalized data.
            CLR_MELTETIXProc.DoublePixelsMapEx imap = meltetixEX.WaferNormalization(InMap);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"WaferNormalization(InMap)");
            CLR_MELTETIXProc.DoublePixelsMapEx remap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            if (pixelsize <= 100.0)
            {
                meltetixEX.RotateNegative90(imap, ref remap, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90(NormalizationMap, ref OutMap, ref {DErrCode})");
            }
            else if (pixelsize == 200)
            {
                meltetixEX.RotateNegative90AndScaleTo200um(imap, ref remap, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90AndScaleTo200um(NormalizationMap, ref OutMap, ref {DErrCode})");
            }
            else if (pixelsize == 500)
            {
                meltetixEX.RotateNegative90AndScaleTo500um(imap, ref remap, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"RotateNegative90AndScaleTo500um(NormalizationMap, ref OutMap, ref {DErrCode})");
            }
            return remap;
        }
        /// <summary>
        /// Asks the native tilt control for a tilt count and two integer arrays, returned through
        /// TiltNum, hx and hy.
        /// </summary>
        public void GetTilt(CLR_MELTETIXProc.DoublePixelsMapEx InMap, ref int TiltNum, ref Int32[] hx, ref Int32[] hy)
        {
            // One-element arrays are put in place before the call, so hx and hy are non-null when
            // passed in; the native side may replace them through ref, and the log shows their
            // final contents.
            hx = new Int32[1];
            hy = new Int32[1];
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            meltetixEX.AutoTiltControl(InMap, ref TiltNum, ref hx, ref hy, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"AutoTiltControl(InMap, ref {TiltNum},ref hx:{string.Join("|",hx)}, ref hy:{string.Join("|",hy)}, ref {DErrCode})");
        }
        /// <summary>
        /// Turns a curvature map into a stress map, using a thickness from the weight formula plus
        /// film thickness and the elastic constants. InMap must be non-null, since its fields are
        /// read directly.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetLSCtoStressMap(CLR_MELTETIXProc.DoublePixelsMapEx InMap,
            double wafer_weight, double FilmThick, double wafer_density = 2.33, double radius = 10.0,
            double YoungModulusE = 130000, double PoissonRadioV = 0.28)
        {
            const double PI = Math.PI;
            // With weight 53 and the defaults this is ≈724.05; only wafer_weight has no default
            // here.
            double thickness = wafer_weight / ((PI * radius * radius) * wafer_density) * 10000;
            // A separate map object is built from InMap's fields, so the native call below works
            // on outMap rather than on the caller's InMap object.
            CLR_MELTETIXProc.DoublePixelsMapEx outMap = new CLR_MELTETIXProc.DoublePixelsMapEx()
            {
                mapData=InMap.mapData,
                
                sizeX=InMap.sizeX,
                sizeY=InMap.sizeY,

                scaleX=InMap.scaleX,
                scaleY=InMap.scaleY,
                scaleZ=InMap.scaleZ, 

                radius=InMap.radius, 
                
                cowX=InMap.cowX,
                cowY=InMap.cowY,notchAngle=InMap.notchAngle
                
            };
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            int DErrCode = 0;
            // outMap goes by ref, so the native routine can write the stress values into it or
            // replace it; that object is what is returned.
            meltetixEX.DoTransferLSCtoStress(ref outMap,
               thickness,
                 FilmThick,
                 YoungModulusE,
                 PoissonRadioV,
              ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoTransferLSCtoStress(ref InMap,  {thickness},  {FilmThick},  {YoungModulusE},  {PoissonRadioV}, ref  {DErrCode})");
            return outMap;
        }


        /// <summary>
        /// Finds the notch angle between angles and anglee and stores it on the caller's map; null
        /// input does nothing.
        /// </summary>
        public void DoNotch(double angles, double anglee, ref CLR_MELTETIXProc.DoublePixelsMapEx InMap)
        {
            if (InMap != null)
            {
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                double sangle = meltetixEX.GetWaferNotch(InMap,
                    angles, anglee);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"{sangle}=GetWaferNotch(ref InMap,  {angles},  {anglee})");
                // The angle is written in place on InMap; the ref parameter itself is never
                // reassigned.
                InMap.notchAngle = sangle;
            }
        }

        /// <summary>
        /// Returns null without a native call when either map is null. Otherwise it returns the
        /// native difference of map1 and map2.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoSubstractMap(CLR_MELTETIXProc.DoublePixelsMapEx map1,CLR_MELTETIXProc.DoublePixelsMapEx map2)
        {
            if(map1!=null&& map2 != null)
            {
                // Starts at −1 rather than 0, so the logged value stays −1 if the native call
                // never writes it.
                int DErrCode = -1;
                CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
                CLR_MELTETIXProc.DoublePixelsMapEx rsMap = meltetixEX.DoSubstractMap(map1, map2, ref DErrCode);
                WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoSubstractMap(map1, map2, ref {DErrCode})");
                return rsMap;
            }
            return null;

        }

        /// <summary>
        /// Applies the X and Y coefficient arrays to MapData, for example the arrays produced by
        /// GetDistorsionXY. Cx and Cy must be non-null, because the log line joins them.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetDistorsionCorrectionMap(CLR_MELTETIXProc.DoublePixelsMapEx MapData, double[] Cx, double[] Cy)
        {
            int DErrCode = -1;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.DoublePixelsMapEx map1 = meltetixEX.DoDistorsionCorrection(MapData, Cx, Cy, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoDistorsionCorrection(MapData, Cx:{string.Join(",", Cx)}, Cy:{string.Join(",", Cy)},ref {DErrCode})");
            return map1;
        }

        /// <summary>
        /// Builds a cavity map from front and back maps; its output can serve as the CavityMap
        /// argument of GetFlatnessMap with isw set.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetCavityMap(CLR_MELTETIXProc.DoublePixelsMapEx MapDataFront, CLR_MELTETIXProc.DoublePixelsMapEx MapDataBack)
        {
            int DErrCode = -1;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.DoublePixelsMapEx map1 = meltetixEX.DoGetCavityMap(MapDataFront, MapDataBack, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoGetCavityMap( MapDataFront,  MapDataBack, ref  {DErrCode})");
            return map1;
        }


        /// <summary>
        /// Computes two pairs of coefficient arrays, A and B, from the front and back maps. Any
        /// arrays the caller passed in are replaced.
        /// </summary>
        public void GetDistorsionXY(CLR_MELTETIXProc.DoublePixelsMapEx MapDataFront, CLR_MELTETIXProc.DoublePixelsMapEx MapDataBack, ref double[] CxA, ref double[] CyA, ref double[] CxB, ref double[] CyB)
        {
            // Each array is allocated with 15 elements before the call; the native side fills them
            // or replaces them through ref, and the log prints their final contents.
            CxA = new double[15];
            CyA = new double[15];
            CxB = new double[15];
            CyB = new double[15];

            int DErrCode = -1;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            meltetixEX.DoDistorsionCalib(MapDataFront, MapDataBack, ref CxA, ref CyA, ref CxB, ref CyB, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"DoDistorsionCalib(MapDataFront, MapDataBack, ref  {string.Join(",",CxA)}, ref  {string.Join(",",CyA)}, ref  {string.Join(", ",CxB)}, ref  {string.Join(", ", CyB)},  ref  {DErrCode})");
        }
        /// <summary>
        /// Copies size, scales, centre, radius, notch angle and data from a native output record
        /// into a map. No native processing happens and nothing is checked, so heightMap must be
        /// non-null.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx MELTETIXOutDataExToDoublePixelEx(CLR_MELTETIXProc.MELTETIXOutDataEx heightMap)
        {
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = new CLR_MELTETIXProc.DoublePixelsMapEx();
            // Dx and Dy are cast to UInt64, so a negative count would wrap to a very large size;
            // the native output is expected to be non-negative.
            DataMap.sizeX = (UInt64)heightMap.Dx;
            DataMap.sizeY = (UInt64)heightMap.Dy;
            DataMap.scaleX = heightMap.XScale;
            DataMap.scaleY = heightMap.YScale;
            DataMap.scaleZ = heightMap.ZScale;

            // The centre row becomes cowY and the centre column becomes cowX, matching rows to Y
            // and columns to X.
            DataMap.cowY = heightMap.WaferCenterRow;
            DataMap.cowX = heightMap.WaferCenterCol;
            DataMap.radius = heightMap.WaferRadius;
            DataMap.notchAngle = heightMap.NotchAngle;
            DataMap.mapData = heightMap.pdwaferMap;
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"MELTETIXOutDataExToDoublePixelEx");
            return DataMap;
        }
        /// <summary>
        /// Runs the native amplitude calculation on intensity frames with the given shrunkSize,
        /// then converts the native output record into a map. The error code is logged only.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetAmplitudeMap(CLR_MELTETIXProc.IntensityFramesDataEx intsDataEx, int shrunkSize)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.MELTETIXOutDataEx heightMap = meltetixEX.GetAmplitudeMap(intsDataEx, shrunkSize, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.GetAmplitudeMap(intsDataEx, {shrunkSize} ,ref {DErrCode})");
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = MELTETIXOutDataExToDoublePixelEx(heightMap);
            return DataMap;
        }

        /// <summary>
        /// Same flow as GetAmplitudeMap, but the native side computes heights.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetHeightMap(CLR_MELTETIXProc.IntensityFramesDataEx intsDataEx, int shrunkSize)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.MELTETIXOutDataEx heightMap = meltetixEX.GetHeightMap(intsDataEx, shrunkSize, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.GetHeightMap(intsDataEx, {shrunkSize} ,ref {DErrCode})");
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = MELTETIXOutDataExToDoublePixelEx(heightMap);
            return DataMap;
        }
        /// <summary>
        /// Height map through the native first-tilt variant; conversion and logging are the same as
        /// in GetHeightMap.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetHeightMapForFirstTilt(CLR_MELTETIXProc.IntensityFramesDataEx intsDataEx, int shrunkSize)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.MELTETIXOutDataEx heightMap = meltetixEX.GetHeightMapForFirstTilt(intsDataEx, shrunkSize, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.GetHeightMapForFirstTilt(intsDataEx, {shrunkSize} ,ref {DErrCode})");
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = MELTETIXOutDataExToDoublePixelEx(heightMap);
            return DataMap;
        }

        /// <summary>
        /// Height map through the native last-few-tilts variant; same conversion and logging as the
        /// other height methods.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetHeightMapForLastFewTilts(CLR_MELTETIXProc.IntensityFramesDataEx intsDataEx, int shrunkSize)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.MELTETIXOutDataEx heightMap = meltetixEX.GetHeightMapForLastFewTilts(intsDataEx, shrunkSize, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.GetHeightMapForLastFewTilts(intsDataEx, {shrunkSize} ,ref {DErrCode})");
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = MELTETIXOutDataExToDoublePixelEx(heightMap);
            return DataMap;

        }

        /// <summary>
        /// Takes two frame sets, intsDataEx and iDataB, for the two-wavelength native routine, then
        /// converts the result as the other height methods do.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx GetHeightMapTwoWavelength(CLR_MELTETIXProc.IntensityFramesDataEx intsDataEx,CLR_MELTETIXProc.IntensityFramesDataEx iDataB, int shrunkSize)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            CLR_MELTETIXProc.MELTETIXOutDataEx heightMap = meltetixEX.GetHeightMapTwoWavelength(intsDataEx, iDataB, shrunkSize, ref DErrCode);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.GetHeightMapTwoWavelength( intsDataEx,  iDataB, {shrunkSize} ,ref {DErrCode})");
            CLR_MELTETIXProc.DoublePixelsMapEx DataMap = MELTETIXOutDataExToDoublePixelEx(heightMap);
            return DataMap;
        }

        /// <summary>
        /// Joins sub-maps into one map using pixel size and two motor positions. TotalSubMaps is
        /// passed separately from the array, so it should agree with AllSubMaps.Length.
        /// </summary>
        public CLR_MELTETIXProc.DoublePixelsMapEx DoMapStitching(CLR_MELTETIXProc.StitchMapEx[] AllSubMaps, int TotalSubMaps, double PixelSize, double Motor1X, double Motor1Y, double Motor2X, double Motor2Y)
        {
            int DErrCode = 0;
            CLR_MELTETIXProc.MELTETIXProcEx meltetixEX = new CLR_MELTETIXProc.MELTETIXProcEx();
            // This native call takes no error-code argument, so nothing about failure is logged;
            // only the arguments are.
            CLR_MELTETIXProc.DoublePixelsMapEx map1 = meltetixEX.DoMapStitching(AllSubMaps,TotalSubMaps, PixelSize, Motor1X, Motor1Y, Motor2X, Motor2Y);
            WGT.Log.LogService.Instance.AddLog(WGT.Log.eLogType.Normal, $"meltetixEX.DoMapStitching( AllSubMaps,  {TotalSubMaps},  {PixelSize},  {Motor1X},  {Motor1Y},  {Motor2X},  {Motor2Y})");
            return map1;
        }
    }
}
