/*
 * Prints the assembly version, then creates a Calibrator for each FOV that VisionRecipeManager
 * lists and registers it with CalibratorManager. The outer catch logs failures of the version
 * print or the FOV listing, which end registration for all FOVs.
 */
using System;
using Aurora.Api;
using System.Reflection;
using VisionCommon;

namespace VisionCalibrator
{
    public static class CalibratorFactory
    {
        private static Logger _Logger = new Logger(typeof(CalibratorFactory).Name);

        public static void Register()
        {
            try
            {
                VersionChecker.Print(Assembly.GetExecutingAssembly().GetName());

                var fovInfos = VisionRecipeManager.GetFovInfos();
                // A throw for one FOV is logged, and the later FOVs are still registered.
                foreach (var fovInfo in fovInfos)
                {
                    try
                    {
                        // For an already registered FOV, SetCalibrator keeps the first calibrator
                        // and does not store this new one.
                        CalibratorManager.SetCalibrator(fovInfo, new Calibrator(fovInfo));
                    }
                    catch (Exception ex)
                    {
                        _Logger.FuncE(ex.Message, MethodBase.GetCurrentMethod().Name);
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
