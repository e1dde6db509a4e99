/*
 * Runs a fixed 24-second script of pedal, steering and handbrake inputs on a freshly spawned
 * vehicle and logs how the body responds. Run spawns the car and attaches the component;
 * FixedUpdate advances a timer each physics step, picks the phase from it, tracks peak roll, pitch
 * and speed, and writes a sample line about once a second. At 24 s it sets Done, appends a summary
 * and prints the log.
 */
using System.Text;
using UnityEngine;

namespace IxraTia
{
    // Throwaway instrumented run: throttle, full lock, a slalom, a braking stop, a handbrake turn,
    // and a log of what the body was doing, so the controller can be judged numerically.
    public class DriveTest : MonoBehaviour
    {
        public VehicleBody Vehicle;
        public string Report => log.ToString();
        public bool Done { get; private set; }

        readonly StringBuilder log = new StringBuilder();
        float t;
        float maxRoll, maxPitch, topSpeed;
        float sampleTimer;
        bool flipped;

        public static DriveTest Run(VehicleDesign design, Vector3 position, float yaw)
        {
            VehicleBody v = VehicleBody.Spawn(design, position, Quaternion.Euler(0, yaw, 0));
            v.name = "Drive test";
            DriveTest test = v.gameObject.AddComponent<DriveTest>();
            test.Vehicle = v;
            return test;
        }

        /// <summary>
        /// Spring compressions in centimetres, appended to each sample line; empty when the vehicle
        /// has none.
        /// </summary>
        string Springs()
        {
            if (Vehicle.SpringCount == 0) return "";
            StringBuilder s = new StringBuilder(", springs cm");
            for (int i = 0; i < Vehicle.SpringCount; i++) s.Append(' ').Append((Vehicle.SpringCompression(i) * 100f).ToString("0"));
            return s.ToString();
        }

        void FixedUpdate()
        {
            if (Done) return;
            t += Time.fixedDeltaTime;

            string phase;
            // Phases follow back to back by elapsed time. In the slalom the sine has a 2.4 s
            // period, so steering flips between full lock either way every 1.2 s. The handbrake is
            // held only from 20.5 to 21.5 s.
            if (t < 6f) { phase = "accelerate"; Vehicle.Pedal = 1; Vehicle.SteerInput = 0; }
            else if (t < 10f) { phase = "full lock"; Vehicle.Pedal = 1; Vehicle.SteerInput = 1f; }
            else if (t < 16f) { phase = "slalom"; Vehicle.Pedal = 1; Vehicle.SteerInput = Mathf.Sign(Mathf.Sin((t - 10f) * Mathf.PI / 1.2f)); }
            else if (t < 19f) { phase = "brake"; Vehicle.Pedal = -1; Vehicle.SteerInput = 0; }
            else if (t < 23f) { phase = "handbrake turn"; Vehicle.Pedal = 1; Vehicle.SteerInput = -1f; Vehicle.Handbrake = t > 20.5f && t < 21.5f; }
            else { phase = "done"; Vehicle.Pedal = 0; Vehicle.SteerInput = 0; Vehicle.Handbrake = false; }

            Transform tr = Vehicle.transform;
            // Roll and pitch come from how far the right and forward axes tilt out of the
            // horizontal, in degrees.
            float roll = -Mathf.Asin(Mathf.Clamp(Vector3.Dot(tr.right, Vector3.up), -1, 1)) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(tr.forward, Vector3.up), -1, 1)) * Mathf.Rad2Deg;
            // The first second is left out of the peaks, so settling after the spawn does not
            // count.
            if (t > 1f) { maxRoll = Mathf.Max(maxRoll, Mathf.Abs(roll)); maxPitch = Mathf.Max(maxPitch, Mathf.Abs(pitch)); }
            topSpeed = Mathf.Max(topSpeed, Mathf.Abs(Vehicle.SpeedKmh));
            // An up axis within 0.2 of horizontal, about 78 degrees of tilt, counts as flipped and
            // stays flagged.
            if (Vector3.Dot(tr.up, Vector3.up) < 0.2f) flipped = true;

            sampleTimer += Time.fixedDeltaTime;
            if (sampleTimer >= 1f)
            {
                sampleTimer = 0;
                float yawRate = Vector3.Dot(Vehicle.Body.angularVelocity, Vector3.up) * Mathf.Rad2Deg;
                // Lateral acceleration as yaw rate times speed: 30 deg/s at 20 m/s is 0.52 rad/s
                // times 20, about 10.5 m/s², or 1.07 g.
                float latG = yawRate * Mathf.Deg2Rad * Vehicle.Body.linearVelocity.magnitude / 9.81f;
                float slip = Vector3.SignedAngle(tr.forward, Vector3.ProjectOnPlane(Vehicle.Body.linearVelocity, Vector3.up), Vector3.up);
                // Slip is printed as a dash below 1 m/s, where the direction of travel means
                // little.
                log.AppendLine(t.ToString("0.0") + "s " + phase + ": " + Vehicle.SpeedKmh.ToString("0") + " km/h, yaw " + yawRate.ToString("0") + " deg/s, lat " + latG.ToString("0.00") + " g, slip " + (Vehicle.Body.linearVelocity.magnitude > 1 ? slip.ToString("0") : "-") + ", roll " + roll.ToString("0") + ", pitch " + pitch.ToString("0") + ", wheels " + Vehicle.GroundedWheels + "/" + Vehicle.Wheels.Count + Springs());
            }

            if (t >= 24f)
            {
                Done = true;
                log.AppendLine("top " + topSpeed.ToString("0") + " km/h, max roll " + maxRoll.ToString("0") + ", max pitch " + maxPitch.ToString("0") + ", flipped " + flipped);
                Debug.Log("[DriveTest]\n" + log);
            }
        }
    }
}
