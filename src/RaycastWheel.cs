using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Raycast wheels: no tire collider, just a ray down through the hardpoint. The suspension is a real
    /// spring-damper in force space, clamped so the integrator stays stable. The contact patch is an explicit
    /// tire model clamped to a friction ellipse, with Pacejka slip-angle tires when there is actually a slip
    /// angle to work from.
    /// </summary>
    public class RaycastWheel
    {
        public readonly WheelSpec Spec;
        public readonly bool Steers, Suspended;
        public Vector3 Anchor;              // local hardpoint on the sprung body, at rest
        public readonly Transform Pivot;    // steering + suspension travel, sprung
        public readonly Transform Spinner;  // drive angle, unsprung
        public readonly Vector3 AxleLocal;  // axle direction in the pivot's local space, from the mesh
        public float SteerSign = 1f;        // mirrored sides' local axis points the other way

        // Tuned from mass and geometry by Tune().
        public float Travel;                // meters of suspension stroke
        public float SpringRate, Damping;   // SI units: N/m and N·s/m
        public bool Grounded;
        public float Compression;           // 0..Travel
        public float Load;                  // newtons
        public float SlipLateral;           // m/s, tire-frame, for the HUD and the skid logic
        public float SpeedAlong;
        public Vector3 ContactPoint, ContactNormal;
        public Collider GroundCollider;
        public SurfaceType Surface;

        /// <summary>Grip multiplier of the surface under this wheel.</summary>
        public float SurfaceGrip => surfaceGrip;

        /// <summary>
        /// These statics are shared by every wheel in every car.
        /// </summary>
        public static bool SlipAngleTires = true;   // Pacejka-style behind a slip knee; off = the old linear ellipse
        public static float TireStiffness = 9f;
        public static float TireShape = 1.5f;
        public static float RearGripBias = 1.25f;
        public static float TractionLimit = 0.7f;

        /// <summary>
        /// Caps the damper to the impulse the wheel's share of the body's effective mass can take per step,
        /// so a stiff damper cannot overshoot and throw the body.
        /// </summary>
        const float DamperLimit = 1.2f;             // impulse a body of this mass can take per dt

        /// <summary>
        /// Multipliers from the surface under the wheel, refreshed whenever the wheel senses ground.
        /// </summary>
        float surfaceGrip = 1f, surfaceRolling = 1f, lastCompression;

        public readonly Rigidbody Body;     // the car body (sprung) — holds the collider, meshes and aero
        public Rigidbody Chassis;           // the flex chassis block the suspension acts on; null = the car rigid body
        public bool OnSprungPart;           // mounted on a part the chassis springs (+3 front/rear)
        public Quaternion SpinnerBase = Quaternion.identity;

        static readonly RaycastHit[] hits = new RaycastHit[8];
        float spinAngle;

        public RaycastWheel(WheelSpec spec, bool steers, bool suspended, Vector3 anchor, Vector3 axleLocal, Transform pivot, Transform spinner, Rigidbody body)
        {
            Spec = spec; Steers = steers; Suspended = suspended; Anchor = anchor;
            AxleLocal = axleLocal; Pivot = pivot; Spinner = spinner; Body = body;
        }

        /// <summary>
        /// Spring and damper from the mass the wheel carries: a natural frequency and a damping ratio,
        /// soft and long for a suspended wheel, stiff and short for a bare axle.
        /// </summary>
        public void Tune(float sprungMass)
        {
            float frequency = Suspended ? 1.7f : 4.2f;       // Hz
            float dampingRatio = Suspended ? 0.65f : 0.75f;
            // Bare axles get 0.07 m of stroke on a sprung part, otherwise 0.04 m.
            Travel = Suspended ? 0.17f : OnSprungPart ? 0.07f : 0.04f;
            if (Suspended && Spec.Radius > 0.3f) Travel *= 1.3f;   // big wheels get a longer stroke
            float omega = 2f * Mathf.PI * frequency;
            // For 300 kg on a suspended wheel: omega = 2π·1.7 ≈ 10.7 rad/s, k ≈ 34,200 N/m, c =
            // 1.3·√(34,200·300) ≈ 4,160 N·s/m.
            SpringRate = sprungMass * omega * omega;
            Damping = 2f * dampingRatio * Mathf.Sqrt(SpringRate * sprungMass);
        }

        /// <summary>
        /// Casts for ground under the hardpoint and works out compression and load. Returns whether the wheel is on the ground.
        /// </summary>
        public bool Sense(Rigidbody body, float dt, int wheelCount)
        {
            var t = body.transform;
            Vector3 up = t.up;

            // Ray from the hardpoint, long enough to see a full extended wheel reaching the ground...
            Vector3 origin = t.TransformPoint(Anchor) + up * Travel;
            float dist = Travel + Spec.Radius;
            // Trigger volumes are the track's checkpoints, not ground.
            int n = Physics.RaycastNonAlloc(origin, -up, hits, dist, ~VehicleBody.LayerMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            int hitIndex = -1;
            // RaycastNonAlloc returns hits in no particular order, so the nearest one is found by
            // hand. Hits beyond the eight-slot buffer are dropped. The buffer is shared by all
            // wheels and is only valid until the next Sense.
            for (int i = 0; i < n; i++)
                if (hits[i].rigidbody != body && hits[i].distance < best) { best = hits[i].distance; hitIndex = i; }

            Grounded = hitIndex >= 0;
            if (!Grounded)
            {
                // Zeroing lastCompression makes the next touchdown measure its velocity from full
                // extension.
                Compression = 0f; lastCompression = 0f; Load = 0f; GroundCollider = null;
                return false;
            }
            var hit = hits[hitIndex];
            ContactPoint = hit.point; ContactNormal = hit.normal; GroundCollider = hit.collider;
            Surface = IxraTia.Surface.At(hit);
            Spec.OnSurface(Surface, out surfaceGrip, out surfaceRolling);

            // ...but what matters is how far it got before the ground stopped it. This is compression,
            // not ride height: the ray starts at the hardpoint plus the full stroke.
            float compression = dist - hit.distance;
            // The unclamped value is kept for the bump stop below. dt must be positive.
            Compression = Mathf.Clamp(compression, 0f, Travel);
            float compVel = (Compression - lastCompression) / dt;
            lastCompression = Compression;

            float f;
            if (OnSprungPart)
            {
                // A sprung part has far less inertia than the whole car, so the rates are capped to what
                // its mass can integrate stably in one step.
                float m = body.mass;
                // With m = 20 kg and dt = 0.02: maxK = 0.9·20/0.0004 = 45,000 N/m and maxC = 600
                // N·s/m.
                float maxK = 0.9f * m / (dt * dt), maxC = 0.6f * m / dt;
                float k = Mathf.Min(SpringRate, maxK), c = Mathf.Min(Damping, maxC);
                f = k * Compression + c * compVel;
                if (compression > Travel) f += k * 2f * (compression - Travel);
            }
            else
            {
                // This is the wheel's share of the effective mass along up at the contact. A wheel
                // count of zero is treated as one.
                float perWheel = EffectiveMass(Chassis ? Chassis : body, hit.point, hit.point, up) / Mathf.Max(1, wheelCount);
                // The cap keeps the damper's per-step impulse c·dt within 1.2 times that share.
                float damper = Mathf.Min(Damping, DamperLimit * perWheel / dt);

                f = SpringRate * Compression + damper * compVel;
                // Past the end of the stroke: a much stiffer bump stop.
                if (compression > Travel)
                    f += SpringRate * 6f * (compression - Travel) + damper * 2f * Mathf.Max(0f, compVel);
            }

            f = Mathf.Max(f, 0f);                 // suspensions pull from nothing
            // The 0.2 floor keeps some load on contacts that are steep relative to the body.
            Load = Mathf.Max(0f, f) * Mathf.Max(0.2f, Vector3.Dot(up, hit.normal));   // component along the ground normal, as every tire model wants it
            return true;
        }

        /// <summary>
        /// Drive and brakes, applied after every wheel has sensed: the chassis's effective masses only
        /// mean something once all the contacts are known.
        /// </summary>
        public void Apply(Rigidbody body, Vector3 heading, float drive, float brake, float lateralGripScale, float rollAssist, float dt, int groundedWheels)
        {
            var t = body.transform;
            Vector3 up = t.up;

            if (!Grounded) return;

            // Longitudinal and lateral directions in the ground plane.
            Vector3 n = ContactNormal;
            // If heading lies along the normal, the projection normalizes to zero, and so does
            // every tire force direction.
            Vector3 forwardOnSurface = Vector3.ProjectOnPlane(heading, n).normalized;
            Vector3 lateralOnSurface = Vector3.Cross(n, forwardOnSurface);

            Vector3 v = body.GetPointVelocity(ContactPoint);
            float vAlong = Vector3.Dot(v, forwardOnSurface);
            float vLateral = Vector3.Dot(v, lateralOnSurface);

            SpeedAlong = vAlong;
            SlipLateral = vLateral;

            // Grip is a coefficient on the wheel's load; friction is in newtons.
            // Rear wheels get a little more grip than the steering ones.
            float gLocal = Load / Mathf.Max(0.1f, -Physics.gravity.y);
            float maxLat = Spec.Grip * surfaceGrip * Load * (Steers ? 1f : RearGripBias);

            // Impulses scale with inverse mass: one tire on a heavy buggy and the same tire on
            // a light racer cost very different amounts of chassis energy.
            var chassis = Chassis ? Chassis : body;

            // A real chassis suspension rolls: the body lowers around the line the ride height has to hold level, not
            // around the last wheel to touch. Every contact force is pushed through the same roll assist so the set
            // as a whole stays level without giving the wheels a chance to lift and hold the body off the ground.
            Vector3 sprungPoint = ContactPoint + up * (Vector3.Dot(chassis.worldCenterOfMass - ContactPoint, up) * rollAssist);
            int wheels = Mathf.Max(1, groundedWheels);
            // The effective mass is capped by the carried mass and split across the grounded
            // wheels.
            float effForward = Mathf.Min(gLocal, EffectiveMass(chassis, sprungPoint, ContactPoint, forwardOnSurface) / wheels);
            float effLateral = Mathf.Min(gLocal, EffectiveMass(chassis, sprungPoint, ContactPoint, lateralOnSurface) / wheels);

            // Lateral grip decays with slip speed. Either a linear elastic spring clamped to the
            // friction ellipse, or a Pacejka curve: force ~ sin(C * atan(k * slipAngle)).
            // The per-surface grip scales the peak, so mud both slides sooner and slides more past.
            float fLat = -vLateral * effLateral / dt * 0.55f * lateralGripScale;
            if (SlipAngleTires)
            {
                float st = Mathf.Abs(vAlong);
                // Pure spring below 3 m/s, pure tire curve above 8 m/s; at 5.5 m/s it is half of
                // each.
                float blend = Mathf.InverseLerp(3f, 8f, st);
                if (blend > 0f)
                {
                    // The speed floor of 1 m/s keeps the slip angle finite near standstill.
                    float b = Mathf.Atan2(vLateral, Mathf.Max(st, 1f));
                    // With stiffness 9 and shape 1.5, the curve peaks where 9·b = tan 60°, about b
                    // ≈ 0.19 rad. Far past that it falls to sin(1.5·π/2) ≈ 0.71 of the peak.
                    float f = Mathf.Sin(TireShape * Mathf.Atan(TireStiffness * Mathf.Abs(b)));
                    float fTire = -Mathf.Sign(b) * f * maxLat * lateralGripScale;
                    fLat = Mathf.Lerp(fLat, fTire, blend);
                }
            }

            // Hold against the slope's pull along the axle, so a car on a banked road does not slide down it.
            fLat -= Vector3.Dot(Physics.gravity, lateralOnSurface) * gLocal * lateralGripScale;

            // TractionLimit at or below zero passes the drive through unclamped.
            float fLong = TractionLimit > 0f ? Mathf.Clamp(drive, -TractionLimit * maxLat, TractionLimit * maxLat) : drive;
            // Brake as a velocity reaching zero this frame, capped by what the tire can hold.
            float fZeroSpeed = Mathf.Abs(vAlong) * effForward / dt;
            if (brake > 0f)
            {
                // Braking is capped at the force that stops the contact this step, so it can never
                // push the car backwards.
                fLong -= Mathf.Sign(vAlong) * Mathf.Min(brake * maxLat * 1.05f, fZeroSpeed);
                if (Mathf.Abs(vAlong) < 1f) fLong -= Vector3.Dot(Physics.gravity, forwardOnSurface) * gLocal;   // a parked car stays parked
            }
            // Rolling resistance always opposes motion, unconditionally.
            fLong -= Mathf.Sign(vAlong) * Mathf.Min(Spec.RollingResistance * surfaceRolling * Load, fZeroSpeed * 0.5f);

            Vector2 requested = new Vector2(fLong, fLat);
            // Both components are scaled together, so their ratio survives the clamp.
            if (requested.magnitude > maxLat) requested *= maxLat / requested.magnitude;   // friction ellipse: 1 of traction, shared by every use

            // The normal load acts at the contact, while the friction acts at the roll-assisted
            // point.
            body.AddForceAtPosition(n * Load, ContactPoint);
            body.AddForceAtPosition(forwardOnSurface * requested.x + lateralOnSurface * requested.y, sprungPoint);
        }

        /// <summary>
        /// Effective mass of the body for a force at the given point along the given direction: the mass for pushing on the wheel,
        /// plus the lever from wherever the center of mass is.
        /// <paramref name="at"/> is where the force is applied.
        /// <paramref name="measured"/> is where the moment is taken from: a force through a point makes the same torque whether
        /// it is applied there or pushed to that point along its own line.
        /// </summary>
        static float EffectiveMass(Rigidbody body, Vector3 at, Vector3 measured, Vector3 dir)
        {
            var com = body.worldCenterOfMass;
            var inertiaDir = body.rotation * body.inertiaTensorRotation;
            var inertia = body.inertiaTensor;
            var rLocal = Quaternion.Inverse(inertiaDir) * Vector3.Cross(at - com, dir);
            var a = inertiaDir * new Vector3(rLocal.x / inertia.x, rLocal.y / inertia.y, rLocal.z / inertia.z);
            // This is 1/m plus the rotational term along dir. A denominator at or below 1e-5 falls
            // back to the plain mass.
            float denom = 1f / body.mass + Vector3.Dot(Vector3.Cross(a, measured - com), dir);
            return denom > 1e-5f ? 1f / denom : body.mass;
        }

        /// <summary>
        /// Moves the wheel mesh to its suspension travel and spins it: at ground speed when grounded, at the given
        /// free-spin speed in the air.
        /// </summary>
        public void UpdateVisual(float steerAngle, float dt, float freeSpinSpeed)
        {
            Pivot.localPosition = Anchor + Vector3.up * Compression;
            Pivot.localRotation = Quaternion.identity;   // roll is carried by the hull the pivot is built into, not by the hardpoint

            float rollSpeed = Grounded ? SpeedAlong : freeSpinSpeed;
            // At 10 m/s on a 0.3 m wheel this is about 1,910°/s. Repeat keeps the angle within
            // 0..360 so it doesn't grow without bound.
            spinAngle = Mathf.Repeat(spinAngle + rollSpeed / Spec.Radius * Mathf.Rad2Deg * dt, 360f);
            // Mirrored wheels have their axle pointing the other way, so they spin the other way round it.
            float side = Vector3.Dot(AxleLocal, Vector3.right) >= 0f ? 1f : -1f;
            Spinner.localRotation = Quaternion.AngleAxis(spinAngle * side, AxleLocal) * SpinnerBase;
        }
    }
}
