// Stand-in of Unity Gaming Services Relay (Unity.Services.Relay): the relay is this machine. An allocation
// listens on a loopback port (the relay address is 127.0.0.1 unless EVLARIX_RELAY_HOST says otherwise), and
// its join code names that port through a small registry file in the temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay.Utilities;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay
{
    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    /// <summary>A refused request; the message starts with the reason (e.g. JoinCodeNotFound).</summary>
    public class RelayServiceException : Exception
    {
        public RelayServiceException(string reason, string message) : base(reason + ": " + message) { }
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new LocalRelay();
        static readonly Dictionary<Guid, Allocation> allocations = new Dictionary<Guid, Allocation>();

        sealed class LocalRelay : IRelayService
        {

            public Task<Allocation> CreateAllocationAsync(int maxConnections)
            {
                var listener = new TcpListener(RelayAddress.Host, 0);
                listener.Start();
                var a = new Allocation { AllocationId = Guid.NewGuid(), Listener = listener };
                lock (allocations) allocations[a.AllocationId] = a;
                return Task.FromResult(a);
            }

            public async Task<string> GetJoinCodeAsync(Guid allocationId)
            {
                Allocation a;
                lock (allocations)
                    if (!allocations.TryGetValue(allocationId, out a))
                        throw new RelayServiceException("AllocationNotFound", "allocation not found");
                if (a.JoinCode == null)
                {
                    Directory.CreateDirectory(RelayAddress.RegistryDir);
                    // 6 letters and digits, without the ones that read alike (0/O, 1/I).
                    const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
                    var rnd = new Random();
                    string code;
                    do
                    {
                        var c = new char[6];
                        for (int i = 0; i < c.Length; i++) c[i] = chars[rnd.Next(chars.Length)];
                        code = new string(c);
                    } while (File.Exists(RelayAddress.RegistryFile(code)));
                    File.WriteAllText(RelayAddress.RegistryFile(code), ((IPEndPoint)a.Listener.LocalEndpoint).Port.ToString());
                    a.JoinCode = code;
                }
                return a.JoinCode;
            }

            public async Task<JoinAllocation> JoinAllocationAsync(string joinCode)
            {
                string file = string.IsNullOrEmpty(joinCode) ? null : RelayAddress.RegistryFile(joinCode.ToUpperInvariant());
                if (file == null || !File.Exists(file) || !int.TryParse(File.ReadAllText(file).Trim(), out int port))
                    throw new RelayServiceException("JoinCodeNotFound", "join code not found: " + joinCode);
                return new JoinAllocation { HostEndPoint = new IPEndPoint(RelayAddress.Host, port) };
            }
        }

        /// <summary>The allocation ends with the host's driver: the port closes and the code is forgotten.</summary>
        internal static void Release(Allocation a)
        {
            lock (allocations) allocations.Remove(a.AllocationId);
            try { a.Listener?.Stop(); } catch { }
            if (a.JoinCode != null) try { File.Delete(RelayAddress.RegistryFile(a.JoinCode)); } catch { }
        }
    }
}

namespace Unity.Services.Relay.Models
{
    /// <summary>The host's allocation: the loopback port the guest comes to.</summary>
    public class Allocation
    {
        public Guid AllocationId { get; internal set; }
        internal TcpListener Listener;
        internal string JoinCode;
    }

    /// <summary>The guest's allocation: where the host's allocation listens.</summary>
    public class JoinAllocation
    {
        internal IPEndPoint HostEndPoint;
    }
}
