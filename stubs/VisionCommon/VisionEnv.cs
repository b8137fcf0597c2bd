// Stand-in for the vision system's common library (VisionCommon): the process environment, the
// recipe-update event and the adapter through which the host reaches the calibration manager.
using System;
using Aurora.Api;
using Aurora.Api.DataType;

namespace VisionCommon
{
    public static class VisionEnv
    {
        public static AuroraEnv AuroraEnv { get; } = new AuroraEnv();
    }

    public static class VisionEventId
    {
        public const string RECIPE_UPDATED = "VISION_RECIPE_UPDATED";

        public static IObservable<AuroraEvent> GetRecipeUpdateObservable() => VisionEnv.AuroraEnv.EventObservable.AsObservable(RECIPE_UPDATED);
    }

    public interface ICalManager
    {
        object GetCalibrator(FovInfo fovInfo);
        StaticPoint TransformToCalibratedSpace(FovInfo fovInfo, ImagePoint imagePoint, ImageSize imageSize);
        ImagePoint TransformToImagePoint(FovInfo fovInfo, StaticPoint staticPoint, ImageSize imageSize);
    }

    public class CalAdapter
    {
        public static CalAdapter Instance { get; } = new CalAdapter();

        public ICalManager CalManager { get; set; }
    }
}
