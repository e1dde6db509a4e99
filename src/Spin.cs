using UnityEngine;

namespace IxraTia
{
    /// <summary>Rotates its transform about a local axis at a steady rate.</summary>
    public class Spin : MonoBehaviour
    {
        public Vector3 Axis = Vector3.up;
        public float DegreesPerSecond = 10;

        /// <summary>
        /// Scaled by deltaTime, so the rate does not depend on frame rate.
        /// </summary>
        void Update() => transform.Rotate(Axis, DegreesPerSecond * Time.deltaTime, Space.Self);
    }

    /// <summary>Tilts its transform back and forth about its rest pose, around a local axis.
    /// Phase offsets the cycle, as a fraction of a period.</summary>
    public class Sway : MonoBehaviour
    {
        public Vector3 Axis = Vector3.right;
        public float Degrees = 4;
        public float Period = 5;
        public float Phase;

        Quaternion rest;

        /// <summary>
        /// Rotation set before Start becomes the rest pose; later changes are overwritten each
        /// frame.
        /// </summary>
        void Start() => rest = transform.localRotation;
        /// <summary>
        /// Phase 0.25 starts the cycle at the full +Degrees tilt.
        /// </summary>
        void Update() => transform.localRotation = rest * Quaternion.AngleAxis(
            Mathf.Sin((Time.time / Period + Phase) * Mathf.PI * 2) * Degrees, Axis);
    }

    /// <summary>Copies another transform's world rotation every frame, after animation.</summary>
    public class KeepUpright : MonoBehaviour
    {
        public Transform Reference;

        /// <summary>
        /// Unity's bool check also skips a Reference that has been destroyed.
        /// </summary>
        void LateUpdate() { if (Reference) transform.rotation = Reference.rotation; }
    }
}
