/*
 * Synthesises every car sound at runtime and plays it from the vehicle. VehicleAudio reads its
 * VehicleBody each frame and turns that into volume and pitch for three looping sources: engine,
 * tire squeal and rolling rumble. Landings and collisions trigger one-shot bangs. Sounds builds
 * each clip on first request and keeps it in a static field, so every car shares the same clips.
 * Awake needs the VehicleBody on the same object, because it reads MainEngine there to pick the
 * engine clip.
 */
using UnityEngine;
using System;

namespace IxraTia
{
    // Sound effects are synthesised — no samples in the repo. These are layered,
    // looped AudioSources driven by the car's own body: engine pitch follows
    // RPM (matching the exhaust note), tires squeal with lateral loss of grip,
    // a rumble rises with speed, and wreck bangs scale with impact force.
    public class VehicleAudio : MonoBehaviour
    {
        /// <summary>
        /// Set once in Awake; Update does nothing while this or its Body is missing.
        /// </summary>
        VehicleBody car;

        /// <summary>
        /// With four gears each speed band is 31 / 4 = 7.75 m/s wide.
        /// </summary>
        const float TopSpeed = 31f; // ~110 km/h
        const int Gears = 4;
        AudioSource engine, tires, rolling, bang;
        /// <summary>
        /// Both are smoothed 0..1 values carried from frame to frame.
        /// </summary>
        float rpm = 0.15f, throttle;
        int gear;

        void Awake()
        {
            car = GetComponent<VehicleBody>();
            engine = Loop(Sounds.Engine(car.MainEngine), 0f);
            tires = Loop(Sounds.Squeal, 0f);
            rolling = Loop(Sounds.Rolling, 0f);
            // Has no clip of its own and only plays one-shots through Bang.
            bang = gameObject.AddComponent<AudioSource>();
            Setup(bang, 1f);
            // Adds a listener to the main camera, or failing that to any camera, but only when the
            // scene has none; with no camera nothing is added.
            EnsureListener();
        }

        AudioSource Loop(AudioClip clip, float volume)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.volume = volume;
            Setup(s, 1f);
            return s;
        }

        static void Setup(AudioSource s, float volume)
        {
            s.playOnAwake = false;
            // Fully 3D: full loudness within 4 m, then logarithmic fall-off out to 90 m.
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 4f;
            s.maxDistance = 90f;
            s.dopplerLevel = 0.3f;
            s.volume = volume;
        }

        static void EnsureListener()
        {
            if (FindAnyObjectByType<AudioListener>()) return;
            var cam = Camera.main ? Camera.main : FindAnyObjectByType<Camera>();
            if (cam) cam.gameObject.AddComponent<AudioListener>();
        }

        static void Drive(AudioSource s, float volume, float pitch)
        {
            // Nearly silent sources are stopped rather than left playing at zero volume.
            if (volume < 0.01f)
            {
                if (s.isPlaying) s.Stop();
                return;
            }
            s.volume = volume;
            s.pitch = pitch;
            if (!s.isPlaying) s.Play();
        }

