/*
 * Reads the binary files written by FileHelper. ReadIntData and IntDataAcq parse a 16-byte header
 * (width, height, a 4-byte word flag, frame count) and then read the frame bytes behind it.
 * ReadIntData also splits those bytes into frames and packs them with caller parameters into an
 * IntensityFramesDataEx. WfmFileReader reads the 88-byte map header field by field and turns the
 * stored ints back into heights through nMapTodMap. Both intensity readers keep the parsed header
 * and buffer in instance fields, so an instance holds the values of the last file it read, exposed
 * through Dx, Dy and nFrame.
 */
using CLR_MELTETIXProc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using MELTETIX.WGT.Log;
using MELTETIX.WGT.Models.HostModel;

namespace MELTETIX.CalculateCore
{

    /// <summary>
    /// Holds the parsed header and the per-frame byte arrays while ReadIntData builds its result.
    /// </summary>
    public struct IntFileData {
        public int CamDx;
        public int CamDy;
        public int nframes;
        public List<byte[]> imageFrames;
    }

    /// <summary>
    /// Layout written by SaveIntFile. Its 4-byte marshalled bool makes the header 16 bytes.
    /// </summary>
    struct IntFileHeader {
        public int Dx;
        public int Dy;
        public bool WordInt;
        public int MaxVideoFrame;
    }

    /// <summary>
    /// Field order is the order on disk. WfmFileReader reads the fields in exactly this sequence.
    /// </summary>
    struct MeltetixMapFileHeader {
        public int MapDx;
        public int MapDy;
        public double XScale;
        public double YScale;
        public double ZScale;
        public double MapXc;
        public double MapYc;
        public double WaferRadius;
        public double WaferCenterRow;
        public double WaferCenterCol;
        public double NotchAngle;
        public double PixelSize;
    }

    public class IntFileReader
    {
        List<byte[]> imageFrames=new List<byte[]>();
        int CamDx;
        int CamDy;
        bool WordInt;
        int MaxVideoFrame;
        /// <summary>
        /// gBufSize is the byte count of all frames and BufSize that of one frame. Both double when
        /// WordInt is set, since each pixel then takes two bytes.
        /// </summary>
        int gBufSize;
        int BufSize;
        byte[] bgBuf;
        /// <summary>
        /// Both intensity readers overwrite these fields from the file header, so a value set
        /// through a property is replaced by the next read.
        /// </summary>
        public int Dx { get => CamDx; set => CamDx = value; }
        public int Dy { get => CamDy; set => CamDy = value; }
        public int nFrame { get => MaxVideoFrame; set => MaxVideoFrame = value; }
        public void Dispose()
        { 
            
        }

