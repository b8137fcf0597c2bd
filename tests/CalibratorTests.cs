/*
 * Exercises the calibrators that CalibratorFactory.Register created per FOV, reached through
 * CalibratorManager and through the CalManager it puts into CalAdapter. It covers image-to-stage
 * and back, trial transforms with candidate values, the fits for pixel size, error rotation and
 * theta origin, reloading on recipe and device events, and the managers' registration rules. All
 * tests share the process-wide state HostFixture sets up once for the Host collection, and xUnit
 * runs tests of one collection one at a time. Tests that reload recipes, activate a camera or
 * change a stored config restore that state in finally blocks.
 */
using System;
using System.Collections.Generic;
using Aurora.Api.DataType;
using VisionCommon;
using Xunit;

namespace VisionCalibrator.Tests
{
    /// <summary>
    /// Image point (600, 300) is (100, -100) px from the centre. On Left (camera 1 not turned,
    /// pixel size (0.01, 0.02), FOV centre (100, 50)) that is (1, -2) mm: stage (101, 48).
    /// </summary>
    [Collection("Host")]
    public class CalibratorTests
    {
        private static readonly ImagePoint Point = new ImagePoint(600, 300);

        /// <summary>
        /// Looked up on every access, not cached, so each use reads what the manager holds at that
        /// moment.
        /// </summary>
        private static Calibrator Left => CalibratorManager.GetCalibrator(Host.Left);

        [Fact]
        public void Register_CreatesOneCalibratorPerFov_AndTheCalManager()
        {
            var calibrators = CalibratorManager.GetCalibrators();

            // Assert.Equal compares the sequences in order, so this also pins the key order; keys
            // match by subsystem and FOV id, since FovInfo equality ignores the name.
            Assert.Equal(new[] { Host.Left, Host.Right, Host.FlippedFov }, calibrators.Keys);
            Assert.Same(calibrators[Host.Right], CalibratorManager.GetCalibrator(Host.Right));
            Assert.IsType<CalManager>(CalAdapter.Instance.CalManager);
        }

        [Fact]
        public void ImageToStage_AndNullOnFailure()
        {
            Host.AssertPoint(101, 48, Left.TransformToCalibratedSpace(Point, Host.Size));
            Assert.Null(Left.TransformToCalibratedSpace(null, Host.Size));
            Host.AssertPoint(101, 48, CalAdapter.Instance.CalManager.TransformToCalibratedSpace(Host.Left, Point, Host.Size));
        }

        [Fact]
        public void StageToImage_AndNullOnFailure()
        {
            // The inverse of the class summary's trace: (101, 48) less centre (100, 50) is (1, -2)
            // mm, divided by (0.01, 0.02) is (100, -100) px, plus (500, 400) gives (600, 300).
            Host.AssertPoint(600, 300, Left.TransformToImagePoint(new StaticPoint(101, 48), Host.Size));
            Assert.Null(Left.TransformToImagePoint(null, Host.Size));
            Host.AssertPoint(600, 300, CalAdapter.Instance.CalManager.TransformToImagePoint(Host.Left, new StaticPoint(101, 48), Host.Size));
        }

        [Fact]
        public void TrialTransforms_UseTheCandidateErrorRotationAndPixelSize()
        {
            // The trial calls take the error rotation and pixel size from their arguments. With
            // 90° and (0.01, 0.01) the turned point scales to (-1, -1) mm, so (99, 49) from centre
            // (100, 50). With no rotation the X variant gives (3, -2) mm, so (103, 48), and the Y
            // variant gives (1, -3) mm, so (101, 47).
            var noRotation = Angle.CreateWithDegree(0);

            // (100, -100) px turned back by 90° is (-100, -100).
            Host.AssertPoint(99, 49, Left.TransformToCalibratedSpace(Point, Host.Size, Angle.CreateWithDegree(90), new StaticPoint(0.01, 0.01)));
            // Pixel size (0.03, 0.02): X replaced, the recipe's Y kept.
            Host.AssertPoint(103, 48, Left.TransformToCalibratedSpaceWithPixelX(Point, Host.Size, noRotation, 0.03));
            // Pixel size (0.01, 0.03).
            Host.AssertPoint(101, 47, Left.TransformToCalibratedSpaceWithPixelY(Point, Host.Size, noRotation, 0.03));
        }

