/*
 * Supplies shared paint weights and procedural rock geometry. Rock writes a noise-dented sphere
 * with a flattened underside into a MeshBuild, Outcrop groups two to five such rocks around a
 * ground point, and Spike writes a tapering noisy cone pointing up or down.
 */
using System;
using UnityEngine;

namespace IxraTia
{
    public static class Nature
    {
        /// <summary>
        /// These paints are channel weights rather than display colours: rock, sand, snow and dirt
        /// each set one channel to 1, and basalt is rock's weights with a small alpha.
        /// </summary>
        public static readonly Color RockPaint = new Color(0, 0, 1, 0);
        public static readonly Color SandPaint = new Color(0, 1, 0, 0);
        public static readonly Color SnowPaint = new Color(0, 0, 0, 1);
        public static readonly Color BasaltPaint = new Color(0, 0, 1, 0.02f);
        public static readonly Color DirtPaint = new Color(1, 0, 0, 0);

        public static void Rock(MeshBuild m, Vector3 center, Vector3 size, float yaw, float seed,
                                Color paint, float roughness = 0.28f, Color? topPaint = null)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            // Grid of vertex indices: 8 latitude rings from pole to pole by 12 longitude columns,
            // the last column reusing column 0's angle through s % 11 so the seam closes with
            // separate vertices.
            int[,] ri = new int[8, 12];
            for (int r = 0; r <= 7; r++)
            {
                float lat = (r / 7f) * Mathf.PI - Mathf.PI / 2;
                for (int s = 0; s <= 11; s++)
                {
                    float lon = (s % 11) / 11f * Mathf.PI * 2;
                    var u = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat),
                                        Mathf.Cos(lat) * Mathf.Sin(lon));
                    float n = Mathf.PerlinNoise(seed + u.x * 1.7f + u.y * 0.6f,
                                                seed * 0.7f + u.z * 1.7f + u.y * 1.1f);
                    float n2 = Mathf.PerlinNoise(seed * 1.3f + lon * 2.1f, lat * 2.3f + seed);
                    // With the default roughness 0.28, the first term moves the radius by up to
                    // 0.28 either way and the second by up to 0.084, keeping scale near 0.64 to
                    // 1.36.
                    float scale = 1 + (n - 0.5f) * 2 * roughness + (n2 - 0.5f) * roughness * 0.6f;
                    var p = Vector3.Scale(u * scale, size * 0.5f);
                    // The lower half is squashed to 45 percent of its height, so the rock sits low
                    // on a flatter base.
                    if (p.y < 0) p.y *= 0.45f;
                    var p2 = center + rot * p;
                    // Normals are the undented sphere direction u, and topPaint applies only where
                    // u.y exceeds 0.55, the upper cap.
                    var c = topPaint.HasValue && u.y > 0.55f ? topPaint.Value : paint;
                    ri[r, s] = m.Vertex(p2, u, Vector2.zero, c);
                }
            }
            // 7 by 11 quads of two triangles each give 154 triangles over 96 vertices.
            for (int r = 0; r < 7; r++)
                for (int s = 0; s < 11; s++)
                {
                    int a = ri[r, s], b = ri[r, s + 1], cA = ri[r + 1, s], d = ri[r + 1, s + 1];
                    m.Tri(a, cA, b);
                    m.Tri(b, cA, d);
                }
        }

        public static void Outcrop(MeshBuild m, Vector3 ground, float size, System.Random rng, Color paint,
                                   Color? topPaint = null)
        {
            // rng.Next(0, 4) returns 0 to 3, so an outcrop has 2 to 5 rocks.
            int n = 2 + rng.Next(0, 4);
            for (int i = 0; i < n; i++)
            {
                // The first rock is full size at the centre; the rest are 35 to 80 percent of
                // size, 0.55 × size away in a random direction, and every rock is lifted by 0.3 of
                // its height.
                float s = size * (i == 0 ? 1 : 0.35f + (float)rng.NextDouble() * 0.45f);
                float ang = (float)rng.NextDouble() * Mathf.PI * 2;
                var off = i == 0 ? Vector3.zero :
                    new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * size * 0.55f;
                float h = s * (0.5f + (float)rng.NextDouble() * 0.7f);
                Rock(m, ground + off + Vector3.up * h * 0.3f,
                    new Vector3(s, h, s * (0.7f + (float)rng.NextDouble() * 0.6f)),
                    (float)rng.NextDouble() * 360, (float)rng.NextDouble() * 100, paint, 0.3f, topPaint);
            }
        }

        public static void Spike(MeshBuild m, Vector3 root, float length, float radius,
                                 bool down, float seed, Color paint)
        {
            int[,] ri = new int[5, 8];
            float dir = down ? -1 : 1;
            for (int r = 0; r <= 4; r++)
            {
                float t = r / 4f;
                // Radius tapers to zero at the tip; at t = 0.5 it is radius × 0.5 × 0.9 = 0.45 ×
                // radius.
                float rr = radius * (1 - t) * (1 - t * 0.2f);
                for (int s = 0; s <= 7; s++)
                {
                    float ang = (s % 7) / 7f * Mathf.PI * 2;
                    float n = 1 + (Mathf.PerlinNoise(seed + ang, t * 3) - 0.5f) * 0.5f;
                    var p = root + new Vector3(Mathf.Cos(ang) * rr * n, dir * t * length,
                                               Mathf.Sin(ang) * rr * n);
                    ri[r, s] = m.Vertex(p, new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)), Vector2.zero, paint);
                }
            }
            for (int r = 0; r < 4; r++)
                for (int s = 0; s < 7; s++)
                {
                    int a = ri[r, s], b = ri[r, s + 1], c = ri[r + 1, s], d = ri[r + 1, s + 1];
                    // Winding is reversed for a downward spike so that its faces still point
                    // outward after the direction flip.
                    if (down) { m.Tri(a, b, c); m.Tri(b, d, c); }
                    else { m.Tri(a, c, b); m.Tri(b, c, d); }
                }
        }
    }
}
