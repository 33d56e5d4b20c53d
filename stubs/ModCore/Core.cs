// Stand-in for the Mod Core API (MELNOTO.ModCore.API): a small working replacement written from its
// callers. The host starts Mod Core before the plugin (BepInEx loads a dependency first); its services keep
// registered modules with their states, namespaces (refusing a prefix another module holds), settings,
// lifecycle subscribers, metrics and event subscribers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}

namespace MELNOTO.ModCore.API
{
    public static class ModCoreApi
    {
        public static ICoreServices Services { get; private set; }
        public static bool IsAvailable => Services != null;

        /// <summary>The host starts Mod Core; the services belong to this process's peer.</summary>
        public static CoreServices Start()
        {
            var services = new CoreServices();
            Services = services;
            return services;
        }

        public static void Stop() => Services = null;
    }

    public interface ICoreServices
    {
        ModuleRegistry Modules { get; }
        NamespaceRegistry Namespaces { get; }
        ConfigurationRegistry Configuration { get; }
        LifecycleEvents Lifecycle { get; }
        CombatStateService CombatState { get; }
        RuleRegistry Rules { get; }
        EventBus Events { get; }
        MetricsService Metrics { get; }
        IAuthoritativePolicyRegistry Policies { get; }
        INetworkRouter Network { get; }
    }

    public sealed class CoreServices : ICoreServices
    {
        public ModuleRegistry Modules { get; } = new ModuleRegistry();
        public NamespaceRegistry Namespaces { get; } = new NamespaceRegistry();
        public ConfigurationRegistry Configuration { get; } = new ConfigurationRegistry();
        public LifecycleEvents Lifecycle { get; } = new LifecycleEvents();
        public CombatStateService CombatState { get; } = new CombatStateService();
        public RuleRegistry Rules { get; } = new RuleRegistry();
        public EventBus Events { get; } = new EventBus();
        public MetricsService Metrics { get; } = new MetricsService();
        public PolicyRegistry Policies { get; } = new PolicyRegistry();
        public NetworkRouter Network { get; } = new NetworkRouter();
        IAuthoritativePolicyRegistry ICoreServices.Policies => Policies;
        INetworkRouter ICoreServices.Network => Network;
    }

    public readonly record struct ModuleId(string Value);

    /// <summary>Undoes one registration when disposed; a second Dispose does nothing.</summary>
    internal sealed class Registration : IDisposable
    {
        private Action _release;
        internal Registration(Action release) => _release = release;
        public void Dispose()
        {
            _release?.Invoke();
            _release = null;
        }
    }

