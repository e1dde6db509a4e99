/*
 * Records the peaks of a rigidbody's speed, upward speed and spin every physics step. On each
 * collision it counts the hit and keeps its relative speed, first contact normal and the largest
 * impulse seen, then appends a line to a log. Report joins the peaks and the log.
 */
using System.Text;
using UnityEngine;

namespace IxraTia
{
    // Logs every collision a body takes: what it hit, how hard, which way, and what the body was
    // doing at the time. Used to find what is launching cars.
    [RequireComponent(typeof(Rigidbody))]
    public class ImpactProbe : MonoBehaviour
    {
        public float MaxSpeed, MaxAngular, MaxUp;
        public float MaxImpulse, MaxDepenetrationLike;
        public int Hits;
        public float LastHitSpeed;
        public Vector3 LastNormal;
        Rigidbody body;
        float time;
        readonly StringBuilder log = new StringBuilder();

        void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        void FixedUpdate()
        {
            time += Time.fixedDeltaTime;
            Vector3 v = body.linearVelocity;
            MaxSpeed = Mathf.Max(MaxSpeed, v.magnitude);
            // Starts at zero, so only rising motion raises it.
            MaxUp = Mathf.Max(MaxUp, v.y);
            MaxAngular = Mathf.Max(MaxAngular, body.angularVelocity.magnitude);
        }

        void OnCollisionEnter(Collision c)
        {
            Hits++;
            LastHitSpeed = c.relativeVelocity.magnitude;
            MaxImpulse = Mathf.Max(MaxImpulse, c.impulse.magnitude);
            // With no contacts the previous normal is kept, and that is what the log line shows.
            if (c.contactCount > 0) LastNormal = c.GetContact(0).normal;
            // The length is checked before appending, so the log stops growing once it passes 2000
            // characters, with the last line allowed to run past.
            if (log.Length < 2000)
                log.AppendLine("t=" + time.ToString("0.00") + " hit " + c.collider.name
                    + " rel=" + c.relativeVelocity.magnitude.ToString("0.0")
                    + " impulse=" + c.impulse.magnitude.ToString("0")
                    + " n=" + LastNormal.ToString("0.00")
                    + " speed=" + body.linearVelocity.magnitude.ToString("0.0")
                    + " ang=" + body.angularVelocity.magnitude.ToString("0.0"));
        }

        public string Report()
        {
            return "maxSpeed=" + MaxSpeed.ToString("0.0") + " maxUp=" + MaxUp.ToString("0.0")
                + " maxAng=" + MaxAngular.ToString("0.0") + " hits=" + Hits + " maxImpulse=" + MaxImpulse.ToString("0")
                + "\n" + log;
        }
    }
}
