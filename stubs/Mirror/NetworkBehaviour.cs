// Stand-in for Mirror's NetworkBehaviour, NetworkIdentity, NetworkTransform and the [Command]/[ClientRpc]/[SyncVar]
// attributes (Mirror networking library), written from the game's callers. The weaving step (Weaver/) puts a call to
// Weaved_SendCommand / Weaved_SendRpc at the start of every command and RPC method; the decisions are made here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
    /// <summary>
    /// This attribute takes no channel or includeOwner setting here, and an RPC goes to every ready
    /// client, with none of the interest management that limits a Mirror RPC to the object's
    /// observers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        internal uint sceneId;
        internal bool isServer, isClient, isLocalPlayer, hasTransform;
        internal NetworkConnectionToClient owner;
        internal NetworkBehaviour[] behaviours;
        internal object[][] last;               // server: values last sent, per behaviour and sync field
        internal Vector3 lastPos; internal Quaternion lastRot;
        internal static readonly List<NetworkIdentity> pending = new List<NetworkIdentity>();

        void Awake() { if (netId == 0) pending.Add(this); NetworkLoop.Hook(); }

        internal void Init()
        {
            behaviours = GetComponents<NetworkBehaviour>();
            hasTransform = GetComponent<NetworkTransform>() != null;
        }
        // server side: remember the current values as sent
        internal void Snapshot()
        {
            last = new object[behaviours.Length][];
            for (int i = 0; i < behaviours.Length; i++)
            {
                var fs = Wire.SyncFields(behaviours[i].GetType());
                last[i] = new object[fs.Length];
                for (int j = 0; j < fs.Length; j++) last[i][j] = fs[j].GetValue(behaviours[i]);
            }
            lastPos = transform.position; lastRot = transform.rotation;
        }
        internal void StartCallbacks(bool server, bool local)
        {
            foreach (var b in behaviours)
                try { if (server) b.OnStartServer(); else { b.OnStartClient(); if (local) b.OnStartLocalPlayer(); } }
                catch (Exception e) { Debug.LogError($"{(server ? "OnStartServer" : "OnStartClient")} of {b.GetType().Name} threw: {e}"); }
        }
        internal void MakeKinematic()
        {
            var rb = GetComponent<Rigidbody2D>();
            if (hasTransform && !isServer && rb != null) { rb.isKinematic = true; rb.linearVelocity = Vector2.zero; }
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;
        public NetworkIdentity netIdentity => identity != null && identity.gameObject == gameObject ? identity : identity = GetComponent<NetworkIdentity>();
        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public bool isServerOnly => isServer && !isClient;
        public uint netId => netIdentity.netId;
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }

        static NetworkBehaviour invokeTarget; static string invokeName;
        static bool Remote(NetworkBehaviour b, string name)
        {
            if (!ReferenceEquals(invokeTarget, b) || invokeName != name) return false;
            invokeTarget = null; return true;
        }
        // runs a received command or RPC body (the prologue sees the flag and lets the body run)
        internal static void Invoke(NetworkBehaviour b, MethodInfo mi, object[] args)
        {
            invokeTarget = b; invokeName = mi.Name;
            try { mi.Invoke(b, args); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            finally { invokeTarget = null; }
        }

        // prologue of [Command] methods: true = sent to the server, skip the body here
        public static bool Weaved_SendCommand(NetworkBehaviour b, string name, object[] args)
        {
            if (Remote(b, name)) return false;
            var id = b.netIdentity;
            // On the server the body runs at once, with no ownership check, even when no client is
            // active in this process; Mirror instead logs an error for a command called without an
            // active client.
            if (id.isServer) return false;
            if (!id.isClient || !NetworkClient.isConnected) { Debug.LogWarning($"Command {name} called on {b.name} without an active client."); return true; }
            // The client sends without checking that it owns the object, and only the server drops
            // such a call; Mirror warns about and drops a command that requires authority already
            // on the client.
            NetworkClient.Send(Wire.Call(Wire.Command, b, name, args));
            return true;
        }

        // prologue of [ClientRpc] methods: sent to every client; true = skip the body here (a server without a client)
        public static bool Weaved_SendRpc(NetworkBehaviour b, string name, object[] args)
        {
            if (Remote(b, name)) return false;
            var id = b.netIdentity;
            if (!id.isServer) { Debug.LogWarning($"ClientRpc {name} called on {b.name} without an active server."); return true; }
            NetworkServer.Broadcast(Wire.Call(Wire.Rpc, b, name, args));
            return !id.isClient;
        }
    }

    // Marks an object whose position and rotation the server sends to the clients (their copies' bodies are kinematic).
    public class NetworkTransform : NetworkBehaviour { }

    // Message ids and the binary encoding of arguments and sync fields.
    internal static class Wire
    {
        internal const byte Ready = 1, Command = 2, Spawn = 10, Destroy = 11, Sync = 12, Rpc = 13, Move = 14;
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static FieldInfo[] SyncFields(Type t)
        {
            if (fields.TryGetValue(t, out var r)) return r;
            var l = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(NetworkBehaviour); x = x.BaseType)
            {
                var own = new List<FieldInfo>();
                foreach (var f in x.GetFields(All)) if (f.IsDefined(typeof(SyncVarAttribute))) own.Add(f);
                l.InsertRange(0, own);
            }
            return fields[t] = l.ToArray();
        }

        internal static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var r)) return r;
            for (var x = t; x != null && r == null; x = x.BaseType) r = x.GetMethod(name, All);
            return methods[(t, name)] = r ?? throw new MissingMethodException(t.Name, name);
        }

        internal static void Hook(NetworkBehaviour b, FieldInfo f, object old, object now)
        {
            var h = f.GetCustomAttribute<SyncVarAttribute>().hook;
            if (string.IsNullOrEmpty(h)) return;
            try { Method(b.GetType(), h).Invoke(b, new[] { old, now }); }
            catch (Exception e) { Debug.LogError($"SyncVar hook {h} of {b.GetType().Name} threw: {(e.InnerException ?? e)}"); }
        }

        internal static byte[] Message(byte type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            w.Write(type); body(w); w.Flush();
            return ms.ToArray();
        }

        internal static byte[] Call(byte type, NetworkBehaviour b, string name, object[] args) => Message(type, w =>
        {
            var id = b.netIdentity;
            w.Write(id.netId); w.Write((byte)Array.IndexOf(id.behaviours, b)); w.Write(name);
            var ps = Method(b.GetType(), name).GetParameters();
            for (int i = 0; i < ps.Length; i++) Write(w, ps[i].ParameterType, args[i]);
        });

        // reads (netId, behaviour, method, args) of a call; null when the object is unknown here
        internal static (NetworkBehaviour, MethodInfo, object[]) ReadCall(BinaryReader r, Dictionary<uint, NetworkIdentity> ids)
        {
            uint netId = r.ReadUInt32(); int comp = r.ReadByte(); string name = r.ReadString();
            if (!ids.TryGetValue(netId, out var id) || id == null || id.behaviours == null || comp >= id.behaviours.Length)
            { Debug.LogWarning($"Mirror: call {name} for unknown object netId={netId}"); return (null, null, null); }
            var b = id.behaviours[comp];
            var mi = Method(b.GetType(), name);
            var ps = mi.GetParameters(); var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) args[i] = Read(r, ps[i].ParameterType, ids);
            return (b, mi, args);
        }

        /// <summary>
        /// Only the listed types can be sent. Any other type, such as double, byte, arrays or
        /// NetworkIdentity, throws here, where Mirror has built-in writers and readers for them.
        /// </summary>
        internal static void Write(BinaryWriter w, Type t, object v)
        {
            if (t.IsEnum) w.Write(Convert.ToInt64(v));
            else if (t == typeof(bool)) w.Write((bool)v);
            else if (t == typeof(int)) w.Write((int)v);
            else if (t == typeof(uint)) w.Write((uint)v);
            else if (t == typeof(long)) w.Write((long)v);
            else if (t == typeof(float)) w.Write((float)v);
            else if (t == typeof(string)) { w.Write(v != null); if (v != null) w.Write((string)v); }
            else if (t == typeof(Vector2)) { var x = (Vector2)v; w.Write(x.x); w.Write(x.y); }
            else if (t == typeof(Vector3)) { var x = (Vector3)v; w.Write(x.x); w.Write(x.y); w.Write(x.z); }
            else if (t == typeof(Quaternion)) { var x = (Quaternion)v; w.Write(x.x); w.Write(x.y); w.Write(x.z); w.Write(x.w); }
            else if (t == typeof(Color)) { var x = (Color)v; w.Write(x.r); w.Write(x.g); w.Write(x.b); w.Write(x.a); }
            else if (t == typeof(GameObject))
            {
                var go = (GameObject)v; var id = go != null ? go.GetComponent<NetworkIdentity>() : null;
                w.Write(id != null ? id.netId : 0u);
            }
            else throw new NotSupportedException($"Mirror stand-in cannot send a {t.Name}");
        }

        internal static object Read(BinaryReader r, Type t, Dictionary<uint, NetworkIdentity> ids)
        {
            if (t.IsEnum) return Enum.ToObject(t, r.ReadInt64());
            if (t == typeof(bool)) return r.ReadBoolean();
            if (t == typeof(int)) return r.ReadInt32();
            if (t == typeof(uint)) return r.ReadUInt32();
            if (t == typeof(long)) return r.ReadInt64();
            if (t == typeof(float)) return r.ReadSingle();
            if (t == typeof(string)) return r.ReadBoolean() ? r.ReadString() : null;
            if (t == typeof(Vector2)) return new Vector2(r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(Color)) return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (t == typeof(GameObject)) { uint n = r.ReadUInt32(); return n != 0 && ids.TryGetValue(n, out var id) && id != null ? id.gameObject : null; }
            throw new NotSupportedException($"Mirror stand-in cannot receive a {t.Name}");
        }

        // sync fields: all of them, or those changed since last sent (then remembered as sent, hooks run on a host)
        internal static void WriteState(BinaryWriter w, NetworkIdentity id, bool all, out int count)
        {
            long at = w.BaseStream.Position; w.Write((ushort)0); count = 0;
            for (int i = 0; i < id.behaviours.Length; i++)
            {
                var b = id.behaviours[i]; if (b == null) continue;
                var fs = SyncFields(b.GetType());
                for (int j = 0; j < fs.Length; j++)
                {
                    var v = fs[j].GetValue(b); var old = id.last[i][j];
                    if (!all && Equals(v, old)) continue;
                    w.Write((byte)i); w.Write((byte)j); Write(w, fs[j].FieldType, v); count++;
                    if (all) continue;
                    id.last[i][j] = v;
                    // On a host the hook runs here, at the once-per-frame comparison, not at
                    // assignment as with Mirror's weaved SyncVar setter; a value changed and
                    // changed back within one frame fires no hook at all.
                    if (id.isClient) Hook(b, fs[j], old, v);
                }
            }
            long end = w.BaseStream.Position; w.BaseStream.Position = at; w.Write((ushort)count); w.BaseStream.Position = end;
        }

        internal static void ApplyState(BinaryReader r, NetworkIdentity id, Dictionary<uint, NetworkIdentity> ids)
        {
            int n = r.ReadUInt16();
            for (int k = 0; k < n; k++)
            {
                var b = id.behaviours[r.ReadByte()];
                var f = SyncFields(b.GetType())[r.ReadByte()];
                var v = Read(r, f.FieldType, ids); var old = f.GetValue(b);
                f.SetValue(b, v);
                if (!Equals(old, v)) Hook(b, f, old, v);
            }
        }
    }
}
