using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// What a module gets while decorating: its course, its placement, a root local to the course,
    /// materials, the ground collider and the shared random sequence.
    /// </summary>
    public class ModuleSite
    {
        public CourseData Course;
        public CourseData.Placement Placement;
        public Transform Root;     // local to the course
        public Material Ground;
        public Material Road;
        public Collider GroundCollider;
        public System.Random Random;

        // Where the ground is under a point, found by casting down onto the
        // ground collider. Without a hit, the fallback if one is given, else the
        // point's own height.
        public float GroundY(Vector3 p, float fallback = float.NaN)
        {
            if (GroundCollider)
            {
                // The cast starts 400 units above the point and reaches 2000, so ground from 400
                // above down to 1600 below is found. Points are local to Root on the way in and on
                // the way out.
                var world = Root.TransformPoint(new Vector3(p.x, p.y + 400f, p.z));
                if (GroundCollider.Raycast(new Ray(world, Vector3.down),
                                           out RaycastHit hit, 2000f))
                    return Root.InverseTransformPoint(hit.point).y;
            }
            // NaN marks "no fallback", because any real number could be a wanted fallback.
            return !float.IsNaN(fallback) ? fallback : p.y;
        }

        public bool HasGround(Vector3 p)
        {
            // With no ground collider, every point counts as having ground.
            if (!GroundCollider) return true;
            var world = Root.TransformPoint(new Vector3(p.x, p.y + 400f, p.z));
            return GroundCollider.Raycast(new Ray(world, Vector3.down), out _, 2000f);
        }

        // On the ground itself, at the ground's height under the point.
        public Vector3 OnGround(Vector3 p)
            => new Vector3(p.x, GroundY(p), p.z);

        // A point beside course sample `k`, at the height of the ground there.
        public Vector3 Beside(int k, float across)
            => OnGround(Course.Points[At(k)] + Course.Right(At(k)) * across);

        // Whether a point is on or near a road that isn't this module's own,
        // checking every other sample.
        public bool NearOtherRoad(Vector3 p, float margin = 2f)
        {
            var course = Course;
            // Only horizontal distance is compared, so a road passing far above or below still
            // counts. For example, a 12 m road with margin 2 reaches out 8.5 m from its centre
            // line.
            for (int i = 0; i < course.Count; i += 2)
            {
                if (InModule(i)) continue;
                float dx = course.Points[i].x - p.x;
                float dz = course.Points[i].z - p.z;
                float r = course.Widths[i] * 0.5f + 0.5f + margin;
                if (dx*dx + dz*dz < r*r) return true;
            }
            return false;
        }

        // Whether a point is on or near any road, this module's included.
        public bool NearAnyRoad(Vector3 p, float margin = 2f)
        {
            var course = Course;
            for (int i = 0; i < course.Count; i++)
            {
                float dx = course.Points[i].x - p.x;
                float dz = course.Points[i].z - p.z;
                float r = course.Widths[i] * 0.5f + 0.5f + margin;
                if (dx*dx + dz*dz < r*r) return true;
            }
            return false;
        }

        // Whether a course sample belongs to this module.
        public bool InModule(int sample) => Course.ModuleAt[sample] == Placement.Index;

        /// <summary>
        /// A null Tunnel array means there are no tunnels anywhere on the course.
        /// </summary>
        public bool InTunnel(int k) => Course.Tunnel != null && Course.Tunnel[At(k)];

        // A haze around these points, up to an optional height.
        public void Fog(IEnumerable<Vector3> points, float radius, Color color, float density,
                        float top = float.PositiveInfinity)
        {
            var zones = Root.GetComponent<FogZones>();
            // Unity's == null, not ??, which takes the editor's stand-in for a missing component
            // as an object.
            if (zones == null) zones = Root.gameObject.AddComponent<FogZones>();
            // The points are copied into a list here, so a lazy sequence is read once, at this
            // call.
            zones.Add(new List<Vector3>(points), radius, color, density, top);
        }

        // Along this module's road at a fixed stride of samples.
        public IEnumerable<Vector3> Along(int every)
        {
            // The stride is counted in samples, not metres.
            for (int k = 0; k < SampleCount; k += every)
                yield return Course.Points[At(k)];
        }

        // Scenery in the ground material, colliding by default, its surface read
        // from the vertex paint. With hueSpread the paint drifts toward dirt in
        // patches, so a large mass of rock is not one flat tone.
        public GameObject SpawnNature(MeshBuild mesh, string name, bool collide = true, bool hueSpread = false)
        {
            if (mesh.TriangleCount == 0) return null;

            var go = new GameObject(Placement.Module.Name + " " + name);
            go.transform.SetParent(Root, false);
            var m = mesh.ToMesh(name, true);
            if (hueSpread)
            {
                // About a fifth of the way at most, so a corner painted 0.65 or more in a channel
                // stays above the 0.5 that Surface reads. Surface blends a hit from the three
                // corners of its triangle, though, so where two paints meet in one triangle (a
                // cliff of mostly sand and a little rock) the surface read there can change too.
                // The patches follow the position, not the shared random sequence, so later
                // draws are not shifted.
                var colors = m.colors;
                var vertices = m.vertices;
                for (int i = 0; i < colors.Length; i++)
                    colors[i] = Color.Lerp(colors[i], Nature.DirtPaint,
                        Mathf.PerlinNoise(vertices[i].x * 0.15f, vertices[i].z * 0.15f) * 0.2f);
                m.colors = colors;
            }
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = Ground;
            if (collide)
            {
                go.AddComponent<MeshCollider>().sharedMesh = m;
                go.AddComponent<Surface>().FromVertexPaint = true;
            }
            return go;
        }

        // Road samples in order from the start, wrapping round a loop and stopping
        // at the end of an open road.
        public IEnumerable<int> Samples()
        {
            // The loop ends only on reaching Placement.To, which is included. On a loop, From 95
            // and To 4 walk 95 through the end and then 0 to 4.
            for (int k = Placement.From; ; k++)
            {
                int i = Course.Wrap(k);
                yield return i;
                if (i == Placement.To) yield break;
            }
        }

        /// <summary>
        /// This counts both ends, so From equal to To gives one sample.
        /// </summary>
        public int SampleCount => Course.Wrap(Placement.To - Placement.From) + 1;
        public int At(int k) => Course.Wrap(Placement.From + k);

        // 0→1→0 across the module, easing over this many metres from either edge.
        public float Ease(int k, float meters)
        {
            // The distance to the nearer end is in metres, at 2 m per sample. For example, with 50
            // samples, k 5 and 20 m, the distance is 10 m and the result 0.5. The 0.01 floor
            // avoids dividing by zero.
            float distance = Mathf.Min(k, SampleCount - 1 - k) * 2f;
            return Mathf.SmoothStep(0f, 1f, distance / Mathf.Max(meters, 0.01f));
        }

        public Vector3 Point(int k, float across, float up = 0f)
            => Course.Edge(At(k), across) + Vector3.up * up;

        public float Half(int k) => Course.Widths[At(k)] * 0.5f;

        // The module's own ground at this sample, before any other module's bumps.
        public float BaseHeight(int k) => Course.Points[At(k)].y - Course.Lift[At(k)];

        public Quaternion Facing(int k) => Quaternion.LookRotation(Course.Tangents[At(k)], Vector3.up);

        /// <summary>
        /// Every call advances the module's shared sequence, so the order of draws decides the
        /// result.
        /// </summary>
        public float Range(float a, float b) => a + (float)Random.NextDouble() * (b - a);

        // A module's own standalone piece, in the material for its colour.
        public GameObject Spawn(string name, MeshBuild mesh, Color color, bool collide)
            => mesh.TriangleCount == 0 ? null
                : mesh.Spawn(Placement.Module.Name + " " + name, Root, Surfaces.For(color), collide);

        // A module's props, under the module's own root so they are torn down
        // with it.
        public void Spawn(PropBuilder props, string name = "props")
            => props.Spawn(Root, Placement.Module.Name + " " + name);

        // A colliding floor strip under this module's road, as wide as its widest
        // point plus a margin, at the height and paint the callbacks give. Its
        // surface is the one named, or read from the vertex paint.
        public GameObject Floor(string name, Func<int, float, float> height,
                                Func<int, float, Color> paint, Material material, SurfaceType? surface, float step = 2f)
        {
            int rows = SampleCount;
            float half = 0f;
            // Columns are set by the widest row so every row has the same count, which the grid
            // indexing needs. A widest half of 6 m at step 2 gives ceil(6.5) + 1 = 8 columns.
            for (int r = 0; r < rows; r++) half = Mathf.Max(half, Half(r));
            int across = Mathf.CeilToInt((half + 0.5f) * 2f / step) + 1;

            var vertices = new Vector3[rows * across];
            var uvs = new Vector2[rows * across];
            var colors = new Color[rows * across];
            bool terrain = material == Ground;
            for (int k = 0; k < rows; k++)
            {
                // Each row spans only its own half plus 0.25 m, so its columns sit closer together
                // where the road narrows.
                float h = Half(k) + 0.25f;
                for (int a = 0; a < across; a++)
                {
                    float x = Mathf.Lerp(-h, h, a / (float)(across - 1));
                    var p = Point(k, x, height(k, x));
                    int i = k * across + a;
                    vertices[i] = p;
                    // Ground-material floors take one UV per unit of local x and z. Other
                    // materials repeat every 4 units.
                    uvs[i] = terrain ? new Vector2(p.x, p.z) : new Vector2(p.x, p.z) * 0.25f;
                    // With no paint callback, the vertices are painted Color.clear.
                    colors[i] = paint != null ? paint(k, x) : Color.clear;
                }
            }

            // A module with one sample gives no triangles, only a collider with an empty mesh.
            var triangles = new int[(rows - 1) * (across - 1) * 6];
            int t = 0;
            for (int k = 0; k < rows - 1; k++)
                for (int a = 0; a < across - 1; a++)
                {
                    int i = k * across + a;
                    triangles[t++] = i;
                    triangles[t++] = i + across;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + 1;
                    triangles[t++] = i + across;
                    triangles[t++] = i + across + 1;
                }

            // 32-bit indices let long or finely stepped floors pass 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject(Placement.Module.Name + " " + name);
            go.transform.SetParent(Root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;

            var surf = go.AddComponent<Surface>();
            if (surface != null) surf.Type = surface.Value;
            else surf.FromVertexPaint = true;
            return go;
        }


        // One of the prop models, coloured for this module.
        public GameObject Model(string resource, Vector3 position, Quaternion rotation,
                                float scale, Color[] colors, bool collide = true)
        {
            // A missing resource places nothing and returns null.
            var prefab = Resources.Load<GameObject>("IxraTia/Props/" + resource);
            if (!prefab) return null;
            var go = UnityEngine.Object.Instantiate(prefab, Root);
            go.name = resource;
            go.transform.localPosition = position;
            // The prefab's own rotation and scale are kept and combined with the ones given.
            go.transform.localRotation = rotation * prefab.transform.localRotation;
            go.transform.localScale = prefab.transform.localScale * scale;
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>())
            {
                var mats = mr.sharedMaterials;
                for (int k = 0; k < mats.Length; k++)
                    mats[k] = Surfaces.For(colors[Mathf.Min(k, colors.Length - 1)]);
                mr.sharedMaterials = mats;
                // Each renderer gets its own collider, built from its own shared mesh.
                if (collide) mr.gameObject.AddComponent<MeshCollider>().sharedMesh
                    = mr.GetComponent<MeshFilter>().sharedMesh;
            }
            return go;
        }

    }
}