        [Fact]
        public void GetPixelSize_IsTheMoveOverTheTravelAlongTheAxis()
        {
            // 1 mm moves along an x axis seen at 30°: 100 px apart.
            var step = 100 * Math.Cos(Math.PI / 6);
            // Successive points differ by (86.6, 50), a step of 100 px at 30°, the angle passed to
            // the fit below.
            var alongX = new List<ImagePoint> { new ImagePoint(500, 400), new ImagePoint(500 + step, 450), new ImagePoint(500 + 2 * step, 500) };
            // 1 mm moves along y: 50 px apart.
            var alongY = new List<ImagePoint> { new ImagePoint(500, 400), new ImagePoint(500, 450), new ImagePoint(500, 500) };

            // Expected sizes are travel over pixel step: 1 mm / 100 px = 0.01 and 1 mm / 50 px =
            // 0.02; 9 is the number of decimal places compared.
            Assert.Equal(0.01, Left.GetPixelSize(alongX, 1, Math.PI / 6, 'x'), 9);
            Assert.Equal(0.02, Left.GetPixelSize(alongY, 1, 0, 'y'), 9);
        }

        [Fact]
        public void FindStaticErrorRotation_IsTheAngleOfTheMovedAxis()
        {
            var alongX = new List<ImagePoint> { new ImagePoint(0, 0), new ImagePoint(100, 10), new ImagePoint(200, 20) };

            // The points rise 10 px per 100 px, a slope of 0.1, so the angle is atan(0.1).
            Assert.Equal(Math.Atan(0.1), Left.FindStaticErrorRotation(alongX, 'x').Radian, 9);
        }

        [Fact]
        public void GetThetaOriginPoint_IsTheCentreOfTheTurnedMark()
        {
            // A mark 2 from (10, 5), turned counter-clockwise by 90° each time.
            var measured = new List<StaticPoint> { new StaticPoint(12, 5), new StaticPoint(10, 7), new StaticPoint(8, 5), new StaticPoint(10, 3) };

            // The four marks lie 2 from (10, 5) at 0°, 90°, 180° and 270°, so the fitted centre
            // must be (10, 5).
            Host.AssertPoint(10, 5, Left.GetThetaOriginPoint(measured, Angle.CreateWithDegree(90)));
        }

        [Fact]
        public void RecipeUpdate_ReloadsEveryCalibratorAndConverter()
        {
            try
            {
                // Load publishes the recipe-update event and no Register call follows, so the
                // checks below pass only if each calibrator and converter re-reads its recipe on
                // that event.
                VisionRecipeManager.Load(Host.ReloadedRecipes);

                // Left's FOV centre moved to (300, 50).
                Host.AssertPoint(301, 48, Left.TransformToCalibratedSpace(Point, Host.Size));
                // Stage's theta origin moved to (20, 5): (22, 8) is (2, 3) from it.
                Host.AssertPoint(107, 208, CoordConverterManager.GetAgent(Host.Stage).CoordConvert(new StaticPoint(22, 8), 10, 10, Host.LL, Host.HL, Host.LH, Host.HH));
            }
            finally
            {
                VisionRecipeManager.Load(Host.Recipes);
            }
        }

        [Fact]
        public void DeviceActivation_ReloadsTheCameraSetup_AndRefreshFovRecipeReplacesTheRecipe()
        {
            try
            {
                Host.Activate("1", 90, eFlipY.NotFlipped);
                // Correction rotation 0° - 90° turns (1, -2) mm into (-2, -1).
                Host.AssertPoint(98, 49, Left.TransformToCalibratedSpace(Point, Host.Size));
            }
            finally
            {
                Host.Activate("1", 0, eFlipY.NotFlipped);
            }

            try
            {
                // RefreshFovRecipe swaps Left's FOV recipe without a reload: with centre (0, 0)
                // and pixel size (0.01, 0.01), the (100, -100) px become (1, -1) mm.
                Left.RefreshFovRecipe(new FovRecipe
                {
                    CalFovRecipe = new CalFovRecipe
                    {
                        FovCenter = new StaticPoint(0, 0),
                        FovCenterOffset = new StaticPoint(0, 0),
                        ErrRotationX = Angle.CreateWithDegree(0),
                        PixelSize = new StaticPoint(0.01, 0.01),
                    },
                    CamRecipe = new CamRecipe { CamId = 1 },
                });
                Host.AssertPoint(1, -1, Left.TransformToCalibratedSpace(Point, Host.Size));
            }
            finally
            {
                // Reloading recipes.json, not a second refresh, brings Left's own FOV recipe back
                // through the recipe-update event.
                VisionRecipeManager.Load(Host.Recipes);
            }

            Assert.Equal(eFlipY.NotFlipped, Left.GetFlipY());
            Assert.Equal(eFlipY.Flipped, CalibratorManager.GetCalibrator(Host.FlippedFov).GetFlipY());
        }

