// Stand-in for UnityEngine.UIElements.Angle (Unity UI Toolkit, not available here).
using System;

namespace UnityEngine.UIElements
{
    public struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public Angle(float value) : this(value, AngleUnit.Degree)
        {
        }

        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Gradians(float value) => new Angle(value, AngleUnit.Gradian);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);

        public float ToDegrees()
        {
            switch (unit)
            {
                case AngleUnit.Gradian: return value * 360f / 400f;
                case AngleUnit.Radian: return value * 180f / (float)Math.PI;
                case AngleUnit.Turn: return value * 360f;
                default: return value;
            }
        }

        public float ToRadians() => ToDegrees() * (float)Math.PI / 180f;
        public float ToGradians() => ToDegrees() * 400f / 360f;
        public float ToTurns() => ToDegrees() / 360f;

        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Angle other && Equals(other);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => value + (unit == AngleUnit.Degree ? "deg" : unit == AngleUnit.Radian ? "rad" : unit == AngleUnit.Turn ? "turn" : "grad");
    }
}
