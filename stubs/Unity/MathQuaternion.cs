// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Quaternion: the engine's rotations.
using System;

namespace UnityEngine
{
    /// <summary>A rotation as a unit quaternion (x, y, z, w).</summary>
    public struct Quaternion
    {
        /// <summary>The X component of the vector part.</summary>
        public float x;

        /// <summary>The Y component of the vector part.</summary>
        public float y;

        /// <summary>The Z component of the vector part.</summary>
        public float z;

        /// <summary>The scalar part.</summary>
        public float w;

        /// <summary>Makes a quaternion from its components (not normalized).</summary>
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>No rotation.</summary>
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>This rotation scaled to unit length, or identity when it has no length.</summary>
        public Quaternion normalized
        {
            get
            {
                float m = MathF.Sqrt(Dot(this, this));
                return m < 1e-6f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
            }
        }

        /// <summary>The Euler angles in degrees, each 0..360, such that Euler(eulerAngles) is this rotation.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Euler builds yaw(Y) * pitch(X) * roll(Z); in that product's matrix, m12 = -sin(pitch),
                // (m02, m22) = cos(pitch) (sin, cos)(yaw) and (m10, m11) = cos(pitch) (sin, cos)(roll).
                Quaternion q = normalized;
                float m12 = 2f * (q.y * q.z - q.w * q.x);
                float pitch;
                float yaw;
                float roll;
                if (MathF.Abs(m12) < 0.999999f)
                {
                    pitch = MathF.Asin(-m12);
                    yaw = MathF.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));
                    roll = MathF.Atan2(2f * (q.x * q.y + q.w * q.z), 1f - 2f * (q.x * q.x + q.z * q.z));
                }
                else
                {
                    // Looking straight up or down, yaw and roll turn about the same axis; all of it is
                    // given to yaw, read from m00 = cos(yaw) and m20 = -sin(yaw) with roll taken as 0.
                    pitch = m12 < 0f ? MathF.PI * 0.5f : -MathF.PI * 0.5f;
                    yaw = MathF.Atan2(-2f * (q.x * q.z - q.w * q.y), 1f - 2f * (q.y * q.y + q.z * q.z));
                    roll = 0f;
                }
                return new Vector3(Degrees360(pitch), Degrees360(yaw), Degrees360(roll));
            }
        }

        /// <summary>The rotation by the Euler angles in degrees: Z first, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        /// <summary>The rotation by the Euler angles in degrees: Z first, then X, then Y.</summary>
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        /// <summary>The rotation by angle degrees about axis (clockwise looking along the axis).</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude < 0.5f)
            {
                // A zero axis names no rotation.
                return identity;
            }
            float half = angle * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        /// <summary>The rotation whose forward is forward and whose up lies as near upwards as it can.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude < 0.5f)
            {
                // A zero direction has nothing to look along.
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f)
            {
                // Forward is parallel to up, so up picks no heading; the shortest turn from
                // world forward is used instead.
                return FromToRotation(Vector3.forward, f);
            }
            r.Normalize();
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        /// <summary>The rotation whose forward is forward, with world up as the up hint.</summary>
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>The shortest rotation that turns the direction from onto the direction to.</summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized;
            Vector3 b = toDirection.normalized;
            if (a.sqrMagnitude < 0.5f || b.sqrMagnitude < 0.5f)
            {
                // A zero vector has no direction to turn from or to.
                return identity;
            }
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f)
            {
                // Opposite directions: any axis perpendicular to them gives the half turn.
                Vector3 axis = Vector3.Cross(MathF.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            // (a x b, 1 + a.b) is twice the half-angle rotation; normalizing it avoids any trigonometry.
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }

        /// <summary>The reverse rotation.</summary>
        public static Quaternion Inverse(Quaternion q)
        {
            float sqr = Dot(q, q);
            if (sqr < 1e-12f)
            {
                return identity;
            }
            return new Quaternion(-q.x / sqr, -q.y / sqr, -q.z / sqr, q.w / sqr);
        }

        /// <summary>The 4D dot product; near ±1 when the rotations are alike.</summary>
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        /// <summary>Turns from a to b along the shortest arc, with t held to 0..1.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

        /// <summary>Turns from a to b along the shortest arc; t outside 0..1 keeps turning.</summary>
        public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
        {
            float cos = Dot(a, b);
            if (cos < 0f)
            {
                // q and -q are the same rotation; flipping one takes the shorter way round.
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                cos = -cos;
            }
            float wa;
            float wb;
            if (cos > 0.9995f)
            {
                // Nearly the same rotation: the sine below would lose precision, and a blend is as good.
                wa = 1f - t;
                wb = t;
            }
            else
            {
                float angle = MathF.Acos(cos);
                float sin = MathF.Sin(angle);
                wa = MathF.Sin((1f - t) * angle) / sin;
                wb = MathF.Sin(t * angle) / sin;
            }
            return new Quaternion(
                a.x * wa + b.x * wb,
                a.y * wa + b.y * wb,
                a.z * wa + b.z * wb,
                a.w * wa + b.w * wb).normalized;
        }

        /// <summary>The rotation b followed by the rotation a.</summary>
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>The point v rotated by q.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u x v) + 2u x (u x v), the expanded form of q v q*, for u the vector part.
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        /// <summary>The rotation whose matrix has the orthonormal columns r, u, f.</summary>
        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            // The largest of w, x, y, z is found from the trace first, so no division is by a small number.
            float trace = r.x + u.y + f.z;
            Quaternion q;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return q.normalized;
        }

        /// <summary>Radians to degrees in 0..360.</summary>
        private static float Degrees360(float radians)
        {
            float d = radians * Mathf.Rad2Deg;
            d %= 360f;
            if (d < 0f)
            {
                d += 360f;
            }
            // A tiny negative angle rounds up to exactly 360 when shifted; it is 0.
            return d >= 360f ? 0f : d;
        }
    }
}
