// Stand-in for Mirror's NetworkManager, NetworkServer, NetworkClient and NetworkConnectionToClient (Mirror networking
// library), written from the game's callers. One player object per connection from playerPrefab; scene objects with a
// NetworkIdentity get ids in creation order when a scene loads, alike in every process. Messages are received from
// Engine.EarlyUpdate and sent from Engine.LateFrame, all on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity { get; internal set; }
        internal bool ready;
        internal NetworkConnectionToClient(int id) { connectionId = id; }
        public override string ToString() => $"connection({connectionId})";
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }
        public string networkAddress = "localhost";
        public GameObject playerPrefab;
        public Transport transport;

        public virtual void Awake()
        {
            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            if (transport == null) transport = gameObject.AddComponent<SimpleWeb.SimpleWebTransport>();
            Transport.active = transport;
        }

        public void StartServer() => NetworkServer.Start(this);
        public void StopServer() => NetworkServer.Stop();
        public void StartClient() => NetworkClient.Start(this);
        public void StopClient() => NetworkClient.Stop();

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason) { }
        public virtual void OnServerTransportException(NetworkConnectionToClient conn, Exception exception) { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
        /// <summary>
        /// One Ready message also asks for a player whenever playerPrefab is set on this client;
        /// Mirror's default sends a ready message and, only with autoCreatePlayer, a separate
        /// add-player message.
        /// </summary>
        public virtual void OnClientConnect() => NetworkClient.Send(Wire.Message(Wire.Ready, w => w.Write(playerPrefab != null)));
        public virtual void OnClientDisconnect() { }
        public virtual void OnStopClient() { }
        public virtual void OnApplicationQuit() { StopClient(); StopServer(); }
    }

    // The player loop's hooks and the scene ids, shared by server and client.
    internal static class NetworkLoop
    {
        internal static NetworkManager manager;
        internal static Transport transport;
        static readonly List<NetworkIdentity> sceneObjects = new List<NetworkIdentity>();
        static uint sceneCounter;

        internal static void Hook()
        {
            Engine.EarlyUpdate -= Early; Engine.EarlyUpdate += Early;
            Engine.LateFrame -= Late; Engine.LateFrame += Late;
            SceneManager.sceneLoaded -= SceneLoaded; SceneManager.sceneLoaded += SceneLoaded;
        }

        internal static void Use(NetworkManager m)
        {
            Hook();
            if ((object)manager != null && manager == null) Shutdown();
            if (NetworkServer.active || NetworkClient.active) return;
            manager = m; transport = m.transport;
        }

        // the manager was destroyed (scene change, Engine.Reset): drop everything without callbacks
        static void Shutdown()
        {
            transport?.ServerStop(); transport?.ClientDisconnect();
            NetworkServer.Clear(); NetworkClient.Clear();
            manager = null; transport = null;
        }

        static void Early()
        {
            if ((object)manager != null && manager == null) Shutdown();
            if (transport == null) return;
            while (transport != null && transport.events.TryDequeue(out var e))
            {
                try
                {
                    if (e.server) NetworkServer.Handle(e);
                    else if (transport.IsCurrentClient(e.conn)) NetworkClient.Handle(e);
                }
                catch (Exception ex) { Debug.LogError($"Mirror: a {e.kind} event of the {(e.server ? "server" : "client")} caused an Exception: {ex}"); }
            }
        }

        static void Late()
        {
            if (NetworkServer.active) NetworkServer.Sync();
            transport?.Flush();
        }

        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            sceneObjects.RemoveAll(x => x == null);
            sceneCounter = 0;
            foreach (var id in AssignSceneIds())
            {
                if (NetworkServer.active) NetworkServer.AddSceneObject(id);
                if (NetworkClient.isConnected) NetworkClient.AddSceneObject(id);
            }
        }

        // scene objects that woke since the last call get ids in creation order
        internal static List<NetworkIdentity> AssignSceneIds()
        {
            var added = new List<NetworkIdentity>();
            if (NetworkIdentity.pending.Count == 0) return added;
            var set = new HashSet<NetworkIdentity>(NetworkIdentity.pending);
            NetworkIdentity.pending.Clear();
            foreach (var go in Engine.GameObjects)
            {
                var id = go.GetComponent<NetworkIdentity>();
                if (id == null || !set.Contains(id) || id.netId != 0) continue;
                // These ids count up anew on each scene load, so a server and a client match only
                // when both create the same scene objects in the same order; Mirror stores a
                // sceneId fixed in the editor instead.
                id.netId = id.sceneId = ++sceneCounter;
                added.Add(id); sceneObjects.Add(id);
            }
            return added;
        }

        internal static List<NetworkIdentity> SceneObjects()
        {
            AssignSceneIds();
            sceneObjects.RemoveAll(x => x == null);
            return new List<NetworkIdentity>(sceneObjects);
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        /// <summary>
        /// Player objects get ids from 100000, and scene objects get ids from 1 in NetworkLoop,
        /// unlike Mirror, where one counter starting at 1 serves both; Sync relies on this split to
        /// send Destroy only for ids of 100000 and above.
        /// </summary>
        static uint nextNetId = 100000;
        static NetworkManager Manager => NetworkLoop.manager;

        internal static void Start(NetworkManager m)
        {
            NetworkLoop.Use(m);
            if (active || NetworkLoop.manager != m || !m.transport.ServerStart()) return;
            active = true;
            m.OnStartServer();
            foreach (var id in NetworkLoop.SceneObjects()) AddSceneObject(id);
        }

        internal static void AddSceneObject(NetworkIdentity id)
        {
            id.isServer = true; id.owner = null; id.Init(); id.Snapshot();
            spawned[id.netId] = id;
            id.StartCallbacks(true, false);
        }

        internal static void Stop()
        {
            if (!active) return;
            try { Manager.OnStopServer(); }
            finally { NetworkLoop.transport.ServerStop(); Clear(); }
        }

        internal static void Clear()
        {
            foreach (var id in spawned.Values)
            {
                if (id == null) continue;
                id.isServer = false; id.owner = null;
                if (id.sceneId == 0) UnityEngine.Object.Destroy(id.gameObject);
            }
            spawned.Clear(); connections.Clear(); active = false;
        }

        internal static void Handle(Transport.Event e)
        {
            if (!active) return;
            connections.TryGetValue(e.conn, out var conn);
            switch (e.kind)
            {
                case Transport.Kind.Connected: connections[e.conn] = new NetworkConnectionToClient(e.conn); break;
                case Transport.Kind.Data: if (conn != null) OnData(conn, e.data); break;
                case Transport.Kind.Disconnected: if (conn != null) Disconnected(conn); break;
                case Transport.Kind.Error: Manager.OnServerError(conn, e.error, e.reason); break;
                case Transport.Kind.Exception: Manager.OnServerTransportException(conn, e.ex); break;
            }
        }

        static void Disconnect(NetworkConnectionToClient conn)
        {
            NetworkLoop.transport.ServerDisconnect(conn.connectionId);
            Disconnected(conn);
        }

        static void Disconnected(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            try { Manager.OnServerDisconnect(conn); }
            catch (Exception ex) { Debug.LogError($"NetworkServer: OnServerDisconnect of {conn} threw: {ex}"); }
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            var id = conn?.identity;
            if (id == null) return;
            conn.identity = null;
            spawned.Remove(id.netId);
            Broadcast(Wire.Message(Wire.Destroy, w => w.Write(id.netId)));
            UnityEngine.Object.Destroy(id.gameObject);
        }

        static void OnData(NetworkConnectionToClient conn, byte[] data)
        {
            string what = "unknown";
            try
            {
                var r = new BinaryReader(new MemoryStream(data));
                byte type = r.ReadByte();
                if (type == Wire.Ready) { what = "ReadyMessage"; Ready(conn, r.ReadBoolean()); }
                else if (type == Wire.Command)
                {
                    what = "CommandMessage";
                    var (b, mi, args) = Wire.ReadCall(r, spawned);
                    if (b == null) return;
                    var attr = (CommandAttribute)Attribute.GetCustomAttribute(mi, typeof(CommandAttribute))
                        ?? throw new InvalidDataException($"{mi.Name} is not a [Command]");
                    var owner = b.netIdentity.owner;
                    if (attr.requiresAuthority && owner != conn)
                    { Debug.LogWarning($"NetworkServer: command {mi.Name} from {conn} on an object it does not own ignored"); return; }
                    what = $"CommandMessage ({b.GetType().Name}.{mi.Name})";
                    NetworkBehaviour.Invoke(b, mi, args);
                }
                else throw new InvalidDataException($"unknown message id {type}");
            }
            catch (Exception e)
            {
                Debug.LogError($"NetworkServer: Disconnecting connection: {conn} because handling a message of type {what} caused an Exception: {e}");
                Disconnect(conn);
            }
        }

        // a client is ready: it gets the state of everything, then its player object
        static void Ready(NetworkConnectionToClient conn, bool addPlayer)
        {
            if (conn.ready) return;
            conn.ready = true;
            foreach (var id in new List<NetworkIdentity>(spawned.Values))
            {
                if (id == null) continue;
                if (id.sceneId == 0) Send(conn, SpawnMessage(id, id.owner == conn));
                else
                {
                    Send(conn, Wire.Message(Wire.Sync, w => { w.Write(id.netId); Wire.WriteState(w, id, true, out _); }));
                    if (id.hasTransform) Send(conn, MoveMessage(id));
                }
            }
            var prefab = Manager.playerPrefab;
            if (!addPlayer || prefab == null || conn.identity != null) return;
            var go = UnityEngine.Object.Instantiate(prefab, prefab.transform.position, prefab.transform.rotation);
            var pid = go.GetComponent<NetworkIdentity>();
            pid.netId = nextNetId++; pid.isServer = true; pid.owner = conn; pid.Init(); pid.Snapshot();
            conn.identity = pid; spawned[pid.netId] = pid;
            pid.StartCallbacks(true, false);
            foreach (var c in connections.Values) if (c.ready) Send(c, SpawnMessage(pid, c == conn));
        }

        static byte[] SpawnMessage(NetworkIdentity id, bool owner) => Wire.Message(Wire.Spawn, w =>
        {
            w.Write(id.netId); w.Write(owner);
            Wire.Write(w, typeof(Vector3), id.transform.position); Wire.Write(w, typeof(Quaternion), id.transform.rotation);
            Wire.WriteState(w, id, true, out _);
        });

        static byte[] MoveMessage(NetworkIdentity id) => Wire.Message(Wire.Move, w =>
        {
            w.Write(id.netId); Wire.Write(w, typeof(Vector3), id.lastPos); Wire.Write(w, typeof(Quaternion), id.lastRot);
        });

        static void Send(NetworkConnectionToClient c, byte[] msg) => NetworkLoop.transport.ServerSend(c.connectionId, msg);

        internal static void Broadcast(byte[] msg)
        {
            foreach (var c in connections.Values) if (c.ready) Send(c, msg);
        }

        // each frame: changed sync fields and moved transforms go to every ready client
        internal static void Sync()
        {
            // This runs every frame rather than at each behaviour's syncInterval as in Mirror, and
            // sends the exact position and rotation whenever they change, with none of the
            // interpolation of Mirror's NetworkTransform.
            List<uint> gone = null;
            foreach (var kv in spawned)
            {
                var id = kv.Value;
                if (id == null) { (gone ??= new List<uint>()).Add(kv.Key); continue; }
                var ms = new MemoryStream(); var w = new BinaryWriter(ms);
                w.Write(Wire.Sync); w.Write(id.netId); Wire.WriteState(w, id, false, out int n);
                if (n > 0) { w.Flush(); Broadcast(ms.ToArray()); }
                if (!id.hasTransform) continue;
                var t = id.transform;
                if (t.position == id.lastPos && t.rotation == id.lastRot) continue;
                id.lastPos = t.position; id.lastRot = t.rotation;
                Broadcast(MoveMessage(id));
            }
            if (gone == null) return;
            foreach (var n in gone) { spawned.Remove(n); if (n >= 100000) Broadcast(Wire.Message(Wire.Destroy, w => w.Write(n))); }
        }
    }

    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        static NetworkManager Manager => NetworkLoop.manager;

        internal static void Start(NetworkManager m)
        {
            NetworkLoop.Use(m);
            if (active || NetworkLoop.manager != m) return;
            active = true; isConnected = false;
            m.transport.ClientConnect(m.networkAddress);
        }

        internal static void Stop()
        {
            if (!active) return;
            NetworkLoop.transport.ClientDisconnect();
            Clear();
            try { Manager.OnClientDisconnect(); }
            finally { Manager.OnStopClient(); }
        }

        internal static void Clear()
        {
            foreach (var id in spawned.Values)
            {
                if (id == null) continue;
                id.isClient = false; id.isLocalPlayer = false;
                if (id.sceneId == 0 && !id.isServer) UnityEngine.Object.Destroy(id.gameObject);
            }
            spawned.Clear(); active = false; isConnected = false;
        }

        internal static void Send(byte[] msg) => NetworkLoop.transport.ClientSend(msg);

        /// <summary>
        /// Scene objects start on the client when it connects, whether or not the server holds
        /// them; in Mirror they stay disabled until the server's spawn message enables them.
        /// </summary>
        internal static void AddSceneObject(NetworkIdentity id)
        {
            id.isClient = true; id.Init(); id.MakeKinematic();
            spawned[id.netId] = id;
            id.StartCallbacks(false, false);
        }

        internal static void Handle(Transport.Event e)
        {
            if (!active) return;
            switch (e.kind)
            {
                case Transport.Kind.Connected:
                    isConnected = true;
                    foreach (var id in NetworkLoop.SceneObjects()) AddSceneObject(id);
                    Manager.OnClientConnect();
                    break;
                case Transport.Kind.Data: OnData(e.data); break;
                case Transport.Kind.Error: NetworkLoop.transport.OnClientError?.Invoke(e.error, e.reason); break;
                case Transport.Kind.Exception: NetworkLoop.transport.OnClientError?.Invoke(TransportError.Unexpected, e.ex.Message); break;
                case Transport.Kind.Disconnected:
                    NetworkLoop.transport.ClientDisconnect();
                    Clear();
                    Manager.OnClientDisconnect();
                    break;
            }
        }

        static void OnData(byte[] data)
        {
            byte type = 0;
            try
            {
                var r = new BinaryReader(new MemoryStream(data));
                type = r.ReadByte();
                if (type == Wire.Rpc)
                {
                    var (b, mi, args) = Wire.ReadCall(r, spawned);
                    if (b != null && !b.isServer) NetworkBehaviour.Invoke(b, mi, args);
                    return;
                }
                uint netId = r.ReadUInt32();
                spawned.TryGetValue(netId, out var id);
                if (type == Wire.Spawn) Spawn(r, netId);
                else if (id == null || id.isServer) return; // unknown here, or shared with the server in this process
                else if (type == Wire.Destroy) { spawned.Remove(netId); UnityEngine.Object.Destroy(id.gameObject); }
                else if (type == Wire.Sync) Wire.ApplyState(r, id, spawned);
                else if (type == Wire.Move)
                {
                    id.transform.position = (Vector3)Wire.Read(r, typeof(Vector3), spawned);
                    id.transform.rotation = (Quaternion)Wire.Read(r, typeof(Quaternion), spawned);
                }
            }
            catch (Exception e) { Debug.LogError($"NetworkClient: handling a message of type {type} caused an Exception: {e}"); }
        }

        static void Spawn(BinaryReader r, uint netId)
        {
            bool owner = r.ReadBoolean();
            var pos = (Vector3)Wire.Read(r, typeof(Vector3), spawned);
            var rot = (Quaternion)Wire.Read(r, typeof(Quaternion), spawned);
            if (spawned.TryGetValue(netId, out var old) && old != null) UnityEngine.Object.Destroy(old.gameObject);
            // Every spawn message instantiates playerPrefab, because the server here spawns only
            // player objects; Mirror looks up the prefab by the asset id that the spawn message
            // carries.
            var go = UnityEngine.Object.Instantiate(Manager.playerPrefab, pos, rot);
            var id = go.GetComponent<NetworkIdentity>();
            id.netId = netId; id.isClient = true; id.isLocalPlayer = owner; id.Init(); id.MakeKinematic();
            spawned[netId] = id;
            Wire.ApplyState(r, id, spawned);
            id.StartCallbacks(false, owner);
        }
    }
}
