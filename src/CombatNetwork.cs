/*
 * Keeps one combat policy in force on both sides of a session, with the server as the source. On
 * the server, Tick rebuilds the policy only when the dirty flag is set, applies changed bytes
 * through the policy registry under a new revision and broadcasts them; OnPolicyRequest answers a
 * single peer, building the policy first if none was applied yet. On a client, Tick disables
 * combat rules and asks the server once a second until OnPolicySnapshot passes a packet to
 * TryApplyPolicy. Each path that applies a policy also replaces the shared Plugin.Policy. The
 * constructor registers the policy and both message handlers; ResetConnection restarts this
 * between sessions and Dispose undoes it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using MELNOTO.ModCore.API;
using UnityEngine;

namespace MELNOTO.BetterCombat
{
    internal sealed class CombatNetwork : IDisposable
    {
        private static readonly NetworkMessageDescriptor PolicyRequest =
            new NetworkMessageDescriptor(Plugin.ModuleId, 1,
                Plugin.ProtocolVersion, NetworkDirection.ClientToServer,
                32, 0UL);

        /// <summary>
        /// Sized as CombatPolicy.MaximumBytes plus 32 so a policy at its full size still fits
        /// alongside the revision long and array length prefix that PolicyPackage writes around it.
        /// </summary>
        private static readonly NetworkMessageDescriptor PolicySnapshot =
            new NetworkMessageDescriptor(Plugin.ModuleId, 2,
                Plugin.ProtocolVersion, NetworkDirection.ServerToClient,
                CombatPolicy.MaximumBytes + 32, 0UL);

        private readonly IAuthoritativePolicyRegistry _policies;
        private readonly INetworkRouter _network;
        private readonly Func<CombatPolicy> _createPolicy;
        private readonly List<IDisposable> _registrations = new List<IDisposable>();
        private IDisposable _policyRegistration;
        /// <summary>
        /// Bytes of the last policy the server applied; empty means none yet, which OnPolicyRequest
        /// checks and ResetConnection restores. Tick compares each new serialization against it.
        /// </summary>
        private byte[] _lastServerPolicy = Array.Empty<byte>();
        /// <summary>
        /// Last revision handed to the registry; Tick and OnPolicyRequest both advance it with the
        /// same rule.
        /// </summary>
        private long _policyRevision;
        /// <summary>
        /// An int so Interlocked can set and clear it; it starts at 1 so the first server Tick
        /// builds and publishes a policy.
        /// </summary>
        private int _policyDirty = 1;
        /// <summary>
        /// Client time, in the units of Tick's now argument, before which no new request is sent.
        /// </summary>
        private double _nextRequest;
        private bool _clientHasPolicy;
        /// <summary>
        /// Set once the disabled placeholder policy is installed, so retries do not install it
        /// again.
        /// </summary>
        private bool _clientPolicySuppressed;
        private bool _disposed;
        private ConfigFile _configFile;
        /// <summary>
        /// Only changes to these config entries mark the policy dirty.
        /// </summary>
        private readonly HashSet<ConfigEntryBase> _policyEntries = new HashSet<ConfigEntryBase>();

        internal CombatNetwork(ICoreServices core, BetterCombatConfig config)
            : this(core.Policies, core.Network, config)
        {
        }

        /// <summary>
        /// Runs the policy-based constructor first, so config events are hooked only after
        /// registration succeeds.
        /// </summary>
        internal CombatNetwork(IAuthoritativePolicyRegistry policies,
            INetworkRouter network, BetterCombatConfig config)
            : this(policies, network, config.CreatePolicy)
        {
            foreach (var entry in config.PolicyEntries) _policyEntries.Add(entry);
            _configFile = config.File;
            _configFile.SettingChanged += OnPolicySettingChanged;
        }

        private void OnPolicySettingChanged(object sender,
            SettingChangedEventArgs args)
        {
            if (_policyEntries.Contains(args.ChangedSetting)) MarkPolicyDirty();
        }

        internal void MarkPolicyDirty()
        {
            // An atomic write, matching the atomic read-and-clear in Tick, so a setting change
            // raised on another thread is not lost.
            System.Threading.Interlocked.Exchange(ref _policyDirty, 1);
        }

        internal CombatNetwork(
            IAuthoritativePolicyRegistry policies,
            INetworkRouter network, Func<CombatPolicy> createPolicy)
        {
            _policies = policies;
            _network = network;
            _createPolicy = createPolicy;
            // Registration order is policy, request handler, snapshot handler; if any step throws,
            // Dispose releases those already made and the error is rethrown.
            try
            {
                RegisterPolicy();
                _registrations.Add(network.Register(PolicyRequest,
                    OnPolicyRequest));
                _registrations.Add(network.Register(PolicySnapshot,
                    OnPolicySnapshot));
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal void Tick(double now)
        {
            // Without a ZNet instance there is no session to sync with, so nothing happens.
            if (_disposed || !ZNet.instance) return;
            Tick(now, ZNet.instance.IsServer());
        }

        internal void Tick(double now, bool isServer)
        {
            if (_disposed) return;
            if (isServer)
            {
                // Reads and clears the flag in one step, so a change arriving after this point
                // leaves it set for the next tick.
                if (System.Threading.Interlocked.Exchange(
                    ref _policyDirty, 0) == 0) return;
                var policy = _createPolicy();
                var bytes = policy.Serialize();
                // Identical bytes mean nothing changed, e.g. a setting switched and switched back,
                // so no revision is spent and nothing is sent.
                if (!Equal(bytes, _lastServerPolicy))
                {
                    // Revisions never go down: with a previous revision of 500 and a clock reading
                    // of 400 the result is 501, while a fresh start from 0 takes the current tick
                    // count.
                    _policyRevision = Math.Max(_policyRevision + 1,
                        DateTime.UtcNow.Ticks);
                    PolicySnapshot appliedPolicy;
                    string rejection;
                    // Broadcast only a revision the server has also applied,
                    // so clients never keep rules the server does not use.
                    if (!_policies.TryApply(Plugin.ModuleId,
                        _policyRevision, bytes,
                        true, out appliedPolicy, out rejection))
                    {
                        Plugin.Log.LogError("Server combat policy rejected: "
                            + rejection);
                        // The dirty flag is already cleared, so this policy is not tried again
                        // until another setting change; the old bytes and Plugin.Policy stay in
                        // place.
                        return;
                    }
                    _lastServerPolicy = bytes;
                    Plugin.Policy = policy;
                    // Sent reliable and ordered so peers receive revisions in the order they were
                    // made.
                    _network.Broadcast(PolicySnapshot,
                        PolicyPackage(_policyRevision, bytes), 0,
                        NetworkMessageFlags.Reliable | NetworkMessageFlags.Ordered);
                }
            }
            else if (!_clientHasPolicy && now >= _nextRequest)
            {
                if (!_clientPolicySuppressed)
                {
                    // Until the server replies, clients must not predict with
                    // local combat rules.
                    Plugin.Policy = new CombatPolicy { Enabled = false };
                    _clientPolicySuppressed = true;
                }
                // Retries once per second until a snapshot applies; a first request at now 10.0
                // allows the next at 11.0.
                _nextRequest = now + 1.0;
                // The reply arrives as a PolicySnapshot message, which OnPolicySnapshot handles
                // the same way as a broadcast.
                _network.SendToServer(PolicyRequest, new ZPackage(),
                    _network.NextCorrelationId(),
                    NetworkMessageFlags.RequestResponse);
            }
        }

        private void OnPolicyRequest(NetworkMessageContext context,
            ZPackage payload)
        {
            // Clients and a disposed instance ignore requests.
            if (_disposed || !ZNet.instance || !ZNet.instance.IsServer())
                return;
            // A request can arrive before the first server tick; the policy is then built and
            // applied here so the peer never gets an empty payload; a rejected one is not sent.
            if (_lastServerPolicy.Length == 0)
            {
                var policy = _createPolicy();
                var bytes = policy.Serialize();
                // Same revision rule as in Tick.
                _policyRevision = Math.Max(_policyRevision + 1,
                    DateTime.UtcNow.Ticks);
                PolicySnapshot applied;
                string rejection;
                if (!_policies.TryApply(Plugin.ModuleId, _policyRevision,
                    bytes, true, out applied, out rejection))
                {
                    Plugin.Log.LogError("Server combat policy rejected: "
                        + rejection);
                    return;
                }
                Plugin.Policy = policy;
                _lastServerPolicy = bytes;
            }
            // The request's correlation id is echoed back so the requester can match the response.
            _network.SendToPeer(context.PeerId, PolicySnapshot,
                PolicyPackage(_policyRevision, _lastServerPolicy),
                context.CorrelationId,
                NetworkMessageFlags.Reliable | NetworkMessageFlags.Response);
        }

        private void OnPolicySnapshot(NetworkMessageContext context,
            ZPackage payload)
        {
            // The server already holds its policy, so it ignores snapshots; with no ZNet instance
            // the packet is still processed.
            if (_disposed || ZNet.instance && ZNet.instance.IsServer()) return;
            try
            {
                // Reads in the order PolicyPackage writes, revision then byte array; a truncated
                // packet throws and is caught below.
                var revision = payload.ReadLong();
                var bytes = payload.ReadByteArray();
                string error;
                if (!TryApplyPolicy(revision, bytes, out error))
                {
                    Plugin.Log.LogWarning(
                        "Mod Core rejected server combat policy: " + error);
                    return;
                }
                Plugin.Debug("Applied server combat policy revision "
                             + revision + ".");
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning(
                    "Malformed combat policy packet rejected: "
                    + error.Message);
            }
        }

        /// <summary>
        /// Decoding runs first so malformed bytes are rejected before the registry sees them; only
        /// when both steps pass does the client install the policy and stop requesting.
        /// </summary>
        internal bool TryApplyPolicy(long revision, byte[] bytes,
            out string error)
        {
            error = string.Empty;
            if (_disposed) { error = "Combat policy connection is disposed."; return false; }
            CombatPolicy policy;
            PolicySnapshot applied;
            if (!CombatPolicy.TryDeserialize(bytes, out policy, out error)
                || !_policies.TryApply(Plugin.ModuleId, revision, bytes, true,
                    out applied, out error))
                return false;
            Plugin.Policy = policy;
            _clientHasPolicy = true;
            _clientPolicySuppressed = false;
            return true;
        }

        private static ZPackage PolicyPackage(long revision, byte[] bytes)
        {
            var package = new ZPackage();
            package.Write(revision);
            package.Write(bytes);
            return package;
        }

        /// <summary>
        /// Both null or the same array count as equal; otherwise lengths and then every byte must
        /// match.
        /// </summary>
        private static bool Equal(byte[] first, byte[] second)
        {
            if (first == second) return true;
            if (first == null || second == null
                || first.Length != second.Length) return false;
            for (var index = 0; index < first.Length; index++)
                if (first[index] != second[index]) return false;
            return true;
        }

        /// <summary>
        /// A new ZNet or singleplayer session must not use combat rules left
        /// over from a previous server.
        /// </summary>
        internal void ResetConnection()
        {
            // Restores construction-time state: no client policy, a request on the next client
            // tick, no server bytes, revision 0 and a dirty flag for the next server tick.
            if (_disposed) return;
            _clientHasPolicy = false;
            _clientPolicySuppressed = false;
            _nextRequest = 0;
            _lastServerPolicy = Array.Empty<byte>();
            _policyRevision = 0;
            MarkPolicyDirty();
            // Combat rules stay disabled until the new session supplies a policy.
            Plugin.Policy = new CombatPolicy { Enabled = false };
            _policyRegistration?.Dispose();
            _policyRegistration = null;
            // Registering anew lets the next session start its own policy
            // revisions instead of competing with the previous session's.
            RegisterPolicy();
        }

        private void RegisterPolicy()
        {
            // The registry receives the schema, the size limit and a callback that returns
            // TryDeserialize's error text, empty when the bytes decode and pass Validate.
            _policyRegistration = _policies.Register(new PolicyDescriptor(
                Plugin.ModuleId,
                (ushort)CombatPolicy.SchemaVersion,
                CombatPolicy.MaximumBytes,
                bytes =>
                {
                    string error;
                    CombatPolicy policy;
                    CombatPolicy.TryDeserialize(bytes, out policy, out error);
                    return error;
                }));
        }

        public void Dispose()
        {
            // A second call returns at once.
            if (_disposed) return;
            _disposed = true;
            if (_configFile != null)
                _configFile.SettingChanged -= OnPolicySettingChanged;
            _configFile = null;
            _policyEntries.Clear();
            // Message handlers are released in reverse order of registration, then the policy
            // registration itself.
            for (var index = _registrations.Count - 1; index >= 0; index--)
                _registrations[index].Dispose();
            _registrations.Clear();
            _policyRegistration?.Dispose();
            _policyRegistration = null;
        }
    }
}
