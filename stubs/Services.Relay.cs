// Stand-in for Unity Relay (Unity.Services.Relay), a game server: allocations with join codes on a
// relay at this machine's address (127.0.0.1).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    public class RelayServer { public string IpV4; public int Port; }

    public class Allocation
    {
        public Guid AllocationId;
        public RelayServer RelayServer;
        public byte[] AllocationIdBytes, Key, ConnectionData;
    }

    public class JoinAllocation : Allocation { public byte[] HostConnectionData; }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : Exception
    {
        public RelayServiceException(string message) : base(message) { }
    }

    public class RelayService
    {
        public static readonly RelayService Instance = new();
        readonly Dictionary<string, Allocation> byCode = new();
        readonly Dictionary<Guid, Allocation> allocations = new();
        readonly System.Random random = new();
        int nextPort = 7777;

        RelayService() => UnityEngine.Host.Resetting += () => { byCode.Clear(); allocations.Clear(); };

        Allocation Allocate<T>() where T : Allocation, new()
        {
            var id = Guid.NewGuid();
            var bytes = new byte[16];
            random.NextBytes(bytes);
            return new T { AllocationId = id, AllocationIdBytes = id.ToByteArray(), Key = bytes, ConnectionData = bytes.Take(8).ToArray(),
                RelayServer = new RelayServer { IpV4 = "127.0.0.1", Port = nextPort++ } };
        }

        /// <summary>
        /// Unlike Unity Relay, which needs Unity Services initialised and the player signed in and
        /// answers over the network, this stub checks neither and returns an already completed
        /// task.
        /// </summary>
        public Task<Allocation> CreateAllocationAsync(int maxConnections)
        {
            if (maxConnections < 1 || maxConnections > 100) throw new RelayServiceException("Max connections must be from 1 to 100");
            var a = Allocate<Allocation>();
            return Task.FromResult(allocations[a.AllocationId] = a);
        }

        public Task<string> GetJoinCodeAsync(Guid allocationId)
        {
            if (!allocations.TryGetValue(allocationId, out var a)) throw new RelayServiceException("Allocation not found");
            var code = new string(Enumerable.Range(0, 6).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[random.Next(32)]).ToArray());
            byCode[code] = a;
            return Task.FromResult(code);
        }

        public Task<JoinAllocation> JoinAllocationAsync(string joinCode)
        {
            if (joinCode == null || !byCode.TryGetValue(joinCode, out var host)) throw new RelayServiceException("Join code not found");
            var join = (JoinAllocation)Allocate<JoinAllocation>();
            join.RelayServer = host.RelayServer;
            join.HostConnectionData = host.ConnectionData;
            return Task.FromResult(join);
        }
    }
}
