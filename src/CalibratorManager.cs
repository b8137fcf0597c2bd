/*
 * Registry that maps each FovInfo to its Calibrator, with every access to the dictionary taken
 * under one lock. Registering the first calibrator also installs a CalManager on
 * CalAdapter.Instance, which is how the CalManager interface becomes available.
 */
using System;
using System.Collections.Generic;
using VisionCommon;

namespace VisionCalibrator
{
    public static class CalibratorManager
    {
        static object _lock = new object();

        private static Dictionary<FovInfo, Calibrator> _calibrators = new Dictionary<FovInfo, Calibrator>();

        public static void SetCalibrator(FovInfo fovInfo, Calibrator calibrationAgent)
        {
            lock (_lock)
            {
                // A duplicate key is ignored, so the first calibrator registered for a FOV wins.
                if (!_calibrators.ContainsKey(fovInfo))
                {
                    _calibrators.Add(fovInfo, calibrationAgent);

                    if (CalAdapter.Instance.CalManager == null)
                    {
                        CalAdapter.Instance.CalManager = new CalManager();
                    }
                }
            }
        }

        [Obsolete]
        public static Calibrator GetCalibrator(SubSysInfo subSysInfo, eFovId fovId)
        {
            // Builds a FovInfo with an empty name, so it finds an entry only if that key equals a
            // registered one.
            return GetCalibrator(new FovInfo(subSysInfo, fovId, string.Empty));
        }

        public static Calibrator GetCalibrator(FovInfo fovInfo)
        {
            lock (_lock)
            {
                if (_calibrators.ContainsKey(fovInfo))
                {
                    return _calibrators[fovInfo];
                }
            }

            // Returns null for an unknown FOV; callers must check.
            return null;
        }

        public static Dictionary<FovInfo, Calibrator> GetCalibrators()
        {
            lock (_lock)
            {
                // Returns a copy, so callers can iterate it without holding the lock while
                // registration continues.
                return new Dictionary<FovInfo, Calibrator>(_calibrators);
            }
        }
    }
}
