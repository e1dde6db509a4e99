// Part of a stand-in for Netcode for GameObjects, written for IxraTia from what its code calls. It is not Netcode.
// The network manager: starts a server or a client over the transport, approves joins, carries named messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;
using Unity.Netcode.Transports.UTP;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Unity.Netcode
{
    /// <summary>Runs one server or one client; callbacks and message handlers run from its Update on the main thread.</summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The manager that woke last.</summary>
        public static NetworkManager Singleton { get; private set; }

        /// <summary>The transport and settings, set before the manager starts.</summary>
        public NetworkConfig NetworkConfig;

        /// <summary>Decides whether a joining client may in.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        /// <summary>A client was approved and connected (on the server, its id; on a client, its own id).</summary>
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>A client left or was dropped (on the server, its id; on a client, its own id).</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Named messages to and from the other side.</summary>
        public CustomMessagingManager CustomMessagingManager { get; }

        /// <summary>Whether a server or a client is running.</summary>
        public bool IsListening { get; private set; }

        /// <summary>On the server, every connected client's id; a server is not one of its own clients.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;

        /// <summary>The server's clock in seconds since it started: its own on the server, an estimate of it on a client. It is
        /// wall-clock time, so processes whose frame clocks fall behind in slow frames still agree on it.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Clock.Elapsed.TotalSeconds + clockOffset : 0);

        /// <summary>On a client, why the server disconnected it.</summary>
        public string DisconnectReason { get; private set; } = "";

        // What the manager's messages inside the transport's frames are.
        internal const byte RequestMessage = 0, ApprovedMessage = 1, DisconnectMessage = 2, NamedMessage = 3;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private readonly List<ulong> connected = new List<ulong>();
        private readonly List<(UnityTransport.EventKind kind, ulong id, byte[] data)> events = new List<(UnityTransport.EventKind, ulong, byte[])>();
        private bool isServer;
        private ulong localId;
        private double clockOffset;
        private double askedAt;

        /// <summary>A manager with its messaging.</summary>
        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Listens on the transport's address and port; false if it can't.</summary>
        public bool StartServer()
        {
            if (IsListening || !NetworkConfig.NetworkTransport.Listen()) return false;
            isServer = true;
            IsListening = true;
            clockOffset = -Clock.Elapsed.TotalSeconds;
            return true;
        }

        /// <summary>Connects to the transport's address and port and asks to join; false if it can't connect.</summary>
        public bool StartClient()
        {
            if (IsListening || !NetworkConfig.NetworkTransport.Connect()) return false;
            isServer = false;
            IsListening = true;
            DisconnectReason = "";
            askedAt = Clock.Elapsed.TotalSeconds;
            Send(0, RequestMessage, NetworkConfig.ConnectionData ?? Array.Empty<byte>());
            return true;
        }

        /// <summary>On the server, drops a client, telling it why.</summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!isServer || !connected.Remove(clientId)) return;
            Refuse(clientId, reason);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        internal bool IsServer => isServer;

        internal UnityTransport Transport => NetworkConfig.NetworkTransport;

        /// <summary>Sends one of the manager's messages through the transport.</summary>
        internal void Send(ulong id, byte kind, byte[] body)
        {
            var message = new byte[1 + body.Length];
            message[0] = kind;
            body.CopyTo(message, 1);
            Transport.Send(id, message);
        }

        private void Awake()
        {
            Singleton = this;
        }

        private void Update()
        {
            if (!IsListening) return;
            events.Clear();
            Transport.Poll(events);
            foreach (var (kind, id, data) in events)
            {
                if (!IsListening) break;
                if (kind == UnityTransport.EventKind.Data) Receive(id, data);
                else if (kind == UnityTransport.EventKind.Disconnected) Lost(id);
            }
        }

        private void OnDestroy()
        {
            NetworkConfig?.NetworkTransport?.Shutdown();
            IsListening = false;
            connected.Clear();
            if (Singleton == this) Singleton = null;
        }

        private void Receive(ulong id, byte[] data)
        {
            byte kind = data[0];
            if (isServer && kind == RequestMessage) Approve(id, data[1..]);
            else if (!isServer && kind == ApprovedMessage)
            {
                localId = BitConverter.ToUInt64(data, 1);
                // Half the wait for the answer is taken as the time the answer was on its way.
                double now = Clock.Elapsed.TotalSeconds;
                clockOffset = BitConverter.ToDouble(data, 9) + (now - askedAt) / 2 - now;
                OnClientConnectedCallback?.Invoke(localId);
            }
            else if (!isServer && kind == DisconnectMessage)
            {
                DisconnectReason = Encoding.UTF8.GetString(data, 1, data.Length - 1);
                Lost(id);
            }
            // A client that isn't approved yet has nothing to say but its request.
            else if (kind == NamedMessage && (!isServer || connected.Contains(id)))
            {
                int nameLength = BitConverter.ToInt32(data, 1);
                string name = Encoding.UTF8.GetString(data, 5, nameLength);
                if (!CustomMessagingManager.Handlers.TryGetValue(name, out var handler)) return;
                var reader = new FastBufferReader(data[(5 + nameLength)..], Allocator.Temp);
                // A message that doesn't read is the sender's fault: it is logged and the rest go on.
                try { handler(isServer ? id : 0, reader); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private void Approve(ulong id, byte[] payload)
        {
            var request = new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload };
            var response = new ConnectionApprovalResponse { Approved = !NetworkConfig.ConnectionApproval };
            if (NetworkConfig.ConnectionApproval) ConnectionApprovalCallback?.Invoke(request, response);
            if (!response.Approved)
            {
                Refuse(id, response.Reason);
                return;
            }
            var answer = new byte[16];
            BitConverter.GetBytes(id).CopyTo(answer, 0);
            BitConverter.GetBytes(ServerTime.Time).CopyTo(answer, 8);
            Send(id, ApprovedMessage, answer);
            connected.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Refuse(ulong id, string reason)
        {
            Send(id, DisconnectMessage, Encoding.UTF8.GetBytes(reason ?? ""));
            Transport.Drop(id);
        }

        private void Lost(ulong id)
        {
            if (isServer)
            {
                if (connected.Remove(id)) OnClientDisconnectCallback?.Invoke(id);
                return;
            }
            // A client without its server stops, as after a shutdown.
            Transport.Shutdown();
            IsListening = false;
            OnClientDisconnectCallback?.Invoke(localId);
        }

        /// <summary>What a joining client asks with.</summary>
        public struct ConnectionApprovalRequest
        {
            /// <summary>The id the client will have.</summary>
            public ulong ClientNetworkId;

            /// <summary>The client's NetworkConfig.ConnectionData.</summary>
            public byte[] Payload;
        }

        /// <summary>What the approval callback answers.</summary>
        public class ConnectionApprovalResponse
        {
            /// <summary>Whether the client may in.</summary>
            public bool Approved;

            /// <summary>Why not, told to the refused client.</summary>
            public string Reason;

            /// <summary>Kept for the callers; the stand-in makes no player objects.</summary>
            public bool CreatePlayerObject;
        }
    }

    /// <summary>The manager's settings.</summary>
    public class NetworkConfig
    {
        /// <summary>The transport that carries the messages.</summary>
        public UnityTransport NetworkTransport;

        /// <summary>Whether joins go through NetworkManager.ConnectionApprovalCallback.</summary>
        public bool ConnectionApproval;

        /// <summary>Kept for the callers; the stand-in never syncs scenes.</summary>
        public bool EnableSceneManagement;

        /// <summary>Kept for the callers; the stand-in sends as messages are written.</summary>
        public uint TickRate = 30;

        /// <summary>Kept for the callers; the stand-in drops no connection for being slow to ask to join.</summary>
        public int ClientConnectionBufferTimeout = 10;

        /// <summary>What a client sends with its join request.</summary>
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    /// <summary>A point in network time.</summary>
    public struct NetworkTime
    {
        /// <summary>A time of the given seconds.</summary>
        public NetworkTime(double time)
        {
            Time = time;
        }

        /// <summary>Seconds.</summary>
        public double Time { get; }
    }

    /// <summary>Sends and receives named messages.</summary>
    public class CustomMessagingManager
    {
        /// <summary>Handles a named message from the given sender.</summary>
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        /// <summary>Calls the handler for every message of this name.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => Handlers[name] = handler;

        /// <summary>Sends a message to one client (or, from a client, to the server with id 0). Over TCP every delivery is reliable and in order.</summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter message, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            if (manager.IsServer && !manager.ConnectedClientsIds.Contains(clientId)) return;
            byte[] body = Message(name, message);
            if (body != null) manager.Send(manager.IsServer ? clientId : 0, NetworkManager.NamedMessage, body);
        }

        /// <summary>Sends a message from the server to every client.</summary>
        public void SendNamedMessageToAll(string name, FastBufferWriter message, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] body = Message(name, message);
            if (body == null) return;
            foreach (ulong id in manager.ConnectedClientsIds)
                manager.Send(id, NetworkManager.NamedMessage, body);
        }

        /// <summary>The name and the bytes, or null (logged) when the message is over the transport's largest.</summary>
        private byte[] Message(string name, FastBufferWriter message)
        {
            if (message.Length > manager.Transport.MaxPayloadSize)
            {
                Debug.LogError("Message " + name + " of " + message.Length + " bytes is over MaxPayloadSize (" + manager.Transport.MaxPayloadSize + "); not sent");
                return null;
            }
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            byte[] data = message.ToArray();
            var body = new byte[4 + nameBytes.Length + data.Length];
            BitConverter.GetBytes(nameBytes.Length).CopyTo(body, 0);
            nameBytes.CopyTo(body, 4);
            data.CopyTo(body, 4 + nameBytes.Length);
            return body;
        }
    }
}
