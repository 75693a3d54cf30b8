// Stand-in for the native processing library CLR_MELTETIXProc: the data types that src/ uses.
using System;

namespace CLR_MELTETIXProc
{
    /// <summary>
    /// A height map: row-major mapData (row * sizeX + col), heights in µm, double.MaxValue for an
    /// invalid pixel; scaleX/scaleY are the pixel pitch in µm, radius is in mm, cowX/cowY the wafer
    /// centre column and row.
    /// </summary>
    public class DoublePixelsMapEx
    {
        public UInt64 sizeX;
        public UInt64 sizeY;
        public double scaleX;
        public double scaleY;
        public double scaleZ;
        public double radius;
        public double cowX;
        public double cowY;
        public double notchAngle;
        public double[] mapData;
    }

    public struct WholeWaferMetricsEx
    {
        public double WaferThick;
        public double TTV;
        public double TirBf;
        public double FpdBf;
        public double AvgThk;
        public double MinThk;
        public double MaxThk;
        public double CtrThk;
        public double BowBf;
        public double WarpBf;
        public double Bow3P;
        public double Warp3P;
    }

    public class WaferSiteInfoExEx
    {
        public int SiteID;
        public int rowNo;
        public int colNo;
        public double SBIR;
        public double SFQR;
        public double SFQD;
        public double SBID;
    }

    public class WaferEdgeSiteInfoExEx
    {
        public double ESBIR;
        public double ESFQR;
        public double ESBID;
        public double ESFQD;
        public double ZDD_3;
    }

    public class WaferSiteStatsEx
    {
        public int SiteID;
        public int RowNo;
        public int ColNo;
        public double Min;
        public double Max;
        public double Mean;
        public double Sigma;
        public double PV;
    }

    /// <summary>
    /// Phase-shifted intensity frames: Frames consecutive MapDx x MapDy byte images in pGBuf,
    /// pbMask non-zero where a pixel is masked out.
    /// </summary>
    public class IntensityFramesDataEx
    {
        public byte[] pGBuf;
        public byte[] pbMask;
        public int Frames;
        public int MapDx;
        public int MapDy;
        public double Thres;
        public double PixelSize;
        public double Wavelength;
    }

    public class MELTETIXOutDataEx
    {
        public int Dx;
        public int Dy;
        public double XScale;
        public double YScale;
        public double ZScale;
        public double WaferCenterRow;
        public double WaferCenterCol;
        public double WaferRadius;
        public double NotchAngle;
        public double[] pdwaferMap;
    }

    public class StitchMapEx
    {
        public DoublePixelsMapEx subMap;
    }
}
