// Stand-in of Unity Transport (Unity.Networking.Transport, .Relay, .Utilities): a small working replacement
// that moves the bytes between the two players over TCP through the relay's address on this machine, reliable
// and in order. Everything is polled: nothing blocks, and ScheduleUpdate/ScheduleFlushSend do their work at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Relay;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;

namespace Unity.Networking.Transport
{
    public struct NetworkEndPoint
    {
        /// <summary>Any local address; through the relay the driver is reached by its allocation.</summary>
        public static NetworkEndPoint AnyIpv4 => default;
    }

    public struct NetworkPipeline
    {
        internal int Id;
    }

    /// <summary>Pipeline stages: TCP already sends a message of any size whole and in order.</summary>
    public struct FragmentationPipelineStage { }
    public struct ReliableSequencedPipelineStage { }

    public struct NetworkEvent
    {
        public enum Type { Empty, Data, Connect, Disconnect }
    }

    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        internal int Id;

        public bool IsCreated => Id != 0;

        public bool Equals(NetworkConnection other) => Id == other.Id;
        public override bool Equals(object obj) => obj is NetworkConnection c && Equals(c);
        public override int GetHashCode() => Id;
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.Id == b.Id;
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.Id != b.Id;
    }

    public class NetworkSettings
    {
        internal RelayServerData Relay;
        internal int PayloadCapacity, WindowSize;
    }

    /// <summary>One received message.</summary>
    public struct DataStreamReader
    {
        internal byte[] Data;
        int pos;

        internal DataStreamReader(byte[] data) { Data = data; pos = 0; }

        public int Length => Data == null ? 0 : Data.Length;

        public void ReadBytes(NativeArray<byte> array)
        {
            // Reading past the message throws IndexOutOfRangeException here, whereas Unity
            // Transport's reader logs an error and counts a failed read.
            for (int i = 0; i < array.Length; i++) array[i] = Data[pos++];
        }
    }

    /// <summary>One message being written between BeginSend and EndSend.</summary>
    public struct DataStreamWriter
    {
        internal byte[] Buffer;
        internal int Length;
        internal NetworkConnection Connection;

        public void WriteBytes(NativeArray<byte> value)
        {
            if (Length + value.Length > Buffer.Length) Array.Resize(ref Buffer, Length + value.Length);
            value.ToArray().CopyTo(Buffer, Length);
            Length += value.Length;
        }
    }

    public struct NetworkDriver : IDisposable
    {
        Driver d;

        public bool IsCreated => d != null && !d.Disposed;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { d = new Driver(settings) };

        /// <summary>
        /// The stage types are ignored and the pipeline only gets a running number, unlike Unity
        /// Transport, which builds the pipeline from its stages.
        /// </summary>
        public NetworkPipeline CreatePipeline(params Type[] stages) => new NetworkPipeline { Id = ++d.Pipelines };

        /// <summary>
        /// Binds nothing, ignores the endpoint and always returns 0; Unity Transport's Bind opens
        /// the socket and returns an error code on failure.
        /// </summary>
        public int Bind(NetworkEndPoint endpoint) => 0;

        /// <summary>The host listens on its allocation's port.</summary>
        public int Listen()
        {
            d.Listener = d.Settings.Relay.Allocation?.Listener;
            return d.Listener == null ? -1 : 0;
        }

        /// <summary>The guest goes to the host's allocation; Connect (or Disconnect) comes with a later update.</summary>
        public NetworkConnection Connect()
        {
            // Takes no endpoint, unlike Unity Transport's Connect, which is given one; the host's
            // address comes from the relay data in the settings.
            var ep = d.Settings.Relay.HostEndPoint;
            var sock = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            var link = d.Add(sock);
            link.Connecting = sock.ConnectAsync(ep);
            return new NetworkConnection { Id = link.Id };
        }

        public NetworkConnection Accept() =>
            d.Accepted.Count > 0 ? new NetworkConnection { Id = d.Accepted.Dequeue() } : default;

        public JobHandle ScheduleUpdate()
        {
            d.Update();
            return default;
        }

        public JobHandle ScheduleFlushSend()
        {
            foreach (var link in d.Links.Values) d.Flush(link);
            return default;
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader)
        {
            reader = default;
            if (!d.Links.TryGetValue(connection.Id, out var link) || link.Events.Count == 0) return NetworkEvent.Type.Empty;
            var (type, data) = link.Events.Dequeue();
            if (type == NetworkEvent.Type.Data) reader = new DataStreamReader(data);
            if (type == NetworkEvent.Type.Disconnect) d.Links.Remove(link.Id);
            return type;
        }

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            // The buffer starts at requiredPayloadSize and grows on write; Unity Transport's
            // writer has a fixed capacity and marks a write past it as failed.
            writer = new DataStreamWriter { Buffer = new byte[requiredPayloadSize], Connection = connection };
            return d.Links.TryGetValue(connection.Id, out var link) && !link.Closed && link.Connecting == null ? 0 : -1;
        }

        /// <summary>Queues the message, framed by its length, for the next flush; returns its size.</summary>
        public int EndSend(DataStreamWriter writer)
        {
            if (!d.Links.TryGetValue(writer.Connection.Id, out var link) || link.Closed) return -1;
            link.Out.Write(BitConverter.GetBytes(writer.Length), 0, 4);
            link.Out.Write(writer.Buffer, 0, writer.Length);
            return writer.Length;
        }

        public int Disconnect(NetworkConnection connection)
        {
            if (!d.Links.TryGetValue(connection.Id, out var link)) return -1;
            d.Close(link);
            d.Links.Remove(link.Id);
            return 0;
        }

        public void Dispose()
        {
            if (!IsCreated) return;
            foreach (var link in d.Links.Values) d.Close(link);
            d.Links.Clear();
            // Releasing the allocation belongs to this stub; Unity Transport's driver does not
            // call the Relay service on Dispose.
            if (d.Settings.Relay.Allocation != null) RelayService.Release(d.Settings.Relay.Allocation);
            d.Disposed = true;
        }

        /// <summary>One TCP connection of the driver.</summary>
        sealed class Link
        {
            public int Id;
            public Socket Sock;
            public Task Connecting;           // the guest's connect, until it is done
            public bool Closed;
            public readonly Queue<(NetworkEvent.Type, byte[])> Events = new Queue<(NetworkEvent.Type, byte[])>();
            public readonly MemoryStream In = new MemoryStream();   // received bytes not yet a whole message
            public readonly MemoryStream Out = new MemoryStream();  // framed messages not yet sent
        }

        sealed class Driver
        {
            public readonly NetworkSettings Settings;
            public readonly Dictionary<int, Link> Links = new Dictionary<int, Link>();
            public readonly Queue<int> Accepted = new Queue<int>();
            public TcpListener Listener;
            public int Pipelines, NextId;
            public bool Disposed;
            readonly byte[] buf = new byte[8192];

            public Driver(NetworkSettings settings) { Settings = settings; }

            public Link Add(Socket sock)
            {
                var link = new Link { Id = ++NextId, Sock = sock };
                Links[link.Id] = link;
                return link;
            }

            public void Update()
            {
                while (Listener != null && Listener.Pending())
                {
                    var sock = Listener.AcceptSocket();
                    sock.NoDelay = true;
                    sock.Blocking = false;
                    Accepted.Enqueue(Add(sock).Id);
                }
                foreach (var link in Links.Values)
                {
                    if (link.Closed) continue;
                    if (link.Connecting != null)
                    {
                        if (!link.Connecting.IsCompleted) continue;
                        bool ok = link.Connecting.Status == TaskStatus.RanToCompletion;
                        link.Connecting = null;
                        if (!ok) { Lost(link); continue; }
                        link.Sock.Blocking = false;
                        link.Events.Enqueue((NetworkEvent.Type.Connect, null));
                    }
                    Receive(link);
                    if (!link.Closed) Flush(link);
                }
            }

            void Receive(Link link)
            {
                while (true)
                {
                    int n = link.Sock.Receive(buf, 0, buf.Length, SocketFlags.None, out SocketError err);
                    if (err == SocketError.WouldBlock) break;
                    if (err != SocketError.Success || n == 0) { Split(link); Lost(link); return; }
                    link.In.Write(buf, 0, n);
                }
                Split(link);
            }

            /// <summary>Turns the whole messages received so far into Data events, in order.</summary>
            static void Split(Link link)
            {
                var all = link.In.GetBuffer();
                int len = (int)link.In.Length, at = 0;
                while (len - at >= 4)
                {
                    int size = BitConverter.ToInt32(all, at);
                    if (len - at - 4 < size) break;
                    var msg = new byte[size];
                    Array.Copy(all, at + 4, msg, 0, size);
                    link.Events.Enqueue((NetworkEvent.Type.Data, msg));
                    at += 4 + size;
                }
                if (at == 0) return;
                var rest = new byte[len - at];
                Array.Copy(all, at, rest, 0, rest.Length);
                link.In.SetLength(0);
                link.In.Write(rest, 0, rest.Length);
            }

            public void Flush(Link link)
            {
                if (link.Closed || link.Connecting != null || link.Out.Length == 0) return;
                var all = link.Out.GetBuffer();
                int len = (int)link.Out.Length, at = 0;
                while (at < len)
                {
                    int n = link.Sock.Send(all, at, len - at, SocketFlags.None, out SocketError err);
                    if (err == SocketError.WouldBlock) break;
                    if (err != SocketError.Success) { Lost(link); return; }
                    at += n;
                }
                var rest = new byte[len - at];
                Array.Copy(all, at, rest, 0, rest.Length);
                link.Out.SetLength(0);
                link.Out.Write(rest, 0, rest.Length);
            }

            /// <summary>The other side went away (or never came): a Disconnect event after what arrived.</summary>
            void Lost(Link link)
            {
                link.Closed = true;
                link.Events.Enqueue((NetworkEvent.Type.Disconnect, null));
                try { link.Sock.Close(); } catch { }
            }

            /// <summary>This side ends the connection: what is queued goes out first.</summary>
            public void Close(Link link)
            {
                if (!link.Closed && link.Connecting == null)
                {
                    try
                    {
                        link.Sock.Blocking = true;
                        if (link.Out.Length > 0) link.Sock.Send(link.Out.GetBuffer(), 0, (int)link.Out.Length, SocketFlags.None);
                        link.Sock.Shutdown(SocketShutdown.Send);
                    }
                    catch { }
                }
                link.Closed = true;
                try { link.Sock.Close(); } catch { }
            }
        }
    }
}

