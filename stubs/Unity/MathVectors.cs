// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Vectors: Vector2, Vector3, Vector4 and Vector3Int.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A 2D vector or point of floats.</summary>
    public struct Vector2
    {
        /// <summary>The X component.</summary>
        public float x;

        /// <summary>The Y component.</summary>
        public float y;

        /// <summary>Makes a vector from its components.</summary>
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>Component 0 (x) or 1 (y), read-only.</summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    default: throw new IndexOutOfRangeException("Invalid Vector2 index.");
                }
            }
        }

        /// <summary>(0, 0).</summary>
        public static Vector2 zero => new Vector2(0f, 0f);

        /// <summary>(1, 1).</summary>
        public static Vector2 one => new Vector2(1f, 1f);

        /// <summary>(0, 1).</summary>
        public static Vector2 up => new Vector2(0f, 1f);

        /// <summary>(1, 0).</summary>
        public static Vector2 right => new Vector2(1f, 0f);

        /// <summary>The length.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y);

        /// <summary>The squared length (no square root).</summary>
        public float sqrMagnitude => x * x + y * y;

        /// <summary>This vector scaled to length 1, or zero when it is too short to have a direction.</summary>
        public Vector2 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? new Vector2(x / m, y / m) : zero;
            }
        }

        /// <summary>The dot product.</summary>
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        /// <summary>The distance between two points.</summary>
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        /// <summary>Interpolates from a to b, with t held to 0..1.</summary>
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        /// <summary>The larger of each component.</summary>
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y));

        /// <summary>The smaller of each component.</summary>
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y));

        /// <summary>The angle in degrees from one direction to another, positive counter-clockwise.</summary>
        public static float SignedAngle(Vector2 from, Vector2 to)
        {
            float lengths = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (lengths < 1e-15f)
            {
                // A zero vector has no direction, so there is no angle to measure.
                return 0f;
            }
            float cos = Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f);
            float angle = MathF.Acos(cos) * Mathf.Rad2Deg;
            return from.x * to.y - from.y * to.x < 0f ? -angle : angle;
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        /// <summary>Component-wise difference.</summary>
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        /// <summary>Negation.</summary>
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);

        /// <summary>Scales by a number.</summary>
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        /// <summary>Scales by a number.</summary>
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);

        /// <summary>Divides by a number.</summary>
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);

        /// <summary>Drops the Z component.</summary>
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        /// <summary>Adds a zero Z component.</summary>
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    /// <summary>A 3D vector or point of floats (left-handed, Y up).</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        /// <summary>The X component (right).</summary>
        public float x;

        /// <summary>The Y component (up).</summary>
        public float y;

        /// <summary>The Z component (forward).</summary>
        public float z;

        /// <summary>Makes a vector from its components.</summary>
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Component 0 (x), 1 (y) or 2 (z), read-only.</summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index.");
                }
            }
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        /// <summary>(1, 1, 1).</summary>
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        /// <summary>(0, 1, 0).</summary>
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        /// <summary>(0, -1, 0).</summary>
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        /// <summary>(1, 0, 0).</summary>
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        /// <summary>(-1, 0, 0).</summary>
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        /// <summary>(0, 0, 1).</summary>
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        /// <summary>(0, 0, -1).</summary>
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        /// <summary>The length.</summary>
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        /// <summary>The squared length (no square root).</summary>
        public float sqrMagnitude => x * x + y * y + z * z;

        /// <summary>This vector scaled to length 1, or zero when it is too short to have a direction.</summary>
        public Vector3 normalized
        {
            get
            {
                Vector3 v = this;
                v.Normalize();
                return v;
            }
        }

        /// <summary>Scales this vector to length 1, or sets it to zero when it is too short to have a direction.</summary>
        public void Normalize()
        {
            float m = magnitude;
            if (m > 1e-5f)
            {
                x /= m;
                y /= m;
                z /= m;
            }
            else
            {
                x = 0f;
                y = 0f;
                z = 0f;
            }
        }

        /// <summary>The dot product.</summary>
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>The cross product; in Unity's left-handed space Cross(right, up) is forward.</summary>
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        /// <summary>The distance between two points.</summary>
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>The larger of each component.</summary>
        public static Vector3 Max(Vector3 a, Vector3 b) =>
            new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));

        /// <summary>The smaller of each component.</summary>
        public static Vector3 Min(Vector3 a, Vector3 b) =>
            new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));

        /// <summary>Interpolates from a to b, with t held to 0..1.</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        /// <summary>Interpolates from a to b; t outside 0..1 extrapolates.</summary>
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) =>
            new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);

        /// <summary>The unsigned angle in degrees between two directions (0..180).</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (lengths < 1e-15f)
            {
                // A zero vector has no direction, so there is no angle to measure.
                return 0f;
            }
            float cos = Mathf.Clamp(Dot(from, to) / lengths, -1f, 1f);
            return MathF.Acos(cos) * Mathf.Rad2Deg;
        }

        /// <summary>The angle in degrees from one direction to another, signed by which way it turns about axis.</summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float angle = Angle(from, to);
            return Dot(axis, Cross(from, to)) < 0f ? -angle : angle;
        }

        /// <summary>The vector with its part along the plane's normal removed.</summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            if (sqr < float.Epsilon)
            {
                // A zero normal names no plane; the vector is left as it is.
                return vector;
            }
            return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        /// <summary>Turns a towards b along the arc between them while blending their lengths, with t held to 0..1.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            float la = a.magnitude;
            float lb = b.magnitude;
            if (la < 1e-5f || lb < 1e-5f)
            {
                // Without two directions there is no arc, so the result is a straight blend.
                return LerpUnclamped(a, b, t);
            }
            Vector3 da = a / la;
            Vector3 db = b / lb;
            float length = la + (lb - la) * t;
            float cos = Mathf.Clamp(Dot(da, db), -1f, 1f);
            if (cos > 0.9995f)
            {
                // Nearly the same direction: the arc is a line, and the sine below would lose precision.
                return LerpUnclamped(da, db, t).normalized * length;
            }
            Vector3 axis = Cross(da, db);
            if (axis.sqrMagnitude < 1e-12f)
            {
                // Opposite directions: any perpendicular axis gives a half turn, so one is picked.
                axis = Cross(da, MathF.Abs(da.x) < 0.9f ? right : up);
            }
            float angle = MathF.Acos(cos) * t * Mathf.Rad2Deg;
            return Quaternion.AngleAxis(angle, axis) * da * length;
        }

        /// <summary>Eases towards target like a critically damped spring, using this frame's Time.deltaTime.</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
        {
            float deltaTime = Time.deltaTime;
            smoothTime = MathF.Max(0.0001f, smoothTime);
            // A critically damped spring, approximated so it stays stable for any frame length.
            float omega = 2f / smoothTime;
            float k = omega * deltaTime;
            float decay = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            Vector3 change = current - target;
            Vector3 temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * decay;
            Vector3 result = target + (change + temp) * decay;
            // The spring never overshoots: once past the target it stops there.
            if (Dot(target - current, result - target) > 0f)
            {
                result = target;
                currentVelocity = zero;
            }
            return result;
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        /// <summary>Component-wise difference.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>Negation.</summary>
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);

        /// <summary>Scales by a number.</summary>
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>Scales by a number.</summary>
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);

        /// <summary>Divides by a number.</summary>
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        /// <summary>True when the points are closer than 1e-5.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;

        /// <summary>True when the points are 1e-5 or more apart.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public override bool Equals(object other) => other is Vector3 v && Equals(v);

        /// <summary>A hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        /// <summary>"(x, y, z)" with two decimals.</summary>
        public override string ToString() => ToString("F2");

        /// <summary>"(x, y, z)" with each component in the given number format.</summary>
        public string ToString(string format) =>
            "(" + x.ToString(format, CultureInfo.InvariantCulture)
            + ", " + y.ToString(format, CultureInfo.InvariantCulture)
            + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>A 4D vector of floats, as shaders take them.</summary>
    public struct Vector4 : IEquatable<Vector4>
    {
        /// <summary>The X component.</summary>
        public float x;

        /// <summary>The Y component.</summary>
        public float y;

        /// <summary>The Z component.</summary>
        public float z;

        /// <summary>The W component.</summary>
        public float w;

        /// <summary>Makes a vector from its components.</summary>
        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>(1, 1, 1, 1).</summary>
        public static Vector4 one => new Vector4(1f, 1f, 1f, 1f);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public bool Equals(Vector4 other) =>
            x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);

        /// <summary>Exact equality, so that it agrees with GetHashCode.</summary>
        public override bool Equals(object other) => other is Vector4 v && Equals(v);

        /// <summary>A hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    /// <summary>A 3D vector of ints, such as a grid cell.</summary>
    public struct Vector3Int : IEquatable<Vector3Int>
    {
        /// <summary>The X component.</summary>
        public int x;

        /// <summary>The Y component.</summary>
        public int y;

        /// <summary>The Z component.</summary>
        public int z;

        /// <summary>Makes a vector from its components.</summary>
        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>Component 0 (x), 1 (y) or 2 (z).</summary>
        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3Int index.");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Vector3Int index.");
                }
            }
        }

        /// <summary>(0, 0, 0).</summary>
        public static Vector3Int zero => new Vector3Int(0, 0, 0);

        /// <summary>(1, 1, 1).</summary>
        public static Vector3Int one => new Vector3Int(1, 1, 1);

        /// <summary>(0, 1, 0).</summary>
        public static Vector3Int up => new Vector3Int(0, 1, 0);

        /// <summary>(0, -1, 0).</summary>
        public static Vector3Int down => new Vector3Int(0, -1, 0);

        /// <summary>(1, 0, 0).</summary>
        public static Vector3Int right => new Vector3Int(1, 0, 0);

        /// <summary>(-1, 0, 0).</summary>
        public static Vector3Int left => new Vector3Int(-1, 0, 0);

        /// <summary>Each component rounded down.</summary>
        public static Vector3Int FloorToInt(Vector3 v) =>
            new Vector3Int(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z));

        /// <summary>Each component rounded to the nearest int (halves to even).</summary>
        public static Vector3Int RoundToInt(Vector3 v) =>
            new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));

        /// <summary>Component-wise sum.</summary>
        public static Vector3Int operator +(Vector3Int a, Vector3Int b) => new Vector3Int(a.x + b.x, a.y + b.y, a.z + b.z);

        /// <summary>Component-wise difference.</summary>
        public static Vector3Int operator -(Vector3Int a, Vector3Int b) => new Vector3Int(a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>Negation.</summary>
        public static Vector3Int operator -(Vector3Int a) => new Vector3Int(-a.x, -a.y, -a.z);

        /// <summary>Scales by a number.</summary>
        public static Vector3Int operator *(Vector3Int a, int d) => new Vector3Int(a.x * d, a.y * d, a.z * d);

        /// <summary>True when all components match.</summary>
        public static bool operator ==(Vector3Int a, Vector3Int b) => a.x == b.x && a.y == b.y && a.z == b.z;

        /// <summary>True when any component differs.</summary>
        public static bool operator !=(Vector3Int a, Vector3Int b) => !(a == b);

        /// <summary>The same point as floats.</summary>
        public static implicit operator Vector3(Vector3Int v) => new Vector3(v.x, v.y, v.z);

        /// <summary>True when all components match.</summary>
        public bool Equals(Vector3Int other) => this == other;

        /// <summary>True when other is a Vector3Int with the same components.</summary>
        public override bool Equals(object other) => other is Vector3Int v && this == v;

        /// <summary>A hash of the components.</summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }
}
