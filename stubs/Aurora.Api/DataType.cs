// Stand-in for the machine framework's data types (Aurora.Api.DataType).
using System;

namespace Aurora.Api.DataType
{
    public enum eFlipY
    {
        Flipped = -1,
        NotFlipped = 1,
    }

    public record ImageSize(int Width, int Height);

    public class CamConfig
    {
        public SetupDirection SetupDirection { get; set; } = new SetupDirection();
        public FlipAndRotation FlipAndRotation { get; set; } = new FlipAndRotation();
    }

    public class SetupDirection : ICloneable
    {
        /// <summary>Degrees.</summary>
        public double RotationX { get; set; }
        public eFlipY FlipY { get; set; } = eFlipY.NotFlipped;

        public object Clone() => MemberwiseClone();
    }

    public class FlipAndRotation : ICloneable
    {
        public object Clone() => MemberwiseClone();
    }
}