        public IntensityFramesDataEx ReadIntData(string readfile, double pixelsize = 45.045, double threshold = 0.1, double wavelength = 0.828, int framesnum = 9)
        {
            LogService.Instance.AddLog(eLogType.INFO, string.Format("Enter into ReadIntData({0},{1},{2},{3},{4})", readfile, pixelsize, threshold, wavelength, framesnum));
            IntFileData intFileData;
            List<byte[]> pby = new List<byte[]>();
            FileStream rfile = new FileStream(readfile, FileMode.Open, FileAccess.Read);
            byte[] intbuf = new byte[4];
            byte[] intbuf2 = new byte[4];
            byte[] boolbuf = new byte[4];
            byte[] intbuf3 = new byte[4];
            rfile.Read(intbuf, 0, intbuf.Length);
            CamDx = BitConverter.ToInt32(intbuf, 0);
            rfile.Read(intbuf2, 0, intbuf2.Length);
            CamDy = BitConverter.ToInt32(intbuf2, 0);
            rfile.Read(boolbuf, 0, boolbuf.Length);
            // ToBoolean checks only the first of the four bytes; any nonzero value means two bytes
            // per pixel.
            WordInt = BitConverter.ToBoolean(boolbuf, 0);
            rfile.Read(intbuf3, 0, intbuf3.Length);
            MaxVideoFrame = BitConverter.ToInt32(intbuf3, 0);
            // Example: a 640x480 file with 9 frames gives BufSize 307200 and gBufSize 2764800.
            // With WordInt set, one frame is 614400 bytes.
            if (!WordInt)
            { gBufSize = CamDx * CamDy * MaxVideoFrame; BufSize = CamDx * CamDy; }
            else
            { gBufSize = 2 * CamDx * CamDy * MaxVideoFrame; BufSize = (2 * CamDx) * CamDy; }
            bgBuf = new byte[gBufSize];
            rfile.Read(bgBuf, 0, gBufSize);
            for (int h = 0; h < MaxVideoFrame; h++)
            {
                byte[] frame = new byte[BufSize];
                int ibgBegin = h * BufSize;
                System.Buffer.BlockCopy(bgBuf, ibgBegin, frame, 0, BufSize);
                pby.Add(frame);
            }
            intFileData.CamDx = CamDx;
            intFileData.CamDy = CamDy;
            intFileData.nframes = MaxVideoFrame;
            intFileData.imageFrames = pby;
            rfile.Flush();
            rfile.Close();
            IntensityFramesDataEx acqdata = new IntensityFramesDataEx();
            int iW = intFileData.CamDx, iH = intFileData.CamDy;
            // Each frame is copied whole into a slot of iW*iH bytes, which matches one-byte
            // pixels. framesnum must not exceed the frame count in the header, or imageFrames[t]
            // throws.
            byte[] g_pGBuf = new byte[iW * iH * framesnum];
            // The mask is one byte per pixel and starts all zero.
            byte[] pbMask = new byte[iW * iH];
            for (int t = 0; t < framesnum; t++)
            {
                intFileData.imageFrames[t].CopyTo(g_pGBuf, t * iW * iH);
            }
            acqdata.pGBuf = g_pGBuf;
            acqdata.pbMask = pbMask;
            acqdata.Frames = framesnum;
            acqdata.MapDx = intFileData.CamDx;
            acqdata.MapDy = intFileData.CamDy;
            acqdata.Thres = threshold;
            acqdata.PixelSize = pixelsize;
            acqdata.Wavelength = wavelength;
            return acqdata;
        }

        /// <summary>
        /// Reads the same header as ReadIntData but returns all frames as one block without
        /// splitting it. The block is also kept in bgBuf.
        /// </summary>
        public byte[] IntDataAcq(string readfile)
        {
            FileStream rfile = new FileStream(readfile, FileMode.Open, FileAccess.Read);
            byte[] intbuf = new byte[4];
            byte[] intbuf2 = new byte[4];
            byte[] boolbuf = new byte[4];
            byte[] intbuf3 = new byte[4];
            rfile.Read(intbuf, 0, intbuf.Length);
            CamDx = BitConverter.ToInt32(intbuf, 0);
            rfile.Read(intbuf2, 0, intbuf2.Length);
            CamDy = BitConverter.ToInt32(intbuf2, 0);
            rfile.Read(boolbuf, 0, boolbuf.Length);
            WordInt = BitConverter.ToBoolean(boolbuf, 0);
            rfile.Read(intbuf3, 0, intbuf3.Length);
            MaxVideoFrame = BitConverter.ToInt32(intbuf3, 0);
            if (!WordInt)
            { gBufSize = CamDx * CamDy * MaxVideoFrame; BufSize = CamDx * CamDy; }
            else
            { gBufSize = 2 * CamDx * CamDy * MaxVideoFrame; BufSize = (2 * CamDx) * CamDy; }
            bgBuf = new byte[gBufSize];
            rfile.Read(bgBuf, 0, gBufSize);
            rfile.Flush();
            rfile.Close();
            rfile.Dispose();
            return bgBuf;
        }

