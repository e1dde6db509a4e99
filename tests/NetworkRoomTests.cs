// Tests of the online room over real sockets on loopback: a server GarageGame in this test's engine and
// each player's GarageGame in an engine of its own (a "computer": its own load of the engine stand-in,
// Netcode and the game, so its frame loop, saved settings and NetworkManager.Singleton are its own, as
// in a process of its own). All are stepped frame by frame together.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Xunit;

namespace IxraTia.Tests
{
    public class NetworkRoomTests : EngineTest
    {
        private readonly ushort port = FreePort();
        private readonly GarageGame server;
        private readonly System.Collections.Generic.List<Computer> computers = new System.Collections.Generic.List<Computer>();

        public NetworkRoomTests()
        {
            server = Seat.MakeGame();
            EngineLoop.Step(0.02f);
            server.StartServerRoom(port);
        }

        /// <summary>A joining player gets a garage of its own and the room as the server has it, bots included.</summary>
        [Fact]
        public void ClientJoinsAndGetsItsGarageAndTheRoom()
        {
            Computer alice = Join("Alice");

            Run(() => (int)alice.Call("Garage") >= 0, "Alice is welcomed into a garage");
            Run(() => (string)alice.Call("Names") == Seat.NamesOf(server), "Alice sees the room as the server has it");

            Assert.Equal(server.Slots.Single(s => s.IsRemote).Index, (int)alice.Call("Garage"));
            Assert.Contains(":Alice", Seat.NamesOf(server));
            Assert.Contains(server.Slots, s => s.Bot != null);
        }

        /// <summary>A game of an older version is turned away, and told why.</summary>
        [Fact]
        public void OlderClientIsRefusedAsOutOfDate()
        {
            // Beside the server in this engine, since being refused needs none of the server's sends
            // through NetworkManager.Singleton.
            var go = new GameObject("Older game");
            UnityTransport transport = go.AddComponent<UnityTransport>();
            transport.SetConnectionData("127.0.0.1", port);
            NetworkManager older = go.AddComponent<NetworkManager>();
            string payload = System.Text.Encoding.UTF8.GetString(NetProtocol.ConnectPayload("Old", -1));
            older.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport, ConnectionData = System.Text.Encoding.UTF8.GetBytes("11" + payload.Substring(payload.IndexOf('|')))
            };
            Assert.True(older.StartClient());

            Run(() => !older.IsListening, "the older game is sent away");

            Assert.Equal("Your game is out of date: update it to join this room.", older.DisconnectReason);
        }

        /// <summary>The host's kick removes a player with the host's reason; a ban also keeps that computer out.</summary>
        [Fact]
        public void HostKicksAndBansAPlayer()
        {
            Computer host = Join("Host");
            Run(() => (bool)host.Call("IsHost"), "the first player is host");
            Computer bob = Join("Bob");
            Run(() => ((string)host.Call("Names")).Contains(":Bob"), "the host sees Bob");

            Run(() => Says(bob, "The host removed you from the room.") || Click(host, "Kick"), "Bob is kicked");
            bob.Call("Join", (int)port, "Bob");
            Run(() => (int)bob.Call("Garage") >= 0, "a kicked player may come back");
            Run(() => Says(bob, "The host banned you from this room.") || Click(host, "Ban"), "Bob is banned");
            bob.Call("Join", (int)port, "Bob");
            Run(() => Says(bob, "You've been banned from this room."), "a banned player is refused");
            Assert.DoesNotContain(":Bob", Seat.NamesOf(server));
        }

        /// <summary>A player's car, driven out of its garage, reaches the server and comes to the others as a proxy.</summary>
        [Fact]
        public void ClientCarComesBackToOthersAsAProxy()
        {
            Computer alice = Join("Alice");
            Computer bob = Join("Bob");
            Run(() => (int)alice.Call("Garage") >= 0 && ((string)bob.Call("Names")).Contains(":Alice"), "both are in the room");

            alice.Call("DriveOut");
            int garage = (int)alice.Call("Garage");
            Run(() => (bool)bob.Call("ProxyAt", garage), "Bob sees Alice's car");

            Assert.NotNull(server.Slots.Single(s => s.Index == garage).Proxy);
        }

