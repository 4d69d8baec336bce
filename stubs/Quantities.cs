// Stand-in for the host's Rendario.Common quantities, which no registry serves: values are held in
// their SI base unit (metres, radians).
using System;

namespace Rendario.Common.Types
{
    /// <summary>A prefix as its power of ten.</summary>
    public enum SIPrefix
    {
        nano = -9
    }
}

namespace Rendario.Common.Quantities
{
    using Rendario.Common.Types;

    public class Quantity
    {
        public Quantity(double value)
        {
            Value = value;
        }

        /// <summary>The value in the SI base unit.</summary>
        public double Value { get; private set; }

        public double GetValue(SIPrefix prefix)
        {
            return Value / Math.Pow(10.0, (int)prefix);
        }

        public static explicit operator double(Quantity quantity)
        {
            return quantity.Value;
        }

        public static Quantity operator *(double factor, Quantity quantity)
        {
            return new Quantity(factor * quantity.Value);
        }
    }

    /// <summary>An angle in radians.</summary>
    public class Angle : Quantity
    {
        public Angle(double radians)
            : base(radians)
        {
        }

        public static Angle operator +(Angle angle, double radians)
        {
            return new Angle(angle.Value + radians);
        }

        public static Angle operator -(Angle angle, double radians)
        {
            return new Angle(angle.Value - radians);
        }

        public static Angle operator *(double factor, Angle angle)
        {
            return new Angle(factor * angle.Value);
        }

        public static Angle operator /(Angle angle, double divisor)
        {
            return new Angle(angle.Value / divisor);
        }

        public static Angle operator -(Angle angle)
        {
            return new Angle(-angle.Value);
        }
    }

    public class Length : Quantity
    {
        public Length(double value, SIPrefix prefix)
            : base(value * Math.Pow(10.0, (int)prefix))
        {
        }
    }
}
