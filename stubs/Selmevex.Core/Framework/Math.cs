// Stand-in for the Selmevex Core host's math library (host program, not part of this repository).

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// An RGBA colour with components from 0 to 1.
    /// </summary>
    public class Color4f : IEquatable<Color4f>
    {
        public Color4f(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f)
        {
        }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        /// <summary>
        /// Gets the colour as a .NET colour.
        /// </summary>
        public Color ToDotNet => Color.FromArgb(ToByte(A), ToByte(R), ToByte(G), ToByte(B));

        private static int ToByte(float value) => (int)System.Math.Round(System.Math.Max(0f, System.Math.Min(1f, value)) * 255f);

        public bool Equals(Color4f other) => other != null && other.R == R && other.G == G && other.B == B && other.A == A;

        public override bool Equals(object obj) => Equals(obj as Color4f);

        public override int GetHashCode() => (R, G, B, A).GetHashCode();
    }

    /// <summary>
    /// A 3D vector.
    /// </summary>
    public class Vector3
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3 Scale(double factor) => new Vector3(X * factor, Y * factor, Z * factor);

        public double[] ToDoubles() => new[] { X, Y, Z };

        public string ToCommaSeparatedStringOfFloats() => Floats(ToDoubles());

        internal static string Floats(IEnumerable<double> values) =>
            string.Join(", ", values.Select(v => ((float)v).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// An axis-aligned bounding box.
    /// </summary>
    public class BBox
    {
        public BBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public Vector3 Min { get; }
        public Vector3 Max { get; }
    }

    /// <summary>
    /// A 4x4 transform, row major, translation in the last row.
    /// </summary>
    public class Matrix4x4
    {
        private readonly double[] m = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public void Set(Matrix4x4 other)
        {
            Array.Copy(other.m, m, 16);
        }

        public Vector3 GetTranslate() => new Vector3(m[12], m[13], m[14]);

        public void SetTranslate(Vector3 translate)
        {
            m[12] = translate.X;
            m[13] = translate.Y;
            m[14] = translate.Z;
        }

        public Matrix4x4 Multiply(Matrix4x4 other)
        {
            var result = new Matrix4x4();
            for (var row = 0; row < 4; row++)
            {
                for (var column = 0; column < 4; column++)
                {
                    var sum = 0.0;
                    for (var k = 0; k < 4; k++)
                    {
                        sum += m[row * 4 + k] * other.m[k * 4 + column];
                    }
                    result.m[row * 4 + column] = sum;
                }
            }
            return result;
        }

        public bool IsIdentity() => IsIdentity(1e-9);

        public bool IsIdentityNoTolerance() => IsIdentity(0);

        private bool IsIdentity(double tolerance)
        {
            for (var i = 0; i < 16; i++)
            {
                if (System.Math.Abs(m[i] - (i % 5 == 0 ? 1 : 0)) > tolerance)
                {
                    return false;
                }
            }
            return true;
        }

        public double[] ToDoubles() => (double[])m.Clone();

        public string ToCommaSeparatedStringOfFloats() => Vector3.Floats(m);

        public override bool Equals(object obj) => obj is Matrix4x4 other && m.SequenceEqual(other.m);

        public override int GetHashCode() => m.Aggregate(17, (hash, value) => hash * 31 + value.GetHashCode());
    }
}
