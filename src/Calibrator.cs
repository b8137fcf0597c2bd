/*
 * Holds per-FOV calibration state and converts points between image pixels and static coordinates
 * through native routines. Construction loads the cal and FOV recipes and the camera's setup
 * direction and flip from the device config. It then subscribes to recipe-update events and to
 * device activation of this FOV's camera, so both caches refresh while the instance lives. Each
 * transform first merges the recipe's coordinate-system rotation and flip with the camera setup
 * into a correction rotation and flip, then hands everything to NativeCalibrator. Fitting helpers
 * for pixel size, error rotation and theta origin pass measured point lists to native code.
 */
using System;
using System.Collections.Generic;
using Aurora.Api;
using Aurora.Api.DataType;
using System.Reactive.Linq;
using VisionCommon;

namespace VisionCalibrator
{
    public class Calibrator : IDisposable
    {
        private IEventObservable _EventObservable;
        private IDisposable _RecipeSubscription;
        private IDisposable _DeviceSubscription;

        private Logger _Logger;

        private FovInfo _FovInfo;
        private SubSysInfo _SubSysInfo;
        private CalRecipe _CalRecipe;
        private FovRecipe _FovRecipe;

        /// <summary>
        /// Default values until UpdateCameraConfig finds a camera recipe; afterwards replaced with
        /// clones of the device config's values.
        /// </summary>
        private SetupDirection CamSetupDirection = new SetupDirection();
        private FlipAndRotation FlipAndRotation = new FlipAndRotation();

        /// <summary>
        /// Recipes are loaded before SetObservable, so the device-event filter can already read
        /// _FovRecipe's camera id.
        /// </summary>
        public Calibrator(FovInfo fovInfo)
        {
            _EventObservable = VisionEnv.AuroraEnv.EventObservable;

            _FovInfo = fovInfo;
            _SubSysInfo = fovInfo.ToSubSysInfo();

            _Logger = new Logger(_FovInfo.SubSysName + _FovInfo.FovName);
            UpdateRecipe();
            UpdateCameraConfig();

            SetObservable();
        }

        private void SetObservable()
        {
            #region Update Recipe

            var recipeUpdateObservable = VisionEventId.GetRecipeUpdateObservable();
            // Kept until Dispose, so this instance reloads on recipe updates until it is disposed.
            _RecipeSubscription = recipeUpdateObservable.Subscribe(_ => UpdateRecipe());

            #endregion


            #region Update Device

            var deviceObservable = VisionEnv.AuroraEnv.EventObservable.AsObservable("AURORA_SYS_DEVICE_ACTIVATED");

            // The null check must come first because the next filter dereferences _FovRecipe; only
            // an activation whose string parameter equals this camera's id reloads the camera
            // config.
            _DeviceSubscription = deviceObservable.Where(x => _FovRecipe != null)
                            .Where(x => x.Param as string == _FovRecipe.CamRecipe.CamId.ToString())
                            .Subscribe(_ => UpdateCameraConfig());


            #endregion

        }


        /// <summary>
        /// Without a loaded FOV recipe this returns a default StaticPoint instead of calling native
        /// code; the other public overloads dereference _FovRecipe without this check.
        /// </summary>
        public StaticPoint TransformToCalibratedSpace(ImagePoint imagePoint, ImageSize imageSize)
        {
            if (_FovRecipe == null)
            {
                return new StaticPoint();
            }
            var fovCenter = _FovRecipe.CalFovRecipe.FovCenter;
            return TransformToCalibratedSpace(fovCenter, imagePoint, imageSize.Width, imageSize.Height);
        }

        /// <summary>
        /// Only the FOV center comes from the cached recipe; the caller supplies the error rotation
        /// and pixel size.
        /// </summary>
        public StaticPoint TransformToCalibratedSpace(ImagePoint imagePoint, ImageSize imageSize, Angle errorRotation, StaticPoint pixelSize)
        {
            var fovCenter = _FovRecipe.CalFovRecipe.FovCenter;
            return TransformToCalibratedSpace(fovCenter, imagePoint, imageSize.Width, imageSize.Height, errorRotation, pixelSize);
        }

