// Stand-in for the vision system's common library (VisionCommon): points, angles and coordinate
// systems.
using System;
using Aurora.Api.DataType;

namespace VisionCommon
{
    public class DoublePoint
    {
        public DoublePoint()
        {
        }

        public DoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString() => $"({X}, {Y})";
    }

    public class StaticPoint : DoublePoint
    {
        public StaticPoint()
        {
        }

        public StaticPoint(double x, double y) : base(x, y)
        {
        }
    }

    public class ImagePoint : DoublePoint
    {
        public ImagePoint()
        {
        }

        public ImagePoint(double x, double y) : base(x, y)
        {
        }
    }

    public class MotionPoint : DoublePoint
    {
        public MotionPoint()
        {
        }

        public MotionPoint(double x, double y) : base(x, y)
        {
        }
    }

    public class Angle : ICloneable
    {
        public double Radian { get; set; }

        public double Degree
        {
            get => Radian * 180 / Math.PI;
            set => Radian = value * Math.PI / 180;
        }

        public static Angle CreateWithRadian(double radian) => new Angle { Radian = radian };

        public static Angle CreateWithDegree(double degree) => new Angle { Degree = degree };

        public static Angle operator *(Angle angle, double factor) => CreateWithRadian(angle.Radian * factor);

        public object Clone() => MemberwiseClone();

        public override string ToString() => $"{Degree}°";
    }

    public static class MathUtil
    {
        /// <summary>
        /// The point turned counter-clockwise by angle about origin.
        /// </summary>
        public static StaticPoint Rotate(DoublePoint point, Angle angle, DoublePoint origin)
        {
            double cos = Math.Cos(angle.Radian), sin = Math.Sin(angle.Radian);
            double dx = point.X - origin.X, dy = point.Y - origin.Y;
            return new StaticPoint(origin.X + dx * cos - dy * sin, origin.Y + dx * sin + dy * cos);
        }
    }

    public class CoordSystem : ICloneable
    {
        public Angle RotationX { get; set; }
        public eFlipY FlipY { get; set; } = eFlipY.NotFlipped;

        public object Clone() => new CoordSystem { RotationX = RotationX.Clone() as Angle, FlipY = FlipY };

        public static Angle DenormalizeAngleDirection(Angle angle, int flipY) => angle * flipY;
    }
}