namespace Unity.Networking.Transport.Utilities
{
    public static class PipelineSettingsExtensions
    {
        public static NetworkSettings WithFragmentationStageParameters(this NetworkSettings settings, int payloadCapacity = 4096)
        {
            // Stored but never read here, so no payload limit applies, unlike Unity Transport,
            // where it bounds a fragmented message.
            settings.PayloadCapacity = payloadCapacity;
            return settings;
        }

        public static NetworkSettings WithReliableStageParameters(this NetworkSettings settings, int windowSize = 32)
        {
            settings.WindowSize = windowSize;
            return settings;
        }
    }
}

namespace Unity.Networking.Transport.Relay
{
    /// <summary>Where the driver meets the other player: the host's allocation, or the host's address for the guest.</summary>
    public struct RelayServerData
    {
        internal Allocation Allocation;
        internal IPEndPoint HostEndPoint;

        /// <summary>
        /// connectionType is ignored in both constructors; Unity Transport uses it to choose UDP or
        /// DTLS towards the relay.
        /// </summary>
        public RelayServerData(Allocation allocation, string connectionType)
        {
            Allocation = allocation;
            HostEndPoint = null;
        }

        public RelayServerData(JoinAllocation allocation, string connectionType)
        {
            Allocation = null;
            HostEndPoint = allocation.HostEndPoint;
        }
    }

