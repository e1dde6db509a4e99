using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Grip on a collider, either stamped wholesale or read off the mesh's vertex colors:
    /// R dirt, G sand, B concrete, A snow.
    /// </summary>
    public class Surface : MonoBehaviour
    {
        public SurfaceType Type;
        public bool FromVertexPaint;

        /// <summary>
        /// A collider with no Surface is cached as null too, so it is looked up only once.
        /// </summary>
        static readonly Dictionary<Collider, Surface> cache = new Dictionary<Collider, Surface>();

        public static SurfaceType At(RaycastHit hit)
        {
            var col = hit.collider;
            if (!col) return SurfaceType.Concrete;
            if (!cache.TryGetValue(col, out var surf))
            {
                surf = col.GetComponent<Surface>();
                cache[col] = surf;
            }
            if (!surf) return SurfaceType.Concrete;   // unauthored ground is conservative: it grips
            return surf.FromVertexPaint ? surf.Painted(hit) : surf.Type;
        }

        Color[] colors;
        int[] triangles;

        SurfaceType Painted(RaycastHit hit)
        {
            if (colors == null)
            {
                // Only a mesh collider has vertex colors to read; anything else keeps the stamped type.
                var mesh = (hit.collider as MeshCollider)?.sharedMesh;
                // Nothing is cached on this path, so the mesh check repeats on every hit.
                if (!mesh || !mesh.isReadable) return Type;
                colors = mesh.colors;
                triangles = mesh.triangles;
            }
            int tri = hit.triangleIndex * 3;
            // triangleIndex is -1 for hits that report no triangle, and the bounds check sends
            // those to the stamped type.
            if (colors.Length == 0 || tri < 0 || tri + 2 >= triangles.Length) return Type;

            var b = hit.barycentricCoordinate;
            // The hit's colour is blended from the triangle's three corners by the barycentric
            // weights.
            var c = colors[triangles[tri]] * b.x + colors[triangles[tri + 1]] * b.y + colors[triangles[tri + 2]] * b.z;
            // Concrete paint wins where it mixes with snow.
            if (c.b > 0.25f && c.a > 0.25f) return SurfaceType.Concrete;
            // Order matters: concrete is tested before snow, dirt and sand, so the first channel
            // above 0.5 wins.
            if (c.b > 0.5f) return SurfaceType.Concrete;
            if (c.a > 0.5f) return SurfaceType.Snow;
            if (c.r > 0.5f) return SurfaceType.Dirt;
            if (c.g > 0.5f) return SurfaceType.Sand;     // desert floor
            // Unmarked tiles default to grass.
            return SurfaceType.Grass;
        }

        /// <summary>Drop the cached mesh data; call after editing the mesh at runtime.</summary>
        public void Refresh()
        {
            // Only this instance's arrays are cleared; the collider-to-Surface cache keeps its
            // entry.
            colors = null;
            triangles = null;
        }

        /// <summary>Scene unload won't clear the static cache, so evict our own entries and any dead colliders.</summary>
        void OnDestroy()
        {
            var dead = new List<Collider>();
            foreach (var kv in cache)
                if (!kv.Key || kv.Value == this) dead.Add(kv.Key);
            foreach (var c in dead) cache.Remove(c);
        }
    }
}
