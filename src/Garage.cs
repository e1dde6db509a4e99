using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace IxraTia
{
    /// <summary>
    /// One player's garage in the lobby: a shell with a pad to park on, a painted stripe, a sign, and a door that swings
    /// open on its own tick rather than on a physics hinge.
    ///
    /// Each one is a prefab with its parts already in it -- the door, the stripe, the door panel, the sign -- so the code
    /// only decides which player it belongs to, how it is painted and what its sign says.
    /// </summary>
    public class Garage : MonoBehaviour
    {
        public const float Width = 14f, Depth = 16f, Height = 7f, Wall = 0.5f;
        public const float DoorWidth = 11f, DoorHeight = 5.5f;
        private const float DoorTime = 1.4f; // seconds for the door to open fully

        public int Index;
        public Transform Door;
        public TextMesh Label;
        public bool Open;
        public MeshRenderer Stripe;
        public MeshRenderer DoorPanel;

        private float amount;

        /// <summary>Where a driver stops: on the pad, inside the shell.</summary>
        public Vector3 PadPosition => transform.TransformPoint(new Vector3(0f, 0.02f, -1.5f));
        /// <summary>The way out, for a driver testing.</summary>
        public Quaternion Facing => transform.rotation;
        /// <summary>A point out in front of the door, where a test drive heads first.</summary>
        public Vector3 Outside => transform.TransformPoint(new Vector3(0f, 0f, 20f));
        /// <summary>
        /// True only once the door has finished closing, not while it is still moving shut.
        /// </summary>
        public bool FullyShut => amount <= 0f;

        /// <summary>Paint the stripe in the player's colour and the door panel in a lighter shade of it.</summary>
        public void Paint(Color color)
        {
            if (Stripe)
                Stripe.sharedMaterial = Surfaces.For(color);

            if (DoorPanel)
                DoorPanel.sharedMaterial = Surfaces.For(color * 0.85f + Color.white * 0.15f);
        }

        public void SetLabel(string text, Color color)
        {
            if (Label == null) return;
            Label.text = text;
            Label.color = color;
        }

        /// <summary>Set the door open or shut at once, without moving it over time.</summary>
        public void Snap(bool open)
        {
            // Open is set as well, so Update does not pull the door back toward the old target.
            Open = open;
            amount = open ? 1f : 0f;
            Apply();
        }

        private void Update()
        {
            float target = Open ? 1f : 0f;
            // MoveTowards lands exactly on the target, so this stops the per-frame work once
            // travel ends.
            if (Mathf.Approximately(amount, target)) return;
            // Scaled time: full travel takes 1.4 s, and the door halts while the time scale is 0.
            amount = Mathf.MoveTowards(amount, target, Time.deltaTime / DoorTime);
            Apply();
        }

        private void Apply()
        {
            // SmoothStep eases both ends, and fully open is a -90° turn about the door's local X
            // axis.
            if (Door != null) Door.localRotation = Quaternion.Euler(-90f * Mathf.SmoothStep(0f, 1f, amount), 0f, 0f);
        }
    }
}
