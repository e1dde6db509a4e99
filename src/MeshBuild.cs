/*
 * Collects vertices, normals, UVs, optional colours and triangle indices in parallel lists, then
 * turns them into a Unity Mesh or a ready GameObject. Vertex adds one vertex and returns its index
 * for Tri and TriFacing. Quad, Triangle and Box add fresh vertices with one flat normal per face,
 * so faces never share vertices. ToMesh reads the lists without clearing them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxraTia
{
    // A tiny mesh builder for props that aren't road tiles.
    public class MeshBuild
    {
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector2> uvs = new List<Vector2>();
        readonly List<int> tris = new List<int>();
        readonly List<Color> colors = new List<Color>();

        /// <summary>
        /// Texture repeats per metre; Triangle and Box multiply their world-size UVs by it.
        /// </summary>
        public float UvPerMeter = 2f;
        public int TriangleCount => tris.Count / 3;

        public int Vertex(Vector3 p, Vector3 n, Vector2 uv)
        {
            verts.Add(p);
            normals.Add(n);
            uvs.Add(uv);
            // The returned index is what Tri and TriFacing take.
            return verts.Count - 1;
        }

        public int Vertex(Vector3 p, Vector3 n, Vector2 uv, Color color)
        {
            // Colours are used only if every vertex has one, so mixing the two Vertex overloads
            // drops all colours in ToMesh.
            colors.Add(color);
            return Vertex(p, n, uv);
        }

        public void Tri(int a, int b, int c)
        {
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        public Vector3 VertexAt(int i) => verts[i];

        // Emit a convex quad (a,b,c,d in order), wound so its visible face points with
        // `facing`. Both triangles are flipped together so they always share a face.
        public void TriFacing(int a, int b, int c, int d, Vector3 facing)
        {
            Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            // If a, b and c are collinear, the normal is taken from a, c and d instead.
            if (n.sqrMagnitude < 1e-10f) n = Vector3.Cross(verts[c] - verts[a], verts[d] - verts[a]);
            // The visible side is chosen by comparing the normal with facing; both triangles use a
            // and c so the quad's diagonal stays the same.
            if (Vector3.Dot(n, facing) < 0f) { Tri(a, d, c); Tri(a, c, b); }
            else { Tri(a, b, c); Tri(a, c, d); }
        }

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing,
                         Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            if (n.sqrMagnitude < 1e-10f) n = Vector3.Cross(c - a, d - a);
            bool flip = Vector3.Dot(n, facing) < 0f;
            // The stored normal is flipped along with the winding, so lighting matches the visible
            // side.
            n = n.normalized * (flip ? -1f : 1f);
            int va = Vertex(a, n, ua);
            int vb = Vertex(b, n, ub);
            int vc = Vertex(c, n, uc);
            int vd = Vertex(d, n, ud);
            if (flip) { Tri(va, vd, vc); Tri(va, vc, vb); }
            else { Tri(va, vb, vc); Tri(va, vc, vd); }
        }

        public void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 facing)
        {
            // UVs are a top-down projection of world x and z, so only near-horizontal triangles
            // texture evenly.
            Vector2 U(Vector3 p) => new Vector2(p.x, p.z) * UvPerMeter;
            Vector3 n = Vector3.Cross(b - a, c - a);
            // Swapping b and c reverses the winding; the normal is negated to match.
            if (Vector3.Dot(n, facing) < 0f) { (b, c) = (c, b); n = -n; }
            n.Normalize();
            int va = Vertex(a, n, U(a));
            int vb = Vertex(b, n, U(b));
            int vc = Vertex(c, n, U(c));
            Tri(va, vb, vc);
        }

        public void Box(Vector3 center, Quaternion rotation, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            // Maps corner signs (±1 on each axis) to world corners of the rotated box.
            Vector3 P(float x, float y, float z) => center + rotation * new Vector3(x * h.x, y * h.y, z * h.z);
            Vector2 U(float a, float f) => new Vector2(a * UvPerMeter, f * UvPerMeter);
            Vector3 R = rotation * Vector3.right, Upv = rotation * Vector3.up, F = rotation * Vector3.forward;
            // Six faces of four vertices each, 24 vertices and 12 triangles per box. UV extents
            // are the face's own size in metres, such as z by y on the ±x faces.
            Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), R, U(0, 0), U(size.z, 0), U(size.z, size.y), U(0, size.y));
            Quad(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), -R, U(0, 0), U(size.z, 0), U(size.z, size.y), U(0, size.y));
            Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), Upv, U(0, 0), U(size.x, 0), U(size.x, size.z), U(0, size.z));
            Quad(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), -Upv, U(0, 0), U(size.x, 0), U(size.x, size.z), U(0, size.z));
            Quad(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), F, U(0, 0), U(size.x, 0), U(size.x, size.y), U(0, size.y));
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), -F, U(0, 0), U(size.x, 0), U(size.x, size.y), U(0, size.y));
        }

        /// <summary>
        /// Takes the minimum corner and size of an axis-aligned box and converts them to the centre
        /// form Box needs.
        /// </summary>
        public void Block(Vector3 min, Vector3 size) => Box(min + size * 0.5f, Quaternion.identity, size);

        public Mesh ToMesh(string name, bool recalcNormals = false)
        {
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices.
            var mesh = new Mesh { name = name, indexFormat = verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            if (colors.Count == verts.Count) mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            // Recalculating replaces the flat per-face normals stored by Quad, Triangle and Box.
            if (recalcNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        public GameObject Spawn(string name, Transform parent, Material material, bool collide = true)
        {
            Mesh mesh = ToMesh(name);
            var go = new GameObject(name);
            // Passing false keeps the mesh's coordinates relative to parent instead of world
            // space.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The collider uses the same Mesh object as the renderer.
            if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}