        /// <summary>
        /// Reads a .wfm file written by SaveWfmFile_DPX. The header must be read in exactly the
        /// order of MeltetixMapFileHeader.
        /// </summary>
        public DoublePixelsMapEx WfmFileReader(string readFile)
        {
            DoublePixelsMapEx dMap = new DoublePixelsMapEx();
            FileStream rfile = new FileStream(readFile, FileMode.Open, FileAccess.Read);
            byte[] intbuf = new byte[4];
            byte[] intbuf2 = new byte[4];
            byte[] doublebuf = new byte[8];
            byte[] doublebuf2 = new byte[8];
            byte[] doublebuf3 = new byte[8];
            byte[] doublebuf4 = new byte[8];
            byte[] doublebuf5 = new byte[8];
            byte[] doublebuf6 = new byte[8];
            byte[] doublebuf7 = new byte[8];
            byte[] doublebuf8 = new byte[8];
            byte[] doublebuf9 = new byte[8];
            byte[] doublebuf10 = new byte[8];
            rfile.Read(intbuf, 0, intbuf.Length);
            int sizeX = BitConverter.ToInt32(intbuf, 0);
            // The signed sizes from the file are cast to ulong for the map, while the signed
            // values are still used for the buffer size below.
            dMap.sizeX = (ulong)sizeX;
            rfile.Read(intbuf2, 0, intbuf2.Length);
            int sizeY = BitConverter.ToInt32(intbuf2, 0);
            dMap.sizeY = (ulong)sizeY;
            rfile.Read(doublebuf, 0, doublebuf.Length);
            double scaleX = BitConverter.ToDouble(doublebuf, 0);
            dMap.scaleX = scaleX;
            rfile.Read(doublebuf2, 0, doublebuf2.Length);
            double scaleY = BitConverter.ToDouble(doublebuf2, 0);
            dMap.scaleY = scaleY;
            rfile.Read(doublebuf3, 0, doublebuf3.Length);
            double dZScale = BitConverter.ToDouble(doublebuf3, 0);
            dMap.scaleZ = dZScale;
            rfile.Read(doublebuf4, 0, doublebuf4.Length);
            // Xc and Yc are read only to move past them; the returned map does not keep them.
            double Xc = BitConverter.ToDouble(doublebuf4, 0);
            rfile.Read(doublebuf5, 0, doublebuf5.Length);
            double Yc = BitConverter.ToDouble(doublebuf5, 0);
            rfile.Read(doublebuf6, 0, doublebuf6.Length);
            double radius = BitConverter.ToDouble(doublebuf6, 0);
            dMap.radius = radius;
            rfile.Read(doublebuf7, 0, doublebuf7.Length);
            double waferCenterRow = BitConverter.ToDouble(doublebuf7, 0);
            dMap.cowY = waferCenterRow;
            rfile.Read(doublebuf8, 0, doublebuf8.Length);
            double waferCenterCol = BitConverter.ToDouble(doublebuf8, 0);
            dMap.cowX = waferCenterCol;
            rfile.Read(doublebuf9, 0, doublebuf9.Length);
            double notchAngle = BitConverter.ToDouble(doublebuf9, 0);
            dMap.notchAngle = notchAngle;
            rfile.Read(doublebuf10, 0, doublebuf10.Length);
            // The last header double (PixelSize) is read and then dropped; only ZScale rescales
            // the pixels.
            double dScale = BitConverter.ToDouble(doublebuf10, 0);
            // The header is followed by sizeX*sizeY ints, one per pixel, in row order.
            int iBufSize = sizeX * sizeY;
            byte[] intbuffer = new byte[iBufSize * Marshal.SizeOf(typeof(int))];
            rfile.Read(intbuffer, 0, iBufSize * Marshal.SizeOf(typeof(int)));
            int[] pnMap = new int[iBufSize];
            Buffer.BlockCopy(intbuffer, 0, pnMap, 0, intbuffer.Length);
            dMap.mapData = nMapTodMap(sizeX, sizeY, dZScale, pnMap);
            rfile.Flush();
            rfile.Close();
            return dMap;
        }

        /// <summary>
        /// Reads four bytes as a big-endian int, highest byte first: {0x00, 0x00, 0x01, 0x02} gives
        /// 258. This is the opposite order to BitConverter on little-endian machines.
        /// </summary>
        public static int byteArrayToInt(byte[] bytes){
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                int shift = (4 - 1 - i) * 8;
                value += (bytes[i] & 0x000000FF) << shift;// 往高位游  
            }
            return value;
        }

        /// <summary>
        /// Reverses dMapTonMap: int.MaxValue becomes double.MaxValue again, and every other value
        /// is multiplied by ZScale. Continuing the FileHelper example, 402653183 × 3.725e-9 ≈ 1.5.
        /// </summary>
        private double[] nMapTodMap(int MapDx,int MapDy, double ZScale, int[] pnMap)
        {
            double[] pdMap = new double[MapDx * MapDy];
            for (int row = 0; row < MapDy; row++)
            {
                int rAdd = row * MapDx;
                for (int col = 0; col < MapDx; col++)
                {
                    int p = rAdd + col;
                    int nh = pnMap[p];
                    pdMap[p] = nh != int.MaxValue ? nh * ZScale : double.MaxValue;
                }
            }
            return pdMap;
        }
    }

}
