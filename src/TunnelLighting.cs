using UnityEngine;

namespace IxraTia
{
    // Shared materials for the lamp pool under each streetlamp and the strip over each overhead light.
    // Unlit and additive, so they read as light rather than as a coloured floor or wall.
    public static class TunnelLighting
    {
        /// <summary>
        /// Built once on first use and reused by every lamp; a destroyed instance fails the Unity
        /// null test and is rebuilt.
        /// </summary>
        static Material lamp, pool;
        static Texture2D glow;

        // The Universal pipeline's unlit shader, falling back to the built-in one if it is missing.
        static Shader UnlitShader
        {
            get
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                return shader ? shader : Shader.Find("Unlit/Color");
            }
        }

        // Bright enough to read against the asphalt, tinted warm rather than white.
        public static Material Lamp
        {
            get
            {
                if (lamp) return lamp;
                Color warm = new Color(1.0f, 0.9f, 0.62f);
                lamp = new Material(UnlitShader) { name = "Tunnel lamp" };
                // _BaseColor is read by the Universal unlit shader and _Color by the built-in one,
                // so both are set and the colour holds whichever shader was found.
                lamp.SetColor("_BaseColor", warm);
                lamp.SetColor("_Color", warm);
                return lamp;
            }
        }

        // Soft round glow for the pool of light, and an additive material for it. Additive adds light to
        // the asphalt where it shows through, which ordinary blending cannot do on a dark surface.
        public static Material Pool
        {
            get
            {
                if (pool) return pool;
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                // Unlike Lamp there is no built-in fallback, because the additive setup below uses
                // Universal surface properties, so callers must handle null.
                if (!shader) return null;
                pool = new Material(shader) { name = "Tunnel light pool" };
                pool.SetTexture("_BaseMap", Glow);
                pool.SetColor("_BaseColor", new Color(1.0f, 0.82f, 0.5f));
                // One/One blending with no depth write lets overlapping pools add up instead of
                // hiding each other, and culling off keeps them visible from either side.
                pool.SetFloat("_Surface", 1f);
                pool.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                pool.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                pool.SetFloat("_ZWrite", 0f);
                pool.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                pool.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                return pool;
            }
        }

        static Texture2D Glow
        {
            get
            {
                if (glow) return glow;
                Texture2D g = new Texture2D(64, 64, TextureFormat.RGB24, false) { name = "Light pool" };
                // Clamp stops sampling at the quad's edge from wrapping round to the opposite
                // border.
                g.wrapMode = TextureWrapMode.Clamp;
                glow = g;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Pixel centres map to -1..1; for example x=0 gives (0.5/64)*2-1 = -0.984.
                        float dx = ((x + 0.5f) / 64f) * 2f - 1f;
                        float dy = ((y + 0.5f) / 64f) * 2f - 1f;
                        float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                        // Brightness falls off linearly to zero at unit radius and is then squared
                        // for a soft edge. The peak of 0.55 keeps the centre short of white once
                        // added to the asphalt.
                        float v = r * r * 0.55f;
                        glow.SetPixel(x, y, new Color(v, v, v));
                    }
                glow.Apply();
                return glow;
            }
        }
    }
}
