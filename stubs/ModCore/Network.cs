// Stand-in for the Mod Core API's policy registry and network router (MELNOTO.ModCore.API): a small working
// replacement written from its callers. The registry keeps each module's accepted policy snapshot and
// refuses what its descriptor or a higher revision does not allow; the router carries messages between a
// server peer and its client peers in one process, each peer's ZNet current while its handlers run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;

namespace MELNOTO.ModCore.API
{
    public sealed record PolicyDescriptor(ModuleId Module, ushort SchemaVersion, int MaximumBytes, Func<byte[], string> Validate);

    public sealed record PolicySnapshot(ModuleId Module, ushort SchemaVersion, long Revision, byte[] Payload, bool Authoritative);

    public interface IAuthoritativePolicyRegistry
    {
        IDisposable Register(PolicyDescriptor descriptor);
        bool TryApply(ModuleId module, long revision, byte[] payload, bool authoritative, out PolicySnapshot snapshot, out string rejection);
    }

    public sealed class PolicyRegistry : IAuthoritativePolicyRegistry
    {
        private readonly Dictionary<ModuleId, PolicyDescriptor> _descriptors = new Dictionary<ModuleId, PolicyDescriptor>();
        private readonly Dictionary<ModuleId, PolicySnapshot> _snapshots = new Dictionary<ModuleId, PolicySnapshot>();

        /// <summary>Disposing forgets the descriptor and the module's accepted snapshot.</summary>
        public IDisposable Register(PolicyDescriptor descriptor)
        {
            if (_descriptors.ContainsKey(descriptor.Module)) throw new InvalidOperationException("Policy of " + descriptor.Module.Value + " is already registered.");
            _descriptors.Add(descriptor.Module, descriptor);
            return new Registration(() =>
            {
                _descriptors.Remove(descriptor.Module);
                _snapshots.Remove(descriptor.Module);
            });
        }

        public bool TryApply(ModuleId module, long revision, byte[] payload, bool authoritative, out PolicySnapshot snapshot, out string rejection)
        {
            snapshot = null;
            if (!_descriptors.TryGetValue(module, out var descriptor))
                rejection = "Module " + module.Value + " has no registered policy.";
            else if (payload == null || payload.Length > descriptor.MaximumBytes)
                rejection = "Policy payload exceeds " + descriptor.MaximumBytes + " bytes.";
            else if ((rejection = descriptor.Validate(payload) ?? string.Empty).Length != 0) { }
            else if (_snapshots.TryGetValue(module, out var last) && revision <= last.Revision)
                rejection = "Policy revision " + revision + " is not above " + last.Revision + ".";
            else
            {
                snapshot = new PolicySnapshot(module, descriptor.SchemaVersion, revision, payload, authoritative);
                _snapshots[module] = snapshot;
                return true;
            }
            return false;
        }

        public bool TryGetSnapshot(ModuleId module, out PolicySnapshot snapshot) => _snapshots.TryGetValue(module, out snapshot);
    }

    public enum NetworkDirection { ClientToServer, ServerToClient }

    [Flags]
    public enum NetworkMessageFlags { None = 0, Reliable = 1, Ordered = 2, RequestResponse = 4, Response = 8 }

    public sealed record NetworkMessageDescriptor(ModuleId Module, ushort MessageId, int ProtocolVersion, NetworkDirection Direction,
        int MaximumBytes, ulong RequiredCapabilities);

    public sealed record NetworkMessageContext(long PeerId, long CorrelationId);

    public interface INetworkRouter
    {
        IDisposable Register(NetworkMessageDescriptor descriptor, Action<NetworkMessageContext, ZPackage> handler);
        void SendToServer(NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags);
        void SendToPeer(long peerId, NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags);
        void Broadcast(NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags);
        long NextCorrelationId();
    }

    public sealed class NetworkRouter : INetworkRouter
    {
        private static long s_nextPeerId;
        private readonly Dictionary<(ModuleId, ushort), (NetworkMessageDescriptor Descriptor, Action<NetworkMessageContext, ZPackage> Handler)> _handlers
            = new Dictionary<(ModuleId, ushort), (NetworkMessageDescriptor, Action<NetworkMessageContext, ZPackage>)>();
        private readonly List<NetworkRouter> _clients = new List<NetworkRouter>();
        private NetworkRouter _server;
        private long _nextCorrelationId;

        public long PeerId { get; } = Interlocked.Increment(ref s_nextPeerId);
        /// <summary>This peer's ZNet, made current while its handlers run; null leaves the current one.</summary>
        public ZNet LocalZNet { get; set; }

        /// <summary>Makes this router the server of a client peer.</summary>
        public void Connect(NetworkRouter client)
        {
            client._server = this;
            _clients.Add(client);
        }

        public IDisposable Register(NetworkMessageDescriptor descriptor, Action<NetworkMessageContext, ZPackage> handler)
        {
            var key = (descriptor.Module, descriptor.MessageId);
            if (_handlers.ContainsKey(key)) throw new InvalidOperationException("Message " + descriptor.MessageId + " is already registered.");
            _handlers.Add(key, (descriptor, handler));
            return new Registration(() => _handlers.Remove(key));
        }

        public void SendToServer(NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags)
        {
            Require(descriptor, NetworkDirection.ClientToServer);
            _server?.Deliver(this, descriptor, payload, correlationId);
        }

        public void SendToPeer(long peerId, NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags)
        {
            Require(descriptor, NetworkDirection.ServerToClient);
            _clients.Find(client => client.PeerId == peerId)?.Deliver(this, descriptor, payload, correlationId);
        }

        public void Broadcast(NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId, NetworkMessageFlags flags)
        {
            Require(descriptor, NetworkDirection.ServerToClient);
            foreach (var client in _clients.ToList()) client.Deliver(this, descriptor, payload, correlationId);
        }

        public long NextCorrelationId() => Interlocked.Increment(ref _nextCorrelationId);

        private static void Require(NetworkMessageDescriptor descriptor, NetworkDirection direction)
        {
            if (descriptor.Direction != direction) throw new InvalidOperationException("Message " + descriptor.MessageId + " goes " + descriptor.Direction + ".");
        }

        /// <summary>Drops a message over its size limit, of another protocol version, or with no handler here.</summary>
        private void Deliver(NetworkRouter sender, NetworkMessageDescriptor descriptor, ZPackage payload, long correlationId)
        {
            if (payload.Size() > descriptor.MaximumBytes || !_handlers.TryGetValue((descriptor.Module, descriptor.MessageId), out var entry)
                || entry.Descriptor.ProtocolVersion != descriptor.ProtocolVersion) return;
            var previous = LocalZNet ? ZNet.SetCurrent(LocalZNet) : null;
            try { entry.Handler(new NetworkMessageContext(sender.PeerId, correlationId), new ZPackage(payload.GetArray())); }
            finally { if (LocalZNet) ZNet.SetCurrent(previous); }
        }
    }

    public static class PluginConfigFiles
    {
        private static readonly Dictionary<string, ConfigFile> s_files = new Dictionary<string, ConfigFile>();

        /// <summary>Shares a plugin's config file with Mod Core; returns the file.</summary>
        public static ConfigFile Attach(BaseUnityPlugin plugin, ConfigFile file)
        {
            s_files[plugin.Info.Metadata.GUID] = file;
            return file;
        }
    }
}
