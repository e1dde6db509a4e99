// Part of a stand-in for Unity Transport, written for IxraTia from what its code calls. It is not Unity Transport.
// The transport: TCP connections on the given address and port, each message framed with its length, polled
// from the NetworkManager's Update on the main thread; pings measure the round trip and keep quiet peers alive.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>The address, port and limits the NetworkManager's connections use, and the connections themselves.</summary>
    public class UnityTransport : MonoBehaviour
    {
        /// <summary>Where to connect or listen.</summary>
        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        /// <summary>The largest message, in bytes; a bigger one is refused.</summary>
        public int MaxPayloadSize = 6144;

        /// <summary>Kept for the callers; TCP queues as it needs.</summary>
        public int MaxPacketQueueSize = 128;

        /// <summary>Kept for the callers; TCP queues as it needs.</summary>
        public int MaxSendQueueSize;

        /// <summary>Milliseconds without hearing from a peer before it counts as gone.</summary>
        public int DisconnectTimeoutMS = 30000;

        // Frame kinds: a message for the manager, or the transport's own ping and its answer.
        private const byte DataFrame = 0, PingFrame = 1, PongFrame = 2;
        // The length, then the kind.
        private const int HeaderSize = 5;
        // A quiet connection is pinged this often, so the round trip stays measured and the peer
        // knows it is still there.
        private const long PingIntervalMs = 1000;
        // A peer that was told to go gets this long to read what was last sent before its socket is closed.
        private const long LingerMs = 2000;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly Dictionary<ulong, Peer> peers = new Dictionary<ulong, Peer>();
        private readonly List<Peer> closing = new List<Peer>();
        private TcpListener listener;
        private ulong nextId = 1;

        /// <summary>Sets where to connect, and for a server where to listen.</summary>
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        /// <summary>As above; command-line arguments are never read, so the first argument changes nothing.</summary>
        public void SetConnectionData(bool forceOverrideCommandLineArgs, string ipv4Address, ushort port, string listenAddress = null)
            => SetConnectionData(ipv4Address, port, listenAddress);

        /// <summary>The last measured round trip to the given peer (a client's only peer is the server), in milliseconds.</summary>
        public ulong GetCurrentRtt(ulong clientId)
        {
            if (listener == null) foreach (Peer only in peers.Values) return only.Rtt;
            return peers.TryGetValue(clientId, out Peer peer) ? peer.Rtt : 0;
        }

        /// <summary>What Poll reports about a peer.</summary>
        internal enum EventKind { Connected, Data, Disconnected }

        /// <summary>Listens on the listen address (or the connect address) and port; false if it can't.</summary>
        internal bool Listen()
        {
            try
            {
                string address = ConnectionData.ServerListenAddress ?? ConnectionData.Address;
                listener = new TcpListener(IPAddress.Parse(address), ConnectionData.Port);
                listener.Start();
                return true;
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                listener = null;
                return false;
            }
        }

        /// <summary>Connects to the address and port, waiting a few seconds at most; false if it can't. The server is peer 0.</summary>
        internal bool Connect()
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(ConnectionData.Address, ConnectionData.Port).Wait(5000)) throw new TimeoutException();
            }
            catch (Exception)
            {
                client.Dispose();
                return false;
            }
            peers[0] = new Peer(0, client.Client);
            return true;
        }

        /// <summary>Sends a message to a peer, in order after everything sent before it.</summary>
        internal void Send(ulong id, byte[] message)
        {
            if (peers.TryGetValue(id, out Peer peer)) peer.Queue(DataFrame, message);
        }

        /// <summary>Sends whatever is queued, then lets the peer go after a short while, so it can read the last message.</summary>
        internal void Drop(ulong id)
        {
            if (!peers.Remove(id, out Peer peer)) return;
            peer.Flush();
            peer.ClosingSince = Clock.ElapsedMilliseconds;
            closing.Add(peer);
        }

        /// <summary>Accepts, reads, pings and times out; reports what happened, in order.</summary>
        internal void Poll(List<(EventKind kind, ulong id, byte[] data)> events)
        {
            while (listener != null && listener.Pending())
            {
                ulong id = nextId++;
                peers[id] = new Peer(id, listener.AcceptSocket());
                events.Add((EventKind.Connected, id, null));
            }

            long now = Clock.ElapsedMilliseconds;
            foreach (Peer peer in new List<Peer>(peers.Values))
            {
                bool alive = peer.Read(this, events);
                if (now - peer.LastHeard > DisconnectTimeoutMS) alive = false;
                if (alive && now - peer.LastPing >= PingIntervalMs)
                {
                    peer.LastPing = now;
                    peer.Queue(PingFrame, BitConverter.GetBytes(now));
                }
                if (alive) alive = peer.Flush();
                if (alive) continue;
                peers.Remove(peer.Id);
                peer.Socket.Close();
                events.Add((EventKind.Disconnected, peer.Id, null));
            }

            for (int i = closing.Count - 1; i >= 0; i--)
            {
                Peer peer = closing[i];
                // Closed when the peer closes its end, having read the last message. Until then what it
                // still sends is thrown away, since closing with unread data would reset the connection
                // and lose that message.
                bool open = peer.Read(this, null) && peer.Flush();
                if (open && now - peer.ClosingSince < LingerMs) continue;
                peer.Socket.Close();
                closing.RemoveAt(i);
            }
        }

        /// <summary>Closes every connection and stops listening.</summary>
        internal void Shutdown()
        {
            foreach (Peer peer in peers.Values) peer.Socket.Close();
            foreach (Peer peer in closing) peer.Socket.Close();
            peers.Clear();
            closing.Clear();
            listener?.Stop();
            listener = null;
            nextId = 1;
        }

        /// <summary>An address and port.</summary>
        public struct ConnectionAddressData
        {
            /// <summary>The address to connect to.</summary>
            public string Address;

            /// <summary>The port.</summary>
            public ushort Port;

            /// <summary>The address a server listens on; the connect address when null.</summary>
            public string ServerListenAddress;
        }

        /// <summary>One TCP connection with what is still to be sent and what is read but not yet a whole frame.</summary>
        private sealed class Peer
        {
            public readonly ulong Id;
            public readonly Socket Socket;
            public long LastHeard, LastPing, ClosingSince;
            public ulong Rtt;
            private byte[] outgoing = new byte[4096];
            private int outgoingLength;
            private byte[] incoming = new byte[4096];
            private int incomingLength;

            public Peer(ulong id, Socket socket)
            {
                Id = id;
                Socket = socket;
                Socket.Blocking = false;
                Socket.NoDelay = true;
                LastHeard = LastPing = Clock.ElapsedMilliseconds;
            }

            public void Queue(byte kind, byte[] body)
            {
                int end = outgoingLength + HeaderSize + body.Length;
                if (end > outgoing.Length) Array.Resize(ref outgoing, Math.Max(end, outgoing.Length * 2));
                BitConverter.GetBytes(1 + body.Length).CopyTo(outgoing, outgoingLength);
                outgoing[outgoingLength + 4] = kind;
                body.CopyTo(outgoing, outgoingLength + HeaderSize);
                outgoingLength = end;
                Flush();
            }

            /// <summary>Sends what the socket takes now; false once the connection is broken.</summary>
            public bool Flush()
            {
                try
                {
                    while (outgoingLength > 0)
                    {
                        int sent = Socket.Send(outgoing, 0, outgoingLength, SocketFlags.None, out SocketError error);
                        if (error == SocketError.WouldBlock) return true;
                        if (error != SocketError.Success) return false;
                        Array.Copy(outgoing, sent, outgoing, 0, outgoingLength - sent);
                        outgoingLength -= sent;
                    }
                    return true;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }

            /// <summary>Reads what has arrived and reports each whole message (or throws them away when events is null); false once the connection is closed or broken.</summary>
            public bool Read(UnityTransport transport, List<(EventKind kind, ulong id, byte[] data)> events)
            {
                while (true)
                {
                    if (incomingLength == incoming.Length) Array.Resize(ref incoming, incoming.Length * 2);
                    int read;
                    try
                    {
                        read = Socket.Receive(incoming, incomingLength, incoming.Length - incomingLength, SocketFlags.None, out SocketError error);
                        if (error == SocketError.WouldBlock) break;
                        if (error != SocketError.Success || read == 0) return false;
                    }
                    catch (ObjectDisposedException)
                    {
                        return false;
                    }
                    incomingLength += read;
                    LastHeard = Clock.ElapsedMilliseconds;
                }

                int start = 0;
                while (incomingLength - start >= HeaderSize)
                {
                    int length = BitConverter.ToInt32(incoming, start);
                    // A length no message of this game can have means the stream is not ours, or broken.
                    if (length < 1 || length > transport.MaxPayloadSize + 1024) return false;
                    if (incomingLength - start < 4 + length) break;
                    byte kind = incoming[start + 4];
                    var body = new byte[length - 1];
                    Array.Copy(incoming, start + HeaderSize, body, 0, body.Length);
                    start += 4 + length;

                    if (kind == PingFrame) Queue(PongFrame, body);
                    else if (kind == PongFrame) Rtt = (ulong)Math.Max(0, Clock.ElapsedMilliseconds - BitConverter.ToInt64(body, 0));
                    else if (events != null) events.Add((EventKind.Data, Id, body));
                }
                Array.Copy(incoming, start, incoming, 0, incomingLength - start);
                incomingLength -= start;
                return true;
            }
        }
    }
}
