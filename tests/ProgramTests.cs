// Tests of the start (player/) as its users run it: the built IxraTia executable as a master server and
// as a room with a test client, each a process of its own on loopback; and the coaster resource as the
// theme park loads and rides it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class ProgramTests : EngineTest
    {
        /// <summary>The master lists no rooms, knows no code, makes a room on CREATE, and the room registers and is listed.</summary>
        [Fact]
        public void MasterServerAnswersAndMakesARoomThatRegisters()
        {
            int port = FreePort(ProtocolType.Udp);
            using var master = Player.Start("-batchmode -nographics -masterserver -port " + port);
            master.WaitFor("[master] listening", 60);

            Assert.Equal("LIST", Ask(port, "LIST"));
            Assert.StartsWith("ERR|No room with the code ZZZZ", Ask(port, "FIND|ZZZZ"));
            string answer = Ask(port, "CREATE|Tester|1|0|4|1|1|0|0|2");

            Assert.StartsWith("OK|", answer);
            string[] made = answer.Split('|');
            Assert.Contains("\n" + made[1] + "|", Ask(port, "LIST"));
            Assert.Equal("OK|" + made[1] + "|" + made[2], Ask(port, "FIND|" + made[1]));
        }

        /// <summary>A room with a test client that drives itself goes from the lobby to the race and on to the results.</summary>
        [Fact]
        public void RoomWithATestClientRacesToTheResults()
        {
            int port = FreePort(ProtocolType.Tcp);
            using var room = Player.Start("-batchmode -nographics -server -port " + port + " -bots 3 -laps 1 -sections 2 -build 1 -perf 5");
            room.WaitFor("[server] listening", 60);
            using var client = Player.Start("-batchmode -nographics -connect 127.0.0.1:" + port + " -name Tester -autodrive -park");

            room.WaitFor("[server] Tester joined", 60);
            room.WaitFor("; Race, ", 300);
            room.WaitFor("; Results, ", 600);
        }

        /// <summary>
        /// The coaster resource loads as a closed loop with its credit, and its ride carries the train
        /// along the track, round the far side and back to the station, lap after lap.
        /// </summary>
        [Fact]
        public void CoasterLayoutLoadsAndItsTrainRides()
        {
            TextAsset file = Assert.Single(CoasterLayout.Available());
            CoasterLayout layout = CoasterLayout.Load(file);
            Assert.True(layout.Loops);
            Assert.Equal("IxraTia", layout.Author);

            CoasterRide ride = CoasterRide.Attach(new GameObject("Coaster"), layout);
            Transform front = ride.transform.GetChild(0);
            Vector3 start = front.localPosition;
            float farSide = layout.Points.Max(p => Vector3.Distance(p, start)) * 0.5f;
            int laps = 0;
            bool away = false;
            EngineLoop.StepUntil(() =>
            {
                Assert.True(layout.Points.Min(p => Vector3.Distance(p, front.localPosition)) < 1f, "the train is on the track");
                float fromStation = Vector3.Distance(start, front.localPosition);
                if (fromStation > farSide) away = true;
                else if (away && fromStation < 0.01f)
                {
                    away = false;
                    laps++;
                }
                return laps == 2;
            }, 3000);

            Assert.Equal(2, laps);
        }

        /// <summary>A flat out-and-back circuit, turning tightly at its far end, keeps its track upright all the way round.</summary>
        [Fact]
        public void FlatCoasterStaysUpright()
        {
            const string save = "{\"name\":\"Hairpin\",\"track\":{\"closed\":true,\"anchors\":["
                + "{\"position\":{\"x\":0.2,\"y\":0,\"z\":2},\"rotation\":{\"x\":0,\"y\":1,\"z\":0,\"w\":0}}]}}";
            CoasterLayout layout = CoasterLayout.Load(new TextAsset(save) { name = "Hairpin" });
            Assert.True(layout.Ups.Min(up => up.y) > 0.99f, "the track rolls over");
        }

        /// <summary>Sends one question to the master on loopback and returns its answer.</summary>
        private static string Ask(int port, string question)
        {
            using var udp = new UdpClient(0, AddressFamily.InterNetwork);
            udp.Client.ReceiveTimeout = 45000;        // CREATE waits for the room to start
            byte[] data = Encoding.UTF8.GetBytes(MasterClient.Tag + "|" + question);
            udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
            IPEndPoint from = null;
            return Encoding.UTF8.GetString(udp.Receive(ref from));
        }

        private static int FreePort(ProtocolType protocol)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, protocol == ProtocolType.Udp ? SocketType.Dgram : SocketType.Stream, protocol);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        /// <summary>The built executable running with the given arguments and a data folder of its own; ended with everything it started.</summary>
        private sealed class Player : IDisposable
        {
            private readonly Process process;
            private readonly StringBuilder output = new StringBuilder();

            private Player(string arguments)
            {
                // The tests' output is tests/bin/<configuration>/<framework>; the program's is the same under player/.
                var tests = new DirectoryInfo(AppContext.BaseDirectory);
                string exe = Path.Combine(tests.Parent.Parent.Parent.Parent.FullName, "player", "bin", tests.Parent.Name, tests.Name,
                    OperatingSystem.IsWindows() ? "IxraTia.exe" : "IxraTia");
                var start = new ProcessStartInfo(exe, arguments) { RedirectStandardOutput = true, UseShellExecute = false };
                start.Environment["IXRATIA_DATA_PATH"] = Path.Combine(Path.GetTempPath(), "ixratia-tests", Guid.NewGuid().ToString("N"));
                process = new Process { StartInfo = start };
                process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
            }

            public static Player Start(string arguments) => new Player(arguments);

            /// <summary>Waits until the program has written the text; fails when it does not within the seconds.</summary>
            public void WaitFor(string text, int seconds)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    lock (output) if (output.ToString().Contains(text)) return;
                    if (process.HasExited) break;
                    System.Threading.Thread.Sleep(200);
                }
                lock (output) Assert.Fail("Never wrote \"" + text + "\"; it wrote:\n" + output);
            }

            public void Dispose()
            {
                if (!process.HasExited) process.Kill(true);
                process.WaitForExit();
                process.Dispose();
            }
        }
    }
}
