/*
 * Immutable double-precision point and vector structs: subtracting two points gives a vector, and
 * adding or subtracting a vector moves a point.
 */
using System;

namespace SmartSlopeGenerator.Engine
{
    /// <summary>Immutable 3D point.</summary>
    public readonly struct Pt3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Pt3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec3 operator -(Pt3 a, Pt3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Pt3 operator +(Pt3 p, Vec3 v) => new Pt3(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Pt3 operator -(Pt3 p, Vec3 v) => new Pt3(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    }

    /// <summary>Immutable 3D vector.</summary>
    public readonly struct Vec3
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// Full 3D length with Z included, unlike the plan-only distances the curve code uses.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vec3 Normalized()
        {
            double len = Length;
            // A zero-length vector divides 0 by 0 and yields NaN components.
            return new Vec3(X / len, Y / len, Z / len);
        }

        /// <summary>
        /// Right-handed cross product; for example, (1,0,0) crossed with (0,1,0) gives ZAxis.
        /// </summary>
        public Vec3 Cross(Vec3 other) => new Vec3(
            Y * other.Z - Z * other.Y,
            Z * other.X - X * other.Z,
            X * other.Y - Y * other.X);

        public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;

        public static readonly Vec3 ZAxis = new Vec3(0d, 0d, 1d);

        public static Vec3 operator *(Vec3 v, double s) => new Vec3(v.X * s, v.Y * s, v.Z * s);
        public static Vec3 operator -(Vec3 v) => new Vec3(-v.X, -v.Y, -v.Z);
    }
}
