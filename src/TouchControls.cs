using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace IxraTia
{
    // On-screen driving controls for phones and tablets. Every finger decides for itself what it was asked to do:
    // a finger that pressed the steering strip on the left keeps steering however far it drags, and the pedals sit
    // on the right. They push values into VehicleInput, the same input the other controls feed, so no other script
    // knows the touches exist.
    //
    // It also owns the lobby's "build / drive" toggle button.
    public class TouchControls : MonoBehaviour
    {
        const float DeadZone = 5f;

        public GarageGame Game;   // for the current state, and to toggle build/drive
        public VehicleInput Drive;

        float scale = 1f;

        // On screen: steering on the left-hand strip, gas and brake on the right with reset and handbrake above
        // them. The driving controls only ever appear while driving.
        Rect steerPad, gas, brake, handbrake, reset;
        Rect seatButton, hint;
        public Rect SeatButton => seatButton;   // TouchBuilder leaves a finger landing here alone

        float steerStart;          // where the steering finger first went down
        float steer;               // -1 (full left) .. +1 (full right), held while the finger stays where it put it
        bool resetTapped, seatTapped;
        bool gasHeld, brakeHeld, handbrakeHeld; // whether each pedal's finger is still down this frame

        int steerFinger = -1, gasFinger = -1, brakeFinger = -1, handbrakeFinger = -1, resetFinger = -1, seatFinger = -1;

        bool Driving => Game != null && Game.Driving;
        bool InLobby => Game != null && Game.InLobby;

        void Awake()
        {
            // Phones and tablets always want landscape; this lets them rotate between the two landscape ways only.
            Screen.orientation = ScreenOrientation.AutoRotation;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
        }

        void Update()
        {
            if (Game == null || Drive == null) return;

            Layout();
            // Tap flags last only the frame they were pressed.
            resetTapped = seatTapped = false;

            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            // With no touchscreen the touch input is cleared every frame, so nothing stays held.
            if (touchscreen == null) { steer = 0f; Drive.ClearTouch(); return; }

            // Each finger keeps whatever it was bought for from the moment it lands. One landing on the left strip
            // is steering for the rest of its journey, however far it drags; a finger that came down on a pedal is
            // a pedal. A finger that lands on nothing is no use to anything.
            foreach (var control in touchscreen.touches)
            {
                if (!control.press.wasPressedThisFrame) continue;
                Vector2 at = control.position.ReadValue();
                int id = control.touchId.ReadValue();

                // The first rect containing the press claims the finger; a new steering press
                // replaces the old finger and resets where steering starts from.
                if (Driving && steerPad.Contains(at)) { steerFinger = id; steerStart = at.x; }
                else if (Driving && gas.Contains(at)) gasFinger = id;
                else if (Driving && brake.Contains(at)) brakeFinger = id;
                else if (Driving && handbrake.Contains(at)) handbrakeFinger = id;
                else if (Driving && reset.Contains(at)) { resetFinger = id; resetTapped = true; }
                else if (InLobby && seatButton.Contains(at)) { seatFinger = id; seatTapped = true; }
            }

            // Steering is a position, not a flick: the finger reads how far it has been dragged from where it
            // pressed down and that's the whole of the request. A finger that lifts away entirely lets go.
            if (Has(steerFinger, out var steerAt))
            {
                // With a 440 px strip at scale 1, full lock needs a drag of 190 px; 60 px is the
                // least it can ever need.
                float max = Mathf.Max(60f * scale, steerPad.width * 0.5f - 30f * scale);
                float dragged = steerAt.x - steerStart;
                // Drags within 5 px scaled read as straight ahead.
                steer = Mathf.Abs(dragged) <= DeadZone * scale ? 0f : Mathf.Clamp(dragged / max, -1f, 1f);
            }
            else { steerFinger = -1; steer = 0f; }

            gasHeld = Held(gasFinger);
            brakeHeld = Held(brakeFinger);
            handbrakeHeld = Held(handbrakeFinger);
            // Called only so that these fingers are released once lifted.
            Held(resetFinger);
            Held(seatFinger);

            // Gas gives +1 and brake -1; holding both gives 0.
            if (Driving) Drive.SetTouch((gasHeld ? 1f : 0f) - (brakeHeld ? 1f : 0f), steer, handbrakeHeld, resetTapped);
            else Drive.ClearTouch();
            // seatTapped is set only on the press frame, so one press toggles once.
            if (seatTapped && InLobby) Game.ToggleBuildDrive();
        }

        // A held control is still good for as long as its finger is still down; this both reports that and drops
        // the finger when the touch has gone (lifted, or the device stopped reporting it).
        bool Held(int finger)
        {
            if (Has(finger, out _)) return true;
            // A finger that has gone is cleared from every slot it held; -1 is passed through
            // harmlessly because Has rejects it first.
            if (finger == steerFinger) steerFinger = -1;
            if (finger == gasFinger) gasFinger = -1;
            if (finger == brakeFinger) brakeFinger = -1;
            if (finger == handbrakeFinger) handbrakeFinger = -1;
            if (finger == resetFinger) resetFinger = -1;
            if (finger == seatFinger) seatFinger = -1;
            return false;
        }

        static bool Has(int finger, out Vector2 at)
        {
            at = default;
            var touchscreen = UnityEngine.InputSystem.Touchscreen.current;
            if (finger < 0 || touchscreen == null) return false;
            foreach (var control in touchscreen.touches)
            {
                // A touch that is still listed but no longer pressed counts as gone.
                if (control.touchId.ReadValue() != finger || !control.press.isPressed) continue;
                at = control.position.ReadValue();
                return true;
            }
            return false;
        }

        // Rects are in screen pixels with (0,0) at the bottom-left, as touches report them, scaled so the HUD is
        // legible on a tall phone and a short laptop alike.
        void Layout()
        {
            // 1 at 1080 px tall; 720 px would give 0.67, held up at 0.8.
            scale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2.4f);
            Rect safe = Screen.safeArea;
            float pad = 16f * scale;

            // Steering strip at the bottom left; gas and brake at the bottom right, with reset and handbrake above.
            float btnH = 150f * scale, btnW = 200f * scale;
            float brakeW = 170f * scale;
            // Gas sits against the right edge of the safe area, brake 12 px to its left.
            gas = new Rect(safe.xMax - pad - btnW, safe.yMin + pad, btnW, btnH);
            brake = new Rect(gas.x - brakeW - 12f * scale, safe.yMin + pad, brakeW, btnH);
            handbrake = new Rect(brake.x, brake.yMax + 10f * scale, brakeW, 62f * scale);
            reset = new Rect(gas.x, gas.yMax + 10f * scale, btnW, 62f * scale);
            // 36% of the safe width, up to 440 px scaled: 1920 px wide at scale 1 gives 440.
            steerPad = new Rect(safe.xMin + pad, safe.yMin + pad, Mathf.Min(safe.width * 0.36f, 440f * scale), btnH);

            // 12 px scaled below the top of the safe area.
            seatButton = new Rect(safe.center.x - 115f * scale, safe.yMax - 62f * scale, 230f * scale, 50f * scale);
            // Lower y is lower on screen here, so the hint sits just under the button.
            hint = new Rect(safe.center.x - 260f * scale, seatButton.y - 26f * scale, 520f * scale, 22f * scale);
        }

        void OnGUI()
        {
            if (Game == null || (!Driving && !InLobby)) return;

            var label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, richText = true, fontStyle = FontStyle.Bold };
            label.fontSize = Mathf.RoundToInt(21f * scale);
            label.normal.textColor = Color.white;

            if (Driving)
            {
                Panel(steerPad, new Color(0f, 0f, 0f, 0.25f));
                // At full lock the dot's centre is 30 px from the strip's edge, so the 54 px dot
                // stays inside it.
                float travel = steerPad.width * 0.5f - 30f * scale;
                float dot = 54f * scale;
                Panel(new Rect(steerPad.center.x + steer * travel - dot * 0.5f, steerPad.center.y - dot * 0.5f, dot, dot),
                      steer == 0 ? new Color(0.75f, 0.8f, 0.9f, 0.5f) : new Color(0.35f, 0.7f, 1f, 0.95f));
                GUI.Label(Draw(new Rect(steerPad.x, steerPad.yMax - 26f * scale, steerPad.width, 22f * scale)), "STEERING", label);

                Pedal(gas, gasHeld, "GAS", label);
                Pedal(brake, brakeHeld, "BRAKE\nREVERSE", label);
                Pedal(handbrake, handbrakeHeld, "HANDBRAKE", label);
                // Reset lights only on the frame it was tapped.
                Pedal(reset, resetTapped, "RESET", label);
            }

            if (InLobby)
            {
                Panel(seatButton, new Color(0.15f, 0.45f, 0.25f, 0.85f));
                GUI.Label(Draw(seatButton), Driving ? "Back to the garage" : "Drive", label);

                var small = new GUIStyle(label) { fontStyle = FontStyle.Normal };
                small.fontSize = Mathf.RoundToInt(15f * scale);
                small.normal.textColor = new Color(1, 1, 1, 0.8f);
                GUI.Label(Draw(hint), "Park on the READY platform beside the garages when you're ready", small);
            }
        }

        void Pedal(Rect rect, bool held, string caption, GUIStyle style)
        {
            Panel(rect, held ? new Color(0.3f, 0.65f, 0.95f, 0.9f) : new Color(0f, 0f, 0f, 0.35f));
            GUI.Label(Draw(rect), caption, style);
        }

        static Rect Draw(Rect rect) { return new Rect(rect.x, Screen.height - rect.yMax, rect.width, rect.height); }

        static void Panel(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(Draw(rect), Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}
