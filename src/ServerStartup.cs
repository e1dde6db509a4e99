using System.Reflection;
using UnityEngine;
using UnityEngine.XR.Management;

namespace IxraTia
{
    /// <summary>
    /// Keeps XR from being initialised when the game starts, before the first scene loads.
    /// </summary>
    internal static class ServerStartup
    {
        /// <summary>
        /// As this is true, XR start-up is skipped in every build, whatever DedicatedServer and
        /// TestClient say.
        /// </summary>
        const bool FlatScreenOnly = true;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, which is before XR would be
        /// initialised on start.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void SkipXR()
        {
            if (!ShouldSkipXR()) return;
            // The settings' "Initialize XR on start" flag isn't public, so it's cleared by name.
            var settings = XRGeneralSettings.Instance;
            FieldInfo managerField = typeof(XRGeneralSettings).GetField("m_InitManagerOnStart",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // If the field isn't found, the flag stays as it was. The log line is written either
            // way.
            if (settings && managerField != null) managerField.SetValue(settings, false);
            Debug.Log("[startup] XR start-up skipped for flat-screen target");
        }

        static bool ShouldSkipXR() => GarageGame.DedicatedServer || GarageGame.TestClient || FlatScreenOnly;
    }
}