        [Fact]
        public void CameraSetupDirectionAndFlip_TurnAndFlipTheResult_AndStageToImageUndoesThem()
        {
            // Right: error rotation 90°, camera turned 90° and flipped, so the correction is
            // rotation (0° - 90°) * -1 = 90° and flip -1. (100, -100) px turned back by 90° is
            // (-100, -100), scaled and flipped (-1, 1) mm, turned by 90° (-1, -1); plus centre
            // (200, 50) and offset (1, 2).
            var right = CalibratorManager.GetCalibrator(Host.Right);

            Host.AssertPoint(200, 51, right.TransformToCalibratedSpace(Point, Host.Size));
            Host.AssertPoint(600, 300, right.TransformToImagePoint(new StaticPoint(200, 51), Host.Size));
        }

        [Fact]
        public void YAxisPointsAreTurnedBeforeTheFit_AndAFlippedCalibrationTurnsThePlanRotationRound()
        {
            // Moves along y seen 0.1 rad off the image's y axis: the same error as along x.
            var alongY = new List<ImagePoint> { new ImagePoint(0, 0), new ImagePoint(-10, 100), new ImagePoint(-20, 200) };
            // Each step (-10, 100) turned clockwise by 90° becomes (100, 10), the same 0.1 slope
            // as the x-axis case, so the same angle is expected.
            Assert.Equal(Math.Atan(0.1), Left.FindStaticErrorRotation(alongY, 'y').Radian, 9);

            // With calibration FlipY -1 a planned 90° turns the mark clockwise about (10, 5).
            var measured = new List<StaticPoint> { new StaticPoint(12, 5), new StaticPoint(10, 3), new StaticPoint(8, 5), new StaticPoint(10, 7) };
            var flipped = CalibratorManager.GetCalibrator(Host.FlippedFov);
            // The marks run clockwise here, the reverse of the earlier theta-origin test, yet the
            // same planned 90° must yield the centre (10, 5).
            Host.AssertPoint(10, 5, flipped.GetThetaOriginPoint(measured, Angle.CreateWithDegree(90)));
        }

        [Fact]
        public void Managers_KeepTheFirstRegistration_AndLookUpByFovOrBySubsystemAndId()
        {
            var left = Left;
            // Setting a calibrator for a key already present leaves the first one in place.
            CalibratorManager.SetCalibrator(Host.Left, new Calibrator(Host.Left));
            Assert.Same(left, CalibratorManager.GetCalibrator(Host.Left));

            var stage = CoordConverterManager.GetAgent(Host.Stage);
            CoordConverterManager.SetAgent(Host.Stage, new CoordConverter(Host.Stage));
            Assert.Same(stage, CoordConverterManager.GetAgent(Host.Stage));

            // The subsystem exists and so does the FOV name, but there is no Fov3 in the recipes;
            // the name plays no part in matching, so this gives null.
            Assert.Null(CalibratorManager.GetCalibrator(new FovInfo(Host.Stage, eFovId.Fov3, "Left")));
#pragma warning disable CS0612
            // The subsystem-and-id overload is marked obsolete, hence the suppressed warning;
            // Stage with Fov2 finds the same calibrator as Right.
            Assert.Same(CalibratorManager.GetCalibrator(Host.Right), CalibratorManager.GetCalibrator(Host.Stage, eFovId.Fov2));
#pragma warning restore CS0612
        }

        [Fact]
        public void AMissingFovRecipeGivesTheZeroPoint_AndAnotherCamerasActivationLeavesTheCalibrator()
        {
            try
            {
                VisionRecipeManager.Load(Host.ReloadedRecipes);
                // The reloaded recipes have no Right, yet Right's calibrator stays registered and,
                // without its FOV recipe, gives the zero point rather than null or an exception.
                Host.AssertPoint(0, 0, CalibratorManager.GetCalibrator(Host.Right).TransformToCalibratedSpace(Point, Host.Size));
            }
            finally
            {
                VisionRecipeManager.Load(Host.Recipes);
            }

            // Camera 1's config changed in place without its activation: Left must not read it.
            var camera1 = (CamConfig)VisionEnv.AuroraEnv.DeviceManager.GetDeviceConfig("1");
            try
            {
                camera1.SetupDirection.RotationX = 90;
                // This publishes an event for device 2 only. Had Left re-read camera 1's changed
                // config on it, the 90° turn would give (98, 49). It repeats camera 2's fixture
                // values, so no restore is needed.
                Host.Activate("2", 90, eFlipY.Flipped);
                Host.AssertPoint(101, 48, Left.TransformToCalibratedSpace(Point, Host.Size));
            }
            finally
            {
                camera1.SetupDirection.RotationX = 0;
            }
        }
    }
}
