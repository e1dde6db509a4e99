/*
 * Collects vertices with unit normals and sends triangle indices into one of several per-slot
 * index lists, then packs them into a Unity Mesh with one submesh per slot. All slots share the
 * same vertex and normal lists. The Submesh setter picks which list later triangles go to; the
 * constructor and Clear both reset this to slot 0. Each triangle's winding is flipped when needed
 * so that its face normal points toward a facing vector the caller gives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace IxraTia
{
    /// <summary>
    /// Grows a single triangle mesh with one submesh per slot.
    /// </summary>
    public class CoasterMeshBuilder
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        /// <summary>
        /// The number of slots is fixed at construction and must be at least one, because the
        /// constructor reads submeshes[0].
        /// </summary>
        private readonly List<int>[] submeshes;
        private List<int> triangles;

        public CoasterMeshBuilder(int slots)
        {
            submeshes = new List<int>[slots];
            for (int i = 0; i < slots; i++)
            {
                submeshes[i] = new List<int>();
            }
            triangles = submeshes[0];
        }

        public int Submesh
        {
            // An index outside the slot range throws; triangles added afterwards go to the chosen
            // slot until it is set again.
            set { triangles = submeshes[value]; }
        }

        public int VertexCount
        {
            get { return vertices.Count; }
        }

        public int TriangleCount
        {
            get
            {
                int count = 0;
                foreach (List<int> submesh in submeshes)
                {
                    count += submesh.Count / 3;
                }
                return count;
            }
        }

        public void Clear()
        {
            vertices.Clear();
            normals.Clear();
            foreach (List<int> submesh in submeshes)
            {
                submesh.Clear();
            }
            triangles = submeshes[0];
        }

        public int AddVertex(Vector3 position, Vector3 normal)
        {
            vertices.Add(position);
            // A zero-length normal is stored unchanged rather than normalized.
            normals.Add(normal.sqrMagnitude > 0f ? normal.normalized : normal);
            return vertices.Count - 1;
        }

        public Vector3 GetNormal(int index)
        {
            return normals[index];
        }

        public void AddTriangle(int a, int b, int c, Vector3 facing)
        {
            // If the edge cross product (a to b, a to c) points away from facing, swapping b and c
            // reverses the winding; a facing at right angles to the triangle keeps the given
            // order.
            if (Vector3.Dot(Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]), facing) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        public void AddQuad(int a, int b, int c, int d, Vector3 facing)
        {
            AddTriangle(a, b, c, facing);
            // The quad is split along the a–c diagonal, so the four corners must be given in order
            // around its edge.
            AddTriangle(a, c, d, facing);
        }

        /// <summary>One quad with its own flat normal.</summary>
        public void AddFlatQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            // The four new vertices are not shared with other faces, which keeps each quad's
            // normal flat and its edges hard.
            AddQuad(AddVertex(a, normal), AddVertex(b, normal), AddVertex(c, normal), AddVertex(d, normal), normal);
        }

        public Mesh ToMesh(string name)
        {
            // 32-bit indices let the vertex count go past 65535.
            Mesh mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.subMeshCount = submeshes.Length;
            for (int i = 0; i < submeshes.Length; i++)
            {
                // Passing false skips per-submesh bounds, because the bounds are computed once
                // below.
                mesh.SetTriangles(submeshes[i], i, false);
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
