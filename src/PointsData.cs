/*
 * Sequential-layout pair of an int Count and an IntPtr Points.
 */
using System;
using System.Runtime.InteropServices;

namespace VisionCalibrator
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PointsData
    {
        public int Count;
        public IntPtr Points;
    }
}
