using UnityEngine;
using UnityEngine.InputSystem;

namespace IxraTia
{
    // PC camera. Two modes:
    //   Orbit (no target): right-drag to orbit, wheel to zoom, middle-drag / shift+right-drag to pan.
    //   Chase (target set): a stable third-person view that follows the car's heading, rides
    //   the terrain, and treats the mouse as a look-around that eases back to centre. The eyepoint is
    //   derived from the focus each frame rather than accumulated, so it cannot collapse to zero
    //   distance.
    [RequireComponent(typeof(Camera))]
    public class DesktopCamera : MonoBehaviour
    {
        public Transform Pivot;        // centroid + lift of the blocks this camera frames; also the focus
        public VehicleBody Follow;     // set to enter chase mode
        public Vector3? Focus;         // overrides the focus point used in orbit mode
        const float MouseSensitivity = 0.15f;
        const float MinPitch = -25f;
        const float LookReturnDelay = 1.5f;   // seconds of idle before the look eases back to centre
        const float LookReturnRate = 2.5f;
        const float BlendTime = 0.7f;         // seconds to glide between view modes (C key)
        const float PanArea = 5f;             // pan limit, metres from the vehicle's centroid

        float yaw = 215f, pitch = 28f, distance = 6f;
        Vector3 center, centerVelocity, pan;
        Transform lastPivot;
        bool centerKnown;

        VehicleBody following;
        float followYaw;
        float lookYaw, lookPitch = 14f;
        float chaseDistance = 6f;
        float chaseReach = 6f;
        float lastLook;

        public bool FirstPerson { get; private set; }

        const float SeatRestPitch = 12f;
        float seatPitch = SeatRestPitch, seatYaw;

        // Escape hands the mouse back so the profile UI and Quit are reachable; the crosshair
        // disappears with the lock, which is the signal that the game is not capturing input.
        bool mouseFreed;
        // View modes glide between one another rather than snapping: position and rotation are
        // recorded where the camera was, then the mode's own solution is blended toward.
        float blend = 1f;
        Vector3 fromPosition;
        Quaternion fromRotation;
        bool placed;

        Camera cam;
        float normalNear;

        void Awake()
        {
            cam = GetComponent<Camera>();
            // Remembered so the seat view's shorter near plane can be undone.
            normalNear = cam.nearClipPlane;
        }

        void StartBlend()
        {
            // Before the first placement there is no real pose to glide from, so the first frame
            // snaps.
            if (!placed) return;
            fromPosition = transform.position;
            fromRotation = transform.rotation;
            blend = 0f;
        }

        void LateUpdate()
        {
            Keyboard k = Keyboard.current;

            // A new target resets the look and glides the view over to it.
            if (!ReferenceEquals(Follow, following))
            {
                StartBlend();
                following = Follow;
                // A new target recaptures the mouse even if Escape had freed it.
                mouseFreed = false;
                if (Follow)
                {
                    followYaw = Follow.transform.eulerAngles.y;
                    // The chase distance starts at 0.8 m and glides out at 4 m/s, so the default 6
                    // m takes about 1.3 s.
                    chaseReach = 0.8f;
                    lookYaw = 0; lookPitch = 14;
                    seatYaw = 0; seatPitch = SeatRestPitch;
                }
            }

            // C glides between the chase and first-person views in place.
            if (Follow && k != null && k.cKey.wasPressedThisFrame)
            {
                StartBlend();
                FirstPerson = !FirstPerson;
            }

            // The mouse is captured only while the player is chasing a car. In orbit the camera is
            // steered by dragging, which needs the cursor to stay visible.
            SetCursorLocked(Follow && !mouseFreed);

            Vector3 wantPosition;
            Quaternion wantRotation;
            bool seated = Follow && FirstPerson;
            cam.nearClipPlane = seated ? 0.04f : normalNear;  // thin pillars otherwise fill the whole view
            // The seat view needs both a target and FirstPerson. A target alone gives the chase
            // view, and no target gives orbit.
            if (seated) Seat(out wantPosition, out wantRotation);
            else if (Follow) Chase(out wantPosition, out wantRotation);
            else Orbit(out wantPosition, out wantRotation);

            // smoothstep so both the position and the heading ease in and out
            if (blend < 1f)
            {
                blend = Mathf.Min(1f, blend + Time.deltaTime / BlendTime);
                // Smoothstep: a blend of 0.25 gives 0.156 and 0.5 gives 0.5, so motion starts and
                // ends gently.
                float t = blend * blend * (3f - 2f * blend);
                wantPosition = Vector3.Lerp(fromPosition, wantPosition, t);
                wantRotation = Quaternion.Slerp(fromRotation, wantRotation, t);
            }
            transform.SetPositionAndRotation(wantPosition, wantRotation);
            placed = true;
        }

