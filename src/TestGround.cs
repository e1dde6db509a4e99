using UnityEngine;

namespace IxraTia
{
    // A big, flat test ground for trying a build: a square of ground with a circular track ring marked out on it
    // and hills off beyond the flat floor. Awake() builds a mesh with vertex colours and hands it to the
    // MeshCollider too, so cars have something to drive on.
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider))]
    public class TestGround : MonoBehaviour
    {
        public float Size = 320f;            // metres across
        public int Resolution = 128;         // quads along a side
        public float FlatRadius = 30f;       // flat ground floor out to here
        public float HillHeight = 3.5f;      // the biggest hill bump gets to about this high
        public float TrackRadius = 60f;      // the track ring runs along this radius
        public float TrackWidth = 9f;

        Mesh generated;                      // the last Generate's mesh, released when the next replaces it

        void Awake()
        {
            Generate();
        }

        public float HeightAt(float x, float z)
        {
            float radius = Mathf.Sqrt(x * x + z * z);
            // Hills ramp up from the flat floor beyond FlatRadius.
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FlatRadius, FlatRadius + 25f, radius));
            // Noise of about 0.95 gives (0.95 - 0.45) * 3.5 * 2 = 3.5 m; the 0.09 layer adds at
            // most about ±0.3 m of fine bumps.
            float hill = (Mathf.PerlinNoise(x * 0.025f + 10f, z * 0.025f + 3f) - 0.45f) * HillHeight * 2f
                       + (Mathf.PerlinNoise(x * 0.09f, z * 0.09f) - 0.5f) * 0.6f;
            // The track ring itself is kept flatter.
            float track = 1f - Mathf.Clamp01(Mathf.Abs(radius - TrackRadius) / (TrackWidth * 1.5f));
            return hill * rise * Mathf.Lerp(1f, 0.35f, track);
        }

        public void Generate()
        {
            // Vertices per side; the default 128 gives 129 × 129 = 16641 vertices, 2.5 m apart.
            int n = Resolution + 1;
            var verts = new Vector3[n * n];
            var colors = new Color[n * n];
            var uvs = new Vector2[n * n];
            float step = Size / Resolution;
            float half = Size * 0.5f;

            for (int zi = 0; zi < n; zi++)
                for (int xi = 0; xi < n; xi++)
                {
                    float x = -half + xi * step;
                    float z = -half + zi * step;
                    verts[zi * n + xi] = new Vector3(x, HeightAt(x, z), z);
                    // UVs are world metres, so a texture repeats once per metre whatever Size and
                    // Resolution are.
                    uvs[zi * n + xi] = new Vector2(x, z);
                }

            var tris = new int[Resolution * Resolution * 6];
            int t = 0;
            for (int zi = 0; zi < Resolution; zi++)
                for (int xi = 0; xi < Resolution; xi++)
                {
                    int v = zi * n + xi;
                    // Seen from above, both triangles wind clockwise, which Unity treats as the
                    // front, so the ground faces up.
                    tris[t++] = v; tris[t++] = v + n; tris[t++] = v + 1;
                    tris[t++] = v + 1; tris[t++] = v + n; tris[t++] = v + n + 1;
                }

            // UInt32 indices keep larger resolutions working: 256 needs 66049 vertices, beyond
            // 16-bit indices.
            var mesh = new Mesh { name = "Test ground", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.uv = uvs;
            // Normals must exist before the colour pass, which reads them for steepness.
            mesh.RecalculateNormals();

            // Vertex colours: red = track lane, green = patches on the hills, blue = steepness.
            var normals = mesh.normals;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 v = verts[i];
                float radius = new Vector2(v.x, v.z).magnitude;
                // Full red within half the track width of the ring, fading to nothing over the
                // next 1.5 m.
                float track = Mathf.Clamp01(1f - (Mathf.Abs(radius - TrackRadius) - TrackWidth * 0.5f) / 1.5f);
                float hill = Mathf.Clamp01((Mathf.PerlinNoise(v.x * 0.03f + 40f, v.z * 0.03f) - 0.62f) * 6f) * (radius > FlatRadius ? 1f : 0f);
                // Normals with y of 0.93 or more count as level; full blue is reached at y =
                // 0.805.
                float steep = Mathf.Clamp01((0.93f - normals[i].y) * 8f);
                // Hill patches are faded out where the track is painted, so the two don't mix.
                colors[i] = new Color(track, hill * (1f - track), steep, 0f);
            }
            mesh.colors = colors;
            mesh.RecalculateBounds();

            if (generated) Destroy(generated);
            generated = mesh;
            GetComponent<MeshFilter>().sharedMesh = mesh;
            // Render mesh and collider share one mesh; calling Generate again replaces both
            // together.
            GetComponent<MeshCollider>().sharedMesh = mesh;
        }
    }
}
