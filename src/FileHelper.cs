/*
 * Deletes measurement files, creates folders, and writes two binary layouts: raw intensity frames
 * behind an IntFileHeader, and height maps stored as int pixels behind a MeltetixMapFileHeader.
 * Each delete and folder step catches and logs its own exceptions through LogService, so one
 * failed path does not stop the rest of a list or folder. SaveWfmFile_DPX calls dMapTonMap before
 * it marshals the header, because that call sets both the int pixels and the ZScale written into
 * the header. IntFileReader reads these files back and expects the same field order.
 */
using CLR_MELTETIXProc;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using MELTETIX.WGT.Models.HostModel;
using MELTETIX.WGT.Log;
using static MELTETIX.CalculateCore.IntFileReader;

namespace MELTETIX.CalculateCore
{
    public class FileHelper
    {
        /// <summary>
        /// With isw false, deletes each entry's A and B paths as stored. With isw true, it deletes
        /// the paths made by replacing ".wfm" with ".int". An exception on one entry is logged and
        /// the loop goes on to the next entry.
        /// </summary>
        public static void DeleteFile(List<WaveLengthFile> files, bool isw = false)
        {
            foreach (WaveLengthFile one in files)
            {
                try
                {
                    if (!isw)
                    {
                        if (!string.IsNullOrEmpty(one.WaveAFile) && File.Exists(one.WaveAFile))
                        {
                            File.Delete(one.WaveAFile);
                            // The log text holds the entry's string form, not the deleted path.
                            LogService.Instance.AddLog(eLogType.INFO, string.Format("DeleteFile({0}) Completed:", one));
                        }
                        if (!string.IsNullOrEmpty(one.WaveBFile) && File.Exists(one.WaveBFile))
                        {
                            File.Delete(one.WaveBFile);
                            LogService.Instance.AddLog(eLogType.INFO, string.Format("DeleteFile({0}) Completed:", one));
                        }
                    }
                    else
                    {
                        // Replace changes every ".wfm" in the path, and a path without ".wfm"
                        // stays as it is. A null WaveAFile throws here, and the catch below then
                        // skips the B file of that entry.
                        string WaveAFileInt = one.WaveAFile.Replace(".wfm", ".int");
                        if (!string.IsNullOrEmpty(WaveAFileInt) && File.Exists(WaveAFileInt))
                        {
                            File.Delete(WaveAFileInt);
                            LogService.Instance.AddLog(eLogType.INFO, $"DeleteFile({WaveAFileInt}) Completed:");
                        }
                        string WaveBFileInt = one.WaveBFile.Replace(".wfm", ".int");
                        if (!string.IsNullOrEmpty(WaveBFileInt) && File.Exists(WaveBFileInt))
                        {
                            File.Delete(WaveBFileInt);
                            LogService.Instance.AddLog(eLogType.INFO, $"DeleteFile({WaveBFileInt}) Completed:");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogService.Instance.AddLog(eLogType.ERROR, string.Format("DeleteFile({0}) Error:", one), ex);
                }
            }
        }
        /// <summary>
        /// Directory.GetFiles without a search option lists only the top level, so subfolders and
        /// their files are left in place. The inner try lets one failed file be logged while the
        /// others are still deleted. The outer try covers a folder that is missing or cannot be
        /// listed.
        /// </summary>
        public static void DeleteFloderFile(string Folder)
        {
            try
            {
                foreach (string file in Directory.GetFiles(Folder))
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            LogService.Instance.AddLog(eLogType.INFO, "DeleteFile(" + file + ") Completed:");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Instance.AddLog(eLogType.ERROR, "DeleteFile(" + file + ") Error:", ex);
                    }
                }
            }
            catch (Exception exDir)
            {
                LogService.Instance.AddLog(eLogType.ERROR, "DeleteFloderFile Error:", exDir);
            }
        }
        /// <summary>
        /// The argument is a file path. Only its directory part is created, so that a later
        /// FileStream with FileMode.Create can open the file.
        /// </summary>
        public static void CreateFolder(string filenname)
        {
            // GetDirectoryName runs before the try, so only the existence check and the creation
            // are covered by the log below.
            string FullName = Path.GetDirectoryName(filenname);
            try
            {
                if (!Directory.Exists(FullName))
                {
                    Directory.CreateDirectory(FullName);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.AddLog(eLogType.ERROR, "CreateDirectory(" + FullName + ") Error:", ex);
            }
        }
        /// <summary>
        /// Writes the header and then fbuffer unchanged. The header always says 9 frames of one
        /// byte per pixel, so IntFileReader takes Dx*Dy*9 bytes after the header whatever length
        /// fbuffer has.
        /// </summary>
        public static void SaveIntFile(byte[] fbuffer, string path, int camFullDx, int camFullDy)
        {
            IntFileHeader fileHeader = new IntFileHeader();
            fileHeader.Dx = camFullDx;
            fileHeader.Dy = camFullDy;
            fileHeader.WordInt = false;
            fileHeader.MaxVideoFrame = 9;
            // By default, bool in a marshalled struct is a 4-byte Win32 BOOL, so this header is 16
            // bytes. That matches the four 4-byte reads in IntFileReader.
            int iSz = Marshal.SizeOf(fileHeader);
            byte[] aFHeader = new byte[iSz];
            IntPtr pH = Marshal.AllocHGlobal(iSz);
            Marshal.StructureToPtr(fileHeader, pH, true);
            Marshal.Copy(pH, aFHeader, 0, iSz);
            Marshal.FreeHGlobal(pH);
            using (FileStream wfile = new FileStream(path, FileMode.Create))
            {
                wfile.Write(aFHeader, 0, aFHeader.Length);
                wfile.Write(fbuffer, 0, fbuffer.Length);
                wfile.Flush();
            }
        }
        /// <summary>
        /// Writes a .wfm height map: the MeltetixMapFileHeader, then one int per pixel. Heights are
        /// stored as int, and the ZScale saved in the header turns them back into heights.
        /// </summary>
        public static void SaveWfmFile_DPX(DoublePixelsMapEx oData, string filename)
        {
            MeltetixMapFileHeader fileHeader = new MeltetixMapFileHeader();
            fileHeader.MapDx = (int)oData.sizeX;
            fileHeader.MapDy = (int)oData.sizeY;
            fileHeader.XScale = oData.scaleX;
            fileHeader.YScale = oData.scaleY;
            // The map centre is half the map size, not the wafer centre set below.
            fileHeader.MapXc = oData.sizeX / 2.0;
            fileHeader.MapYc = oData.sizeY / 2.0;
            fileHeader.WaferRadius = oData.radius;
            fileHeader.WaferCenterRow = oData.cowY;
            fileHeader.WaferCenterCol = oData.cowX;
            fileHeader.NotchAngle = oData.notchAngle;
            fileHeader.PixelSize = oData.scaleX;
            // dMapTonMap overwrites this value with the scale it derives from the data.
            fileHeader.ZScale = oData.scaleZ;
            int BufSize = oData.mapData.Length;
            int[] pnMap = new int[BufSize];
            dMapTonMap(oData.mapData, ref pnMap, BufSize, ref fileHeader.ZScale);
            using FileStream wfile = new FileStream(filename, FileMode.Create, FileAccess.Write);
            // Two ints followed by ten doubles give 8 + 80 = 88 bytes with no padding.
            // WfmFileReader reads the same 88 bytes in the same order.
            int iSize = Marshal.SizeOf(fileHeader);
            byte[] aBufbyte = new byte[iSize];
            IntPtr pH = Marshal.AllocHGlobal(iSize);
            Marshal.StructureToPtr(fileHeader, pH, true);
            Marshal.Copy(pH, aBufbyte, 0, iSize);
            Marshal.FreeHGlobal(pH);
            wfile.Write(aBufbyte, 0, iSize);
            // BlockCopy keeps the machine byte order of the ints, which is the order BitConverter
            // uses when reading them back.
            byte[] bufByte = new byte[BufSize * sizeof(int)];
            Buffer.BlockCopy(pnMap, 0, bufByte, 0, BufSize * sizeof(int));
            wfile.Write(bufByte, 0, BufSize * sizeof(int));
            wfile.Flush();
            wfile.Close();
        }

        /// <summary>
        /// Turns heights into ints and returns through scale the factor that turns them back.
        /// double.MaxValue marks an invalid pixel and becomes int.MaxValue. The minimum and maximum
        /// are taken over valid pixels only.
        /// </summary>
        private static void dMapTonMap(double[] pdMap, ref int[] pnMap, int BufSize, ref double scale)
        {
            double aveValue = 0;
            int count = 0;
            double maxValue = double.MinValue;
            double minValue = double.MaxValue;
            scale = 1.0;
            for (int i = 0; i < BufSize; i++)
            {
                if (pdMap[i] != double.MaxValue)
                {
                    double fVal = pdMap[i];
                    if (fVal > maxValue) maxValue = fVal;
                    if (fVal < minValue) minValue = fVal;
                    aveValue += fVal;
                    count++;
                }
            }
            // This covers a map with no valid pixels as well as a flat one at zero. With none
            // valid, maxValue stays double.MinValue, and its cast to int is not a defined height.
            // A flat map at any other height takes the scaled branch below.
            if (maxValue < minValue || (maxValue == 0.0 && minValue == 0.0))
            {
                // With no valid pixels every entry becomes int.MaxValue. For a flat zero map the
                // valid entries become 0, and scale stays 1.0.
                for (int i = 0; i < BufSize; i++) pnMap[i] = pdMap[i] != double.MaxValue ? (int)maxValue : int.MaxValue;
            }
            else
            {
                // Worked case: min -2, max 1.5 gives ft = 2 and scaleScope = 2147483647 / 8 ≈
                // 268435455.9. A height of 1.5 is stored as 402653183, and scale ≈ 3.725e-9. The
                // largest magnitude maps to about a quarter of int.MaxValue, so no valid pixel
                // reaches the int.MaxValue marker.
                double ft = Math.Abs(minValue);
                if (maxValue > ft) ft = maxValue;
                double scaleScope = int.MaxValue / (ft * 4);
                for (int i = 0; i < BufSize; i++) pnMap[i] = pdMap[i] != double.MaxValue ? (int)(pdMap[i] * scaleScope) : int.MaxValue;
                scale = 1.0 / scaleScope;
            }
        }
    }

}
