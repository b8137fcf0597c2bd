/*
 * Converts points between image pixels and calibrated space for a FOV. It looks up that FOV's
 * registered Calibrator and reads the FOV recipe's calibration center fresh on every call. Both
 * directions cast the stored object back to Calibrator, so they need a calibrator already
 * registered for the FOV.
 */
using Aurora.Api.DataType;
using VisionCommon;

namespace VisionCalibrator
{
    public class CalManager : ICalManager
    {
        public object GetCalibrator(FovInfo fovInfo)
        {
            return CalibratorManager.GetCalibrator(fovInfo);
        }

        public StaticPoint TransformToCalibratedSpace(FovInfo fovInfo, ImagePoint imagePoint, ImageSize imageSize)
        {
            var fovRecipe = VisionRecipeManager.GetFovRecipe(fovInfo);
            var fovCenter = fovRecipe.CalFovRecipe.FovCenter;

            // For an unregistered FOV the lookup yields null, and the cast keeps it null.
            var calibrator = GetCalibrator(fovInfo) as Calibrator;
            return calibrator.TransformToCalibratedSpace(fovCenter, imagePoint, imageSize.Width, imageSize.Height);
        }

        public ImagePoint TransformToImagePoint(FovInfo fovInfo, StaticPoint staticPoint, ImageSize imageSize)
        {
            var fovRecipe = VisionRecipeManager.GetFovRecipe(fovInfo);
            var fovCenter = fovRecipe.CalFovRecipe.FovCenter;

            var calibrator = GetCalibrator(fovInfo) as Calibrator;
            // Here the error rotation and pixel size come from the freshly fetched recipe; the
            // forward path above takes them from the calibrator's own cached recipe.
            return calibrator.InverseTransformToCalibratedSpace(fovCenter, staticPoint, imageSize.Width, imageSize.Height,
                fovRecipe.CalFovRecipe.ErrRotationX, fovRecipe.CalFovRecipe.PixelSize);
        }
    }
}