        void OnDisable()
        {
            SetCursorLocked(false);
        }

        // True once the player has pressed Escape to use the mouse on the UI.
        public bool MouseFreed => mouseFreed;

        public void TakeMouseBack()
        {
            mouseFreed = false;
            SetCursorLocked(true);
        }

        // Writes the cursor state only when it changes.
        static void SetCursorLocked(bool locked)
        {
            CursorLockMode mode = locked ? CursorLockMode.Locked : CursorLockMode.None;
            if (Cursor.lockState != mode) Cursor.lockState = mode;
            // Visibility is always the opposite of the lock.
            if (Cursor.visible == locked) Cursor.visible = !locked;
        }

        void Orbit(out Vector3 position, out Quaternion rotation)
        {
            Mouse mouse = Mouse.current;
            Keyboard k = Keyboard.current;
            rotation = Quaternion.Euler(pitch, yaw, 0f);

            if (mouse != null)
            {
                // middle-drag, or right-drag with shift, pans the focus along the camera's own
                // right/up axes so the picture moves the way the cursor did
                bool shift = k != null && (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed);
                Vector2 delta = mouse.delta.ReadValue();
                if (mouse.middleButton.isPressed || (mouse.rightButton.isPressed && shift))
                {
                    // Pan speed scales with distance; at 6 m, a 100 px drag moves 1.08 m.
                    float speed = distance * 0.0018f;
                    Vector3 right = rotation * Vector3.right; right.y = 0;
                    Vector3 level = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
                    Vector3 screenUp = level.normalized;
                    // At a pitch of 10 degrees or less, a vertical drag raises the focus straight
                    // up. At 60 or more it slides along the ground ahead, with a mix in between.
                    float levelness = Mathf.InverseLerp(10f, 60f, pitch);
                    level = Vector3.Lerp(Vector3.up, screenUp, levelness);
                    Vector3 up = level.normalized;
                    pan -= right.normalized * (delta.x * speed) + up * (delta.y * speed);
                }
                else if (mouse.rightButton.isPressed)
                {
                    yaw += delta.x * 0.25f;
                    pitch = Mathf.Clamp(pitch - delta.y * 0.25f, MinPitch, 85f);
                }
                float wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.01f)
                    distance = Mathf.Clamp(distance * (wheel > 0 ? 0.9f : 1.1f), 2f, 20f);
            }

            if (k != null && k.homeKey.wasPressedThisFrame) pan = Vector3.zero;
            // Switching pivot clears the pan so an offset from the old vehicle does not carry
            // over.
            if (Pivot != lastPivot) { lastPivot = Pivot; pan = Vector3.zero; }

            float terrainY = Pivot ? Pivot.position.y : 0;
            float floor = terrainY + 0.06f;
            Vector3 desired = Focus ?? (Pivot ? Pivot.position + Vector3.up * 0.6f : Vector3.up * 0.6f);
            // Keeps the focus at least 0.36 m above the pivot height.
            desired.y = Mathf.Max(desired.y, floor + 0.3f);
            // A jump of more than 20 m (400 = 20 squared) snaps the centre instead of easing, as
            // after a teleport.
            if (!centerKnown || (desired - center).sqrMagnitude > 400f) { center = desired; centerVelocity = Vector3.zero; centerKnown = true; }
            else center = Vector3.SmoothDamp(center, desired, ref centerVelocity, 0.25f);

            Vector3 focus = center + pan;
            if (Pivot)
            {
                Vector3 local = Pivot.InverseTransformPoint(focus);
                local.x = Mathf.Clamp(local.x, -PanArea, PanArea);
                local.z = Mathf.Clamp(local.z, -PanArea, PanArea);
                local.y = Mathf.Clamp(local.y, 0.25f, 4f);
                focus = Pivot.TransformPoint(local);
                // Writing the clamped offset back stops the pan from winding up past the limit.
                pan = focus - center;
            }

            float reach = distance;
            int mask = ~(260 | VehicleBody.LayerMask);  // ignore self, hazards and triggers
            if (Physics.SphereCast(focus, 0.1f, -(rotation * Vector3.forward), out RaycastHit blocked, distance, mask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0.5f, blocked.distance - 0.05f);

            position = focus - rotation * Vector3.forward * reach;
            if (position.y < floor) position.y = floor;
        }

