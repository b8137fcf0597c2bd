/*
 * Checks the converters that CoordConverterFactory.Register created per subsystem. Each shifts
 * stage points by the subsystem's theta origin and maps them between the four motion marks. The
 * tests also cover the inverse mapping and alignment, which turns a point about the theta origin
 * before shifting it. They only read the state HostFixture set up for the Host collection, so none
 * needs a restore.
 */
using System.Collections.Generic;
using VisionCommon;
using Xunit;

namespace VisionCalibrator.Tests
{
    /// <summary>
    /// Stage's theta origin is (10, 5); its calibration and conversion systems are neither turned
    /// nor flipped, so a point q from the origin lands at (105, 205) + q between the marks.
    /// </summary>
    [Collection("Host")]
    public class CoordConverterTests
    {
        private static CoordConverter Stage => CoordConverterManager.GetAgent(Host.Stage);

        [Fact]
        public void Register_CreatesOneConverterPerSubsystem()
        {
            var agents = CoordConverterManager.GetAgents();

            // Assert.Equal compares in order, so the subsystems must come as Stage then Flipped;
            // SubSysInfo records match by value.
            Assert.Equal(new[] { Host.Stage, Host.Flipped }, agents.Keys);
            Assert.Same(agents[Host.Stage], Stage);
        }

        [Fact]
        public void CoordConvert_ShiftsByTheThetaOriginAndBlendsTheMarks()
        {
            // (12, 8) is (2, 3) from the origin.
            Host.AssertPoint(107, 208, Stage.CoordConvert(new StaticPoint(12, 8), 10, 10, Host.LL, Host.HL, Host.LH, Host.HH));
            Host.AssertPoint(107, 208, Stage.CoordConvert(12, 8, 10, 10, Host.LL, Host.HL, Host.LH, Host.HH));

            // The list overload returns one motion point per input, in input order; the origin
            // (10, 5) itself lands on the marks' centre (105, 205).
            var motionPoints = Stage.CoordConvert(new List<StaticPoint> { new StaticPoint(12, 8), new StaticPoint(10, 5) }, 10, 10, Host.LL, Host.HL, Host.LH, Host.HH);
            Assert.Equal(2, motionPoints.Count);
            Host.AssertPoint(107, 208, motionPoints[0]);
            Host.AssertPoint(105, 205, motionPoints[1]);
        }

        [Fact]
        public void CoordConvertInverse_FindsTheStaticPointOfTheMotionPoint()
        {
            // Static, and takes no theta origin: the static corners (-5, -5) to (5, 5) pair with
            // LL, HL, LH and HH, 10 apart both ways. So motion (107, 208), which is (2, 3) off the
            // centre (105, 205), maps back to (2, 3).
            var staticPoint = CoordConverter.CoordConvertInverse(new MotionPoint(107, 208),
                new StaticPoint(-5, -5), new StaticPoint(5, -5), new StaticPoint(-5, 5), new StaticPoint(5, 5),
                Host.LL, Host.HL, Host.LH, Host.HH);

            Host.AssertPoint(2, 3, staticPoint);
        }

        [Fact]
        public void Alignment_TurnsAboutTheThetaOriginThenShifts()
        {
            var offsetT = Angle.CreateWithDegree(90);

            // (12, 5) turned by 90° about (10, 5) is (10, 7); shifted by (1, 2): (11, 9).
            Host.AssertPoint(11, 9, Stage.GetAlignedPoint(new StaticPoint(12, 5), 1, 2, offsetT));
            Host.AssertPoint(11, 9, Stage.GetAlignedPoints(new List<StaticPoint> { new StaticPoint(12, 5) }, 1, 2, offsetT)[0]);
            // (11, 9) is (1, 4) from the origin.
            Host.AssertPoint(106, 209, Stage.CoordConvertWithAlignOffset(new StaticPoint(12, 5), 1, 2, offsetT, 10, 10, Host.LL, Host.HL, Host.LH, Host.HH));
            Host.AssertPoint(106, 209, Stage.CoordConvertWithAlignOffset(new List<StaticPoint> { new StaticPoint(12, 5) }, 1, 2, offsetT, 10, 10, Host.LL, Host.HL, Host.LH, Host.HH)[0]);
        }

        [Fact]
        public void GetAlignedPoint_TurnsTheOtherWayWithAFlippedCalibration()
        {
            // Flipped: origin (0, 0), FlipY -1, so 90° turns (2, 0) to (0, -2).
            var flipped = CoordConverterManager.GetAgent(Host.Flipped);

            // Stage turns (12, 5) counter-clockwise by the same 90°; here Flipped's calibration
            // with FlipY -1 reverses the direction.
            Host.AssertPoint(0, -2, flipped.GetAlignedPoint(new StaticPoint(2, 0), 0, 0, Angle.CreateWithDegree(90)));
        }
    }
}
