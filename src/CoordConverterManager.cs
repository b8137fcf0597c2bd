/*
 * Keeps one CoordConverter per SubSysInfo in a dictionary, and every access takes the same lock.
 * SetAgent keeps the first converter registered for a key and ignores later ones, and GetAgent
 * returns null for an unknown key. GetAgents returns a new dictionary, so callers can enumerate it
 * without holding the lock, while the converters themselves remain shared.
 */
using System.Collections.Generic;
using VisionCommon;

namespace VisionCalibrator
{
    public static class CoordConverterManager
    {
        private static object _lock = new object();
        private static Dictionary<SubSysInfo, CoordConverter> _coordConverters = new Dictionary<SubSysInfo, CoordConverter>();
        public static void SetAgent(SubSysInfo subSysInfo, CoordConverter coordConverter)
        {

            lock (_lock)
            {
                if (!_coordConverters.ContainsKey(subSysInfo))
                {
                    _coordConverters.Add(subSysInfo, coordConverter);
                }
            }
        }

        public static CoordConverter GetAgent(SubSysInfo subSysInfo)
        {
            lock (_lock) 
            {
                if (_coordConverters.ContainsKey(subSysInfo))
                {
                    return _coordConverters[subSysInfo];
                }
            }

            return null;
        }

        public static Dictionary<SubSysInfo, CoordConverter> GetAgents()
        {
            lock (_lock)
            {
                return new Dictionary<SubSysInfo, CoordConverter>(_coordConverters);
            }
        }
    }
}
