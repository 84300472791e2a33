// Stand-in for the Mirror networking library: a small working replacement, not Mirror. A dedicated server and its
// clients run in separate processes and talk over TCP on loopback, each message a length-prefixed JSON frame. It holds
// message handlers; connect, ready and disconnect with the NetworkManager callbacks; spawning, with NetworkMatch
// visibility; and the [Command], [ClientRpc] and [TargetRpc] calls that the weaver (stubs/Weaver) routes here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    /// <summary>
    /// Only Reliable exists here; Mirror also has Unreliable (1).
    /// </summary>
    public static class Channels
    {
        public const int Reliable = 0;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public bool requiresAuthority = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class TargetRpcAttribute : Attribute
    {
    }

    // [Client], [ServerCallback] and [ClientCallback] only mark the side: each such method in src/ checks it itself.
    public class ClientAttribute : Attribute
    {
    }

    public class ServerCallbackAttribute : Attribute
    {
    }

    public class ClientCallbackAttribute : Attribute
    {
    }

    /// <summary>
    /// Only a plain field here: nothing is sent and the hook is never called, whereas Mirror copies
    /// a SyncVar from the server to clients and calls its hook when it changes.
    /// </summary>
    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }

    // Only the server reads these in src/, so nothing is synchronised.
    public class SyncList<T> : List<T>
    {
    }

    public class SyncDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    internal class Packet
    {
        public string type;
        public uint netId;
        public string name;
        public bool owned;
        public JsonElement? data;
    }

    internal static class Wire
    {
        internal static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
        private static readonly ConcurrentQueue<Action> events = new ConcurrentQueue<Action>();

        // Network events are handled on the frame loop, in the order they came.
        internal static void Post(Action action)
        {
            events.Enqueue(action);
        }

        internal static void Pump()
        {
            while (events.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        internal static void Read(Stream stream, Action<Packet> onPacket, Action onClosed)
        {
            new Thread(() =>
            {
                try
                {
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        var packet = JsonSerializer.Deserialize<Packet>(reader.ReadBytes(reader.ReadInt32()), options);
                        Post(() => onPacket(packet));
                    }
                }
                catch (Exception)
                {
                    Post(onClosed);
                }
            }) { IsBackground = true }.Start();
        }
    }

    public class NetworkConnection
    {
        internal Stream stream;

        /// <summary>
        /// channelId is ignored and every message goes over the one TCP stream; Mirror sends on the
        /// channel it is given.
        /// </summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            Write(new Packet { type = typeof(T).Name, data = JsonSerializer.SerializeToElement(message, Wire.options) });
        }

        internal void Write(Packet packet)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(packet, Wire.options);
            try
            {
                stream?.Write(BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray());
            }
            catch (IOException)
            {
                // The other side is gone: its disconnect is on its way.
            }
        }
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        internal bool isReady;

        public NetworkIdentity identity { get; internal set; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        internal readonly HashSet<NetworkConnectionToClient> observers = new HashSet<NetworkConnectionToClient>();

        // The registered prefab's name, which clients spawn.
        public string assetId;

        public uint netId { get; internal set; }

        public NetworkConnectionToClient connectionToClient { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();

        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStartAuthority()
        {
        }
    }

    // An object with a matchId is seen only by the connections whose player object has the same matchId.
    public class NetworkMatch : MonoBehaviour
    {
        public Guid matchId;
    }

    public static class NetworkServer
    {
        private static readonly List<NetworkConnectionToClient> connections = new List<NetworkConnectionToClient>();
        private static readonly Dictionary<string, Action<NetworkConnectionToClient, JsonElement>> handlers = new Dictionary<string, Action<NetworkConnectionToClient, JsonElement>>();
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        private static uint lastNetId;

        public static bool active { get; private set; }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage
        {
            handlers[typeof(T).Name] = (conn, data) => handler(conn, data.Deserialize<T>(Wire.options));
        }

        internal static void Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            active = true;

            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    var conn = new NetworkConnectionToClient { stream = client.GetStream() };
                    Wire.Post(() => connections.Add(conn));
                    Wire.Read(conn.stream, packet => OnPacket(conn, packet), () => OnDisconnected(conn));
                }
            }) { IsBackground = true }.Start();
        }

        private static void OnPacket(NetworkConnectionToClient conn, Packet packet)
        {
            if (packet.type == "$ready")
            {
                NetworkManager.singleton.OnServerReady(conn);
            }
            else if (packet.type == "$call")
            {
                RemoteCalls.Receive(packet, spawned, conn);
            }
            else if (handlers.TryGetValue(packet.type, out var handler))
            {
                handler(conn, packet.data.Value);
            }
            else
            {
                Debug.LogWarning($"Mirror - NetworkServer - no handler for {packet.type}");
            }
        }

        private static void OnDisconnected(NetworkConnectionToClient conn)
        {
            connections.Remove(conn);
            conn.stream = null;

            foreach (NetworkIdentity identity in spawned.Values)
            {
                identity.observers.Remove(conn);
            }

            NetworkManager.singleton.OnServerDisconnect(conn);
        }

        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            RebuildObservers();
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            identity.netId = ++lastNetId;
            identity.connectionToClient = ownerConnection;
            spawned[identity.netId] = identity;

            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>())
            {
                behaviour.OnStartServer();
            }

            RebuildObservers();
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (conn.identity != null)
            {
                Debug.Log("Mirror - NetworkServer - AddPlayerForConnection: player object already exists");
                return false;
            }

            conn.identity = player.GetComponent<NetworkIdentity>();
            Spawn(player, conn);
            return true;
        }

        // Only the destroying form is called.
        public static void RemovePlayerForConnection(NetworkConnectionToClient conn, bool destroyServerObject)
        {
            // destroyServerObject is ignored and the object is always destroyed, whereas Mirror,
            // given false, only unspawns it and keeps it on the server.
            if (conn.identity != null)
            {
                Destroy(conn.identity.gameObject);
                conn.identity = null;
            }
        }

        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            spawned.Remove(identity.netId);

            foreach (NetworkConnectionToClient conn in identity.observers)
            {
                conn.Write(new Packet { type = "$destroy", netId = identity.netId });
            }

            Object.Destroy(obj);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in spawned.Values.Where(identity => identity.connectionToClient == conn).ToList())
            {
                Destroy(identity.gameObject);
            }

            conn.identity = null;
        }

        // Spawns each object on the ready connections that now see it (its owner, or a player object of its match)
        // and hides it from those that no longer do.
        private static void RebuildObservers()
        {
            foreach (NetworkIdentity identity in spawned.Values)
            {
                foreach (NetworkConnectionToClient conn in connections)
                {
                    // Match visibility always applies here, whereas Mirror hides objects by
                    // NetworkMatch only when its match interest management is in use.
                    bool visible = conn.isReady && (identity.connectionToClient == conn
                        || (conn.identity != null && MatchOf(conn.identity) != Guid.Empty && MatchOf(conn.identity) == MatchOf(identity)));

                    if (visible && identity.observers.Add(conn))
                    {
                        conn.Write(new Packet { type = "$spawn", netId = identity.netId, name = identity.assetId, owned = identity.connectionToClient == conn });
                    }
                    else if (!visible && identity.observers.Remove(conn))
                    {
                        conn.Write(new Packet { type = "$destroy", netId = identity.netId });
                    }
                }
            }
        }

        private static Guid MatchOf(NetworkIdentity identity)
        {
            return identity.GetComponent<NetworkMatch>()?.matchId ?? Guid.Empty;
        }
    }

    public static class NetworkClient
    {
        private static readonly Dictionary<string, Action<JsonElement>> handlers = new Dictionary<string, Action<JsonElement>>();
        private static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static NetworkConnection connection;

        // Connecting or connected.
        public static bool active => connection != null;

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage
        {
            handlers[typeof(T).Name] = data => handler(data.Deserialize<T>(Wire.options));
        }

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            connection?.Send(message, channelId);
        }

        /// <summary>
        /// No checks here: without a connection this throws, and a second call sends again. Mirror
        /// logs an error and returns false in both cases.
        /// </summary>
        public static void Ready()
        {
            connection.Write(new Packet { type = "$ready" });
        }

        internal static void Connect(string address, int port)
        {
            var conn = connection = new NetworkConnection();

            new Thread(() =>
            {
                Stream stream;
                try
                {
                    stream = new TcpClient(address, port) { NoDelay = true }.GetStream();
                }
                catch (SocketException)
                {
                    Wire.Post(() => OnDisconnected(conn));
                    return;
                }

                // Until then, what the client sends is dropped, as Mirror does before it is connected.
                Wire.Post(() =>
                {
                    conn.stream = stream;
                    NetworkManager.singleton.OnClientConnect();
                });
                Wire.Read(stream, OnPacket, () => OnDisconnected(conn));
            }) { IsBackground = true }.Start();
        }

        private static void OnPacket(Packet packet)
        {
            if (packet.type == "$spawn")
            {
                NetworkManager manager = NetworkManager.singleton;
                GameObject prefab = manager.spawnPrefabs.Append(manager.playerPrefab).First(candidate => candidate.name == packet.name);
                var identity = Object.Instantiate(prefab).GetComponent<NetworkIdentity>();
                identity.netId = packet.netId;
                spawned[packet.netId] = identity;

                foreach (NetworkBehaviour behaviour in identity.GetComponents<NetworkBehaviour>())
                {
                    behaviour.OnStartClient();
                    if (packet.owned)
                    {
                        behaviour.OnStartAuthority();
                    }
                }
            }
            else if (packet.type == "$destroy")
            {
                if (spawned.Remove(packet.netId, out NetworkIdentity identity))
                {
                    Object.Destroy(identity.gameObject);
                }
            }
            else if (packet.type == "$call")
            {
                RemoteCalls.Receive(packet, spawned, null);
            }
            else if (handlers.TryGetValue(packet.type, out var handler))
            {
                handler(packet.data.Value);
            }
            else
            {
                Debug.LogWarning($"Mirror - NetworkClient - no handler for {packet.type}");
            }
        }

        private static void OnDisconnected(NetworkConnection conn)
        {
            if (conn != connection)
            {
                return;
            }

            connection = null;
            NetworkManager.singleton.OnClientDisconnect();
            NetworkManager.singleton.OnStopClient();

            handlers.Clear();
            foreach (NetworkIdentity identity in spawned.Values)
            {
                Object.Destroy(identity.gameObject);
            }
            spawned.Clear();
        }
    }

    // The weaver's interceptors call Send in place of a remote method; the receiving side runs the method's body.
    public static class RemoteCalls
    {
        private const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static void Send(NetworkBehaviour behaviour, string methodName, object[] args)
        {
            MethodInfo method = behaviour.GetType().GetMethod(methodName, flags);
            var packet = new Packet
            {
                type = "$call",
                netId = behaviour.netIdentity.netId,
                name = behaviour.GetType().Name + "." + methodName,
                data = JsonSerializer.SerializeToElement(args.Select(arg => arg is NetworkConnection ? null : arg).ToArray(), Wire.options)
            };

            if (method.IsDefined(typeof(CommandAttribute)))
            {
                if (!NetworkClient.active)
                {
                    Debug.LogWarning($"Mirror - Command {methodName} called without an active client");
                    return;
                }
                NetworkClient.connection.Write(packet);
            }
            else if (!NetworkServer.active)
            {
                Debug.LogWarning($"Mirror - RPC {methodName} called without an active server");
            }
            else if (method.IsDefined(typeof(TargetRpcAttribute)))
            {
                (args.FirstOrDefault() as NetworkConnection ?? behaviour.connectionToClient)?.Write(packet);
            }
            else
            {
                foreach (NetworkConnectionToClient conn in behaviour.netIdentity.observers)
                {
                    conn.Write(packet);
                }
            }
        }

        // On the server (sender set) only Commands run, refused without authority unless requiresAuthority = false;
        // on a client only RPCs. A NetworkConnection parameter gets the sender.
        internal static void Receive(Packet packet, Dictionary<uint, NetworkIdentity> spawned, NetworkConnectionToClient sender)
        {
            if (!spawned.TryGetValue(packet.netId, out NetworkIdentity identity))
            {
                return;
            }

            string[] names = packet.name.Split('.');
            NetworkBehaviour behaviour = identity.GetComponents<NetworkBehaviour>().First(candidate => candidate.GetType().Name == names[0]);
            MethodInfo method = behaviour.GetType().GetMethod(names[1], flags);
            var command = method.GetCustomAttribute<CommandAttribute>();

            if ((sender != null) != (command != null))
            {
                return;
            }

            if (command != null && command.requiresAuthority && identity.connectionToClient != sender)
            {
                Debug.LogWarning($"Mirror - Command {names[1]} refused: the sender has no authority over the object");
                return;
            }

            ParameterInfo[] parameters = method.GetParameters();
            object[] args = packet.data.Value.EnumerateArray()
                .Select((arg, i) => typeof(NetworkConnection).IsAssignableFrom(parameters[i].ParameterType) ? sender : arg.Deserialize(parameters[i].ParameterType, Wire.options))
                .ToArray();

            method.Invoke(behaviour, args);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public string networkAddress = "localhost";

        // Stand-in only: Mirror keeps the port on its transport.
        public int port = 7777;

        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public virtual void Awake()
        {
            singleton = this;

            foreach (GameObject prefab in spawnPrefabs.Append(playerPrefab))
            {
                prefab.GetComponent<NetworkIdentity>().assetId = prefab.name;
            }
        }

        // A headless (batch mode) build starts the dedicated server by itself.
        private void Start()
        {
            if (Application.isBatchMode)
            {
                StartServer();
            }
        }

        private void Update()
        {
            Wire.Pump();
        }

        public void StartServer()
        {
            NetworkServer.Listen(port);
            OnStartServer();
        }

        public void StartClient()
        {
            NetworkClient.Connect(networkAddress, port);
            OnStartClient();
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        /// <summary>
        /// Only Ready is sent. Mirror's default also asks the server for a player when
        /// autoCreatePlayer is on, but no player is requested here.
        /// </summary>
        public virtual void OnClientConnect()
        {
            NetworkClient.Ready();
        }

        public virtual void OnClientDisconnect()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        /// <summary>
        /// Nothing here stops the server or calls OnStopServer, whereas Mirror calls it when the
        /// server stops.
        /// </summary>
        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }
    }
}