        void Update()
        {
            if (!car || !car.Body) return;
            float dt = Time.deltaTime;
            Vector3 vel = car.Velocity;
            float speed = vel.magnitude;
            // The absolute value means reversing revs the same as driving forward.
            float forwardSpeed = Mathf.Abs(Vector3.Dot(vel, transform.forward));
            bool grounded = car.GroundedWheels > 0;

            // Engine: RPM winds up through the gears — a fuel engine's note
            // rises and drops each shift — while the electric motor whines
            // with speed and throttle.
            float target = car.Proxy ? (speed > 1f ? 0.7f : 0f)
                : car.Locked ? 0f : Mathf.Clamp01(car.Pedal);
            // Proxy cars hold 0.7 while moving faster than 1 m/s, and locked cars get 0. Otherwise
            // the pedal is clamped, so braking (negative pedal) gives 0. Throttle moves 4 per
            // second, so it reaches full in 0.25 s.
            throttle = Mathf.MoveTowards(throttle, target, 4f * dt);

            float bandsPerGear = TopSpeed / Gears;
            // At 20 m/s: 20 / 7.75 = 2.58, so gear 2. Speeds above 31 m/s stay in gear 3.
            gear = Mathf.Clamp((int)(forwardSpeed / bandsPerGear), 0, Gears - 1);
            // Each band starts at 90% of its gear's lower edge and spans 110% of a band, so revs
            // drop at a shift. At 7.74 m/s (gear 0) inBand is about 0.91; at 7.75 m/s (gear 1) it
            // is (7.75 - 6.975) / 8.525, about 0.09.
            float inBand = Mathf.Clamp01((forwardSpeed - gear * bandsPerGear * 0.9f) / (bandsPerGear * 1.1f));
            float revs = 0.18f + inBand * 0.6f + throttle * 0.22f;
            // In the air, revs ignore gears and follow throttle alone, from 0.5 to 1.0.
            if (!grounded) revs = 0.5f + throttle * 0.5f;
            // Revs climb at 2.5 per second but fall faster, at 4 per second.
            rpm = Mathf.MoveTowards(rpm, revs, (revs > rpm ? 2.5f : 4f) * dt);

            bool electric = car.MainEngine == BlockType.ElectricMotor;
            // The electric pitch follows speed, not rpm. At top speed and full throttle the blend
            // is 0.85 + 0.15 = 1, which gives pitch 2.6.
            float pitch = electric
                ? Mathf.Lerp(0.7f, 2.6f, Mathf.Clamp01(forwardSpeed / TopSpeed) * 0.85f + throttle * 0.15f)
                : Mathf.Lerp(0.65f, 2.1f, rpm);
            // The lowest case is 0.22 × 0.6 × 0.8, about 0.11, which is still above Drive's 0.01
            // cut-off, so the engine never stops.
            float engineVol = Mathf.Lerp(0.22f, 0.7f, Mathf.Max(throttle, rpm * 0.6f));
            if (car.Locked && !car.Proxy) engineVol *= 0.6f;
            Drive(engine, engineVol * (electric ? 0.8f : 1f), pitch);

            // Tire squeal: worst lateral slip among grounded wheels.
            float slip = 0f;
            bool onGravel = false;
            // Keeps the worst slip among grounded wheels. Any grounded wheel on a surface other
            // than Concrete counts as gravel.
            foreach (var w in car.Wheels)
                if (w.Grounded)
                {
                    slip = Mathf.Max(slip, Mathf.Abs(w.SlipLateral));
                    if (w.Surface != SurfaceType.Concrete) onGravel = true;
                }
            // Sideways body velocity also counts, so a slide squeals even when wheel slip reads
            // low.
            slip = Mathf.Max(slip, Mathf.Abs(Vector3.Dot(vel, transform.right)));
            // The forward speed here is signed, so the chirp needs hard braking while moving
            // forward faster than 6 m/s.
            if (!car.Proxy && car.Pedal < -0.5f && Vector3.Dot(vel, transform.forward) > 6f)
                slip = Mathf.Max(slip, 4f); // braking chirp
            if (car.Handbrake && speed > 4f)
                slip = Mathf.Max(slip, 5f); // handbrake chirp
            // Squeal starts at slip 1.8 and is full at 5.8. A handbrake chirp of slip 5 gives 0.8,
            // which is 0.48 volume on concrete.
            float squeal = grounded && speed > 3f ? Mathf.Clamp01((slip - 1.8f) / 4f) : 0f;
            // Pitch rises from 0.85 to 1.25 as slip goes from 0 to 10.
            Drive(tires, squeal * (onGravel ? 0.35f : 0.6f), 0.85f + Mathf.Clamp01(slip / 10f) * 0.4f);

            // Rolling rumble.
            float roar = grounded ? Mathf.Clamp01(speed / 28f) : 0f;
            // The rumble is full at 28 m/s. Gravel makes it louder and higher-pitched.
            Drive(rolling, roar * (onGravel ? 0.55f : 0.35f), (onGravel ? 1.25f : 0.8f) + roar * 0.5f);

            // Airtime / landing thump.
            if (!grounded) airTime += dt;
            else
            {
                // lastVerticalSpeed still holds the previous frame's value here. After more than
                // 0.25 s in the air, landing at -7 m/s gives strength 0.5 × 0.9 = 0.45.
                if (airTime > 0.25f && lastVerticalSpeed < -3f)
                    Bang(Mathf.Clamp01(-lastVerticalSpeed / 14f) * 0.9f, false);
                airTime = 0f;
            }
            lastVerticalSpeed = vel.y;
        }

