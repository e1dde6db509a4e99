/*
 * Turns keyboard, gamepad and XR bindings plus a touch overlay into one set of vehicle controls.
 * The constructor builds five actions. Enable must run before they report device input, and
 * Disable stops them. Each property reads the device action and adds the stored touch value when
 * touch is active, then clamps the total so both sources can't push a control out of range. Reset
 * merges a latched touch press with the action's per-frame press check.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;

namespace IxraTia
{
    /// One input contract fed by every control scheme: keyboard, gamepad
    /// bindings on the actions themselves, mobile touch overlay and VR hand
    /// controllers — each scheme simply adds bindings or writes through
    /// SetTouch, so any scheme can drive any platform.
    public class VehicleInput
    {
        readonly InputAction throttle;
        readonly InputAction brake;
        readonly InputAction steer;
        readonly InputAction handbrake;
        readonly InputAction reset;

        /// Touch overlay state (mobile joysticks), kept until ClearTouch is called.
        bool touchInUse;
        /// <summary>
        /// SetTouch clamps these to the -1..1 range before storing them. ClearTouch zeroes them.
        /// </summary>
        float touchPedal, touchSteer;
        bool touchHandbrake, touchResetLatch;

        public VehicleInput()
        {
            throttle = new InputAction("Throttle");
            throttle.AddBinding("<Keyboard>/w");
            throttle.AddBinding("<Keyboard>/upArrow");
            throttle.AddBinding("<Gamepad>/rightTrigger");
            throttle.AddBinding("<XRController>{RightHand}/{Trigger}");

            brake = new InputAction("Brake");
            brake.AddBinding("<Keyboard>/s");
            brake.AddBinding("<Keyboard>/downArrow");
            brake.AddBinding("<Gamepad>/leftTrigger");
            brake.AddBinding("<XRController>{LeftHand}/{Trigger}");

            steer = new InputAction("Steer");
            // Two 1DAxis composites let both WASD and the arrow keys steer: the Negative key gives
            // -1 and the Positive key gives +1.
            steer.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/a").With("Positive", "<Keyboard>/d");
            steer.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/leftArrow").With("Positive", "<Keyboard>/rightArrow");
            steer.AddBinding("<Gamepad>/leftStick/x").WithProcessor("stickDeadzone(max=1)");
            steer.AddBinding("<XRController>{LeftHand}/{Primary2DAxis}/x");

            handbrake = new InputAction("Handbrake", InputActionType.Button);
            handbrake.AddBinding("<Keyboard>/space");
            handbrake.AddBinding("<Gamepad>/buttonSouth");
            handbrake.AddBinding("<XRController>{RightHand}/{PrimaryButton}");

            reset = new InputAction("Reset", InputActionType.Button);
            reset.AddBinding("<Keyboard>/r");
            reset.AddBinding("<Gamepad>/buttonNorth");
            reset.AddBinding("<XRController>{RightHand}/{SecondaryButton}");
        }

        /// <summary>
        /// Until Enable runs, the actions produce no device input and only touch values reach the
        /// properties.
        /// </summary>
        public void Enable() { throttle.Enable(); brake.Enable(); steer.Enable(); handbrake.Enable(); reset.Enable(); }
        public void Disable() { throttle.Disable(); brake.Disable(); steer.Disable(); handbrake.Disable(); reset.Disable(); }

        /// Touch inputs, applied every frame until cleared.
        public void SetTouch(float pedal, float steer, bool handbrake, bool reset)
        {
            touchInUse = true;
            touchPedal = Mathf.Clamp(pedal, -1, 1);
            touchSteer = Mathf.Clamp(steer, -1, 1);
            touchHandbrake = handbrake;
            // The latch is only ever set here, never cleared, so a reset tap is kept until
            // ResetPressed reads it or ClearTouch runs, even if later calls pass false.
            if (reset) touchResetLatch = true;
        }

        public void ClearTouch() { touchInUse = false; touchPedal = touchSteer = 0; touchHandbrake = touchResetLatch = false; }

        /// <summary>
        /// Throttle minus brake, plus touch, then clamped. With throttle 1, brake 0.5 and touch
        /// 0.8, the sum is 1.3 and the result is 1.
        /// </summary>
        public float Pedal => Mathf.Clamp(
            Mathf.Clamp01(throttle.ReadValue<float>()) - Mathf.Clamp01(brake.ReadValue<float>()) +
            (touchInUse ? touchPedal : 0), -1, 1);

        /// <summary>
        /// Device steering and touch steering are added and then clamped. A stick at 0.6 with touch
        /// at 0.7 gives 1.
        /// </summary>
        public float Steer => Mathf.Clamp(
            Mathf.Clamp(steer.ReadValue<float>(), -1, 1) + (touchInUse ? touchSteer : 0), -1, 1);

        public bool Handbrake => (touchInUse && touchHandbrake) || handbrake.IsPressed();

        /// Edge-triggered reset request; reads and clears the pending flag.
        public bool ResetPressed
        {
            get
            {
                // A latched touch press returns true once and is then cleared, so the next read
                // falls back to the device's press state for that frame.
                if (touchResetLatch) { touchResetLatch = false; return true; }
                return reset.WasPressedThisFrame();
            }
        }
    }
}
