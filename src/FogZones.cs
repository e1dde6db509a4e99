/*
 * Blends the scene's render fog toward a zone's own fog while the main camera is inside that zone.
 * Zones come in through Add. Each frame, Update maps the camera into this object's local space,
 * finds the first zone it is inside, eases a weight toward 1 or 0, and Apply writes the blend into
 * RenderSettings. The scene's own fog is captured once, on the first Update that has zones, and
 * written back when the weight reaches zero or the component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    // Zones with their own fog, each a set of points with a radius and a top height, recorded
    // on the module object. The camera's position blends the scene fog towards the zone's.
    public class FogZones : MonoBehaviour
    {
        class Zone
        {
            public List<Vector3> Points;
            public float Radius;
            public float Density, Top;
            public Color Color;
        }
        readonly List<Zone> zones = new List<Zone>();

        /// <summary>
        /// The points list is stored as given, not copied.
        /// </summary>
        public void Add(List<Vector3> points, float radius, Color color, float density, float top) =>
            zones.Add(new Zone { Points = points, Radius = radius, Color = color, Density = density, Top = top });

        bool saved;
        bool defaultFog;
        Color defaultColor;
        float defaultDensity;
        /// <summary>
        /// How far the fog has moved from the scene default toward current, from 0 to 1.
        /// </summary>
        float weight;
        FogMode defaultMode;
        /// <summary>
        /// The last zone the camera was in. It is kept after the camera leaves so the fade-out
        /// still blends from that zone's colour.
        /// </summary>
        Zone current;

        void Save()
        {
            // Runs only once, so later RenderSettings writes from Apply are never captured as the
            // default.
            if (saved) return;
            saved = true;
            defaultFog = RenderSettings.fog;
            defaultColor = RenderSettings.fogColor;
            defaultDensity = RenderSettings.fogDensity;
            defaultMode = RenderSettings.fogMode;
        }

        Zone Inside(Vector3 local)
        {
            foreach (Zone z in zones)
            {
                // Only the horizontal distance to each point is tested; height counts only through
                // this check against the top.
                if (local.y > z.Top) continue;
                float r2 = z.Radius * z.Radius;
                foreach (Vector3 p in z.Points)
                {
                    float dx = p.x - local.x, dz = p.z - local.z;
                    // Zones are checked in the order they were added, and the first match wins.
                    if (dx * dx + dz * dz < r2) return z;
                }
            }
            return null;
        }

        void Update()
        {
            Camera cam = Camera.main;
            if (!cam || zones.Count == 0) return;
            Save();
            Zone z = Inside(transform.InverseTransformPoint(cam.transform.position));
            if (z != null) current = z;
            // Zones with a finite top fade in quickly; otherwise the fog changes slowly.
            float speed = z != null && !float.IsInfinity(z.Top) ? 6f : 0.6f;
            weight = Mathf.MoveTowards(weight, z != null ? 1f : 0f, speed * Time.deltaTime);
            Apply();
        }

        void Apply()
        {
            if (weight <= 0f || current == null)
            {
                RenderSettings.fog = defaultFog;
                RenderSettings.fogColor = defaultColor;
                RenderSettings.fogDensity = defaultDensity;
                RenderSettings.fogMode = defaultMode;
                return;
            }
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            // If the scene had no fog, the blend starts from the zone colour at zero density, so
            // the fog thickens in without shifting colour.
            RenderSettings.fogColor = Color.Lerp(defaultFog ? defaultColor : current.Color, current.Color, weight);
            RenderSettings.fogDensity = Mathf.Lerp(defaultFog ? defaultDensity : 0f, current.Density, weight);
        }

        void OnDisable()
        {
            // Restore the scene's original fog settings.
            if (!saved) return;
            // Zeroing the weight makes Apply take the restore branch. Re-enabling starts again
            // from the scene default.
            weight = 0f;
            Apply();
        }
    }
}
