using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;

namespace IxraTia
{
    /// <summary>One player slot in the lobby: who sits there, their garage,
    /// design, car and race standing.</summary>
    public class PlayerSlot
    {
        public int Index;
        public string Name;
        public Color Color;
        public bool IsLocal;
        public Garage Garage;

        public VehicleDesign Design;
        public int DesignVersion;
        public bool Testing;
        public int GridIndex;
        public CarProxy Proxy;
        public VehicleBody Car;
        public CourseRun Run;
        public bool Ready;
        public LobbyBot Bot;

        public bool IsRemote;
        public ulong ClientId;
        public bool WantsTesting;

        public RaceResult Result;
        public bool IsBot;

        /// <summary>What the slot is doing, in words for its label.</summary>
        public string Status
        {
            get
            {
                // Ready overrides everything; otherwise having a car or being in test mode reads
                // as test driving.
                if (!Ready) return Car || Testing ? "test driving" : "building";
                return "ready";
            }
        }

        public int ColorIndex = -1;
    }

    /// <summary>
    /// A driver's standing in a race.
    /// </summary>
    public struct RaceResult
    {
        public bool Racing;
        public int Place;
        public int Lap, Laps;
        public bool Finished;
        public float Time, BestLap;

        /// <summary>
        /// No run gives the default result: not racing, every field zero.
        /// </summary>
        public static RaceResult From(CourseRun run, int place) => run == null
            ? default
            : new RaceResult { Racing = true, Place = place, Lap = run.Lap, Laps = run.Laps, Finished = run.Finished, Time = run.Time, BestLap = run.BestLap };
    }

    /// <summary>
    /// Drives a remote car on a client from buffered server states: it renders
    /// a fixed delay behind the newest state, interpolating between states,
    /// and extrapolates a short way along the velocity once the buffer runs out.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class CarProxy : MonoBehaviour
    {
        /// <summary>
        /// Render time trails the newest estimated server time by 120 ms, leaving a few states to
        /// interpolate between.
        /// </summary>
        public const float Delay = 0.120f;
        private const float MaxExtrapolate = 0.3f;
        /// <summary>
        /// Metres, compared as a squared distance.
        /// </summary>
        private const float Teleport = 12f;

        private VehicleBody car;
        private double clockOffset;
        private bool haveOffset;
        private readonly List<CarState> buffer = new List<CarState>();

        public float Speed => car ? car.ProxyVelocity.magnitude : 0f;

        // Counters for diagnostics.
        public int Received { get; private set; }
        public int Dropped { get; private set; }
        public int BufferCount => buffer.Count;
        public double ClockOffset => clockOffset;

        private void Awake()
        {
            car = GetComponent<VehicleBody>();
        }

        public void Push(CarState state)
        {
            Received++;

            double now = Now;

            // A state far older than the newest means the stream restarted.
            if (buffer.Count > 0)
            {
                double newest = buffer[buffer.Count - 1].Time;
                // A state 0.5 s older than the newest clears the buffer and resets the offset, so
                // it becomes the first state and the car snaps to it.
                if (state.Time < newest - 0.5)
                {
                    buffer.Clear();
                    haveOffset = false;
                }
                else if (state.Time <= newest)
                {
                    // A duplicate, or a packet that arrived after a newer one.
                    Dropped++;
                    return;
                }
            }

            // The offset follows the smallest lateness seen, drifting slowly
            // towards later arrivals.
            double arrival = now - state.Time;
            // Lateness is current server time minus the state's stamp. A smaller lateness is taken
            // at once; a larger one moves the offset 2% of the way, e.g. offset 0.05 and arrival
            // 0.15 give 0.052.
            if (!haveOffset || arrival < clockOffset)
            {
                clockOffset = arrival;
                haveOffset = true;
            }
            else
            {
                clockOffset += (arrival - clockOffset) * 0.02;
            }

            bool first = buffer.Count == 0;
            buffer.Add(state);
            // At most 30 states are kept; the oldest goes first.
            if (buffer.Count > 30) buffer.RemoveAt(0);

            LastReceived = now;

            // The first state after an empty buffer places the car outright, so it doesn't slide
            // in from its spawn point.
            if (first) Snap(state);
        }

        // Server time while networking is running, local time otherwise.
        private static double Now => NetworkManager.Singleton
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.timeAsDouble;

        /// <summary>
        /// -1 until a state arrives.
        /// </summary>
        public double LastReceived { get; private set; } = -1;

        private void Snap(CarState s)
        {
            car.Body.position = s.Position;
            car.Body.rotation = s.Rotation;
            transform.SetPositionAndRotation(s.Position, s.Rotation);
        }

        private void FixedUpdate()
        {
            if (buffer.Count == 0) return;

            // Render time on the sender's clock: now, minus the learned lateness, minus Delay.
            double render = Now - clockOffset - Delay;

            // Drops states until buffer[0] is the last one at or before render, always keeping
            // one.
            while (buffer.Count >= 2 && buffer[1].Time <= render)
                buffer.RemoveAt(0);

            CarState a = buffer[0];
            Vector3 position;
            Quaternion rotation;
            Vector3 velocity;
            float steer;

            // Render earlier than the oldest state, e.g. right after a snap, falls to the branch
            // below, where the elapsed time clamps to 0 and the car holds at that state.
            if (buffer.Count >= 2 && render >= a.Time)
            {
                CarState b = buffer[1];
                // Push keeps stamps strictly increasing; the floor only stops a tiny gap from
                // blowing t up. After the loop above, t lies in [0, 1).
                float t = (float)((render - a.Time) / Math.Max(1e-4, b.Time - a.Time));

                // Two states this far apart are a teleport: jump to the later
                // one rather than sliding between them.
                if ((b.Position - a.Position).sqrMagnitude > Teleport * Teleport)
                {
                    a = b;
                    t = 0f;
                }

                position = Vector3.LerpUnclamped(a.Position, b.Position, t);
                rotation = Quaternion.SlerpUnclamped(a.Rotation, b.Rotation, t);
                velocity = Vector3.Lerp(a.Velocity, b.Velocity, t);
                steer = Mathf.Lerp(a.Steer, b.Steer, t);
            }
            else
            {
                // Past the newest state: extrapolate a short way along its velocity.
                float past = Mathf.Clamp((float)(render - a.Time), 0f, MaxExtrapolate);
                position = a.Position + a.Velocity * past;
                rotation = a.Rotation;
                velocity = a.Velocity;
                steer = a.Steer;
            }

            // Far from where it should be: place the body directly instead of
            // sweeping it through everything in between.
            if ((car.Body.position - position).sqrMagnitude > Teleport * Teleport)
            {
                car.Body.position = position;
                car.Body.rotation = rotation;
            }
            else
            {
                car.Body.MovePosition(position);
                car.Body.MoveRotation(rotation);
            }
            car.ProxyVelocity = velocity;
            car.SteerInput = steer;
        }
    }

