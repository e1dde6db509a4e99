/*
 * Builds the GameObject hierarchy that draws one block: a root carrying the block's mesh, then
 * extra children by type, such as a hub for wheels, a SuspensionRig for suspensions, each mesh
 * detail, a steering wheel and two levers for seats, and name text for license plates. Materials
 * come from static caches keyed by Color32, so blocks whose colours match at 8-bit precision share
 * one material instance. When an override material is passed, the root, hub, rig, details,
 * steering wheel and levers all take it in place of their colours.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    public static class BlockVisuals
    {
        /// <summary>Block materials, one per colour.</summary>
        private static readonly Dictionary<Color32, Material> byColor = new();
        /// <summary>Glowing materials, one per colour.</summary>
        private static readonly Dictionary<Color32, Material> emissiveByColor = new();

        private static Material baseMaterial;
        private static Material ghostMaterial;
        /// <summary>Wheels keep a hub this colour whatever their own colour is.</summary>
        public static readonly Color HubColor = new(0.60f, 0.62f, 0.66f); // chrome hub
        /// <summary>
        /// Same keying as byColor, but its materials are copies of the ghost resource rather than
        /// of Base.
        /// </summary>
        private static readonly Dictionary<Color32, Material> seeThrough = new();
        private static readonly Color SteeringWheelColor = new(0.10f, 0.10f, 0.11f);

        /// <summary>The shared block material, loaded from Resources on first use.</summary>
        private static Material Base
        {
            get
            {
                // Unity's bool test on a Material is false both for null and for a destroyed
                // object, so a destroyed base material is loaded again on the next read.
                if (!baseMaterial) baseMaterial = Resources.Load<Material>("IxraTia/Block");
                return baseMaterial;
            }
        }

        public static Material Ghost
        {
            get
            {
                // Wraps the loaded asset in a new Material, so changes made through Ghost land on
                // that copy and not on the asset.
                if (!ghostMaterial) ghostMaterial = new Material(Resources.Load<Material>("IxraTia/BlockGhost"));
                return ghostMaterial;
            }
        }

        public static Material SeeThrough(Color color)
        {
            var key = (Color32)color;
            // The second test catches an entry whose material has been destroyed; a new one is
            // then built and overwrites that entry.
            if (seeThrough.TryGetValue(key, out var material) && material) return material;

            // The name carries alpha as well as RGB, unlike ForColor's.
            material = new Material(Resources.Load<Material>("IxraTia/BlockGhost")) { name = "See-through " + ColorUtility.ToHtmlStringRGBA(color) };
            material.SetColor("_BaseColor", color);
            seeThrough[key] = material;
            return material;
        }

        public static Material ForColor(Color color)
        {
            var key = (Color32)color;
            if (byColor.TryGetValue(key, out var material) && material) return material;

            // Instancing lets blocks that share this material be drawn in batched calls.
            material = new Material(Base) { name = "Block " + ColorUtility.ToHtmlStringRGB(color), enableInstancing = true };
            material.SetColor("_BaseColor", color);
            byColor[key] = material;
            return material;
        }

        private static Material ForEmissive(Color color)
        {
            var key = (Color32)color;
            if (emissiveByColor.TryGetValue(key, out var material) && material) return material;

            material = new Material(Base) { name = "Glow " + ColorUtility.ToHtmlStringRGB(color), enableInstancing = true };
            material.SetColor("_BaseColor", color);
            material.SetColor("_EmissionColor", color * 1.8f);   // HDR — blooms when a bloom volume exists
            // The _EMISSION keyword switches on the shader's emission path; without it
            // _EmissionColor would have no effect.
            material.EnableKeyword("_EMISSION");
            emissiveByColor[key] = material;
            return material;
        }

        /// <param name="paint">Shows this colour instead of the block's own (wheels and lights keep theirs).</param>
        /// <param name="playerName">LicensePlate blocks only: the name drawn on the plate.</param>
        public static Transform Create(BlockData block, Transform parent, Material overrideMaterial = null, Color? paint = null, string playerName = null)
        {
            var go = new GameObject(BlockCatalog.DisplayName(block.type));
            // Passing false keeps the local values set next relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = block.Center;
            go.transform.localRotation = block.Rotation;

            go.AddComponent<MeshFilter>().sharedMesh = BlockMeshes.Get(block.type, block.size);
            bool light = block.type == BlockType.Headlight || block.type == BlockType.Taillight || block.type == BlockType.LicensePlate;
            // Paint applies only to blocks that are neither wheels nor lights, and lights here
            // include license plates. For example, a Box painted red shows red, while a Headlight
            // or a RoadWheel keeps block.color.
            var shown = paint.HasValue && !BlockCatalog.IsWheel(block.type) && !light ? paint.Value : block.color;
            // An override material takes precedence over both paint and the block's colour.
            go.AddComponent<MeshRenderer>().sharedMaterial = overrideMaterial ? overrideMaterial : ForColor(shown);

            // Wheels keep their chrome hub in every colour.
            if (BlockCatalog.IsWheel(block.type))
            {
                var hub = new GameObject("Hub");
                hub.transform.SetParent(go.transform, false);
                hub.AddComponent<MeshFilter>().sharedMesh = BlockMeshes.WheelHub(block.type, block.size);
                hub.AddComponent<MeshRenderer>().sharedMaterial =
                    overrideMaterial ? overrideMaterial : ForColor(HubColor);
            }

            // The rig gets the shown colour, so a painted suspension's wheel mount follows the
            // paint.
            if (block.type == BlockType.Suspension)
                SuspensionRig.Build(go.transform, block.size, shown, overrideMaterial);

            foreach (var detail in BlockMeshes.Details(block.type, block.size))
                AddPart(go.transform, detail.Name, detail.Mesh, DetailMaterial(block.type, detail, overrideMaterial));

            if (block.type == BlockType.Seat)
            {
                // Full size in metres, not half: a 2×2×2 seat gives 0.5 m per axis. SuspensionRig
                // halves its size instead.
                var seatExtents = (Vector3)block.size * BlockCatalog.Cell;

                var wheel = new GameObject(SteeringWheelName);
                wheel.transform.SetParent(go.transform, false);
                wheel.transform.localPosition = BlockMeshes.SteeringWheelPosition(seatExtents);
                wheel.transform.localRotation = SteeringWheelTilt;
                wheel.AddComponent<MeshFilter>().sharedMesh = BlockMeshes.SteeringWheel();
                wheel.AddComponent<MeshRenderer>().sharedMaterial =
                    overrideMaterial ? overrideMaterial : ForColor(SteeringWheelColor);

                // The throttle starts upright at 0°, while the handbrake starts at its released
                // angle.
                Lever(go.transform, ThrottleLeverName, BlockMeshes.ThrottleLeverPosition(seatExtents), 0f, BlockMeshes.ThrottleLever(), overrideMaterial);
                Lever(go.transform, HandbrakeLeverName, BlockMeshes.HandbrakeLeverPosition(seatExtents), BlockMeshes.HandbrakeOff, BlockMeshes.HandbrakeLever(), overrideMaterial);
            }

            if (block.type == BlockType.LicensePlate)
                AddLicenseText(go.transform, (Vector3)block.size * BlockCatalog.Cell, playerName);

            return go.transform;
        }

        /// <summary>A lever with a stick and a grip, pivoting at its foot and tilted by the given angle.</summary>
        private static void Lever(Transform seat, string name, Vector3 foot, float angle, BlockMeshes.LeverMesh mesh, Material overrideMaterial)
        {
            var pivot = new GameObject(name).transform;
            pivot.SetParent(seat, false);
            pivot.localPosition = foot;
            // The tilt is about local X at the foot, so turning this pivot swings both stick and
            // grip around the lever's base.
            pivot.localRotation = Quaternion.Euler(angle, 0f, 0f);

            AddPart(pivot, "Stick", mesh.Stick, overrideMaterial ? overrideMaterial : ForColor(SteeringWheelColor));
            AddPart(pivot, "Grip", mesh.Grip, overrideMaterial ? overrideMaterial : ForColor(mesh.GripColor));
        }

        private static void AddPart(Transform parent, string name, Mesh mesh, Material material)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>The player's name in dark bold letters just in front of the plate face, sized to fit the face.</summary>
        private static void AddLicenseText(Transform plate, Vector3 ext, string playerName)
        {
            var holder = new GameObject("Player name");
            holder.transform.SetParent(plate, false);
            // Sits 1 mm in front of the plate face so the text and the face do not render at the
            // same depth.
            holder.transform.localPosition = new Vector3(0f, 0f, BlockMeshes.PlateFront(ext) + 0.001f);
            holder.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            var text = holder.AddComponent<TextMesh>();
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var shown = NetProtocol.Clean(playerName);
            text.font = font;
            text.text = shown;
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            const int fontSize = 64;
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.color = new Color(0.08f, 0.09f, 0.10f);

            // Fill 62 % of the face's height, narrower if the name would overrun 90 % of its width.
            var face = BlockMeshes.PlateFaceSize(ext);
            float width = TextWidth(font, shown, fontSize, FontStyle.Bold);
            // This scale is world units per font unit. For example, a 0.25 m tall face gives 0.25
            // × 0.62 / 64 ≈ 0.00242.
            float size = face.y * 0.62f / fontSize;
            // With a measured width of 500 font units on a 0.5 m wide face, 0.45 / 500 = 0.0009 is
            // smaller and wins. An empty name measures 0, so only the height limit applies.
            if (width > 0f) size = Mathf.Min(size, face.x * 0.9f / width);
            // The scale is multiplied by 10 before being stored as the TextMesh's characterSize.
            text.characterSize = size * 10f;
        }

        /// <summary>Summed advance of the actual characters (Font.GetCharacterInfo), before scaling by TextMesh.characterSize.</summary>
        private static float TextWidth(Font font, string text, int fontSize, FontStyle style)
        {
            // A null or empty name, or a missing font, measures 0, which leaves the caller's
            // height-based size in place.
            if (string.IsNullOrEmpty(text) || !font) return 0f;
            // Asks the font to make these glyphs available at this size and style first, so the
            // lookups below can find them. Any character still not found adds no width.
            font.RequestCharactersInTexture(text, fontSize, style);
            float width = 0f;
            foreach (var c in text)
            {
                if (font.GetCharacterInfo(c, out var info, fontSize, style))
                    width += info.advance;
            }
            return width;
        }

        public const string ThrottleLeverName = "Throttle lever";

        public const string HandbrakeLeverName = "Handbrake lever";

        public const string SteeringWheelName = "Steering wheel";

        /// <summary>Lenses of head- and taillights glow; other details take their own colour.</summary>
        private static Material DetailMaterial(BlockType type, BlockMeshes.Detail detail, Material overrideMaterial)
        {
            // An override material also replaces the glowing lens material.
            if (overrideMaterial) return overrideMaterial;
            // Only a detail named exactly "Lenses" on a headlight or taillight glows; every other
            // detail takes a plain material of its colour.
            if (detail.Name == "Lenses" && (type == BlockType.Headlight || type == BlockType.Taillight))
                return ForEmissive(detail.Color);
            return ForColor(detail.Color);
        }

        /// <summary>The steering wheel's tilt on the seat.</summary>
        public static Quaternion SteeringWheelTilt => BlockMeshes.SteeringWheelTilt;
    }
}
