/*
 * Checks map operations of the shared core on synthetic wafers, which Map builds from a height
 * formula in mm and At reads back at a point in mm. Each test runs one or a few core calls and
 * compares chosen points with values traced from the formula. Off-wafer pixels hold
 * double.MaxValue. The tests share only the core instance.
 */
using System;
using System.Linq;
using CLR_MELTETIXProc;
using Xunit;
using static MELTETIX.CalculateCore.Tests.Wafer;

namespace MELTETIX.CalculateCore.Tests
{
    public class MapToolTests
    {
        /// <summary>
        /// Every test uses this same instance, so state kept inside it carries over between tests.
        /// </summary>
        private readonly CalculateCoreClass core = CalculateCoreClass.Instance;

        [Fact]
        public void SingleSideMapsSeeTheBackFromBehind()
        {
            DoublePixelsMapEx map = Map((x, y) => 0.01 * (x * x + y * y) + 0.3 * x);

            DoublePixelsMapEx shape = core.GetSingleShapeMap(map, false, EdgeExclusion);
            DoublePixelsMapEx flatness = core.GetSingleFlatnessMap(map, true, EdgeExclusion);

            // The shape is expected to negate each height: at (10, 20) the map holds 0.01·500 +
            // 0.3·10 = 8, so the shape must read -8.
            Assert.Equal(-At(map, 10, 20), At(shape, 10, 20));
            // x = 49 lies on the 50 mm wafer but outside the 2 mm edge exclusion, so the shape
            // marks it invalid.
            Assert.Equal(double.MaxValue, At(shape, 49, 0));
            // The bowl less its best-fit plane: 0.01·r² - 11.52 with the tilt gone.
            Assert.Equal(0.01 * 500 - 11.52, At(flatness, 10, 20), 0.05);
        }

        [Fact]
        public void CavityAndSubtractTakeOneMapFromAnother()
        {
            DoublePixelsMapEx front = Map((x, y) => x + 10);
            DoublePixelsMapEx back = Map((x, y) => y);

            // At (49, 0) the front is 59 and the back is 0, so the cavity expects 59 even inside
            // the exclusion band.
            Assert.Equal(49.0 + 10, At(core.GetCavityMap(front, back), 49, 0));
            // At (-5, 20) the front is 5 and the back is 20, giving -15.
            Assert.Equal(-5.0 + 10 - 20, At(core.DoSubstractMap(front, back), -5, 20));
            Assert.Null(core.DoSubstractMap(front, null));
        }

        [Fact]
        public void DistortionCalibrationMovesTheWaferOntoItsCentre()
        {
            // A wafer of radius 45 mm, and the same wafer 3 mm right of and 2 mm above the centre.
            DoublePixelsMapEx map = Map((x, y) => Math.Sqrt(x * x + y * y) <= 45 ? x : double.MaxValue);
            // Both the validity test and the height are shifted, so only the position of the wafer
            // differs from map.
            DoublePixelsMapEx shifted = Map((x, y) => Math.Sqrt((x - 3) * (x - 3) + (y + 2) * (y + 2)) <= 45 ? x - 3 : double.MaxValue);
            double[] cxA = null, cyA = null, cxB = null, cyB = null;

            core.GetDistorsionXY(shifted, map, ref cxA, ref cyA, ref cxB, ref cyB);
            // Only the first pair of centre arrays drives the correction, and the result must
            // match map pixel for pixel.
            DoublePixelsMapEx corrected = core.GetDistorsionCorrectionMap(shifted, cxA, cyA);

            Assert.Equal(3, cxA[0], 1e-9);
            Assert.Equal(-2, cyA[0], 1e-9);
            Assert.Equal(0, cxB[0], 1e-9);
            Assert.Equal(map.mapData, corrected.mapData);
        }

        [Fact]
        public void NotchIsFoundWhereTheEdgeComesNearest()
        {
            // A V-shaped notch at 270°, 6 mm deep.
            DoublePixelsMapEx map = Map((x, y) => y < 0 && Math.Sqrt(x * x + y * y) > 44 + 2 * Math.Abs(x) ? double.MaxValue : 0.0);

            // The search is limited to 250°–290°, and the angle is written back into the map
            // passed by ref.
            core.DoNotch(250, 290, ref map);

            Assert.Equal(270, map.notchAngle, 1.0);
        }

        [Fact]
        public void TiltIsTheCorrectionOfTheBestFitSlopes()
        {
            int tiltNum = 0;
            int[] hx = null, hy = null;

            core.GetTilt(Map((x, y) => 3 * x - 2 * y + 7), ref tiltNum, ref hx, ref hy);

            // The slopes 3 and -2 are expected back as a single tilt with opposite signs.
            Assert.Equal((1, -3, 2), (tiltNum, hx.Single(), hy.Single()));
        }

        [Fact]
        public void StitchingLevelsAndJoinsShiftedSubMaps()
        {
            DoublePixelsMapEx first = Map((x, y) => 0.01 * x * x);
            // The second sub-map sees the surface 20 mm further along x, with a piston of 5 µm.
            DoublePixelsMapEx second = Map((x, y) => 0.01 * (x + 20) * (x + 20) + 5);
            StitchMapEx[] subMaps = { new StitchMapEx { subMap = first }, new StitchMapEx { subMap = second } };

            // The 20 offset places the second map 20 columns right, widening 101 to 121.
            DoublePixelsMapEx stitched = core.DoMapStitching(subMaps, 2, 1000, 0, 0, 20, 0);

            Assert.Equal((121UL, 101UL), (stitched.sizeX, stitched.sizeY));
            // x = 60 is seen only by the second map, at its x = 40, and the expected 36 shows the
            // 5 µm piston removed.
            Assert.Equal(0.01 * 60 * 60, At(stitched, 60, 0), 1e-9);
            Assert.Equal(0.01 * 10 * 10, At(stitched, 10, 0), 1e-9);
        }

        [Fact]
        public void RotationScalingAndFiltersKeepTheMapInPlace()
        {
            DoublePixelsMapEx map = Map((x, y) => 2 * x + 1);
            // Row 50 and column 20 are the pixel at (-30, 0), which gets a spike of 100.
            map.mapData[50 * 101 + 20] += 100;

            DoublePixelsMapEx rotated = core.RotateNegative90(map);
            DoublePixelsMapEx scaled = core.RotateNegative90AndScale(map, 500);
            DoublePixelsMapEx normalized = core.NormalizationAndRotateNegative90AndScale(map, 200);

            // (x, y) turns to (-y, x).
            Assert.Equal(At(map, 30, 10), At(rotated, -10, 30));
            Assert.Equal((202UL, 500.0), (scaled.sizeX, scaled.scaleX));
            Assert.Equal(At(map, 30, 10), At(scaled, -10, 30));
            // The formula gives 61 at (30, 10), less the mean: 1 from the symmetric plane plus the
            // spike spread over all valid pixels.
            Assert.Equal(2 * 30 - 100.0 / Valid(map).Count(), At(normalized, -10, 30), 1e-9);
            Assert.Null(core.NormalizationAndRotateNegative90AndScale(map, 300).mapData);
            Assert.Equal(0, Valid(core.DoNormalization(map)).Sum(), 1e-6);
            // The median filter should drop the spike, leaving 2·(-30) + 1.
            Assert.Equal(2 * -30 + 1, At(core.DoMedianFilter(map), -30, 0), 1e-9);
            Assert.Equal(0, At(core.TiltAndOffset(Map((x, y) => 2 * x + 1)), 30, 5), 1e-9);
        }
    }
}