    /// <summary>
    /// Asks room servers on the network about their rooms, one UDP datagram
    /// per request.
    /// </summary>
    public static class MasterClient
    {
        /// <summary>
        /// Prefix sent with every request.
        /// </summary>
        public static string Tag => "BR" + NetProtocol.Version;

        /// <summary>Splits "host:port", falling back to the default port for a
        /// bare host.</summary>
        public static void Split(string input, out string host, out int port)
        {
            // Null input becomes an empty host, with port 7777.
            host = (input ?? "").Trim();
            port = NetProtocol.DefaultPort;
            // Only a number after the last colon counts as a port.
            int colon = host.LastIndexOf(':');
            // "box:9000" gives host "box" and port 9000; "box" or "box:abc" keeps the whole text
            // as host. A colon in first position is never taken as a separator.
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out var p))
            { port = p; host = host.Substring(0, colon); }
        }

        /// <summary>
        /// Sends a request and returns the first reply, trying up to the given
        /// number of attempts. Runs off the main thread; failures come back as
        /// "ERR|..." strings.
        /// </summary>
        public static Task<string> Ask(string host, int port, string request, int timeoutMs, int attempts)
        {
            return Task.Run(() =>
            {
                try
                {
                    // IPv4 only.
                    System.Net.IPAddress addr = null;
                    // Takes the first IPv4 address; a name that resolves only to IPv6 gives
                    // "Couldn't find".
                    foreach (var a in System.Net.Dns.GetHostAddresses(host))
                        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        { addr = a; break; }
                    if (addr == null) return $"ERR|Couldn't find {host}.";

                    using var udp = new System.Net.Sockets.UdpClient();
                    // Applies to each Receive, so the worst case is about attempts × timeoutMs.
                    udp.Client.ReceiveTimeout = timeoutMs;
                    // Connecting a UDP client fixes the peer, so only datagrams from that address
                    // and port are received.
                    udp.Connect(addr, port);
                    var data = System.Text.Encoding.UTF8.GetBytes($"{Tag}|{request}");
                    // With attempts at zero or below nothing is sent and the no-answer error comes
                    // back.
                    for (int i = 0; i < attempts; i++)
                    {
                        try
                        {
                            udp.Send(data, data.Length);
                            var any = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                            // The first reply is returned as is, without checking its prefix.
                            return System.Text.Encoding.UTF8.GetString(udp.Receive(ref any));
                        }
                        catch (System.Net.Sockets.SocketException)
                        {
                            // This one timed out: send it again.
                        }
                    }
                    return $"ERR|No answer from {host}:{port}. Is the server running?";
                }
                catch (Exception e)
                {
                    // A name that fails to resolve throws a SocketException from Dns and is
                    // reported here as "Couldn't reach".
                    return $"ERR|{(e is System.Net.Sockets.SocketException ? $"Couldn't reach {host}." : e.Message)}";
                }
            });
        }
    }

    /// <summary>
    /// One row of a server's room list reply.
    /// </summary>
    public class RoomListing
    {
        public string Code, Host;
        public int Humans, Bots;
        public int Phase, Dirt, Cores, Build, Laps;

        public static RoomListing Parse(string line)
        {
            var f = line.Split('|');
            // Fewer than nine fields gives null; extra fields are ignored.
            if (f.Length < 9) return null;
            var listing = new RoomListing { Code = f[0], Host = f[1] };
            // A field that isn't a number becomes 0.
            int.TryParse(f[2], out listing.Humans);
            int.TryParse(f[3], out listing.Bots);
            int.TryParse(f[4], out listing.Phase);
            int.TryParse(f[5], out listing.Dirt);
            int.TryParse(f[6], out listing.Cores);
            int.TryParse(f[7], out listing.Build);
            int.TryParse(f[8], out listing.Laps);
            return listing;
        }

        /// <summary>
        /// Any phase other than 2 or 3, including an unparsed 0, reads as building.
        /// </summary>
        public string PhaseName => Phase == 2 ? "racing" : Phase == 3 ? "results" : "building";
    }
}
