using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace IxraTia
{
    /// <summary>Everything that goes over the wire. Cars are small, so messages go unfragmented over UDP.</summary>
    public static class NetProtocol
    {
        /// <summary>Bumped whenever anything sent over the wire changes, so mismatched games can't mix.</summary>
        public const int Version = 12;
        /// <summary>
        /// Room ports on the matchmaking machine begin one above this.
        /// </summary>
        public const ushort DefaultPort = 7777;
        public const string DefaultAddress = "race.games.example";

        // Custom message names.
        public const string Welcome = "br.welcome";     // server -> client: phase
        public const string Room = "br.room";           // server -> clients while racing: checkpoints and finish line
        public const string Design = "br.design";       // client -> server: my gz-compressed VehicleDesign (gzip)
        public const string Cars = "br.cars";           // client -> server: my car every fixed step (unreliable, gzip)
        public const string ColorAsk = "br.colorask";   // client -> server: can I have my old body color back? (reliable)
        public const string Notice = "br.notice";       // server -> client: an announcement (gzip)
        public const string Testing = "br.testing";     // server -> client: a busy room races continuously (0/1)
        public const string MyDesign = "br.mydesign";   // server -> clients right away: the server's own gz car design (gzip)
        public const string MyCar = "br.mycar";         // server -> one client: the server's car for this lap (unreliable, gzip)
        public const string Settings = "br.settings";   // client -> server / server -> clients: this lap's rules (gzip)
        public const string PickColor = "br.color";     // server -> client: try to take this color back when you spawn (reliable)
        public const string ColorReply = "br.colorreply"; // client -> server: did you get it? (0 = taken, ask again later)
        public const string Admin = "br.admin";         // client -> server: kick or ban the bot (reliable, gzip: target, kind)
        public const string Vote = "br.vote";           // client -> server: our mid-race vote (gzip: who, kind, to) / server -> all: that vote was counted (short)
        public const byte Kick = 1, Ban = 2;            // what the admin asked for
        public const byte SwapNo = 0, SwapYes = 1, SwapBlockPlayer = 2, SwapBlockEveryone = 3;
        public const float ColorAskCooldown = 60;       // seconds between asks
        public const float ColorAskTimeout = 30;        // until the server picks a car for anyone who spawns meanwhile

        /// <summary>20 Hz: cars are physically simulated from their spawn mid-race, so they
        /// don't need posting every couple of ticks any more.</summary>
        public const float SendInterval = 0.05f;
        /// <summary>The racing server tells people its phase, checkpoints and finish line (the world isn't held still).</summary>
        public const float RoomInterval = 0.2f;
        /// <summary>
        /// Upper bound that Writer buffers may grow to, in bytes.
        /// </summary>
        public const int MaxMessage = 131072;  // 128 KB: a design is well under a kilobyte

        /// <summary>What a joining client sends inside NetworkManager's payload: game version, preferred body color
        /// (-1 = any), this computer's identity (the ban list) and the display name.</summary>
        public static byte[] ConnectPayload(string name, int color)
            => Encoding.UTF8.GetBytes(Version.ToString() + "|" + color + "|" + DeviceId + "|" + Clean(name));

        /// <summary>Reads a payload made by <see cref="ConnectPayload"/>; false if it isn't one.</summary>
        public static bool ReadPayload(byte[] data, out int version, out string name, out int color, out string device)
        {
            version = -1; name = "Player"; color = -1; device = "";
            // Anything over 512 bytes is rejected before decoding.
            if (data == null || data.Length > 512) return false;
            // At most 4 fields, so any extra '|' stays in the name, which Clean then strips. A
            // payload holding only a version still succeeds, with the default name and color.
            string[] f = Encoding.UTF8.GetString(data).Split(new[] { '|' }, 4);
            if (f.Length < 1 || !int.TryParse(f[0], out version)) return false;
            if (f.Length >= 4)
            {
                int.TryParse(f[1], out color);
                // Device ids are capped at 64 characters.
                device = f[2].Length > 64 ? f[2].Substring(0, 64) : f[2];
                name = Clean(f[3]);
            }
            return true;
        }

        /// <summary>Stable for this install; an administrator's ban sticks with the device, however often it reconnects.</summary>
        public static string DeviceId
        {
            get
            {
                string raw = SystemInfo.deviceUniqueIdentifier;
                // Where the platform gives no identifier, a random GUID is stored in PlayerPrefs,
                // so the id lasts as long as those prefs.
                if (string.IsNullOrEmpty(raw) || raw == SystemInfo.unsupportedIdentifier)
                {
                    raw = PlayerPrefs.GetString("IxraTia.DeviceId", "");
                    if (raw.Length == 0) { raw = Guid.NewGuid().ToString("N"); PlayerPrefs.SetString("IxraTia.DeviceId", raw); }
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ixratia:" + raw)), 0, 12).Replace("-", "");
            }
        }

        /// <summary>Whatever name a joining player typed, as it may be shown to others: printable characters only,
        /// no markup, 16 of them at most, never empty.</summary>
        public static string Clean(string name)
        {
            var sb = new StringBuilder();
            if (name != null)
                foreach (char ch in name)
                    if (!char.IsControl(ch) && ch != '|' && ch != '<' && ch != '>') sb.Append(ch);
            string s = sb.ToString().Trim();
            // Trimmed before cutting, so a padded name still keeps up to 16 visible characters.
            if (s.Length > 16) s = s.Substring(0, 16);
            return s.Length > 0 ? s : "Player";
        }

        // ---- car designs as gzip ----

        public static byte[] Pack(VehicleDesign design)
        {
            byte[] raw = Encoding.UTF8.GetBytes(design.ToJson());
            using (var ms = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so the compressed tail is
                // flushed into ms.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns null on data that isn't a gzipped design, so every caller has to check.
        /// </summary>
        public static VehicleDesign Unpack(byte[] data)
        {
            try
            {
                using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var sr = new StreamReader(gz, Encoding.UTF8))
                {
                    // Read up to MaxMessage characters, far more than a design's text, so data that
                    // inflates past that is refused instead of filling memory.
                    var text = new char[MaxMessage + 1];
                    int length = sr.ReadBlock(text, 0, text.Length);
                    if (length > MaxMessage) throw new InvalidDataException("it unpacks to over " + MaxMessage + " characters");
                    return VehicleDesign.FromJson(new string(text, 0, length));
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Couldn't read a car design: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Temp allocation: the writer must be disposed within the frame. It starts at size bytes
        /// and grows up to MaxMessage.
        /// </summary>
        public static FastBufferWriter Writer(int size = 256)
            => new FastBufferWriter(size, Allocator.Temp, MaxMessage);
    }

    /// <summary>One car's state, which the other players' computers play back.</summary>
    public struct CarState
    {
        public byte Slot;
        public byte DesignVersion;
        public double Time;                 // when this happened, for the playback delay and extrapolation
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public float Steer;                 // the input on the wheels, so spinning wheels and smoke are right

        public static CarState Of(VehicleBody car, int slot, int designVersion, double time) => new CarState
        {
            Slot = (byte)slot, DesignVersion = (byte)designVersion, Time = time,
            Position = car.Body.position, Rotation = car.Body.rotation, Velocity = car.Velocity,
            Steer = car.SteerInput,
        };

        /// <summary>
        /// Field order must match Read exactly. The total is 1+1+8+12+16+12+4 = 54 bytes per car.
        /// </summary>
        public void Write(ref FastBufferWriter w)
        {
            w.WriteValueSafe(Slot);
            w.WriteValueSafe(DesignVersion);
            w.WriteValueSafe(Time);
            w.WriteValueSafe(Position);
            w.WriteValueSafe(Rotation);
            w.WriteValueSafe(Velocity);
            w.WriteValueSafe(Steer);
        }

        public static CarState Read(ref FastBufferReader r)
        {
            var s = new CarState();
            r.ReadValueSafe(out s.Slot);
            r.ReadValueSafe(out s.DesignVersion);
            r.ReadValueSafe(out s.Time);
            r.ReadValueSafe(out s.Position);
            r.ReadValueSafe(out s.Rotation);
            r.ReadValueSafe(out s.Velocity);
            r.ReadValueSafe(out s.Steer);
            return s;
        }
    }
}
