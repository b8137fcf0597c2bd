/*
 * Sequential X and Y doubles, the point form passed to NativeCalibrator.
 */
using System.Runtime.InteropServices;

namespace VisionCalibrator
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PointData
    {
        public double X;
        public double Y;
    }
}
