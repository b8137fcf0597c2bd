/*
 * Converts points between a static coordinate frame and a motion frame for one subsystem, handing
 * the arithmetic to NativeCalibrator. Instance conversions read the subsystem's calibration and
 * coordinate-conversion recipes. The constructor loads these recipes and reloads them on every
 * recipe-update event. A forward conversion shifts a point by the calibration recipe's
 * ThetaOrigin, then passes it to the native routine with four caller-supplied motion points and
 * both recipes' rotation and FlipY settings. Align-offset variants first rotate a point about
 * ThetaOrigin and translate it by X and Y offsets, then run the forward conversion. The inverse
 * conversion is static, reads no recipe and works only from caller-supplied point sets.
 */
using System;
using System.Collections.Generic;
using Aurora.Api;
using VisionCommon;

namespace VisionCalibrator
{
    public class CoordConverter
    {
        private Logger _Logger;
        private IEventObservable _EventObservable;
        private SubSysInfo _SubSysInfo;
        /// <summary>
        /// UpdateRecipe replaces both recipe fields as whole objects, and every conversion reads
        /// whichever objects are current when it runs.
        /// </summary>
        private CalRecipe _CalRecipe;
        private CoordConvRecipe _CoordConvRecipe;
        /// <summary>
        /// The recipes are loaded before the subscription is made, so the object can convert as
        /// soon as it is constructed. After that, each recipe-update notification reloads both
        /// recipes for this SubSysInfo.
        /// </summary>
        public CoordConverter(SubSysInfo subSysInfo)
        {
            _SubSysInfo = subSysInfo;
            _Logger = new Logger(_SubSysInfo.SubSysName);
            _EventObservable = VisionEnv.AuroraEnv.EventObservable;
            UpdateRecipe();

            VisionEventId.GetRecipeUpdateObservable()
                         .Subscribe(_ => UpdateRecipe());
        }

        /// <summary>
        /// Converts each static point in order with the same distances and motion points. The
        /// result has one entry per input, an empty list yields an empty list, and a null list
        /// throws when it is enumerated.
        /// </summary>
        public List<MotionPoint> CoordConvert(List<StaticPoint> staticPoints,
                                              double horiozntalDistance,
                                              double verticalDistance,
                                              MotionPoint llMotion,
                                              MotionPoint hlMotion,
                                              MotionPoint lhMotion,
                                              MotionPoint hhMotion)
        {
            var motionPoints = new List<MotionPoint>();
            foreach (var sp in staticPoints)
            {
                motionPoints.Add(CoordConvert(sp.X,
                                              sp.Y,
                                              horiozntalDistance,
                                              verticalDistance,
                                              llMotion,
                                              hlMotion,
                                              lhMotion,
                                              hhMotion));
            }
            return motionPoints;
        }

        /// <summary>
        /// Unpacks X and Y and defers to the coordinate-based overload, so this call gets the same
        /// ThetaOrigin shift and logging.
        /// </summary>
        public MotionPoint CoordConvert(StaticPoint staticPoint,
                                        double horiozntalDistance,
                                        double verticalDistance,
                                        MotionPoint llMotion,
                                        MotionPoint hlMotion,
                                        MotionPoint lhMotion,
                                        MotionPoint hhMotion)
        {
            return CoordConvert(staticPoint.X,
                                staticPoint.Y,
                                horiozntalDistance,
                                verticalDistance,
                                llMotion,
                                hlMotion,
                                lhMotion,
                                hhMotion);
        }

        /// <summary>
        /// Forward conversion against the current recipes. Only the point expressed relative to
        /// ThetaOrigin reaches the native routine. For example, (10, 5) with ThetaOrigin (2, 1) is
        /// passed on as (8, 4).
        /// </summary>
        public MotionPoint CoordConvert(double staticPointX,
                                        double staticPointY,
                                        double horiozntalDistance,
                                        double verticalDistance,
                                        MotionPoint llMotion,
                                        MotionPoint hlMotion,
                                        MotionPoint lhMotion,
                                        MotionPoint hhMotion)
        {
            // translate staticPoint by calculate theta origin
            var translated = new StaticPoint(staticPointX - _CalRecipe.ThetaOrigin.X,
                                             staticPointY - _CalRecipe.ThetaOrigin.Y);

            // The Clone() results of the calibration recipe's CoordSystem and the conversion
            // recipe's CoordSystem are passed as the static frame and the motion frame. A Clone()
            // result that is not a CoordSystem becomes null through 'as' and fails when its
            // RotationX is read.
            var result =  CoordConvertInternal(translated.X,
                                               translated.Y,
                                               horiozntalDistance,
                                               verticalDistance,
                                               llMotion,
                                               hlMotion,
                                               lhMotion,
                                               hhMotion,
                                               _CalRecipe.CoordSystem.Clone() as CoordSystem,
                                               _CoordConvRecipe.CoordSystem.Clone() as CoordSystem);

            // Logs the original, translated and converted values on one line so a single
            // conversion can be traced step by step.
            _Logger.I($"{new StaticPoint(staticPointX, staticPointY)} -> translated : {translated} -> {result}", nameof(CoordConvert));
            return result;
        }

