/*
 * Creates a CoordConverter for every SubSysInfo of every unit that VisionRecipeManager reports,
 * and registers each one with CoordConverterManager. Any exception is logged by its message only
 * and ends the loops, while the converters registered before it stay in place.
 */
using System;
using Aurora.Api;
using VisionCommon;

namespace VisionCalibrator
{
    public static class CoordConverterFactory
    {
        private static Logger _logger = new Logger(nameof(CoordConverterFactory));
        public static void Register()
        {
            try
            {
                foreach (var unitId in VisionRecipeManager.GetUnitIds())
                {
                    foreach (var subSysInfo in VisionRecipeManager.GetSubSysInfos(unitId))
                    {
                        CoordConverterManager.SetAgent(subSysInfo, new CoordConverter(subSysInfo));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.FuncE(ex.Message, nameof(Register));
            }
        }
    }
}