        public StaticPoint TransformToCalibratedSpaceWithPixelX(ImagePoint imagePoint, ImageSize imageSize, Angle errorRotation, double pixelSizeX)
        {
            var fovCenter = _FovRecipe.CalFovRecipe.FovCenter;
            return TransformToCalibratedSpaceWithPixelX(fovCenter, imagePoint, imageSize.Width, imageSize.Height, errorRotation, pixelSizeX);
        }

        public StaticPoint TransformToCalibratedSpaceWithPixelY(ImagePoint imagePoint, ImageSize imageSize, Angle errorRotation, double pixelSizeY)
        {
            var fovCenter = _FovRecipe.CalFovRecipe.FovCenter;
            return TransformToCalibratedSpaceWithPixelY(fovCenter, imagePoint, imageSize.Width, imageSize.Height, errorRotation, pixelSizeY);
        }

        /// <summary>
        /// Only the X pixel size is replaced; for example, a recipe pixel size of (0.01, 0.02) and
        /// a pixelSizeX of 0.015 give (0.015, 0.02).
        /// </summary>
        internal StaticPoint TransformToCalibratedSpaceWithPixelX(StaticPoint fovCenter, ImagePoint imagePoint, int imageWidth, int imageHeight, Angle errorRotation, double pixelSizeX)
        {
            StaticPoint pixelSize = _FovRecipe.CalFovRecipe.PixelSize;
            var newPixelSize = new StaticPoint(pixelSizeX, pixelSize.Y);
            return TransformToCalibratedSpace(fovCenter, imagePoint, imageWidth, imageHeight, errorRotation, newPixelSize);
        }

        /// <summary>
        /// Mirror of the X variant: keeps the recipe's X pixel size and substitutes the Y one.
        /// </summary>
        internal StaticPoint TransformToCalibratedSpaceWithPixelY(StaticPoint fovCenter, ImagePoint imagePoint, int imageWidth, int imageHeight, Angle errorRotation, double pixelSizeY)
        {
            StaticPoint pixelSize = _FovRecipe.CalFovRecipe.PixelSize;
            var newPixelSize = new StaticPoint(pixelSize.X, pixelSizeY);
            return TransformToCalibratedSpace(fovCenter, imagePoint, imageWidth, imageHeight, errorRotation, newPixelSize);
        }

        /// <summary>
        /// Fills in the error rotation and pixel size from the cached FOV recipe; the rotation is
        /// passed as a clone.
        /// </summary>
        internal StaticPoint TransformToCalibratedSpace(StaticPoint fovCenter, ImagePoint imagePoint, int imageWidth, int imageHeight)
        {
            var errorRotation = _FovRecipe.CalFovRecipe.ErrRotationX.Clone() as Angle;
            var pixelSize = _FovRecipe.CalFovRecipe.PixelSize;
            return TransformToCalibratedSpace(fovCenter, imagePoint, imageWidth, imageHeight, errorRotation, pixelSize);
        }

        /// <summary>
        /// Returns null on failure, unlike the first overload above, which returns a zero point
        /// without a recipe; callers must handle both.
        /// </summary>
        internal StaticPoint TransformToCalibratedSpace(StaticPoint fovCenter, ImagePoint imagePoint, int imageWidth, int imageHeight, Angle errorRotation, StaticPoint pixelSize)
        {
            try
            {
                // The flip is passed as an integer because the native signature takes an int.
                var flipY = (int)GetCorrectionFlipY();
                var rotation = GetCorrectionRotationX();
                var fovCenterOffset = _FovRecipe.CalFovRecipe.FovCenterOffset;
                return TransformImageToStatic(fovCenter, fovCenterOffset, imagePoint, rotation, errorRotation, imageWidth, imageHeight, flipY, pixelSize.X, pixelSize.Y);
            }
            catch (Exception e)
            {
                _Logger.FuncE(e.Message, "TransformToCalibratedSpace");
                return null;
            }
        }

