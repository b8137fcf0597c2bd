using System;
using System.IO;
using Aurora.Api.DataType;
using VisionCommon;
using Xunit;

namespace VisionCalibrator.Tests
{
    /// <summary>
    /// The host's part, once for the process: camera 1 (not turned) and camera 2 (turned 90°,
    /// flipped) activated, recipes.json loaded, both factories registered.
    /// </summary>
    public class HostFixture
    {
        public HostFixture()
        {
            Host.Activate("1", 0, eFlipY.NotFlipped);
            Host.Activate("2", 90, eFlipY.Flipped);
            VisionRecipeManager.Load(Host.Recipes);
            CalibratorFactory.Register();
            CoordConverterFactory.Register();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    public static class Host
    {
        public static readonly string Recipes = Path.Combine(AppContext.BaseDirectory, "recipes.json");
        /// <summary>Stage's theta origin and Left's FOV centre moved; no Right, no Flipped.</summary>
        public static readonly string ReloadedRecipes = Path.Combine(AppContext.BaseDirectory, "recipes-reloaded.json");

        /// <summary>Centre pixel (500, 400).</summary>
        public static readonly ImageSize Size = new ImageSize(1000, 800);
        public static readonly SubSysInfo Stage = new SubSysInfo(1, "Stage");
        public static readonly SubSysInfo Flipped = new SubSysInfo(1, "Flipped");
        public static readonly FovInfo Left = new FovInfo(Stage, eFovId.Fov1, "Left");
        public static readonly FovInfo Right = new FovInfo(Stage, eFovId.Fov2, "Right");
        public static readonly FovInfo FlippedFov = new FovInfo(Flipped, eFovId.Fov1, "Flipped");

        /// <summary>Motion marks 10 apart about (105, 205): a point q from the theta origin lands at (105, 205) + q.</summary>
        public static readonly MotionPoint LL = new MotionPoint(100, 200), HL = new MotionPoint(110, 200),
                                           LH = new MotionPoint(100, 210), HH = new MotionPoint(110, 210);

        public static void Activate(string camId, double rotationX, eFlipY flipY)
        {
            var config = new CamConfig { SetupDirection = new SetupDirection { RotationX = rotationX, FlipY = flipY } };
            VisionEnv.AuroraEnv.DeviceManager.Activate(camId, config);
        }

        public static void AssertPoint(double x, double y, DoublePoint point)
        {
            Assert.Equal(x, point.X, 9);
            Assert.Equal(y, point.Y, 9);
        }
    }
}
