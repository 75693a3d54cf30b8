// Stand-in for the native processing library CLR_MELTETIXProc: height maps from phase-shifted
// interferometer frames.
using System;
using System.Linq;

namespace CLR_MELTETIXProc
{
    public partial class MELTETIXProcEx
    {
        public MELTETIXOutDataEx GetHeightMap(IntensityFramesDataEx frames, int shrunkSize, ref int err)
        {
            return Height(frames, shrunkSize, 0, frames?.Frames ?? 0, ref err);
        }

        public MELTETIXOutDataEx GetHeightMapForFirstTilt(IntensityFramesDataEx frames, int shrunkSize, ref int err)
        {
            return Height(frames, shrunkSize, 0, 4, ref err);
        }

        public MELTETIXOutDataEx GetHeightMapForLastFewTilts(IntensityFramesDataEx frames, int shrunkSize, ref int err)
        {
            return Height(frames, shrunkSize, (frames?.Frames ?? 0) - 4, 4, ref err);
        }

        /// <summary>
        /// The modulation amplitude sqrt(b² + c²) of every frame, in place of the height.
        /// </summary>
        public MELTETIXOutDataEx GetAmplitudeMap(IntensityFramesDataEx frames, int shrunkSize, ref int err)
        {
            if (FramesFail(ref err, frames)) return null;
            Fit(frames, shrunkSize, 0, frames.Frames, out int dx, out int dy, out double[] phase, out double[] amplitude);
            return Output(frames, shrunkSize, dx, dy, amplitude);
        }

        /// <summary>
        /// The wrapped phase difference of the two wavelengths, unwrapped, times Λ / (4π) with
        /// the signed Λ = λa·λb / (λb - λa), so the surface keeps the sign of either wavelength.
        /// </summary>
        public MELTETIXOutDataEx GetHeightMapTwoWavelength(IntensityFramesDataEx framesA, IntensityFramesDataEx framesB, int shrunkSize, ref int err)
        {
            if (FramesFail(ref err, framesA) || FramesFail(ref err, framesB)) return null;
            Fit(framesA, shrunkSize, 0, framesA.Frames, out int dx, out int dy, out double[] phaseA, out double[] amplitudeA);
            Fit(framesB, shrunkSize, 0, framesB.Frames, out int dxB, out int dyB, out double[] phaseB, out double[] amplitudeB);
            double[] phase = phaseA.Select((a, i) => Wrap(a - phaseB[i])).ToArray();
            double synthetic = framesA.Wavelength * framesB.Wavelength / (framesB.Wavelength - framesA.Wavelength);
            return Output(framesA, shrunkSize, dx, dy, Unwrap(phase, dx, dy).Select(p => p * synthetic / (4 * Math.PI)).ToArray());
        }

        private static bool FramesFail(ref int err, IntensityFramesDataEx frames)
        {
            err = frames == null || frames.pGBuf == null || frames.pGBuf.Length == 0 || frames.Frames < 3 ? 1 : 0;
            return err != 0;
        }

        /// <summary>
        /// The height φ · Wavelength / (4π) from the frames [first, first + count).
        /// </summary>
        private static MELTETIXOutDataEx Height(IntensityFramesDataEx frames, int shrunkSize, int first, int count, ref int err)
        {
            if (FramesFail(ref err, frames)) return null;
            Fit(frames, shrunkSize, first, count, out int dx, out int dy, out double[] phase, out double[] amplitude);
            return Output(frames, shrunkSize, dx, dy, Unwrap(phase, dx, dy).Select(p => p * frames.Wavelength / (4 * Math.PI)).ToArray());
        }