        /// <summary>
        /// Copies each point into the PointData struct the native call expects and passes both
        /// angles in radians.
        /// </summary>
        private static StaticPoint TransformImageToStatic(
            StaticPoint fovCenter,
            StaticPoint fovCenterOffset,
            ImagePoint imagePoint,
            Angle setupDirection,
            Angle errorRotation,
            int imageWidth,
            int imageHeight,
            int flipY,
            double pixelSizeX,
            double pixelSizeY)
        {
            var fovCenterData = new PointData() { X = fovCenter.X, Y = fovCenter.Y };
            var fovCenterOffsetData = new PointData() { X = fovCenterOffset.X, Y = fovCenterOffset.Y };
            var imagePointData = new PointData() { X = imagePoint.X, Y = imagePoint.Y };
            return NativeCalibrator.ImageToStatic(fovCenterData, fovCenterOffsetData, setupDirection.Radian, errorRotation.Radian, imageWidth, imageHeight, flipY, pixelSizeX, pixelSizeY, imagePointData);
        }

        /// <summary>
        /// The recipe values are read in the argument list, outside the inverse method's try, so a
        /// missing recipe throws here rather than returning null.
        /// </summary>
        public ImagePoint TransformToImagePoint(StaticPoint staticPoint, ImageSize imageSize)
        {
            return InverseTransformToCalibratedSpace(_FovRecipe.CalFovRecipe.FovCenter, staticPoint, imageSize.Width, imageSize.Height,
                _FovRecipe.CalFovRecipe.ErrRotationX, _FovRecipe.CalFovRecipe.PixelSize);
        }

        /// <summary>
        /// Inverse of the image-to-static transform, with the same correction rotation, flip and
        /// center offset; an exception is logged and null is returned.
        /// </summary>
        internal ImagePoint InverseTransformToCalibratedSpace(StaticPoint fovCenter, StaticPoint staticPoint, int imageWidth, int imageHeight, Angle errorRotation, StaticPoint pixelSize)
        {
            try
            {
                var flipY = (int)GetCorrectionFlipY();
                var setupRotation = GetCorrectionRotationX();
                var fovCenterOffset = _FovRecipe.CalFovRecipe.FovCenterOffset;
                return TransformStaticToImage(fovCenter, fovCenterOffset, staticPoint, setupRotation, errorRotation, imageWidth, imageHeight, flipY, pixelSize.X, pixelSize.Y);
            }
            catch (Exception e)
            {
                _Logger.FuncE(e.Message, "InverseTransformToCalibratedSpace");
                return null;
            }
        }

        private static ImagePoint TransformStaticToImage(
            StaticPoint fovCenter,
            StaticPoint fovCenterOffset,
            StaticPoint staticPoint,
            Angle setupDirection,
            Angle errorRotation,
            int imageWidth,
            int imageHeight,
            int flipY,
            double pixelSizeX,
            double pixelSizeY)
        {
            var fovCenterData = new PointData() { X = fovCenter.X, Y = fovCenter.Y };
            var fovCenterOffsetData = new PointData() { X = fovCenterOffset.X, Y = fovCenterOffset.Y };
            var staticPointData = new PointData() { X = staticPoint.X, Y = staticPoint.Y };
            return NativeCalibrator.StaticToImage(fovCenterData, fovCenterOffsetData, setupDirection.Radian, errorRotation.Radian, imageWidth, imageHeight, flipY, pixelSizeX, pixelSizeY, staticPointData);
        }

        /// <summary>
        /// The target character and the point list go to the native pixel-size fit unchanged.
        /// </summary>
        public double GetPixelSize(List<ImagePoint> meaImagePoints, double moveLength, double errorRot, char target)
        {
            return GetPixelSizeInternal(meaImagePoints, moveLength, errorRot, target);
        }

        private static double GetPixelSizeInternal(List<ImagePoint> meaImagePoints, double moveLength, double errorRot, char target)
        {
            return NativeCalibrator.CalibrateImagePixel(meaImagePoints, moveLength, errorRot, target);
        }