    public static class RelaySettingsExtensions
    {
        public static NetworkSettings WithRelayParameters(this NetworkSettings settings, ref RelayServerData serverData, int relayConnectionKeepAliveTimeMS = 9000)
        {
            // The keep-alive time is ignored, unlike Unity Transport, which pings the relay at
            // that interval.
            settings.Relay = serverData;
            return settings;
        }
    }
}

namespace Unity.Networking.Transport.Relay.Utilities
{
    /// <summary>The relay's address on this machine: 127.0.0.1 unless EVLARIX_RELAY_HOST names another, and the
    /// folder where join codes name the ports of the allocations.</summary>
    internal static class RelayAddress
    {
        public static IPAddress Host
        {
            get
            {
                string h = Environment.GetEnvironmentVariable("EVLARIX_RELAY_HOST");
                if (string.IsNullOrWhiteSpace(h)) return IPAddress.Loopback;
                if (IPAddress.TryParse(h.Trim(), out var ip)) return ip;
                return Array.Find(Dns.GetHostAddresses(h.Trim()), a => a.AddressFamily == AddressFamily.InterNetwork)
                       ?? IPAddress.Loopback;
            }
        }

        public static string RegistryDir => Path.Combine(Path.GetTempPath(), "evlarix-relay");

        public static string RegistryFile(string code) => Path.Combine(RegistryDir, code);
    }
}
