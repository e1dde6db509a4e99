/*
 * Shows a world-space panel of buttons parented to the left hand, toggled by the left primary
 * button and pressed with the right trigger along a ray from the right hand. While the panel is
 * visible, Update polls Content and Header every quarter second of unscaled time. It rebuilds the
 * button objects only when the items' signature changes. A trigger press whose ray hits the
 * panel's box collider runs the first enabled button whose rectangle holds the hit point and sets
 * ConsumedClick for that frame. Create must be used to make one, since Build sets up the canvas,
 * collider and input actions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace IxraTia
{
    /// <summary>
    /// A panel of labelled buttons on the left wrist that answers the right trigger, aimed with a pointer ray. Each screen
    /// publishes its choices; <see cref="Columns"/> decides whether they stack in one column or spread across several.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class VrMenu : MonoBehaviour
    {
        /// <summary>
        /// Column only matters when Columns returns more than one; Layout clamps it into
        /// 0..columns-1.
        /// </summary>
        public struct Item
        {
            public string Label;
            public Action Run;
            public bool Enabled;
            public int Column;
        }

        public Func<List<Item>> Content;
        public Func<int> Columns = () => 1;
        public Func<string> Header;
        /// <summary>
        /// Cleared at the start of every Update and set when the trigger ray hits the panel, even
        /// if no button is under it. Execution order -100 runs this before default-order scripts,
        /// so they can read it in the same frame.
        /// </summary>
        public static bool ConsumedClick { get; private set; }

        /// <summary>
        /// Converts canvas units to metres: the 400 by 600 panel becomes 0.16 m by 0.24 m.
        /// </summary>
        private const float PanelScale = 0.0004f;
        private static readonly Vector2 PanelSize = new Vector2(400f, 600f);
        private const float TopY = 250f;
        private const float ButtonH = 42f;
        private const float RowGap = 48f;

        private InputAction toggle, press;
        private Transform wrist, pointer;
        private BoxCollider hitBox;
        private GameObject root;
        private Text header;
        private bool visible;
        /// <summary>
        /// Starts empty, so an empty item list matches it and builds nothing.
        /// </summary>
        private string signature = "";
        private float nextCheck;
        /// <summary>
        /// Rectangles are in canvas units around the panel centre, in item order; a click runs the
        /// first enabled match.
        /// </summary>
        private readonly List<(Rect rect, Action run, bool enabled)> buttons = new List<(Rect, Action, bool)>();
        private readonly List<GameObject> built = new List<GameObject>();

        public static VrMenu Create(Transform leftHand, Transform rightHand)
        {
            var menu = leftHand.gameObject.AddComponent<VrMenu>();
            menu.Build(leftHand, rightHand);
            return menu;
        }

        public bool Visible => visible;

        private void Build(Transform leftHand, Transform rightHand)
        {
            wrist = leftHand;
            pointer = rightHand;
            root = new GameObject("Wrist menu");
            root.transform.SetParent(wrist, false);
            root.transform.localPosition = new Vector3(0f, 0.08f, 0.05f);
            root.transform.localRotation = Quaternion.Euler(-65f, 0f, 0f);
            root.transform.localScale = Vector3.one * PanelScale;

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.GetComponent<RectTransform>().sizeDelta = PanelSize;
            hitBox = root.AddComponent<BoxCollider>();
            // Sized in canvas units, so the root's scale shrinks the collider to the drawn panel.
            hitBox.size = new Vector3(PanelSize.x, PanelSize.y, 1f);
            hitBox.isTrigger = true;

            AddImage(root.transform, "Panel", Vector2.zero, PanelSize, new Color(0.08f, 0.09f, 0.11f, 0.94f))
                .raycastTarget = false;
            AddLabel(root.transform, "Title", new Vector2(0f, PanelSize.y / 2f - 30f), "IxraTia",
                32, Color.white);
            header = AddLabel(root.transform, "Header", new Vector2(0f, PanelSize.y / 2f - 70f), "",
                18, new Color(0.7f, 0.85f, 1f));
            root.SetActive(false);

            toggle = new InputAction("Wrist menu", InputActionType.Button, binding: "<XRController>{LeftHand}/{PrimaryButton}");
            press = new InputAction("Press", InputActionType.Button, binding: "<XRController>{RightHand}/{TriggerButton}");
            toggle.Enable();
            press.Enable();
        }

        private void OnDestroy()
        {
            toggle?.Dispose();
            press?.Dispose();
        }

        private void Update()
        {
            ConsumedClick = false;
            if (root == null) return;
            // Resetting nextCheck makes the content refresh on the same frame the panel opens.
            if (toggle.WasPressedThisFrame())
            {
                visible = !visible;
                root.SetActive(visible);
                nextCheck = 0f;
            }
            if (!visible) return;

            // Unscaled time keeps the menu refreshing while the game's time scale is zero.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.25f;
                var items = Content != null ? Content() : new List<Item>();
                var sig = Signature(items);
                if (sig != signature)
                {
                    signature = sig;
                    Layout(items);
                }
                if (header != null && Header != null) header.text = Header();
            }

            if (!press.WasPressedThisFrame() || pointer == null) return;
            var ray = new Ray(pointer.position, pointer.forward);
            // The 2 here is world metres, as the ray is cast in world space.
            if (!hitBox.Raycast(ray, out var hit, 2f)) return;
            ConsumedClick = true;
            // The canvas lies in the root's local x-y plane, so dropping z gives the same
            // coordinates as the button rectangles.
            var local = root.transform.InverseTransformPoint(hit.point);
            var plane = new Vector2(local.x, local.y);
            foreach (var b in buttons)
            {
                if (!b.rect.Contains(plane) || !b.enabled) continue;
                // A throwing action is logged rather than stopping the menu. Either way, only one
                // button runs per press, and the next Update re-reads the content.
                try { b.run(); }
                catch (Exception e) { Debug.LogException(e, this); }
                nextCheck = 0f;
                return;
            }
        }

        /// <summary>
        /// Encodes each item's label, enabled flag and column in order, so a change in any of
        /// these, or in the count, forces a new layout.
        /// </summary>
        private static string Signature(List<Item> items)
        {
            var builder = new StringBuilder();
            foreach (var i in items) builder.Append(i.Label).Append('|').Append(i.Enabled ? '1' : '0')
                    .Append('|').Append(i.Column).Append('\n');
            return builder.ToString();
        }

        private void Layout(List<Item> items)
        {
            // Destroy takes effect at the end of the frame, so old objects linger until then.
            foreach (var o in built) Destroy(o);
            built.Clear();
            buttons.Clear();
            int columns = Mathf.Max(1, Columns != null ? Columns() : 1);
            // With two columns each is (400 - 30) / 2 = 185 units wide. Column 0 centres at -200 +
            // 15 + 92.5 = -92.5 and column 1 at 92.5, each 179 wide.
            float columnWidth = columns == 1 ? 340f : (PanelSize.x - 30f) / columns;
            float rowGap = columns == 1 ? RowGap : 46f;
            // Counts rows per column, so each column fills top-down on its own.
            var row = new int[columns];
            foreach (var item in items)
            {
                int column = Mathf.Clamp(item.Column, 0, columns - 1);
                float x = columns == 1 ? 0f : -PanelSize.x / 2f + 15f + columnWidth * (column + 0.5f);
                // In one column the rows sit at y = 210, 162, 114 and so on, 48 apart. With
                // several columns they are 46 apart, and each button is 40 high.
                float y = 210f - row[column] * rowGap;
                row[column]++;
                float width = columns == 1 ? 340f : columnWidth - 6f;
                float height = columns == 1 ? ButtonH : rowGap - 6f;
                var img = AddImage(root.transform, "Button " + item.Label, new Vector2(x, y),
                    new Vector2(width, height),
                    item.Enabled ? new Color(0.2f, 0.42f, 0.7f, 1f) : new Color(0.25f, 0.27f, 0.3f, 1f));
                built.Add(img.gameObject);
                var text = AddLabel(root.transform, "Label " + item.Label, new Vector2(x, y), item.Label,
                    columns == 1 ? 22 : 18, item.Enabled ? Color.white : new Color(1f, 1f, 1f, 0.45f));
                built.Add(text.gameObject);
                // The rectangle is centred on the image's position with its size, so hit tests
                // match what is drawn. A null Run becomes a no-op.
                buttons.Add((new Rect(x - width / 2f, y - height / 2f, width, height),
                    item.Run ?? (() => { }), item.Enabled));
            }
        }

        private static Image AddImage(Transform parent, string name, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.color = color;
            return img;
        }

        private static Text AddLabel(Transform parent, string name, Vector2 pos, string text, int size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = pos;
            rect.sizeDelta = new Vector2(PanelSize.x - 20f, size + 14f);
            var label = go.GetComponent<Text>();
            // Uses Unity's built-in legacy font, so no font asset has to be supplied.
            label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.text = text;
            label.fontSize = size;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = color;
            label.raycastTarget = false;
            return label;
        }
    }
}