        /// <summary>
        /// Every measured point is logged. For target 'y', each point (x, y) becomes (y, -x), so
        /// (3, 5) becomes (5, -3), and a Y-axis series is fitted with the same native routine as an
        /// X-axis series. Other targets pass the points unchanged.
        /// </summary>
        public Angle FindStaticErrorRotation(List<ImagePoint> meaPoints, char target)
        {
            List<ImagePoint> calPoints = new();
            foreach (var point in meaPoints)
            {
                _Logger.FuncI($"meaPoints Data : {point}", "FindStaticErrorRotation");
                if (target == 'y')
                    calPoints.Add(new ImagePoint(point.Y, point.X * -1));
            }
            if (target == 'y')
                return FindStaticErrorRotationInternal(calPoints);
            else
                return FindStaticErrorRotationInternal(meaPoints);
        }

        private static Angle FindStaticErrorRotationInternal(List<ImagePoint> meaPoints)
        {
            return NativeCalibrator.StaticCalibrateErrorRot(meaPoints);
        }

        /// <summary>
        /// Before the native circle fit, the plan rotation is converted using the cal recipe's
        /// FlipY, without the camera flip.
        /// </summary>
        public StaticPoint GetThetaOriginPoint(List<StaticPoint> measuredData, Angle planRotation)
        {
            _Logger.FuncI($"Plan Rotation : {planRotation}", "GetThetaOriginPoint");

            Angle angle = CoordSystem.DenormalizeAngleDirection(planRotation, (int)_CalRecipe.CoordSystem.FlipY);
            return GetThetaOriginPointInternal(measuredData, angle);
        }

        private static StaticPoint GetThetaOriginPointInternal(List<StaticPoint> measuredData, Angle rotation)
        {
            return NativeCalibrator.StaticCalibrateThetaOrigin(measuredData, rotation);
        }

        /// <summary>
        /// Overwrites the cached FOV recipe until the next recipe-update event reloads it from
        /// VisionRecipeManager.
        /// </summary>
        public void RefreshFovRecipe(FovRecipe fovRecipe)
        {
            _FovRecipe = fovRecipe;
        }


        private void UpdateRecipe()
        {
            _CalRecipe = VisionRecipeManager.GetCalRecipe(_SubSysInfo);
            _FovRecipe = VisionRecipeManager.GetFovRecipe(_FovInfo);
        }

        /// <summary>
        /// When no camera recipe exists, the previous setup direction and flip are kept.
        /// </summary>
        private void UpdateCameraConfig()
        {
            var camRecipe = VisionRecipeManager.GetCamRecipe(_FovInfo);
            if (camRecipe != null)
            {
                var camConfig = VisionEnv.AuroraEnv.DeviceManager.GetDeviceConfig(camRecipe.CamId.ToString()) as CamConfig;
                CamSetupDirection = camConfig.SetupDirection.Clone() as SetupDirection;
                FlipAndRotation = camConfig.FlipAndRotation.Clone() as FlipAndRotation;
            }
        }

        internal Angle GetCorrectionRotationX()
        {
            // Correction = (recipe rotation − camera setup rotation) in degrees, times the
            // camera's FlipY as an integer; for example, recipe 90, camera 30 and a camera FlipY
            // of −1 give −60 degrees.
            return Angle.CreateWithDegree((_CalRecipe.CoordSystem.RotationX.Degree - CamSetupDirection.RotationX) * (int)CamSetupDirection.FlipY);
        }

        internal eFlipY GetCorrectionFlipY()
        {
            // Product of the two FlipY values as integers; two flips whose values are both −1 give
            // 1.
            return (eFlipY)((int)_CalRecipe.CoordSystem.FlipY * (int)CamSetupDirection.FlipY);
        }

        /// <summary>
        /// Returns the recipe's flip alone, without the camera correction used by the transforms.
        /// </summary>
        public eFlipY GetFlipY()
        {
            return _CalRecipe.CoordSystem.FlipY;
        }

        /// <summary>
        /// Ends both event subscriptions, so this instance no longer reloads recipes or camera
        /// config.
        /// </summary>
        public void Dispose()
        {
            _RecipeSubscription?.Dispose();
            _DeviceSubscription?.Dispose();
        }

    }
    
}
