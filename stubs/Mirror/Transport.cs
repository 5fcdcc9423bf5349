// Stand-in for Mirror's Transport layer (Mirror networking library): Transport, TransportError and a TCP transport
// (Mirror.SimpleWeb.SimpleWebTransport) over System.Net.Sockets on 127.0.0.1, written from the game's callers.
// Frames are a 4-byte little-endian length and a payload; background threads read sockets into a queue
// that the main thread drains (NetworkLoop, from Engine.EarlyUpdate); sends are buffered and flushed from Engine.LateFrame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Mirror's TransportError also has Timeout, Congestion, InvalidSend and ConnectionClosed; this
    /// stub has only four values.
    /// </summary>
    public enum TransportError { DnsResolve, Refused, InvalidReceive, Unexpected }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
        public Action<TransportError, string> OnClientError;

        internal enum Kind { Connected, Data, Disconnected, Error, Exception }
        internal struct Event { public bool server; public Kind kind; public int conn; public byte[] data; public TransportError error; public string reason; public Exception ex; }
        internal readonly ConcurrentQueue<Event> events = new ConcurrentQueue<Event>();

        /// <summary>
        /// Mirror's Transport declares these as public abstract methods, with ServerStart returning
        /// void and sends taking an ArraySegment&lt;byte&gt; and a channel id; here they are
        /// internal, ServerStart reports success as a bool, and sends take a whole byte array with
        /// no channel.
        /// </summary>
        internal abstract bool ServerStart();
        internal abstract void ServerStop();
        internal abstract void ServerSend(int connId, byte[] payload);
        internal abstract void ServerDisconnect(int connId);
        internal abstract void ClientConnect(string address);
        internal abstract void ClientSend(byte[] payload);
        internal abstract void ClientDisconnect();
        internal abstract bool IsCurrentClient(int tag);
        internal abstract void Flush();
    }
}

namespace Mirror.SimpleWeb
{
    /// <summary>
    /// Mirror's SimpleWebTransport speaks WebSocket framing; this stub sends raw TCP frames of a
    /// 4-byte length and a payload, so WebSocket clients cannot connect to it.
    /// </summary>
    public class SimpleWebTransport : Transport
    {
        public ushort port = 7778;
        /// <summary>
        /// Mirror's SimpleWebTransport defaults its maximum message size to 16 KiB; this limit is
        /// 16 MiB and has no setting.
        /// </summary>
        const int MaxMessage = 16 << 20;

        sealed class Peer
        {
            public int id; public TcpClient tcp; public Stream stream; public volatile bool closed;
            public readonly MemoryStream outBuf = new MemoryStream();
        }

        TcpListener listener;
        readonly ConcurrentDictionary<int, Peer> peers = new ConcurrentDictionary<int, Peer>();
        int lastConnId, lastClientTag;
        Peer client;

        internal override bool ServerStart()
        {
            // The listener binds only to the loopback address, unlike Mirror's SimpleWebTransport,
            // which accepts connections on all interfaces.
            try { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
            catch (Exception e) { Debug.LogError($"SimpleWebTransport: server could not listen on port {port}: {e.Message}"); listener = null; return false; }
            var l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var tcp = l.AcceptTcpClient();
                        tcp.NoDelay = true;
                        var p = new Peer { id = Interlocked.Increment(ref lastConnId), tcp = tcp, stream = tcp.GetStream() };
                        peers[p.id] = p;
                        events.Enqueue(new Event { server = true, kind = Kind.Connected, conn = p.id });
                        new Thread(() => ReadLoop(p, true)) { IsBackground = true, Name = "Mirror server read" }.Start();
                    }
                }
                catch (Exception) { } // listener stopped
            }) { IsBackground = true, Name = "Mirror accept" }.Start();
            return true;
        }

        internal override void ServerStop()
        {
            listener?.Stop(); listener = null;
            foreach (var p in peers.Values) Close(p);
            peers.Clear();
        }

        internal override void ServerSend(int connId, byte[] payload) { if (peers.TryGetValue(connId, out var p)) Append(p, payload); }
        internal override void ServerDisconnect(int connId) { if (peers.TryRemove(connId, out var p)) Close(p); }

        internal override void ClientConnect(string address)
        {
            if (client != null) Close(client);
            var p = client = new Peer { id = -Interlocked.Increment(ref lastClientTag) };
            string host = string.IsNullOrEmpty(address) || address == "localhost" ? "127.0.0.1" : address;
            ushort prt = port;
            new Thread(() =>
            {
                try
                {
                    var tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                    lock (p) { if (p.closed) { tcp.Dispose(); return; } p.tcp = tcp; }
                    tcp.Connect(host, prt);
                    p.stream = tcp.GetStream();
                }
                catch (Exception e)
                {
                    if (p.closed) return;
                    var err = e is SocketException se && se.SocketErrorCode == SocketError.ConnectionRefused ? TransportError.Refused
                        : e is SocketException se2 && se2.SocketErrorCode == SocketError.HostNotFound ? TransportError.DnsResolve : TransportError.Unexpected;
                    events.Enqueue(new Event { kind = Kind.Error, conn = p.id, error = err, reason = $"Failed to connect to {host}:{prt}: {e.Message}" });
                    events.Enqueue(new Event { kind = Kind.Disconnected, conn = p.id });
                    return;
                }
                events.Enqueue(new Event { kind = Kind.Connected, conn = p.id });
                ReadLoop(p, false);
            }) { IsBackground = true, Name = "Mirror client" }.Start();
        }

        internal override bool IsCurrentClient(int tag) => client != null && client.id == tag;
        internal override void ClientSend(byte[] payload) { if (client != null && client.stream != null) Append(client, payload); }
        internal override void ClientDisconnect() { if (client != null) { Close(client); client = null; } }

        internal override void Flush()
        {
            foreach (var p in peers.Values) Write(p);
            if (client != null) Write(client);
        }

        void ReadLoop(Peer p, bool server)
        {
            var head = new byte[4];
            try
            {
                while (true)
                {
                    p.stream.ReadExactly(head);
                    int len = BitConverter.ToInt32(head);
                    if (len < 1 || len > MaxMessage)
                    {
                        events.Enqueue(new Event { server = server, kind = Kind.Error, conn = p.id, error = TransportError.InvalidReceive, reason = $"invalid message length {len}" });
                        break;
                    }
                    var data = new byte[len];
                    p.stream.ReadExactly(data);
                    events.Enqueue(new Event { server = server, kind = Kind.Data, conn = p.id, data = data });
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { if (!p.closed) events.Enqueue(new Event { server = server, kind = Kind.Exception, conn = p.id, ex = e }); }
            if (p.closed) return;
            Close(p, false);
            if (server) peers.TryRemove(p.id, out _);
            events.Enqueue(new Event { server = server, kind = Kind.Disconnected, conn = p.id });
        }

        static void Append(Peer p, byte[] payload)
        {
            lock (p) { p.outBuf.Write(BitConverter.GetBytes(payload.Length)); p.outBuf.Write(payload); }
        }

        static void Write(Peer p)
        {
            byte[] buf;
            lock (p) { if (p.closed || p.stream == null || p.outBuf.Length == 0) return; buf = p.outBuf.ToArray(); p.outBuf.SetLength(0); }
            try { p.stream.Write(buf); }
            catch (Exception) { try { p.tcp?.Close(); } catch (Exception) { } } // the read loop reports the loss
        }

        static void Close(Peer p, bool flush = true)
        {
            if (flush) Write(p);
            lock (p) { if (p.closed) return; p.closed = true; }
            try { p.tcp?.Close(); } catch (Exception) { }
        }
    }
}
