using UnityEngine;

namespace IxraTia
{
    // Drives a real car along a course authored in the editor.
    //
    // It steers toward a point on the course some distance ahead at the chosen lane offset, and eases
    // off before corners it can see. Real wheels and suspension, so the car's own dynamics decide how
    // the run turns out; this has no way to fake a lap time.
    public class CourseAutopilot : MonoBehaviour
    {
        public CourseBuilder Track;
        public CourseRun Run;
        public float Lookahead = 14;          // metres along the course the steering aims for
        public float MaxSpeed = 22;
        public int Resets;

        VehicleBody car;
        float stuckFor;

        /// <summary>
        /// Player input is cut first so this component is the only thing writing steer and pedal.
        /// </summary>
        public static CourseAutopilot Attach(VehicleBody car, CourseBuilder track, CourseRun run)
        {
            car.UsePlayerInput(null);
            CourseAutopilot a = car.gameObject.AddComponent<CourseAutopilot>();
            a.car = car;
            a.Track = track;
            a.Run = run;
            return a;
        }

        void Update()
        {
            if (!car || Track.Course == null) return;
            CourseData course = Track.Course;

            // Use the course position the run already tracks, rather than searching for the nearest
            // sample again.
            int i = Run != null ? Run.Sample : Track.Nearest(car.transform.position, -1, 30);
            float speed = car.Body.linearVelocity.magnitude;
            // Example: a Lookahead of 14 at 20 m/s gives (14 + 8) / 2 = 11 samples ahead.
            int ahead = Mathf.RoundToInt((Lookahead + speed * 0.4f) / 2f); // aim further ahead when fast
            int target = course.Wrap(i + ahead);
            Vector3 aim = Track.transform.TransformPoint(course.Points[target] + course.Right(target) * course.Line[target]);

            Vector3 local = car.transform.InverseTransformPoint(aim);
            float steer = Mathf.Atan2(local.x, local.z);
            // Steer is the bearing to the aim in radians. A gain of 2.2 reaches full lock at about
            // 0.45 rad, or 26 degrees.
            car.SteerInput = Mathf.Clamp(steer * 2.2f, -1f, 1f);

            // Slow for whatever bend is coming, not just at the aim point.
            float sharpest = 0;
            // Compares the current tangent with each of samples 2 to 19 ahead and keeps the
            // largest turn.
            for (int k = 2; k < 20; k++)
            {
                Vector3 t = course.Tangents[course.Wrap(i + k)];
                sharpest = Mathf.Max(sharpest, Vector3.Angle(course.Tangents[course.Wrap(i)], t));
            }
            // At 20 degrees or less the target is MaxSpeed, and at 120 or more it is 9 m/s. A 70
            // degree bend is halfway, giving 15.5 with MaxSpeed 22.
            float want = Mathf.Lerp(MaxSpeed, 9f, Mathf.InverseLerp(20f, 120f, sharpest));
            // The 2 m/s band between throttle and braking keeps the pedal from flicking every
            // frame.
            car.Pedal = speed < want ? 1f : (speed > want + 2 ? -0.6f : 0f);
            car.Handbrake = false;

            // While the car is locked or the run has not started, standing still is not being stuck.
            bool frozen = car.Locked || (Run != null && !Run.Started);
            // The timer only counts while the throttle is pressed and speed stays under 0.5 m/s.
            // Any other frame clears it.
            stuckFor = !frozen && speed < 0.5f && car.Pedal > 0 ? stuckFor + Time.deltaTime : 0;
            // Without a Run there is nothing to reset to, so the timer just keeps counting.
            if (stuckFor > 2f && Run != null)
            {
                Resets++;
                Run.ResetToTrack();
                stuckFor = 0;
            }
        }
    }
}