    public sealed record SemanticVersion(int Major, int Minor, int Patch)
    {
        public static bool TryParse(string text, out SemanticVersion version)
        {
            version = null;
            var parts = (text ?? string.Empty).Split('.');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var major) || !int.TryParse(parts[1], out var minor)
                || !int.TryParse(parts[2], out var patch) || major < 0 || minor < 0 || patch < 0) return false;
            version = new SemanticVersion(major, minor, patch);
            return true;
        }
    }

    public enum ModuleSide { Client, Server, Both }
    public enum ModuleRequirement { Optional, Client, Server, Both }
    public enum ModuleRuntimeState { Unknown, Registered, Active, Failed }

    public sealed record ModuleDescriptor(ModuleId Id, string Guid, string Name, SemanticVersion Version, int ProtocolVersion,
        ModuleSide Side, ModuleRequirement Requirement, ulong Capabilities);

    public sealed class ModuleRegistry
    {
        private readonly Dictionary<ModuleId, ModuleDescriptor> _modules = new Dictionary<ModuleId, ModuleDescriptor>();
        private readonly Dictionary<ModuleId, ModuleRuntimeState> _states = new Dictionary<ModuleId, ModuleRuntimeState>();

        public IDisposable Register(ModuleDescriptor descriptor)
        {
            if (_modules.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Module " + descriptor.Id.Value + " is already registered.");
            _modules.Add(descriptor.Id, descriptor);
            _states[descriptor.Id] = ModuleRuntimeState.Registered;
            return new Registration(() => { _modules.Remove(descriptor.Id); _states.Remove(descriptor.Id); });
        }

        public void SetState(ModuleId id, ModuleRuntimeState state, string reason) => _states[id] = state;
        public ModuleRuntimeState GetState(ModuleId id) => _states.TryGetValue(id, out var state) ? state : ModuleRuntimeState.Unknown;
    }

    public enum NamespaceKind { EventType, ProtocolFamily, Metric }

    public sealed class NamespaceRegistry
    {
        private readonly List<(ModuleId Owner, NamespaceKind Kind, string Prefix)> _claims = new List<(ModuleId, NamespaceKind, string)>();

        /// <summary>Refuses a prefix that overlaps one another module holds for the same kind.</summary>
        public IDisposable Register(ModuleId owner, NamespaceKind kind, string prefix, int version)
        {
            foreach (var claim in _claims)
                if (claim.Kind == kind && !claim.Owner.Equals(owner)
                    && (claim.Prefix.StartsWith(prefix, StringComparison.Ordinal) || prefix.StartsWith(claim.Prefix, StringComparison.Ordinal)))
                    throw new InvalidOperationException("Namespace " + prefix + " is held by " + claim.Owner.Value + ".");
            var entry = (owner, kind, prefix);
            _claims.Add(entry);
            return new Registration(() => _claims.Remove(entry));
        }
    }

    public enum ConfigScope { ServerReplicated, ClientLocal, DeveloperOnly }

    public sealed record ConfigSettingDescriptor(ModuleId Owner, string Section, string Key, ConfigScope Scope, Func<string> ReadValue, int Version)
    {
        public string Value => ReadValue();
    }

    public sealed class ConfigurationRegistry
    {
        private readonly List<ConfigSettingDescriptor> _settings = new List<ConfigSettingDescriptor>();

        public IDisposable Register(ConfigSettingDescriptor descriptor)
        {
            _settings.Add(descriptor);
            return new Registration(() => _settings.Remove(descriptor));
        }

        public IReadOnlyList<ConfigSettingDescriptor> GetSettings(ModuleId owner) => _settings.Where(setting => setting.Owner.Equals(owner)).ToList();
    }

    public enum LifecycleEventKind { WorldStopping, WorldLeft }

    public sealed record LifecycleEvent(LifecycleEventKind Kind);

    public sealed class LifecycleEvents
    {
        private readonly List<(LifecycleEventKind Kind, int Priority, Action<LifecycleEvent> Handler)> _subscribers
            = new List<(LifecycleEventKind, int, Action<LifecycleEvent>)>();

        public IDisposable Subscribe(ModuleId owner, LifecycleEventKind kind, Action<LifecycleEvent> handler, int priority)
        {
            var entry = (kind, priority, handler);
            _subscribers.Add(entry);
            return new Registration(() => _subscribers.Remove(entry));
        }

        /// <summary>The host raises an event; higher priorities run first.</summary>
        public void Raise(LifecycleEventKind kind)
        {
            var lifecycleEvent = new LifecycleEvent(kind);
            foreach (var subscriber in _subscribers.Where(entry => entry.Kind == kind).OrderByDescending(entry => entry.Priority).ToList())
                subscriber.Handler(lifecycleEvent);
        }
    }

    public sealed class MetricsService
    {
        private readonly Dictionary<(ModuleId, string), long> _counters = new Dictionary<(ModuleId, string), long>();

        public void Increment(ModuleId owner, string name, long amount = 1)
            => _counters[(owner, name)] = Get(owner, name) + amount;

        public long Get(ModuleId owner, string name) => _counters.TryGetValue((owner, name), out var value) ? value : 0L;

        public void RemoveOwner(ModuleId owner)
        {
            foreach (var key in _counters.Keys.Where(key => key.Item1.Equals(owner)).ToList()) _counters.Remove(key);
        }
    }

    public sealed class EventBus
    {
        private readonly List<(Type Type, Action<object> Handler)> _subscribers = new List<(Type, Action<object>)>();

        public IDisposable Subscribe<TEvent>(ModuleId owner, Action<TEvent> handler)
        {
            var entry = (typeof(TEvent), (Action<object>)(value => handler((TEvent)value)));
            _subscribers.Add(entry);
            return new Registration(() => _subscribers.Remove(entry));
        }

        public void Publish<TEvent>(ModuleId source, TEvent value)
        {
            foreach (var subscriber in _subscribers.ToList())
                if (subscriber.Type.IsInstanceOfType(value)) subscriber.Handler(value);
        }
    }
}