        /// <summary>
        /// Reduces the inputs to primitives and PointData for NativeCalibrator. Each motion point
        /// contributes only X and Y, and each CoordSystem contributes its RotationX in radians and
        /// its FlipY cast to int. The native result is returned unchanged.
        /// </summary>
        private static MotionPoint CoordConvertInternal(double staticPointX,
                                                        double staticPointY,
                                                        double horizontalDist,
                                                        double verticalDist,
                                                        MotionPoint llMotion,
                                                        MotionPoint hlMotion,
                                                        MotionPoint lhMotion,
                                                        MotionPoint hhMotion,
                                                        CoordSystem csStatic,
                                                        CoordSystem csMotion)
        {
            var ll = new PointData { X = llMotion.X, Y = llMotion.Y };
            var hl = new PointData { X = hlMotion.X, Y = hlMotion.Y };
            var lh = new PointData { X = lhMotion.X, Y = lhMotion.Y };
            var hh = new PointData { X = hhMotion.X, Y = hhMotion.Y };
            // Argument order matters. The call takes the static point, then both distances, then
            // ll, hl, lh and hh, then the static frame's angle and flip, then the motion frame's
            // angle and flip.
            return NativeCalibrator.CoordConvert(staticPointX,
                                                 staticPointY,
                                                 horizontalDist,
                                                 verticalDist,
                                                 ll,
                                                 hl,
                                                 lh,
                                                 hh,
                                                 csStatic.RotationX.Radian,
                                                 (int)csStatic.FlipY,
                                                 csMotion.RotationX.Radian,
                                                 (int)csMotion.FlipY);
        }

        /// <summary>
        /// Static mapping from a motion point back to a static point. It reads no recipe, so no
        /// ThetaOrigin shift, rotation or FlipY setting is applied. The result depends only on the
        /// motion point and s1 to s4 and m1 to m4, which are passed on in that order.
        /// </summary>
        public static StaticPoint CoordConvertInverse(MotionPoint motionPoint,
                                                      StaticPoint s1,
                                                      StaticPoint s2,
                                                      StaticPoint s3,
                                                      StaticPoint s4,
                                                      MotionPoint m1,
                                                      MotionPoint m2,
                                                      MotionPoint m3,
                                                      MotionPoint m4)
        {
            var result = CoordConvertInverseInternal(motionPoint.X,
                                                     motionPoint.Y,
                                                     s1,
                                                     s2,
                                                     s3,
                                                     s4,
                                                     m1,
                                                     m2,
                                                     m3,
                                                     m4);
            // Uses the shared static logger because no instance, and so no subsystem name, exists
            // on this path.
            _StaticLogger.I($"{motionPoint} -> {result}", nameof(CoordConvertInverse));
            return result;
        }

        private static StaticPoint CoordConvertInverseInternal(double motionPointX,
                                                               double motionPointY,
                                                               StaticPoint s1,
                                                               StaticPoint s2,
                                                               StaticPoint s3,
                                                               StaticPoint s4,
                                                               MotionPoint m1,
                                                               MotionPoint m2,
                                                               MotionPoint m3,
                                                               MotionPoint m4)
        {
            // Each StaticPoint and MotionPoint is narrowed to a PointData that carries only X and
            // Y before the native call.
            return NativeCalibrator.CoordConvertInverse(motionPointX,
                                                        motionPointY,
                                                        ToPointData(s1),
                                                        ToPointData(s2),
                                                        ToPointData(s3),
                                                        ToPointData(s4),
                                                        ToPointData(m1),
                                                        ToPointData(m2),
                                                        ToPointData(m3),
                                                        ToPointData(m4));
        }