        // Free look shared by the seat and the chase view: the mouse turns the view until it sits
        // still for a moment, and only then does it ease back to its own resting angle.
        void Look(ref float lookYawRef, ref float lookPitchRef, float minPitch, float maxPitch, float restPitch, float yawLimit)
        {
            Mouse mouse = Mouse.current;
            Keyboard k = Keyboard.current;
            // Escape is only read here, so it works in the seat and chase views but not in orbit.
            if (k != null && k.escapeKey.wasPressedThisFrame)
            {
                mouseFreed = true;
                SetCursorLocked(false);
            }
            if (mouse != null && !mouseFreed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (delta.sqrMagnitude > 0.01f)
                {
                    // Wrapping to -180..180 first is what makes the yaw limit clamp work; a limit
                    // of 180 leaves yaw free.
                    lookYawRef = Mathf.Repeat(lookYawRef + delta.x * MouseSensitivity + 180f, 360f) - 180f;
                    if (yawLimit < 180f) lookYawRef = Mathf.Clamp(lookYawRef, -yawLimit, yawLimit);
                    lookPitchRef = Mathf.Clamp(lookPitchRef - delta.y * MouseSensitivity, minPitch, maxPitch);
                    // The idle timer is shared by both views, so switching between them does not
                    // restart it.
                    lastLook = Time.time;
                }
            }
            if (Time.time - lastLook > LookReturnDelay)
            {
                // The ease is frame-rate independent; one second of idle closes about 92% of the
                // gap to rest.
                float ease = 1f - Mathf.Exp(-LookReturnRate * Time.deltaTime);
                lookYawRef = Mathf.LerpAngle(lookYawRef, 0, ease);
                lookPitchRef = Mathf.Lerp(lookPitchRef, restPitch, ease);
            }
        }

        // Passenger's eye. Mouse-look relative to the car's cabin, eased back to its resting angle
        // when idle; the camera is placed at the head point each frame so it moves with the body.
        void Seat(out Vector3 position, out Quaternion rotation)
        {
            Look(ref seatYaw, ref seatPitch, -55f, 55f, SeatRestPitch, 140f);
            Transform car = Follow.transform;
            // A zero HeadLocal is treated as unset, and the camera then sits 1 m along the car's
            // up axis.
            position = Follow.HeadLocal != Vector3.zero ? car.TransformPoint(Follow.HeadLocal) : car.position + car.up * 1f;
            // The rotation is relative to the car, so the view tilts and rolls with the body.
            rotation = car.rotation * Quaternion.Euler(seatPitch, seatYaw, 0);
        }

        void Chase(out Vector3 position, out Quaternion rotation)
        {
            Look(ref lookYaw, ref lookPitch, -5f, 70f, 14f, 180f);

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.01f)
                    chaseDistance = Mathf.Clamp(chaseDistance * (wheel > 0 ? 0.9f : 1.1f), 3f, 15f);
            }

            // follow the car's heading: rotating the car pans the camera round to stay behind it
            Transform car = Follow.transform;
            Vector3 forward = Vector3.ProjectOnPlane(car.forward, Vector3.up);
            // When the car points nearly straight up or down its heading is undefined, so
            // followYaw keeps its last value.
            if (forward.sqrMagnitude > 0.01f)
            {
                float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                // At 60 fps this closes about 9.5% of the heading gap each frame.
                followYaw = Mathf.LerpAngle(followYaw, heading, 1f - Mathf.Exp(-6f * Time.deltaTime));
            }

            Vector3 focus = Follow.Seat ? Follow.Seat.position + Vector3.up * 0.45f : car.position + Vector3.up * 0.9f;
            Quaternion rot = Quaternion.Euler(lookPitch, followYaw + lookYaw, 0);

            int mask = ~(260 | VehicleBody.LayerMask);
            float reach = chaseDistance;
            // A wider sphere than in orbit, with a floor of 0.8 m so the camera never sits inside
            // the car.
            if (Physics.SphereCast(focus, 0.35f, -(rot * Vector3.forward), out RaycastHit blocked, chaseDistance, mask, QueryTriggerInteraction.Ignore))
                reach = Mathf.Max(0.8f, blocked.distance - 0.1f);

            // Pull in fast when something is in the way, but glide back out rather than snapping,
            // otherwise a building between the car and the camera makes the view pop.
            chaseReach = reach < chaseReach ? reach : Mathf.MoveTowards(chaseReach, reach, 4f * Time.deltaTime);

            position = focus - rot * Vector3.forward * chaseReach;

            // never dip under the world: raise the eyepoint to clear whatever it is above
            if (Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out RaycastHit ground, 6f, mask, QueryTriggerInteraction.Ignore))
                position.y = Mathf.Max(position.y, ground.point.y + 0.4f);

            // World up keeps the horizon level while the car rolls, and aiming at the focus keeps
            // the car framed after the eye has been raised.
            rotation = Quaternion.LookRotation(focus + Vector3.up * 0.3f - position, Vector3.up);
        }
    }
}
