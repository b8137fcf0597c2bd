/*
 * Holds a circle's Center and Radius plus Rms, laid out sequentially for marshaling.
 */
using System.Runtime.InteropServices;

namespace VisionCalibrator
{
    [StructLayout(LayoutKind.Sequential)]
    public struct CircleData
    {
        public PointData Center;
        public double Radius;
        public double Rms;
    }
}