        /// <summary>
        /// Accepts both point kinds through DoublePoint and copies X and Y into the
        /// sequential-layout struct.
        /// </summary>
        private static PointData ToPointData(DoublePoint p)
        {
            return new PointData { X = p.X, Y = p.Y };
        }

        /// <summary>
        /// Applies an alignment correction: the point is rotated about ThetaOrigin by offsetT, then
        /// shifted by offsetX and offsetY. Because the rotation comes first, its centre stays at
        /// ThetaOrigin instead of moving with the offsets, and swapping the steps would give a
        /// different point.
        /// </summary>
        public StaticPoint GetAlignedPoint(StaticPoint staticPoint, double offsetX, double offsetY, Angle offsetT)
        {
            // The angle is scaled by the integer value of the calibration recipe's FlipY, so the
            // applied rotation follows that setting.
            var offsetT_ = offsetT * (int)_CalRecipe.CoordSystem.FlipY;
            var rotated = MathUtil.Rotate(staticPoint, offsetT_, _CalRecipe.ThetaOrigin);
            // For example, if the rotation yields (3, 4) and the offsets are 0.5 and -1, the
            // aligned point is (3.5, 3).
            var aligned = new StaticPoint(rotated.X + offsetX, rotated.Y + offsetY);
            _Logger.I($"{staticPoint} -> aligned : {aligned}", nameof(GetAlignedPoint));
            return aligned;
        }

        /// <summary>
        /// Aligns each point with the same offsets and keeps the input order. An empty list gives
        /// an empty list.
        /// </summary>
        public List<StaticPoint> GetAlignedPoints(List<StaticPoint> staticPoints, double offsetX, double offsetY, Angle offsetT)
        {
            var list = new List<StaticPoint>();
            foreach (var sp in staticPoints)
            {
                list.Add(GetAlignedPoint(sp, offsetX, offsetY, offsetT));
            }
            return list;
        }

        /// <summary>
        /// Aligns and converts each point in turn, producing one output per input in input order.
        /// </summary>
        public List<MotionPoint> CoordConvertWithAlignOffset(List<StaticPoint> staticPoints,
                                                             double offsetX,
                                                             double offsetY,
                                                             Angle offsetT,
                                                             double horiozntalDistance,
                                                             double verticalDistance,
                                                             MotionPoint llMotion,
                                                             MotionPoint hlMotion,
                                                             MotionPoint lhMotion,
                                                             MotionPoint hhMotion)
        {
            var motionPoints = new List<MotionPoint>();
            foreach (var sp in staticPoints)
            {
                motionPoints.Add(CoordConvertWithAlignOffset(sp,
                                                             offsetX,
                                                             offsetY,
                                                             offsetT,
                                                             horiozntalDistance,
                                                             verticalDistance,
                                                             llMotion,
                                                             hlMotion,
                                                             lhMotion,
                                                             hhMotion));
            }
            return motionPoints;
        }

        /// <summary>
        /// Alignment runs before conversion, and the aligned point then goes through the
        /// ThetaOrigin translation inside CoordConvert. Each call writes two log lines, one from
        /// alignment and one from conversion.
        /// </summary>
        public MotionPoint CoordConvertWithAlignOffset(StaticPoint staticPoint,
                                                       double offsetX,
                                                       double offsetY,
                                                       Angle offsetT,
                                                       double horiozntalDistance,
                                                       double verticalDistance,
                                                       MotionPoint llMotion,
                                                       MotionPoint hlMotion,
                                                       MotionPoint lhMotion,
                                                       MotionPoint hhMotion)
        {
            var aligned = GetAlignedPoint(staticPoint, offsetX, offsetY, offsetT);
            return CoordConvert(aligned.X,
                                aligned.Y,
                                horiozntalDistance,
                                verticalDistance,
                                llMotion,
                                hlMotion,
                                lhMotion,
                                hhMotion);
        }

        /// <summary>
        /// Fetches both recipes for this subsystem from VisionRecipeManager. It runs once at
        /// construction and again on each recipe-update event.
        /// </summary>
        private void UpdateRecipe()
        {
            _CalRecipe = VisionRecipeManager.GetCalRecipe(_SubSysInfo);
            _CoordConvRecipe = VisionRecipeManager.GetCoordConvRecipe(_SubSysInfo);
        }
        /// <summary>
        /// Serves the static inverse conversion, which has no per-subsystem logger of its own.
        /// </summary>
        private static Logger _StaticLogger = new Logger("StaticCoordConverter");
    }
}
