// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Geometry: Rect, Bounds, Ray and Plane.
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned 2D rectangle from a corner (x, y) and a size; in GUI space y grows downwards.</summary>
    public struct Rect
    {
        private float left;
        private float top;
        private float w;
        private float h;

        /// <summary>Makes a rectangle from its corner and size.</summary>
        public Rect(float x, float y, float width, float height)
        {
            left = x;
            top = y;
            w = width;
            h = height;
        }

        /// <summary>The corner's X.</summary>
        public float x => left;

        /// <summary>The corner's Y.</summary>
        public float y => top;

        /// <summary>The width.</summary>
        public float width => w;

        /// <summary>The height; setting it keeps the corner, so the bottom edge moves.</summary>
        public float height
        {
            get => h;
            set => h = value;
        }

        /// <summary>The smallest X (the corner's X).</summary>
        public float xMin => left;

        /// <summary>The largest X.</summary>
        public float xMax => left + w;

        /// <summary>The smallest Y (the corner's Y).</summary>
        public float yMin => top;

        /// <summary>The largest Y.</summary>
        public float yMax => top + h;

        /// <summary>The middle point.</summary>
        public Vector2 center => new Vector2(left + w * 0.5f, top + h * 0.5f);

        /// <summary>True when the point lies inside; the min edges count as inside and the max edges do not.</summary>
        public bool Contains(Vector2 point) =>
            point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    /// <summary>An axis-aligned box, kept as its centre and half-size.</summary>
    public struct Bounds
    {
        private Vector3 middle;
        private Vector3 half;

        /// <summary>Makes a box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size)
        {
            middle = center;
            half = size * 0.5f;
        }

        /// <summary>The centre.</summary>
        public Vector3 center => middle;

        /// <summary>The corner with the smallest coordinates.</summary>
        public Vector3 min => middle - half;

        /// <summary>The corner with the largest coordinates.</summary>
        public Vector3 max => middle + half;

        /// <summary>Grows the box just enough to hold the point.</summary>
        public void Encapsulate(Vector3 point)
        {
            SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        }

        /// <summary>Sets the box from its two corners.</summary>
        private void SetMinMax(Vector3 lo, Vector3 hi)
        {
            half = (hi - lo) * 0.5f;
            middle = lo + half;
        }
    }

    /// <summary>A half-line from an origin along a unit direction.</summary>
    public struct Ray
    {
        private Vector3 start;
        private Vector3 heading;

        /// <summary>Makes a ray; the direction is normalized.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            start = origin;
            heading = direction.normalized;
        }

        /// <summary>Where the ray starts.</summary>
        public Vector3 origin => start;

        /// <summary>The unit direction.</summary>
        public Vector3 direction => heading;

        /// <summary>The point distance units along the ray.</summary>
        public Vector3 GetPoint(float distance) => start + heading * distance;
    }

    /// <summary>An infinite plane: the points p with Dot(normal, p) + distance == 0.</summary>
    public struct Plane
    {
        private Vector3 n;
        private float d;

        /// <summary>The plane through inPoint facing along inNormal (normalized).</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            n = inNormal.normalized;
            d = -Vector3.Dot(n, inPoint);
        }

        /// <summary>
        /// Where the ray meets the plane: true with enter the distance along the ray when it meets it ahead;
        /// false when it runs parallel (enter 0) or the plane is behind (enter negative).
        /// </summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, n);
            float height = -Vector3.Dot(ray.origin, n) - d;
            if (MathF.Abs(along) < 1e-6f)
            {
                enter = 0f;
                return false;
            }
            enter = height / along;
            return enter > 0f;
        }
    }
}
