/*
 * Gathers a module's prop geometry into mesh builders, one per colour and surface kind plus one
 * per see-through colour, then turns each non-empty builder into a child object under a root. Box,
 * Panel and Prism add visible geometry through For or Clear, and when collide is set they also
 * copy the same shape into the shared Collision builder. MudPanel adds a see-through patch and a
 * separate mud collider. Call Spawn once every shape has been added: the visible meshes are
 * spawned without colliders, so collision comes only from the Collision and MudCollision objects.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxraTia
{
    // Collects a module's props as meshes grouped by colour and surface, plus a
    // shared collision mesh and a mud collision mesh, and spawns them together.
    public class PropBuilder
    {
        /// <summary>
        /// Keyed by the 32-bit colour and the surface kind, so two Colors that round to the same
        /// bytes share one mesh, while one colour drawn as two kinds gets two meshes.
        /// </summary>
        readonly Dictionary<(Color32, SurfaceKind), MeshBuild> byColor
            = new Dictionary<(Color32, SurfaceKind), MeshBuild>();
        readonly Dictionary<Color32, MeshBuild> clearByColor = new Dictionary<Color32, MeshBuild>();
        public readonly MeshBuild Collision = new MeshBuild();
        public readonly MeshBuild MudCollision = new MeshBuild();

        // When set, every colour is drawn as this kind of surface instead of the
        // one its colour implies.
        public SurfaceKind? Kind;

        public MeshBuild For(Color color)
        {
            // Kind is read at call time, so changing it partway through splits one colour across
            // separate meshes.
            var key = ((Color32)color, Kind ?? Surfaces.KindOf(color));
            if (!byColor.TryGetValue(key, out var mesh)) byColor[key] = mesh = new MeshBuild();
            return mesh;
        }

        // See-through geometry of this colour.
        public MeshBuild Clear(Color color)
        {
            Color32 key = color;
            if (!clearByColor.TryGetValue(key, out var mesh)) clearByColor[key] = mesh = new MeshBuild();
            return mesh;
        }

        public void Box(Vector3 center, Quaternion rotation, Vector3 size, Color color, bool collide = true)
        {
            For(color).Box(center, rotation, size);
            if (collide) Collision.Box(center, rotation, size);
        }

        public void Box(Vector3 center, Vector3 size, Color color, bool collide = true)
            => Box(center, Quaternion.identity, size, color, collide);

        // A quad, textured in half-metre units along its two edges.
        public void Panel(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing, Color color,
                          bool clear = false, bool collide = false, bool twoSided = false)
        {
            var mesh = clear ? Clear(color) : For(color);
            // u runs along a→b and v along a→d, so a panel 4 m by 2 m gets UVs up to (2, 1).
            float u = Vector3.Distance(a, b) * 0.5f;
            float v = Vector3.Distance(a, d) * 0.5f;
            var uv0 = Vector2.zero;
            var uv1 = new Vector2(u, 0f);
            var uv2 = new Vector2(u, v);
            var uv3 = new Vector2(0f, v);
            mesh.Quad(a, b, c, d, facing, uv0, uv1, uv2, uv3);
            // A second quad with the opposite facing, so the panel can be seen from both sides.
            if (twoSided) mesh.Quad(a, b, c, d, -facing, uv0, uv1, uv2, uv3);
            // The collider only gets the front-facing quad, even for a two-sided panel.
            if (collide) Collision.Quad(a, b, c, d, facing, uv0, uv1, uv2, uv3);
        }

        // A see-through flat patch that drives as mud, its collider a touch above it.
        public void MudPanel(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
        {
            Panel(a, b, c, d, Vector3.up, color, clear: true, collide: false, twoSided: true);
            // The collider sits 2 cm above the visible patch and is added facing both up and down.
            var lift = Vector3.up * 0.02f;
            MudCollision.Quad(a + lift, b + lift, c + lift, d + lift, Vector3.up,
                              Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
            MudCollision.Quad(a + lift, b + lift, c + lift, d + lift, Vector3.down,
                              Vector2.zero, Vector2.right, Vector2.one, Vector2.up);
        }

        // A column with this many sides; a negative top radius matches the bottom.
        public void Prism(Vector3 bottom, float height, float radius, Color color, int sides = 8,
                          float topRadius = -1f, bool collide = true, Quaternion? tilt = null)
        {
            Prism(For(color), bottom, height, radius, sides, topRadius, tilt ?? Quaternion.identity);
            if (collide)
                Prism(Collision, bottom, height, radius, sides, topRadius, tilt ?? Quaternion.identity);
        }

        static void Prism(MeshBuild mesh, Vector3 bottom, float height, float radius, int sides,
                          float topRadius, Quaternion tilt)
        {
            // With no top radius given, the column is straight. A top radius of 0 makes a cone,
            // and then the top cap at 703 is skipped.
            if (topRadius < 0f) topRadius = radius;
            var up = tilt * Vector3.up;
            var top = bottom + up * height;
            for (int s = 0; s < sides; s++)
            {
                // Each side spans a full turn divided by sides: with 8 sides, side 0 runs from 0
                // to π/4 radians.
                float from = s * Mathf.PI * 2f / sides;
                float to = (s + 1) * Mathf.PI * 2f / sides;
                var dirFrom = tilt * new Vector3(Mathf.Cos(from), 0f, Mathf.Sin(from));
                var dirTo = tilt * new Vector3(Mathf.Cos(to), 0f, Mathf.Sin(to));
                var normal = (dirFrom + dirTo).normalized;
                // u advances 0.5 for each side, and v reaches height × 2, which is half-metre
                // units up the column.
                float u0 = s * 0.5f;
                float u1 = u0 + 0.5f;
                mesh.Quad(bottom + dirFrom * radius, bottom + dirTo * radius,
                          top + dirTo * topRadius, top + dirFrom * topRadius, normal,
                          new Vector2(u0, 0f), new Vector2(u1, 0f),
                          new Vector2(u1, height * 2f), new Vector2(u0, height * 2f));
                if (topRadius > 0.01f)
                    mesh.Triangle(top, top + dirFrom * topRadius, top + dirTo * topRadius, up);
                // The bottom cap is always drawn, facing away along the tilted up direction.
                mesh.Triangle(bottom, bottom + dirFrom * radius, bottom + dirTo * radius, -up);
            }
        }

        public void Spawn(Transform root, string name)
        {
            // Visible meshes get no collider here; collision comes from the objects built below.
            foreach (var entry in byColor)
                if (entry.Value.TriangleCount > 0)
                    entry.Value.Spawn(name, root, Surfaces.For(entry.Key.Item2, entry.Key.Item1), false);

            foreach (var entry in clearByColor)
                if (entry.Value.TriangleCount > 0)
                    entry.Value.Spawn(name + " (see-through)", root, BlockVisuals.SeeThrough(entry.Key), false)
                        .GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;

            if (Collision.TriangleCount > 0)
            {
                var go = new GameObject(name + " collision");
                go.transform.SetParent(root, false);
                go.AddComponent<MeshCollider>().sharedMesh = Collision.ToMesh(name + " collision", false);
            }

            if (MudCollision.TriangleCount > 0)
            {
                var go = new GameObject(name + " mud");
                go.transform.SetParent(root, false);
                go.AddComponent<MeshCollider>().sharedMesh = MudCollision.ToMesh(name + " mud", false);
                // Only the mud object is given a Surface type here; the plain collision object
                // gets no Surface component.
                go.AddComponent<Surface>().Type = SurfaceType.Mud;
            }
        }
    }
}
