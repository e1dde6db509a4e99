using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace IxraTia
{
    // Touch building: a tool bar along the bottom holds buttons for what BlockBuilder does from a keyboard, and a
    // finger anywhere else works BlockBuilder's pointer. A finger that lands on the bar, or on TouchControls' build/drive
    // button, is never taken as a pointer.
    // Only shown in the lobby while not driving.
    public class TouchBuilder : MonoBehaviour
    {
        public GarageGame Game;
        public BlockBuilder Builder;
        public TouchControls Controls;   // owns the build/drive button drawn over the view

        float scale = 1f;
        Rect bar;
        int finger = -1;
        Vector2 last;

        void Update()
        {
            if (Game == null || Builder == null) return;

            // Laid out every frame so the bar follows rotation and safe-area changes before a
            // touch is tested against it.
            Layout();
            // Leaving the building view drops the finger and the pointer, so no stroke carries
            // over into driving.
            if (!Game.InLobby || Game.Driving)
            {
                finger = -1;
                Builder.ClearTouchPointer();
                return;
            }

            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            if (touchscreen == null) return;

            if (finger < 0)
            {
                // A new touch: take it up unless it's a tap on the tool bar or the build/drive button.
                foreach (var control in touchscreen.touches)
                {
                    if (!control.press.wasPressedThisFrame) continue;
                    Vector2 at = control.position.ReadValue();
                    // bar and the seat button use bottom-left screen pixels like touch positions, so no
                    // conversion is needed here.
                    if (bar.Contains(at) || Controls.SeatButton.Contains(at)) continue;
                    finger = control.touchId.ReadValue();
                    last = at;
                    Builder.TouchPointer(at, true, true, false);
                    // Only one finger is taken up per frame; others that landed with it are
                    // ignored.
                    break;
                }
                // The press frame only starts the stroke; the finger is read again from the next
                // frame.
                return;
            }

            foreach (var control in touchscreen.touches)
            {
                if (control.touchId.ReadValue() != finger) continue;
                if (control.press.isPressed)
                {
                    last = control.position.ReadValue();
                    Builder.TouchPointer(last, true, false, false);
                }
                else
                {
                    finger = -1;
                    Builder.TouchPointer(last, false, false, false);
                }
                return;
            }
            // The finger is gone without a release coming through (a backgrounded app, a lost touch).
            finger = -1;
            Builder.TouchPointer(last, false, false, false);
        }

        void Layout()
        {
            // 1 at 1080 px tall, kept between 0.9 and 2.2.
            scale = Mathf.Clamp(Screen.height / 1080f, 0.9f, 2.2f);
            Rect safe = Screen.safeArea;
            // The safe width less a 40 px margin, capped at 560 px scaled.
            float width = Mathf.Min(safe.width - 40f * scale, 560f * scale);
            float height = 104f * scale;
            bar = new Rect(safe.center.x - width * 0.5f, safe.yMin + 46f * scale, width, height);
        }

        void OnGUI()
        {
            if (Game == null || Builder == null || !Game.InLobby || Game.Driving) return;

            Layout();
            var button = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            button.fontSize = Mathf.RoundToInt(17f * scale);

            Panel(bar, new Color(0f, 0f, 0f, 0.35f));
            float gap = 6f * scale;
            // At 560 × 104 with a 6 px gap each button is 132.5 × 43.
            float cw = (bar.width - gap * 5) / 4; // four per row
            float ch = (bar.height - gap * 3) / 2; // two rows

            int slot = 0;
            void Add(string caption, System.Action action)
            {
                // Rows count up from the bar's bottom edge, so the first four buttons form the
                // lower row on screen.
                var rect = new Rect(bar.x + gap + (slot % 4) * (cw + gap), bar.y + gap + (slot / 4) * (ch + gap), cw, ch);
                ++slot;
                if (GUI.Button(Draw(rect), caption, button)) action();
            }

            Add("Undo", Builder.Undo);
            Add("Redo", Builder.Redo);
            Add(Builder.Mirror ? "Mirror on" : "Mirror off", () => Builder.SetMirror(!Builder.Mirror));
            Add("New", Builder.NewDesign);
            Add("Turn left", () => Builder.Turn(1, true));
            Add("Turn right", () => Builder.Turn(1, false));
            Add("Tip", () => Builder.Turn(0, false));
            Add("Delete", Builder.Remove);
        }

        static Rect Draw(Rect rect)
        {
            // IMGUI measures y from the top, touches from the bottom, so y is flipped.
            return new Rect(rect.x, Screen.height - rect.yMax, rect.width, rect.height);
        }

        static void Panel(Rect rect, Color color)
        {
            var previous = GUI.color;
            // Restoring the colour keeps later GUI calls from being tinted.
            GUI.color = color;
            GUI.DrawTexture(Draw(rect), Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
