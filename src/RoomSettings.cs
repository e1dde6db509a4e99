using System;
using UnityEngine;

namespace IxraTia
{
    // The options the host picks for a room before a race. Each device keeps its last choices.
    [Serializable]
    public class RoomSettings
    {
        public const int MinModuleCount = 2;
        public const int MaxModuleCount = 12;

        public int Bots = 7;
        public int DirtLevel = 1;
        public int PowerCores = 4;
        public int BuildMinutes = 5;
        public int Laps = 3;
        /// <summary>
        /// -1 has every bit set, so the default selects every module; CleanModules cuts it down to
        /// AllMask whenever it is loaded or saved.
        /// </summary>
        public int Modules = -1;
        public int ModuleCount = 4;

        const string Key = "IxraTia.RoomSettings";

        public static RoomSettings Load()
        {
            try
            {
                string json = PlayerPrefs.GetString(Key, "");
                if (!string.IsNullOrEmpty(json))
                    return Clamp(JsonUtility.FromJson<RoomSettings>(json));
            }
            catch (Exception e) { Debug.LogWarning("Couldn't read the room settings: " + e.Message); }
            // An empty key or a failed parse both give the defaults, which skip Clamp, so Modules
            // stays -1 here.
            return new RoomSettings();
        }

        public void Save()
        {
            // Clamp rewrites this object in place before it is written, so the caller's copy is
            // corrected too.
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(Clamp(this)));
            PlayerPrefs.Save();
        }

        static RoomSettings Clamp(RoomSettings s)
        {
            s.Bots = Mathf.Clamp(s.Bots, 0, 7);
            s.DirtLevel = Mathf.Clamp(s.DirtLevel, 0, CourseGenerator.DirtLevels.Length - 1);
            s.PowerCores = Mathf.Clamp(s.PowerCores, 1, 8);
            s.BuildMinutes = Mathf.Clamp(s.BuildMinutes, 1, 10);
            s.Laps = Mathf.Clamp(s.Laps, 1, 5);
            s.Modules = CleanModules(s.Modules);
            // Zero or negative counts go back to the default 4 rather than the minimum: 0 gives 4,
            // 20 gives 12.
            s.ModuleCount = Mathf.Clamp(s.ModuleCount <= 0 ? 4 : s.ModuleCount, MinModuleCount, MaxModuleCount);
            return s;
        }

        // Bits that don't name a real module are dropped, and an empty selection falls back to all of them.
        public static int CleanModules(int mask)
        {
            mask &= CourseModules.AllMask;
            return mask != 0 ? mask : CourseModules.AllMask;
        }

        public bool HasModule(int index) { return (Modules & (1 << index)) != 0; }

        // Keeps the selection clean: a module can only be turned off if at least one other one is still on.
        public void SetModule(int index, bool on)
        {
            int next = on ? Modules | (1 << index) : Modules & ~(1 << index);
            // Turning off the last real module leaves Modules as it was; bits outside AllMask are
            // stripped either way.
            if ((next & CourseModules.AllMask) != 0) Modules = next & CourseModules.AllMask;
        }

        /// <summary>
        /// Every field is an int, so the copy shares nothing with this one.
        /// </summary>
        public RoomSettings Copy() { return (RoomSettings)MemberwiseClone(); }
    }
}
