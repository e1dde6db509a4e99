using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// The cockpit hardware the driver actually sees, all of it text on camera-facing planes.
    /// A dial you can read at arm's length by tilting your head beats a 3D needle swinging through a face.
    /// </summary>
    public class DashCluster : MonoBehaviour
    {
        TextMesh speed, lap, place;
        string lastSpeed, lastLap, lastPlace;
        static Font font;
        static Material panelMaterial;

        /// <summary>
        /// Rakes toward the driver's eyes. Parented to the seat, so it stays put while they look around
        /// on the camera -- they glance at it, they don't live on it.
        /// </summary>
        public static DashCluster Create(Transform seat, Vector3 ext)
        {
            // Headless runs get null back, so every caller must check for null before calling Set.
            if (Application.isBatchMode) return null;     // a text mesh needs a mesh filter, not provided headless
            var holder = new GameObject("Dash cluster");
            holder.transform.SetParent(seat, false);
            holder.transform.localPosition = BlockMeshes.GaugePosition(ext);
            holder.transform.localRotation = Quaternion.Euler(20, 0, 0);
            holder.transform.localScale = Vector3.one * 0.42f;

            var dash = holder.AddComponent<DashCluster>();

            var panel = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The panel is only a backdrop, so the primitive's box collider is removed rather than
            // left in the cockpit.
            Destroy(panel.GetComponent<Collider>());
            panel.name = "Panel";
            panel.transform.SetParent(holder.transform, false);
            // Pushed slightly along +Z, and thin, so the panel sits behind the text instead of enclosing it.
            panel.transform.localPosition = new Vector3(0, 0, 0.004f);
            panel.transform.localScale = new Vector3(0.34f, 0.1f, 0.002f);
            var panelMr = panel.GetComponent<MeshRenderer>();
            panelMr.sharedMaterial = PanelMaterial;
            panelMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            panelMr.receiveShadows = false;

            dash.speed = dash.Text(holder.transform, "Speed", new Vector3(0, 0.012f, 0), 0.0095f, 60, TextAnchor.MiddleCenter, Color.white);
            dash.Text(holder.transform, "Unit", new Vector3(0, -0.036f, 0), 0.0035f, 60, TextAnchor.MiddleCenter, new Color(0.6f, 0.85f, 1f)).text = "km/h";
            dash.lap = dash.Text(holder.transform, "Lap", new Vector3(-0.15f, 0, 0), 0.004f, 60, TextAnchor.MiddleLeft, new Color(1f, 0.9f, 0.5f));
            dash.place = dash.Text(holder.transform, "Place", new Vector3(0.15f, 0, 0), 0.004f, 60, TextAnchor.MiddleRight, new Color(0.6f, 1f, 0.7f));
            // Primes the change caches, so the dash starts showing "0" with blank lap and place
            // fields.
            dash.Set(0f, "", "");
            holder.SetActive(false);            // until a seat is chosen
            return dash;
        }

        static Material PanelMaterial
        {
            get
            {
                // Built once and shared by every cluster.
                if (panelMaterial) return panelMaterial;
                var shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (!shader) shader = Shader.Find("Unlit/Color");
                panelMaterial = new Material(shader) { name = "Dash panel" };
                // Both colour properties are set because either the URP shader or the fallback
                // shader may be in use, and each reads only one of them.
                panelMaterial.SetColor("_BaseColor", new Color(0.03f, 0.04f, 0.06f));   // dark glass behind the numbers
                panelMaterial.SetColor("_Color", new Color(0.03f, 0.04f, 0.06f));
                return panelMaterial;
            }
        }

        TextMesh Text(Transform parent, string name, Vector3 position, float size, int fontSize, TextAnchor anchor, Color color)
        {
            // Loaded on first use and shared by every text mesh.
            if (!font) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var t = go.AddComponent<TextMesh>();
            t.font = font;
            t.fontSize = fontSize;
            t.characterSize = size;
            t.anchor = anchor;
            // Only the left and right middle anchors map to their own alignment; every other
            // anchor centres.
            t.alignment = anchor == TextAnchor.MiddleRight ? TextAlignment.Right : (anchor == TextAnchor.MiddleLeft ? TextAlignment.Left : TextAlignment.Center);
            t.color = color;
            var mr = go.GetComponent<MeshRenderer>();
            // The font's material carries the glyph atlas the text mesh samples.
            mr.sharedMaterial = font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return t;
        }

        public void Set(float kmh, string lapText, string placeText)
        {
            // Reversing still shows a positive number: -12.6 displays as "13".
            string s = Mathf.Abs(kmh).ToString("0");                 // little wobble in the last digit reads as a glitch
            // Setting text rebuilds the mesh, so each field is written only when its string
            // changes.
            if (s != lastSpeed) { lastSpeed = s; speed.text = s; }
            if (lapText != lastLap) { lastLap = lapText; lap.text = lapText; }
            if (placeText != lastPlace) { lastPlace = placeText; place.text = placeText; }
        }
    }
}
