/*
 * P/Invoke bindings to VisionCore.dll plus managed wrappers around them. Point lists are marshaled
 * into PointsData: an unmanaged array of pointer slots, each pointing to its own unmanaged
 * PointData block. Each list wrapper converts, calls native code, then frees, in that order.
 * Results come back as PointData or CircleData structs and are copied into StaticPoint,
 * ImagePoint, Angle or MotionPoint.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VisionCommon;

namespace VisionCalibrator
{
    internal static class NativeCalibrator
    {
        /// <summary>
        /// Resolved at run time by the default DllImport search; every binding below uses it.
        /// </summary>
        private const string FILE_NAME_VISION_DLL = "VisionCore.dll";

        #region Double Return Value.

        /// <summary>
        /// Takes the marshaled point list by reference and returns an angle in radians;
        /// StaticCalibrateErrorRot wraps it.
        /// </summary>
        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern double GetAxisRadian(ref PointsData meaPoints);

        /// <summary>
        /// Fits a circle to the marshaled points given a rotation in radians; only the returned
        /// center is used here.
        /// </summary>
        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern CircleData CircleFit(ref PointsData meaPoints, double rotationRadian);

        /// <summary>
        /// All structs are passed by value and the result struct is returned by value, so no
        /// unmanaged memory is involved.
        /// </summary>
        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern PointData TransformImageToStatic(PointData fovCenter, PointData fovCenterOffset, double setupDirection, double errorRotation, int imageWidth, int imageHeight,
            int flipY, double pixelSizeX, double pixelSizeY, PointData imagePoint);

        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern PointData TransformStaticToImage(PointData fovCenter, PointData fovCenterOffset, double setupDirection, double errorRotation, int imageWidth, int imageHeight,
            int flipY, double pixelSizeX, double pixelSizeY, PointData staticPoint);

        /// <summary>
        /// Called by CalibrateImagePixel with the move length, axis angle and target character
        /// passed through.
        /// </summary>
        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern double GetPixelSize2(ref PointsData meaPoints, double moveLength, double AxisAngle, char target);

        /// <summary>
        /// Bound for the CoordConvert wrapper below.
        /// </summary>
        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern PointData CalcCoordConvert(double X, double Y, double markSizeX, double markSizeY,
            PointData llMotion, PointData hlMotion, PointData lhMotion, PointData hhMotion,
            double sourceRotXRad, int sourceFlipY, double targetRotXRad, int targetFlipY);

        [DllImport(FILE_NAME_VISION_DLL)]
        internal static extern PointData CalcCoordConvertInverse(double X, double Y,
            PointData s1, PointData s2, PointData s3, PointData s4,
            PointData m1, PointData m2, PointData m3, PointData m4);

        #endregion

        #region Static Return Value.



        /// <summary>
        /// Frees the marshaled points right after the native fit, before building the result from
        /// the circle center.
        /// </summary>
        internal static StaticPoint StaticCalibrateThetaOrigin(List<StaticPoint> meaPoints, Angle rotation)
        {
            PointsData data = ConvertPointsData(meaPoints);
            CircleData result = CircleFit(ref data, rotation.Radian);
            FreePointsData(data);

            return new StaticPoint(result.Center.X, result.Center.Y);
        }

        /// <summary>
        /// Layout: Points holds Count pointer slots, and slot i at byte offset IntPtr.Size × i
        /// holds the address of point i's block. For example, 3 points on a 64-bit process give a
        /// 24-byte slot array plus three separate PointData blocks.
        /// </summary>
        private static PointsData ConvertPointsData(List<StaticPoint> points)
        {
            PointsData pointsData = new PointsData();
            pointsData.Count = points.Count;
            pointsData.Points = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * pointsData.Count);

            try
            {
                // These buffers and the per-point blocks are freed by FreePointsData after the
                // native call.
                for (int i = 0; i < pointsData.Count; i++)
                {
                    PointData pointData = new PointData { X = points[i].X, Y = points[i].Y };
                    IntPtr tempPtr = Marshal.AllocHGlobal(Marshal.SizeOf(pointData));
                    Marshal.StructureToPtr(pointData, tempPtr, false);

                    // Writes the block's address into slot i of the pointer array.
                    Marshal.StructureToPtr(tempPtr, pointsData.Points + (Marshal.SizeOf(typeof(IntPtr)) * i), false);
                }
            }
            catch (Exception)
            {
            }

            return pointsData;
        }
        /// <summary>
        /// Same layout as the StaticPoint overload, filled from image coordinates.
        /// </summary>
        private static PointsData ConvertPointsData(List<ImagePoint> points)
        {
            PointsData pointsData = new PointsData();
            pointsData.Count = points.Count;
            pointsData.Points = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)) * pointsData.Count);

            try
            {
                for (int i = 0; i < pointsData.Count; i++)
                {
                    PointData pointData = new PointData { X = points[i].X, Y = points[i].Y };
                    IntPtr tempPtr = Marshal.AllocHGlobal(Marshal.SizeOf(pointData));
                    Marshal.StructureToPtr(pointData, tempPtr, false);

                    Marshal.StructureToPtr(tempPtr, pointsData.Points + (Marshal.SizeOf(typeof(IntPtr)) * i), false);
                }
            }
            catch (Exception)
            {
            }

            return pointsData;
        }

        /// <summary>
        /// Each slot is read before the array is freed, because the array holds the only addresses
        /// of the per-point blocks; each PointsData must be freed once.
        /// </summary>
        private static void FreePointsData(PointsData pointsData)
        {
            for (int i = 0; i < pointsData.Count; i++)
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(pointsData.Points, Marshal.SizeOf(typeof(IntPtr)) * i));
            Marshal.FreeHGlobal(pointsData.Points);
        }

        /// <summary>
        /// Thin wrapper that copies the native PointData result into a StaticPoint.
        /// </summary>
        internal static StaticPoint ImageToStatic(
            PointData fovCenter,
            PointData fovCenterOffset,
            double setupDirection,
            double errorRotation,
            int imageWidth,
            int imageHeight,
            int flipY,
            double pixelSizeX,
            double pixelSizeY,
            PointData imagePoint)
        {
            PointData pointData = TransformImageToStatic(fovCenter, fovCenterOffset, setupDirection, errorRotation, imageWidth, imageHeight, flipY, pixelSizeX, pixelSizeY, imagePoint);

            return new StaticPoint(pointData.X, pointData.Y);
        }

        /// <summary>
        /// Copies the native result into an ImagePoint.
        /// </summary>
        internal static ImagePoint StaticToImage(
            PointData fovCenter,
            PointData fovCenterOffset,
            double setupDirection,
            double errorRotation,
            int imageWidth,
            int imageHeight,
            int flipY,
            double pixelSizeX,
            double pixelSizeY,
            PointData staticPoint)
        {
            PointData pointData = TransformStaticToImage(fovCenter, fovCenterOffset, setupDirection, errorRotation, imageWidth, imageHeight, flipY, pixelSizeX, pixelSizeY, staticPoint);

            return new ImagePoint(pointData.X, pointData.Y);
        }

        /// <summary>
        /// The pixel size comes from the native fit with the list freed before returning.
        /// </summary>
        internal static double CalibrateImagePixel(List<ImagePoint> meaPoints, double moveLength, double AxisAngle, char target)
        {
            PointsData data = ConvertPointsData(meaPoints);
            double pixelSize = GetPixelSize2(ref data, moveLength, AxisAngle, target);
            FreePointsData(data);

            return pixelSize;
        }

        /// <summary>
        /// Wraps the native radian result in an Angle.
        /// </summary>
        internal static Angle StaticCalibrateErrorRot(List<ImagePoint> meaPoints)
        {
            PointsData data = ConvertPointsData(meaPoints);
            double calRotation = GetAxisRadian(ref data);
            FreePointsData(data);

            return Angle.CreateWithRadian(calRotation);
        }

        /// <summary>
        /// Maps X, Y through four motion corner points (ll/hl/lh/hh) and a source-to-target
        /// rotation and flip; a native failure is thrown to the caller.
        /// </summary>
        internal static MotionPoint CoordConvert(double X, double Y, double MarkSizeX, double MarkSizeY,
                                    PointData llMotion, PointData hlMotion, PointData lhMotion, PointData hhMotion,
                                    double sourceRotXRad, int sourceFlipY, double targetRotXRad, int targetFlipY)
        {
            PointData tempPoint = CalcCoordConvert(X, Y, MarkSizeX, MarkSizeY, llMotion, hlMotion, lhMotion, hhMotion, sourceRotXRad, sourceFlipY, targetRotXRad, targetFlipY);

            return new MotionPoint(tempPoint.X, tempPoint.Y);
        }

        /// <summary>
        /// Passes the point and two sets of four corner points (s1–s4, m1–m4) to native code and
        /// returns the result as a StaticPoint.
        /// </summary>
        internal static StaticPoint CoordConvertInverse(double X, double Y,
            PointData s1, PointData s2, PointData s3, PointData s4,
            PointData m1, PointData m2, PointData m3, PointData m4)
        {
            PointData tempPoint = CalcCoordConvertInverse(X, Y, s1, s2, s3, s4, m1, m2, m3, m4);

            return new StaticPoint(tempPoint.X, tempPoint.Y);
        }

        #endregion
    }
}