        public override void Dispose()
        {
            foreach (Computer computer in computers) computer.Call("Quit");
            base.Dispose();
        }

        private Computer Join(string name)
        {
            var computer = new Computer();
            computers.Add(computer);
            computer.Call("Join", (int)port, name);
            return computer;
        }

        /// <summary>Runs frames of this engine and the computers' until the condition holds; fails the test when it never does.</summary>
        private void Run(Func<bool> condition, string what)
        {
            for (int frame = 0; frame < 1500 && !condition(); frame++)
            {
                EngineLoop.Step(0.02f);
                foreach (Computer computer in computers) computer.Call("Step");
            }
            Assert.True(condition(), "Never happened: " + what);
        }

        /// <summary>Clicks the button in the computer's next frame; false, so a condition goes on waiting.</summary>
        private static bool Click(Computer computer, string button)
        {
            computer.Call("Click", button);
            return false;
        }

        private static bool Says(Computer computer, string text) => ((string)computer.Call("Screen")).Contains(text);

        private static ushort FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort free = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        /// <summary>
        /// Another player's computer in this process: the engine stand-in, Netcode, the game and these
        /// tests loaded once more, apart from this test's own, with a data folder of its own.
        /// </summary>
        private sealed class Computer : AssemblyLoadContext
        {
            private static readonly string[] Own = { "UnityEngine", "Unity.Netcode", "IxraTia.Game", "IxraTia", "IxraTia.Tests" };
            private readonly string data = Path.Combine(Path.GetTempPath(), "ixratia-tests", Guid.NewGuid().ToString("N"));
            private readonly Type seat;

            public Computer()
            {
                seat = LoadFromAssemblyName(typeof(Seat).Assembly.GetName()).GetType(typeof(Seat).FullName);
            }

            /// <summary>Calls one of <see cref="Seat"/>'s methods on this computer.</summary>
            public object Call(string method, params object[] args)
            {
                string was = Environment.GetEnvironmentVariable("IXRATIA_DATA_PATH");
                Environment.SetEnvironmentVariable("IXRATIA_DATA_PATH", data);
                try { return seat.GetMethod(method).Invoke(null, args); }
                finally { Environment.SetEnvironmentVariable("IXRATIA_DATA_PATH", was); }
            }

            protected override Assembly Load(AssemblyName name) => Own.Contains(name.Name)
                ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }

        /// <summary>What a player does on a computer; runs inside that computer's own load of the game.</summary>
        public static class Seat
        {
            private static GarageGame game;

            /// <summary>What the start (player/Program.cs) makes of the scene, woken once wired.</summary>
            public static GarageGame MakeGame() => Program.MakeScene();

            /// <summary>Each garage's player, in garage order, as "index:name".</summary>
            public static string NamesOf(GarageGame of) => string.Join(", ", of.Slots.OrderBy(s => s.Index).Select(s => s.Index + ":" + s.Name));

            public static void Join(int port, string name)
            {
                if (game == null)
                {
                    EngineLoop.Boot(typeof(GarageGame).Assembly);
                    game = MakeGame();
                    EngineLoop.Step(0.02f);
                }
                game.JoinRoom("127.0.0.1:" + port, name);
            }

            public static void Step() => EngineLoop.Step(0.02f);

            public static void Quit() => EngineLoop.Reset();

            public static void Click(string label) => GUI.PendingClicks.Add(label);

            /// <summary>Every text on the screen's last pass.</summary>
            public static string Screen() => string.Join("\n", GUI.LastPass.Select(item => GUI.Plain(item.Text)));

            public static string Names() => NamesOf(game);

            /// <summary>This player's garage once in the lobby, else -1.</summary>
            public static int Garage() => game.InLobby && game.Local != null ? game.Local.Index : -1;

            public static bool IsHost() => game.IsHost;

            public static bool ProxyAt(int index) => game.Slots.Any(s => s.Index == index && s.Car && s.Proxy);

            /// <summary>Builds the starter car and drives it out of the garage.</summary>
            public static void DriveOut()
            {
                game.Builder.UseDesign(VehicleDesign.Starter());
                game.ToggleBuildDrive();
            }
        }
    }
}
