/*
 * Writes height maps and interferometer frames to disk and reads them back, checking that every
 * header field and value survives the round trip. It checks that shape calibration loads its
 * reference from the program folder and leaves a map untouched when the reference file is absent.
 * It checks that the delete and create-folder helpers touch only the paths they are given. It
 * synthesizes nine-frame phase-shifted interferograms of a known surface and checks that each
 * height reconstruction returns that surface up to a constant offset, with invalid pixels off the
 * wafer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CLR_MELTETIXProc;
using MELTETIX.WGT.Models.HostModel;
using Xunit;
using static MELTETIX.CalculateCore.Tests.Wafer;

namespace MELTETIX.CalculateCore.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own instance and therefore its own empty temporary folder, which
        /// Dispose removes with everything in it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WfmHeightMapReadsBackAsWritten()
        {
            DoublePixelsMapEx map = Map((x, y) => 0.5 * x - 0.25 * y);
            // A non-default notch angle shows that this header field is written and read rather
            // than defaulted.
            map.notchAngle = 270;
            string file = Path.Combine(folder, "a.wfm");

            FileHelper.SaveWfmFile_DPX(map, file);
            DoublePixelsMapEx read = new IntFileReader().WfmFileReader(file);

            Assert.Equal((map.sizeX, map.sizeY, map.scaleX, map.scaleY, map.radius, map.cowX, map.cowY, map.notchAngle), (read.sizeX, read.sizeY, read.scaleX, read.scaleY, read.radius, read.cowX, read.cowY, read.notchAngle));
            Assert.All(map.mapData.Zip(read.mapData), p => Assert.Equal(p.First, p.Second, 1e-6));
        }

        [Fact]
        public void ShapeCalibrationReadsItsReferenceFromTheProgramFolder()
        {
            DoublePixelsMapEx reference = Map((x, y) => 0.001 * x * y);
            DoublePixelsMapEx map = Map((x, y) => 0.003 * x * y);
            string file = Path.Combine(AppContext.BaseDirectory, "ShapeCalibration.wfm");
            FileHelper.SaveWfmFile_DPX(reference, file);
            double coeff = 0;

            // The reference is written to the program folder, since calibration looks for it
            // there.
            DoublePixelsMapEx calibrated = CalculateCoreClass.Instance.ShapeCalibration(map, 2, 1, 1, 0, ref coeff);
            File.Delete(file);
            // After the reference file is deleted, calibration returns the very same map object
            // and resets coeff to 0.
            DoublePixelsMapEx unchanged = CalculateCoreClass.Instance.ShapeCalibration(map, 2, 1, 1, 0, ref coeff);

            // The map is three times the reference, so coeff = 1 + 1·3 and 0.003 - 4·0.001 remains.
            Assert.Equal(-0.001 * 20 * 10, At(calibrated, 20, 10), 1e-6);
            Assert.Same(map, unchanged);
            Assert.Equal(0, coeff);
        }

        [Fact]
        public void IntFileReadsBackAsWritten()
        {
            // 4·3 pixels times 9 frames gives 108 bytes, each below 256, so every value survives
            // the byte cast.
            byte[] frames = Enumerable.Range(0, 4 * 3 * 9).Select(i => (byte)i).ToArray();
            string file = Path.Combine(folder, "a.int");

            FileHelper.SaveIntFile(frames, file, 4, 3);
            IntFileReader reader = new IntFileReader();

            Assert.Equal(frames, reader.IntDataAcq(file));
            // The reader reports the width, height and frame count that were written, 9 here.
            Assert.Equal((4, 3, 9), (reader.Dx, reader.Dy, reader.nFrame));
        }

        [Fact]
        public void DeleteHelpersRemoveOnlyWhatTheyName()
        {
            string[] names = { "a.wfm", "a.int", "b.wfm", "b.int" };
            foreach (string name in names) File.WriteAllText(Path.Combine(folder, name), "");
            List<WaveLengthFile> files = new List<WaveLengthFile> { new WaveLengthFile { WaveAFile = Path.Combine(folder, "a.wfm"), WaveBFile = Path.Combine(folder, "b.wfm") } };

            // With the flag, only the .int partners of the listed files are removed. The second
            // call without it removes the .wfm files.
            FileHelper.DeleteFile(files, true);
            Assert.Equal(new[] { "a.wfm", "b.wfm" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            FileHelper.DeleteFile(files);
            Assert.Empty(Directory.GetFiles(folder));

            string file = Path.Combine(folder, "sub", "c.txt");
            // Only the directory part of the path is created; the file itself is not.
            FileHelper.CreateFolder(file);
            Assert.True(Directory.Exists(Path.GetDirectoryName(file)));
            Assert.False(File.Exists(file));

            File.WriteAllText(Path.Combine(folder, "d.txt"), "");
            // Files directly in the folder are deleted, while the subfolder stays.
            FileHelper.DeleteFloderFile(folder);
            Assert.Empty(Directory.GetFiles(folder));
            Assert.True(Directory.Exists(Path.Combine(folder, "sub")));
        }

        // A tilted, bowed wafer of radius 28 pixels on 64 x 64 pixels; outside it the fringes
        // carry no modulation.
        private static double Surface(int row, int col)
        {
            return 0.01 * col + 0.0005 * ((col - 31.5) * (col - 31.5) + (row - 31.5) * (row - 31.5));
        }

        private static bool OnWafer(int row, int col)
        {
            // Pixel centres are measured from 31.5, the middle of a 64-pixel span.
            return Math.Sqrt((col - 31.5) * (col - 31.5) + (row - 31.5) * (row - 31.5)) <= 28;
        }

        private string IntFile(string name, double wavelength)
        {
            byte[] frames = new byte[64 * 64 * 9];
            for (int k = 0; k < 9; k++)
            {
                for (int i = 0; i < 64 * 64; i++)
                {
                    // Reflection doubles the optical path, hence 4π·h/λ. Each of the 9 frames adds
                    // a further 2π/9 of phase shift.
                    double phase = 4 * Math.PI * Surface(i / 64, i % 64) / wavelength + 2 * Math.PI * k / 9;
                    // Intensity swings 100 either side of 128, so it stays between 28 and 228 and
                    // fits a byte. Off the wafer it stays at a flat 128.
                    frames[k * 64 * 64 + i] = (byte)Math.Round(128 + (OnWafer(i / 64, i % 64) ? 100 * Math.Cos(phase) : 0));
                }
            }
            string file = Path.Combine(folder, name);
            FileHelper.SaveIntFile(frames, file, 64, 64);
            return file;
        }

        /// <summary>
        /// The map less the surface is one constant over the wafer, and the border is invalid.
        /// </summary>
        private static void AssertSurface(DoublePixelsMapEx map, double tolerance)
        {
            // Phase gives height only up to a constant, so the offset is taken at pixel (32, 32)
            // and applied everywhere.
            double offset = map.mapData[32 * 64 + 32] - Surface(32, 32);
            for (int i = 0; i < 64 * 64; i++)
            {
                if (OnWafer(i / 64, i % 64)) Assert.Equal(Surface(i / 64, i % 64) + offset, map.mapData[i], tolerance);
                else Assert.Equal(double.MaxValue, map.mapData[i]);
            }
        }

        [Fact]
        public void InterferometerFramesGiveTheSurfaceBack()
        {
            IntensityFramesDataEx a = new IntFileReader().ReadIntData(IntFile("a.int", 0.828));
            // The second set of frames is built at 0.9 µm instead of 0.828 and is read with
            // explicit values.
            IntensityFramesDataEx b = new IntFileReader().ReadIntData(IntFile("b.int", 0.9), 45.045, 0.1, 0.9);
            CalculateCoreClass core = CalculateCoreClass.Instance;

            DoublePixelsMapEx height = core.GetHeightMap(a, 1);
            AssertSurface(height, 0.002);
            // The centre column 31.5 is the middle of the 64 columns.
            Assert.Equal((64UL, 45.045, 31.5), (height.sizeX, height.scaleX, height.cowX));
            AssertSurface(core.GetHeightMapForFirstTilt(a, 1), 0.005);
            AssertSurface(core.GetHeightMapForLastFewTilts(a, 1), 0.005);
            // Combining two wavelengths is checked in both orders, with a looser tolerance than a
            // single wavelength.
            AssertSurface(core.GetHeightMapTwoWavelength(a, b, 1), 0.05);
            AssertSurface(core.GetHeightMapTwoWavelength(b, a, 1), 0.05);
            // The amplitude over valid pixels is the 100 swing put into the frames.
            Assert.All(Valid(core.GetAmplitudeMap(a, 1)), v => Assert.Equal(100, v, 1.0));

            // A factor of 2 halves the size and doubles the pixel pitch.
            DoublePixelsMapEx shrunk = core.GetHeightMap(a, 2);
            Assert.Equal((32UL, 2 * 45.045), (shrunk.sizeX, shrunk.scaleX));
            string wfm = Path.Combine(folder, "a.wfm");
            FileHelper.SaveWfmFile_DPX(height, wfm);
            // The reconstructed map written as .wfm must read back as the same surface.
            AssertSurface(new IntFileReader().WfmFileReader(wfm), 0.002);
        }
    }
}