        /// <summary>
        /// airTime gathers time in the air, and lastBang holds the Time.time of the last bang.
        /// </summary>
        float airTime, lastBang, lastVerticalSpeed;

        void OnCollisionEnter(Collision c)
        {
            float impact = c.relativeVelocity.magnitude;
            // Hits under 1.5 m/s are ignored. Full strength comes at 16 m/s, and anything over 8
            // m/s uses the crunch clip.
            if (impact < 1.5f) return;
            Bang(Mathf.Clamp01(impact / 16f), impact > 8f);
        }

        void Bang(float strength, bool crunchy)
        {
            // The 0.1 s gap is shared by landings and collisions, so a burst of contacts gives one
            // bang.
            if (Time.time - lastBang < 0.1f) return;
            lastBang = Time.time;
            bang.pitch = UnityEngine.Random.Range(0.85f, 1.15f) * (crunchy ? 0.9f : 1f);
            // Volume runs from 0.25 to 1 with strength.
            bang.PlayOneShot(crunchy ? Sounds.Crunch : Sounds.Thud, Mathf.Lerp(0.25f, 1f, strength));
        }
    }

    // Procedural clips: sums of decaying harmonics for engines, filtered
    // noise for squeal and bumps. Cached once per type.
    public static class Sounds
    {
        /// <summary>
        /// Each looping clip is Rate samples long, exactly one second.
        /// </summary>
        const int Rate = 22050;
        /// <summary>
        /// These stay null until first requested.
        /// </summary>
        static AudioClip small, v8, electric, squeal, rolling, thud, crunch;

        static AudioClip Make(string name, float[] data)
        {
            // Mono and fully loaded (not streamed).
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip Harmonic(string name, int hz, int harmonics, float rolloff, float lump, float rough)
        {
            // hz and lump are whole numbers and the clip lasts one second, so every sine ends on a
            // whole cycle and the loop joins cleanly.
            var data = new float[Rate];
            // Seeding with hz gives the same phases for a given engine every run.
            var rng = new System.Random(hz);
            var phase = new float[harmonics + 1];
            var amp = new float[harmonics + 1];
            for (int h = 1; h <= harmonics; h++)
            {
                phase[h] = (float)rng.NextDouble() * Mathf.PI * 2f;
                // Harmonic h has amplitude 1/h^rolloff, so a larger rolloff gives a darker tone.
                amp[h] = 1f / Mathf.Pow(h, rolloff);
            }
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                float sample = 0;
                for (int h = 1; h <= harmonics; h++)
                    sample += Mathf.Sin(2f * Mathf.PI * hz * h * t + phase[h]) * amp[h];
                // Combustion lumpiness: periodic amplitude riding at idle rate.
                float ride = 1f + 0.35f * Mathf.Sin(2f * Mathf.PI * lump * t) + 0.2f * Mathf.Sin(2f * Mathf.PI * lump * 2f * t + 1f);
                // tanh rounds off peaks, and the output stays within ±0.55.
                data[i] = (float)Math.Tanh(sample * ride * (1.2f + rough)) * 0.55f;
            }
            return Make(name, data);
        }

        static AudioClip Whine()
        {
            // The frequencies are whole numbers of hertz, so the one-second loop repeats without a
            // click.
            var data = new float[Rate];
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                // Motor order plus gear whine: clean, no combustion lump.
                float s = Mathf.Sin(2f * Mathf.PI * 330f * t) * 0.6f
                        + Mathf.Sin(2f * Mathf.PI * 660f * t) * 0.22f
                        + Mathf.Sin(2f * Mathf.PI * 990f * t) * 0.08f
                        + Mathf.Sin(2f * Mathf.PI * 110f * t) * 0.15f;
                data[i] = s * 0.45f;
            }
            return Make("Electric motor", data);
        }

        static AudioClip Screech()
        {
            var data = new float[Rate];
            // The fixed seed gives the same clip every run. Tones fall in 820–2219 Hz and wobble
            // at 3–11 Hz, all whole numbers, so the clip loops cleanly.
            var rng = new System.Random(7);
            const int n = 9;
            int[] hz = new int[n], wob = new int[n];
            float[] phase = new float[n];
            for (int h = 0; h < n; h++)
            {
                hz[h] = 820 + rng.Next(0, 1400);
                phase[h] = (float)rng.NextDouble() * Mathf.PI * 2f;
                wob[h] = 3 + rng.Next(0, 9);
            }
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)Rate;
                float s = 0;
                for (int h = 0; h < n; h++)
                    s += Mathf.Sin(2f * Mathf.PI * hz[h] * t + phase[h])
                       * (0.55f + 0.45f * Mathf.Sin(2f * Mathf.PI * wob[h] * t + h));
                data[i] = (float)Math.Tanh(s * 0.35f) * 0.4f;
            }
            return Make("Tire squeal", data);
        }

        static AudioClip Rumble()
        {
            const int fade = Rate / 10;
            var rng = new System.Random(11);
            // The extra fade samples supply the noise that continues past the end of the clip.
            var noise = new float[Rate + fade];
            float prev = 0f;
            for (int i = 0; i < noise.Length; i++)
            {
                float x = (float)(rng.NextDouble() * 2 - 1);
                // A one-pole low-pass filter that darkens the white noise into a rumble.
                prev += (x - prev) * 0.12f;
                noise[i] = prev * 3.2f;
            }
            // Over the clip's first tenth, fade in from the noise that follows
            // its end, so the loop's last sample runs on into the first.
            var data = new float[Rate];
            for (int i = 0; i < Rate; i++)
            {
                float v = noise[i];
                if (i < fade)
                {
                    float k = (float)i / fade;
                    // At i = 0, v is noise[Rate], which directly follows the last sample,
                    // noise[Rate - 1].
                    v = noise[i] * k + noise[Rate + i] * (1f - k);
                }
                data[i] = Mathf.Clamp(v, -1f, 1f) * 0.6f;
            }
            return Make("Rumble", data);
        }

        static AudioClip Burst(string name, float seconds, float thumpHz, float noiseAmount, float grit)
        {
            // The 14-per-second decay leaves about 2% of the level after 0.28 s.
            int n = (int)(seconds * Rate);
            var data = new float[n];
            // Seeds are 4 × 31 = 124 for "Thud" and 6 × 31 = 186 for "Crunch".
            var rng = new System.Random(name.Length * 31);
            float prev = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Exp(-t * 14f);
                float noise = (float)(rng.NextDouble() * 2 - 1);
                // Higher grit raises the filter coefficient, which lets brighter noise through.
                prev += (noise - prev) * Mathf.Lerp(0.25f, 0.7f, grit);
                // The phase term scales time by a decaying factor, so the thump falls in pitch as
                // it fades.
                float thump = Mathf.Sin(2f * Mathf.PI * thumpHz * t * Mathf.Exp(-t * 3f)) * Mathf.Exp(-t * 9f);
                data[i] = Mathf.Clamp(prev * noiseAmount * env * 1.6f + thump * 0.8f, -1, 1);
            }
            return Make(name, data);
        }

        public static AudioClip Engine(BlockType type)
        {
            // Any engine type other than ElectricMotor or V8Engine gets the small engine clip.
            if (type == BlockType.ElectricMotor) return electric != null ? electric : electric = Whine();
            if (type == BlockType.V8Engine) return v8 != null ? v8 : v8 = Harmonic("V8", 38, 12, 0.85f, 5f, 0.5f);
            return small != null ? small : small = Harmonic("Small engine", 70, 9, 0.75f, 3f, 0.25f);
        }

        /// <summary>
        /// Each clip is built on first access and reused after that.
        /// </summary>
        public static AudioClip Squeal => squeal != null ? squeal : squeal = Screech();
        public static AudioClip Rolling => rolling != null ? rolling : rolling = Rumble();
        public static AudioClip Thud => thud != null ? thud : thud = Burst("Thud", 0.28f, 95f, 0.55f, 0.25f);
        public static AudioClip Crunch => crunch != null ? crunch : crunch = Burst("Crunch", 0.45f, 70f, 0.9f, 0.7f);
    }
}
