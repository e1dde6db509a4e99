using System.Collections.Generic;
using UnityEngine;

namespace IxraTia
{
    /// <summary>
    /// Dark ribbons on the ground under a sliding axle. Follows the simulation, never the camera, so they
    /// stay put when you look away and are there again when you look back -- which is what a mark is.
    /// </summary>
    public class SkidMarks : MonoBehaviour
    {
        class Mark { public TrailRenderer Trail; public SurfaceType Surface; public float Lost; }

        const float FadeTime = 10f;
        /// <summary>
        /// StartSlip and KeepSlip form a hysteresis: a mark starts above 2.2 m/s and continues
        /// above 1 m/s, so it doesn't flicker at the threshold.
        /// </summary>
        const float StartSlip = 2.2f;   // m/s of lateral sliding before a mark starts, not the sliding you make just changing direction
        const float KeepSlip = 1f;
        const float Grace = 0.25f;      // s off a wheel before its trail is cut off
        const float DrawDistance = 90f; // nobody watches marks laid down far from the camera
        const int MaxFading = 40;

        VehicleBody car;
        Mark[] marks;
        static Material material;
        static readonly Queue<TrailRenderer> fading = new Queue<TrailRenderer>();
        static AudioListener listener;

        void LateUpdate()
        {
            if (!car)
            {
                car = GetComponent<VehicleBody>();
                if (!car) return;
                // Sized once from the wheel count when the car is first found.
                marks = new Mark[car.Wheels.Count];
            }
            if (material == null)
                material = Resources.Load<Material>("IxraTia/Skid");
            // Without the material no marks are ever drawn.
            if (material == null) return;

            if (!listener) listener = FindAnyObjectByType<AudioListener>();
            // With no listener every car counts as near. The check compares against 90², which is
            // 8,100.
            bool near = !listener || (listener.transform.position - transform.position).sqrMagnitude < DrawDistance * DrawDistance;
            for (int i = 0; i < marks.Length; i++)
            {
                var w = car.Wheels[i];
                var mark = marks[i];
                bool want = near && Wants(w, mark != null);

                if (mark != null)
                {
                    mark.Lost = want ? 0f : mark.Lost + Time.deltaTime;
                    // A surface change ends the mark so a new one starts in the new surface's
                    // colour.
                    if (mark.Lost > Grace || (want && (mark.Surface != w.Surface)))
                    {
                        End(mark);
                        marks[i] = mark = null;
                    }
                }

                // This runs after the End above, so a surface change swaps trails within the same
                // frame.
                if (want && mark == null) mark = marks[i] = Begin(w);

                if (mark != null && w.Grounded) Place(mark, w);
            }
        }

        bool Wants(RaycastWheel w, bool laying)
        {
            if (!w.Grounded) return false;
            Vector3 v = car.Velocity;
            float speed = v.magnitude;
            if (speed < 2.5f) return false;
            // Loose surfaces mark up behind every tire, not only when you lose it -- that's how a rut gets written.
            if (w.Surface == SurfaceType.Dirt || w.Surface == SurfaceType.Sand || w.Surface == SurfaceType.Mud) return true;
            if (Mathf.Max(Mathf.Abs(w.SlipLateral), Mathf.Abs(Vector3.Dot(v, car.transform.right))) > (laying ? KeepSlip : StartSlip)) return true;
            // Only for non-proxy cars: the pedal is below -0.5 while the velocity still points
            // forward above 8 m/s.
            if (!car.Proxy && car.Pedal < -0.5f && speed > 8f && Vector3.Dot(v, car.transform.forward) > 0.0f) return true;
            // The handbrake marks only the non-steering wheels.
            if (car.Handbrake && !w.Steers && speed > 4f) return true;
            return false;
        }

        static Color ColorFor(SurfaceType s)
        {
            switch (s)
            {
                case SurfaceType.Dirt:  return new Color(0.16f, 0.10f, 0.05f, 0.6f);
                case SurfaceType.Mud:   return new Color(0.12f, 0.08f, 0.05f, 0.7f);
                case SurfaceType.Snow:  return new Color(0.55f, 0.6f, 0.65f, 0.5f);
                case SurfaceType.Sand:  return new Color(0.5f, 0.4f, 0.24f, 0.5f);
                case SurfaceType.Grass: return new Color(0.09f, 0.15f, 0.05f, 0.55f);
                default:                return new Color(0.02f, 0.02f, 0.02f, 0.65f);
            }
        }

        Mark Begin(RaycastWheel w)
        {
            var go = new GameObject("Tire track") { layer = 2 }; // Ignore Raycast: you are not bumping into your own drag marks
            go.transform.position = w.ContactPoint;
            var t = go.AddComponent<TrailRenderer>();
            t.sharedMaterial = material;
            // TransformZ faces the ribbon along the transform's Z, which Place aims along the
            // ground normal, so the ribbon lies flat.
            t.alignment = LineAlignment.TransformZ;
            t.time = FadeTime;
            t.minVertexDistance = 0.3f;
            t.widthMultiplier = Mathf.Max(0.15f, w.Spec.Width * 0.8f);
            t.numCapVertices = 0;
            t.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.receiveShadows = false;
            t.generateLightingData = false;

            var col = ColorFor(w.Surface);
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(col, 0f), new GradientColorKey(col, 1f) },
                new[] { new GradientAlphaKey(col.a, 0f), new GradientAlphaKey(col.a, 0.55f), new GradientAlphaKey(0f, 1f) });
            t.colorGradient = grad;

            return new Mark { Trail = t, Surface = w.Surface };
        }

        static void Place(Mark m, RaycastWheel w)
        {
            var up = w.ContactNormal.sqrMagnitude > 0.01f ? w.ContactNormal : Vector3.up;
            var t = m.Trail.transform;
            t.position = w.ContactPoint + up * 0.03f;   // shove off the ground so it doesn't Z-fight
            // LookRotation needs an up hint that differs from the view direction, hence the swap
            // to right.
            t.rotation = Quaternion.LookRotation(up, Vector3.forward == up ? Vector3.right : Vector3.forward);
            // Moving emitter: the renderer fills the gaps in its own vertices over time, which is the curve.
        }

        static void End(Mark m)
        {
            // The trail may already have been destroyed by the fading cap or by scene teardown.
            if (!m.Trail) return;
            m.Trail.transform.SetParent(null, true);
            // Once detached, the trail destroys itself after its last points expire.
            m.Trail.autodestruct = true;
            fading.Enqueue(m.Trail);
            // The queue is static, so the cap of 40 is shared by all cars, and the oldest trails
            // are removed early.
            while (fading.Count > MaxFading)
            {
                var old = fading.Dequeue();
                if (old) Destroy(old.gameObject);
            }
        }

        void OnDestroy()
        {
            if (marks == null) return;
            // Live marks are handed to the fading queue so they fade out instead of staying put.
            for (int i = 0; i < marks.Length; i++) if (marks[i] != null) End(marks[i]);
        }
    }
}
