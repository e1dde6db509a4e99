// Part of a stand-in for Unity's engine (its XR packages), written for IxraTia from what its code calls.
// It is not Unity. No XR device is ever active here.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    /// <summary>XR state: no device is ever active.</summary>
    public static class XRSettings
    {
        public static bool isDeviceActive => false;
    }

    /// <summary>Kinds of XR device.</summary>
    [System.Flags]
    public enum InputDeviceCharacteristics : uint { HeadMounted = 1 }

    /// <summary>A named feature of an XR device.</summary>
    public readonly struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) => this.name = name;

        public string name { get; }
    }

    /// <summary>The features the game asks XR devices for.</summary>
    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> isTracked = new InputFeatureUsage<bool>("IsTracked");
    }

    /// <summary>An XR device (none exist here).</summary>
    public struct InputDevice
    {
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            return false;
        }
    }

    /// <summary>Finds XR devices: never any.</summary>
    public static class InputDevices
    {
        public static void GetDevicesWithCharacteristics(InputDeviceCharacteristics characteristics, List<InputDevice> inputDevices) => inputDevices.Clear();
    }
}

namespace UnityEngine.XR.Management
{
    /// <summary>Starts and stops XR loaders; none here.</summary>
    public sealed class XRManagerSettings
    {
        public void StopSubsystems() { }
    }

    /// <summary>The XR settings: none are configured here.</summary>
    public sealed class XRGeneralSettings : UnityEngine.Object
    {
        public static XRGeneralSettings Instance => null;

        public XRManagerSettings Manager { get; } = new XRManagerSettings();
    }
}

namespace Unity.XR.CoreUtils
{
    /// <summary>An XR rig's origin: its camera and offset.</summary>
    public sealed class XROrigin : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Camera Camera;

        /// <summary>Turns the rig so the camera faces forward with the given up.</summary>
        public bool MatchOriginUpCameraForward(UnityEngine.Vector3 destinationUp, UnityEngine.Vector3 destinationForward)
        {
            transform.rotation = UnityEngine.Quaternion.LookRotation(destinationForward, destinationUp);
            return true;
        }

        /// <summary>Moves the rig so the camera stands at the point.</summary>
        public bool MoveCameraToWorldLocation(UnityEngine.Vector3 desiredWorldLocation)
        {
            UnityEngine.Vector3 camera = Camera ? Camera.transform.position : transform.position;
            transform.position += desiredWorldLocation - camera;
            return true;
        }
    }
}
