/*
 * Runs a UDP matchmaking service that starts each race room as a separate batch-mode copy of this
 * same executable and tracks it until it goes away. A background thread receives text packets of
 * pipe-separated fields and dispatches them. Room creation runs on a thread-pool worker, and the
 * Unity main thread's Update sweeps out dead or silent rooms every two seconds. The room table and
 * the per-address creation times are shared by all three and are only touched under one lock,
 * while replies go through a second lock. Begin must run first, since it opens the socket and
 * records the executable path that Create launches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxraTia
{
    /// <summary>
    /// One public UDP endpoint for matchmaking. A short packet asks for the list of open rooms, looks a room up by its
    /// code, or creates a race room with the requested rules on a free game port. Each room process reports its state
    /// back here, so the list can show bots, grid and laps. A room whose process exits or that stops reporting is removed.
    /// </summary>
    public class MasterServer : MonoBehaviour
    {
        /// <summary>Game ports handed out to rooms; at most <see cref="MaxRooms"/> run at once.</summary>
        public const int FirstRoomPort = 7778;
        /// <summary>
        /// Create's scan takes the lowest port in this inclusive range that no room in the table
        /// holds.
        /// </summary>
        public const int LastRoomPort = 7797;
        public const int MaxRooms = 12;
        /// <summary>
        /// Room codes are four characters drawn from these 24 letters, which gives 24^4 = 331,776
        /// possible codes.
        /// </summary>
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        /// <summary>
        /// Seconds a registered room may go without a REG report before Update kills and drops it;
        /// unregistered rooms are bounded by Create's own wait instead.
        /// </summary>
        const double ExpireAfter = 120;

        /// <summary>
        /// Guards rooms, lastCreate and every Room's fields, which the listener thread, Create's
        /// workers and Update all touch.
        /// </summary>
        readonly object gate = new object();
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        /// <summary>
        /// Holds the last CREATE time for each sender address; entries are only ever added or
        /// overwritten.
        /// </summary>
        readonly Dictionary<string, DateTime> lastCreate = new Dictionary<string, DateTime>();
        UdpClient udp;
        Thread thread;
        /// <summary>
        /// Serializes sends, because replies come both from the listener thread and from Create's
        /// thread-pool workers. Find sends while holding gate, so the locks are taken gate first
        /// and then this one.
        /// </summary>
        readonly object sendGate = new object();
        /// <summary>
        /// OnDestroy clears this to stop Listen's loop; it is volatile because the listener thread
        /// reads it.
        /// </summary>
        volatile bool running;
        string exe;
        bool onLinux;
        int port;
        float cleanTimer;

        /// <summary>
        /// One entry in the room table. Create fills Code, Port, Started and Proc, and every other
        /// field comes from the room's own REG packets, keeping its default until the first one
        /// arrives.
        /// </summary>
        class Room
        {
            public string Code;
            public int Port;
            public string Host = "-";
            public int Humans, Bots;
            public int Phase = 1, Dirt, Cores, Build, Laps;
            public bool Private;
            public bool Registered;
            public DateTime Seen;
            public DateTime Started;
            public Process Proc;
        }

        /// <summary>
        /// Call this once. It binds the listening socket, which throws if the port is taken, and
        /// starts the receive thread only after exe and onLinux are set, because Create reads them
        /// from another thread.
        /// </summary>
        public void Begin(int listenPort)
        {
            port = listenPort;
            exe = Process.GetCurrentProcess().MainModule.FileName;
            onLinux = Application.platform == RuntimePlatform.LinuxPlayer;
            udp = new UdpClient(port);
            running = true;
            thread = new Thread(Listen) { IsBackground = true, Name = "Master server" };
            thread.Start();
            Debug.Log("[master] listening on UDP port " + port + " (protocol " + NetProtocol.Version
                + "), rooms on ports " + FirstRoomPort + "-" + LastRoomPort + ", at most " + MaxRooms);
        }

        /// <summary>
        /// Runs on the main thread but sweeps only every two seconds of unscaled time. A room goes
        /// when its process has exited or, once registered, when its last report is older than
        /// ExpireAfter. Codes are collected first because the dictionary can't be changed while it
        /// is being enumerated.
        /// </summary>
        void Update()
        {
            cleanTimer -= Time.unscaledDeltaTime;
            if (cleanTimer > 0) return;
            cleanTimer = 2;
            lock (gate)
            {
                var gone = new List<string>();
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, Room> p in rooms)
                {
                    Room r = p.Value;
                    bool crashed = r.Proc != null && r.Proc.HasExited;
                    bool silent = r.Registered && (now - r.Seen).TotalSeconds > ExpireAfter;
                    if (crashed || silent) gone.Add(p.Key);
                }
                foreach (string code in gone)
                {
                    Room r = rooms[code];
                    if (r.Proc != null && r.Proc.HasExited)
                        Debug.Log("[master] room " + code + " process exited (code " + r.Proc.ExitCode + ")");
                    else Debug.Log("[master] room " + code + " stopped reporting for " + (now - r.Seen).TotalSeconds.ToString("0") + " s; terminating it");
                    // Kill failures, such as a process that ended between the check and the call,
                    // are ignored so that the entry is still removed.
                    try { if (r.Proc != null && !r.Proc.HasExited) r.Proc.Kill(); } catch { }
                    // A room that never registered is still in Create's wait, which reads its
                    // process and releases it there.
                    if (r.Registered) r.Proc?.Dispose();
                    rooms.Remove(code);
                }
            }
        }

        /// <summary>
        /// Stops the listener by clearing running and closing the socket, which makes the blocked
        /// Receive throw. It then kills every room process still running.
        /// </summary>
        void OnDestroy()
        {
            running = false;
            try { udp?.Close(); } catch { }
            lock (gate)
                foreach (Room r in rooms.Values)
                    try { if (r.Proc != null && !r.Proc.HasExited) r.Proc.Kill(); } catch { }
        }

        void Listen()
        {
            // Receive overwrites this endpoint with each sender, so a copy is taken for each
            // packet before Handle uses it.
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                byte[] data;
                // A SocketException skips only that packet. Any other exception, such as the one
                // thrown after OnDestroy closes the socket, ends the thread.
                try { data = udp.Receive(ref any); }
                catch (SocketException) { continue; }
                catch (Exception) { break; }
                var from = new IPEndPoint(any.Address, any.Port);
                // An error from one packet is logged and doesn't stop the loop.
                try { Handle(Encoding.UTF8.GetString(data), from); }
                catch (Exception e) { Debug.LogWarning("[master] " + e.Message); }
            }
        }

        void Reply(IPEndPoint to, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (sendGate) try { udp.Send(bytes, bytes.Length, to); } catch { }
        }

        /// <summary>
        /// Packets over 300 characters are dropped without a reply, as are packets with fewer than
        /// two fields or a first field that doesn't start with BR. Any other first field that isn't
        /// exactly MasterClient.Tag gets an ERR saying which side is older, chosen by an ordinal
        /// comparison of the two tags. Unknown commands get no reply.
        /// </summary>
        void Handle(string text, IPEndPoint from)
        {
            if (text.Length > 300) return;
            string[] p = text.Split('|');
            if (p.Length < 2 || !p[0].StartsWith("BR")) return;
            if (p[0] != MasterClient.Tag)
            {
                Reply(from, "ERR|" + (string.CompareOrdinal(p[0], MasterClient.Tag) < 0
                    ? "Your game is out of date: update it to play online." : "This server is out of date."));
                return;
            }
            switch (p[1])
            {
                case "REG":
                    // Only processes on this machine may report room state.
                    if (IPAddress.IsLoopback(from.Address)) Register(p);
                    break;
                case "LIST":
                    Reply(from, List());
                    break;
                case "FIND":
                    Find(p, from);
                    break;
                case "CREATE":
                    // Starting an engine isn't an instant job: don't hold the listener thread up for it.
                    ThreadPool.QueueUserWorkItem(_ => Create(p, from));
                    break;
            }
        }

        /// <summary>
        /// Expects REG|code|host|humans|bots|phase|dirt|cores|build|laps|private. Reports for codes
        /// not in the table are ignored, so a room that Update removed can't come back. A number
        /// that doesn't parse becomes 0 through TryParse, and private is true only for exactly 1.
        /// Setting Registered and Seen ends Create's wait and restarts the expiry clock.
        /// </summary>
        void Register(string[] p)
        {
            if (p.Length < 12) return;
            lock (gate)
            {
                if (!rooms.TryGetValue(p[2], out Room r)) return;
                r.Host = p[3];
                int.TryParse(p[4], out r.Humans);
                int.TryParse(p[5], out r.Bots);
                int.TryParse(p[6], out r.Phase);
                int.TryParse(p[7], out r.Dirt);
                int.TryParse(p[8], out r.Cores);
                int.TryParse(p[9], out r.Build);
                int.TryParse(p[10], out r.Laps);
                r.Private = p[11] == "1";
                r.Registered = true;
                r.Seen = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The reply is LIST followed by one newline-led line per registered public room: code,
        /// host, humans, bots, phase, dirt, cores, build and laps. With no such room it is just
        /// LIST.
        /// </summary>
        string List()
        {
            var sb = new StringBuilder("LIST");
            lock (gate)
                foreach (Room r in rooms.Values)
                    if (r.Registered && !r.Private)
                        sb.Append('\n').Append(r.Code).Append('|').Append(r.Host).Append('|').Append(r.Humans)
                          .Append('|').Append(r.Bots).Append('|').Append(r.Phase).Append('|').Append(r.Dirt)
                          .Append('|').Append(r.Cores).Append('|').Append(r.Build).Append('|').Append(r.Laps);
            return sb.ToString();
        }

        /// <summary>
        /// The code is trimmed and uppercased, so "abcd " finds ABCD, and a missing code becomes
        /// empty and gets the not-found reply. Private rooms can be found here because only List
        /// skips them. Rooms still starting count as absent, and a room with 8 or more humans is
        /// refused.
        /// </summary>
        void Find(string[] p, IPEndPoint from)
        {
            string code = p.Length > 2 ? p[2].Trim().ToUpperInvariant() : "";
            lock (gate)
            {
                if (rooms.TryGetValue(code, out Room r) && r.Registered)
                {
                    if (r.Humans >= 8) Reply(from, "ERR|That room is full.");
                    else Reply(from, "OK|" + r.Code + "|" + r.Port);
                    return;
                }
            }
            Reply(from, "ERR|No room with the code " + code + ".");
        }

        /// <summary>
        /// Runs on a thread-pool worker. Under the lock it applies the per-address rate limit,
        /// checks capacity, and reserves the lowest free port and a fresh code by inserting the
        /// room at once, so concurrent calls can't take the same ones. Outside the lock it launches
        /// the process and polls for its REG, and every failure path removes the entry and replies
        /// ERR.
        /// </summary>
        void Create(string[] p, IPEndPoint from)
        {
            // Parses the field at index and clamps it to [min, max], or returns fallback if the
            // field is absent or not a number. For example, bots "12" gives 7 and "x" gives 3.
            int Number(int index, int min, int max, int fallback)
                => p.Length > index && int.TryParse(p[index], out int v) ? Mathf.Clamp(v, min, max) : fallback;

            Room room;
            // Rate-limit per IP so the listing can't be used to start unlimited server processes.
            lock (gate)
            {
                DateTime now = DateTime.UtcNow;
                string who = from.Address.ToString();
                if (lastCreate.TryGetValue(who, out var prev) && (now - prev).TotalSeconds < 4)
                { Reply(from, "ERR|Wait a few seconds before making another room."); return; }
                // The time is stored before the capacity checks, so a request refused as full
                // still starts the four-second wait.
                lastCreate[who] = now;

                if (rooms.Count >= MaxRooms) { Reply(from, "ERR|The server is full: try again in a few minutes."); return; }

                int freePort = -1;
                for (int candidate = FirstRoomPort; candidate <= LastRoomPort && freePort < 0; candidate++)
                {
                    bool used = false;
                    foreach (Room r in rooms.Values)
                        if (r.Port == candidate) { used = true; break; }
                    if (!used) freePort = candidate;
                }
                if (freePort < 0) { Reply(from, "ERR|The server is full: try again in a few minutes."); return; }

                string code;
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                {
                    var b = new byte[1];
                    // This is 240, the largest multiple of 24 not above 256. Bytes at or above it
                    // are redrawn so that each letter is equally likely, whereas plain modulo
                    // would favour the first 16 letters.
                    int limit = 256 - 256 % CodeLetters.Length;
                    // The whole code is redrawn while it collides with a room already in the
                    // table.
                    do
                    {
                        char[] c = new char[4];
                        for (int i = 0; i < 4; i++)
                        {
                            do rng.GetBytes(b); while (b[0] >= limit);
                            c[i] = CodeLetters[b[0] % CodeLetters.Length];
                        }
                        code = new string(c);
                    } while (rooms.ContainsKey(code));
                }

                room = new Room { Code = code, Port = freePort, Started = DateTime.UtcNow };
                rooms[code] = room;
            }

            // When a field is missing, the defaults are 3 bots, dirt 1, 4 cores, build 5 and 3
            // laps.
            int bots = Number(3, 0, 7, 3), dirt = Number(4, 0, 3, 1), cores = Number(5, 1, 8, 4),
                build = Number(6, 1, 10, 5), laps = Number(7, 1, 5, 3);
            bool isPrivate = p.Length > 8 && p[8] == "1";
            // This field isn't clamped here; CleanModules gets the parsed value, or -1 when it is
            // missing.
            int modules = RoomSettings.CleanModules(Number(9, int.MinValue, int.MaxValue, -1));

            // Passes the room its port and code, and passes this server's listening port as
            // -master.
            string args = "-batchmode -nographics -server -port " + room.Port + " -code " + room.Code + " -master " + port
                        + " -bots " + bots + " -dirt " + dirt + " -cores " + cores + " -build " + build + " -laps " + laps
                        + (isPrivate ? " -private" : "") + " -modules " + modules + " -sections " + Number(10, RoomSettings.MinModuleCount, RoomSettings.MaxModuleCount, 4);
            // On Linux the log goes to standard output; on other platforms each room logs to a
            // temp file named after its code.
            args += onLinux ? " -logFile -"
                            : " -logFile \"" + Path.Combine(Path.GetTempPath(), "ixratia-room-" + room.Code + ".log") + "\"";

            try
            {
                // Runs the same executable with the room flags, without a shell or window, from
                // the executable's folder.
                room.Proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exe, Arguments = args, UseShellExecute = false,
                    CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)
                });
            }
            catch (Exception e)
            {
                Debug.LogError("[master] couldn't start a room: " + e.Message);
                // Removing the entry releases the reserved code and port.
                lock (gate) rooms.Remove(room.Code);
                Reply(from, "ERR|The server couldn't start a room.");
                return;
            }
            Debug.Log("[master] room " + room.Code + " starting on port " + room.Port + " for " + from.Address);

            // Wait for the room to announce itself, give up if the process dies first.
            for (int i = 0; i < 300; i++)
            {
                // Polls every 100 ms for up to 300 rounds, about 30 seconds, and leaves early once
                // REG has marked the room or the process has exited.
                lock (gate) if (room.Registered) break;
                if (room.Proc.HasExited) break;
                Thread.Sleep(100);
            }
            bool ready;
            lock (gate) ready = room.Registered;
            if (!ready)
            {
                try { if (!room.Proc.HasExited) room.Proc.Kill(); } catch { }
                // Create owns the process of a room that never registered, so it disposes it here
                // even if Update already dropped the entry. Removing a code that is already gone
                // does nothing.
                room.Proc.Dispose();
                lock (gate) rooms.Remove(room.Code);
                Reply(from, "ERR|The room didn't start in time. Try again.");
                return;
            }
            // This is the same OK|code|port form that Find sends, so a client joins a new room the
            // same way.
            Reply(from, "OK|" + room.Code + "|" + room.Port);
        }
    }
}