        /// <summary>
        /// After averaging s×s blocks, fits I_k = a + b·cos δk + c·sin δk (δk = 2πk/Frames) per
        /// pixel; phase = atan2(-c, b) and amplitude sqrt(b² + c²), NaN where the block is masked
        /// or its modulation sqrt(b² + c²) / a (2·sqrt(S² + C²) / ΣI over a full period) is below
        /// Thres.
        /// </summary>
        private static void Fit(IntensityFramesDataEx frames, int shrunkSize, int first, int count, out int dx, out int dy, out double[] phase, out double[] amplitude)
        {
            int s = Math.Max(1, shrunkSize);
            dx = frames.MapDx / s;
            dy = frames.MapDy / s;
            int frameSize = frames.MapDx * frames.MapDy;
            int[] used = Enumerable.Range(first, count).Where(k => k >= 0 && k < frames.Frames).ToArray();
            double[][] terms = used.Select(k => 2 * Math.PI * k / frames.Frames).Select(d => new[] { 1, Math.Cos(d), Math.Sin(d) }).ToArray();
            double[,] normal = new double[3, 3];
            foreach (double[] t in terms)
            {
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++) normal[i, j] += t[i] * t[j];
                }
            }
            phase = new double[dx * dy];
            amplitude = new double[dx * dy];
            for (int row = 0; row < dy; row++)
            {
                for (int col = 0; col < dx; col++)
                {
                    bool masked = false;
                    double[] rhs = new double[3];
                    for (int f = 0; f < used.Length; f++)
                    {
                        double intensity = 0;
                        for (int r = row * s; r < row * s + s; r++)
                        {
                            for (int c = col * s; c < col * s + s; c++)
                            {
                                masked |= frames.pbMask != null && frames.pbMask[r * frames.MapDx + c] != 0;
                                intensity += frames.pGBuf[used[f] * frameSize + r * frames.MapDx + c];
                            }
                        }
                        for (int i = 0; i < 3; i++) rhs[i] += terms[f][i] * intensity / (s * s);
                    }
                    double[] abc = MapMath.Solve(normal, rhs);
                    int p = row * dx + col;
                    double amp = abc == null ? 0 : Math.Sqrt(abc[1] * abc[1] + abc[2] * abc[2]);
                    bool valid = !masked && abc != null && abc[0] > 0 && amp / abc[0] >= frames.Thres;
                    phase[p] = valid ? Math.Atan2(-abc[2], abc[1]) : double.NaN;
                    amplitude[p] = valid ? amp : double.NaN;
                }
            }
        }

        private static double Wrap(double phase)
        {
            return phase - 2 * Math.PI * Math.Round(phase / (2 * Math.PI));
        }

        /// <summary>
        /// Unwraps along each row, then down the centre column, shifting each row with its centre
        /// pixel.
        /// </summary>
        private static double[] Unwrap(double[] wrapped, int dx, int dy)
        {
            double[] phase = (double[])wrapped.Clone();
            for (int row = 0; row < dy; row++)
            {
                double previous = double.NaN;
                for (int col = 0; col < dx; col++)
                {
                    int i = row * dx + col;
                    if (double.IsNaN(phase[i])) continue;
                    if (!double.IsNaN(previous)) phase[i] = previous + Wrap(phase[i] - previous);
                    previous = phase[i];
                }
            }
            int[] valid = Enumerable.Range(0, phase.Length).Where(i => !double.IsNaN(phase[i])).ToArray();
            int centre = valid.Length > 0 ? (int)Math.Round(valid.Average(i => i % dx)) : 0;
            double above = double.NaN;
            for (int row = 0; row < dy; row++)
            {
                double here = phase[row * dx + centre];
                if (double.IsNaN(here)) continue;
                if (!double.IsNaN(above))
                {
                    double shift = above + Wrap(here - above) - here;
                    for (int col = 0; col < dx; col++) phase[row * dx + col] += shift;
                }
                above = phase[row * dx + centre];
            }
            return phase;
        }

        /// <summary>
        /// The output header: pitch PixelSize·s, centre the valid-pixel centroid, radius from the
        /// valid area; NaN becomes the invalid marker.
        /// </summary>
        private static MELTETIXOutDataEx Output(IntensityFramesDataEx frames, int shrunkSize, int dx, int dy, double[] values)
        {
            double pitch = frames.PixelSize * Math.Max(1, shrunkSize);
            int[] valid = Enumerable.Range(0, values.Length).Where(i => !double.IsNaN(values[i])).ToArray();
            return new MELTETIXOutDataEx
            {
                Dx = dx,
                Dy = dy,
                XScale = pitch,
                YScale = pitch,
                ZScale = 1,
                WaferCenterCol = valid.Length > 0 ? valid.Average(i => i % dx) : 0,
                WaferCenterRow = valid.Length > 0 ? valid.Average(i => i / dx) : 0,
                WaferRadius = Math.Sqrt(valid.Length / Math.PI) * pitch / 1000.0,
                NotchAngle = 0,
                pdwaferMap = values.Select(v => double.IsNaN(v) ? MapMath.Invalid : v).ToArray()
            };
        }
    }
}
