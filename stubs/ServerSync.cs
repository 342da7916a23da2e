// Replaces ServerSync (the community library that syncs a mod's configuration from server to clients).
// There is no network here: the host says whether the game is a client (ConfigSync.IsClient) and delivers
// what the server would send with ReceiveServerConfig and ReceiveServerValue.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private static readonly Dictionary<string, ConfigSync> Instances = new();
        private readonly List<(ConfigEntryBase Entry, Func<bool> Synchronized)> _entries = new();
        private readonly Dictionary<string, Action<object>> _customValues = new();
        /// <summary>The local values of the entries that now hold the server's value.</summary>
        private readonly Dictionary<ConfigEntryBase, string> _localValues = new();
        private Dictionary<string, string> _serverValues = new();
        private ConfigEntryBase _lockingEntry;
        private bool _applying;

        /// <summary>Host API: true while the game is a client of a server. Set before the plugin loads.</summary>
        public static bool IsClient { get; set; }

        /// <summary>Host API: the sync object created with this name, or null.</summary>
        public static ConfigSync Find(string name) => Instances.TryGetValue(name, out var sync) ? sync : null;

        public ConfigSync(string name) => Instances[name] = this;

        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool IsSourceOfTruth => !IsClient;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            var synced = new SyncedConfigEntry<T>();
            _entries.Add((entry, () => synced.SynchronizedConfig));
            entry.SettingChanged += (_, _) => OnLocalChange(entry);
            return synced;
        }

        /// <summary>
        /// The entry (an enum whose On is 1) that decides whether a client must take the server's
        /// values: the server's value of it once received, else the local one.
        /// </summary>
        public void AddLockingConfigEntry<T>(ConfigEntry<T> entry)
        {
            _lockingEntry = entry;
            entry.SettingChanged += (_, _) => OnLocalChange(entry);
        }

        internal void AddCustomValue(string identifier, Action<object> receive) => _customValues[identifier] = receive;

        /// <summary>
        /// Host API: the server's configuration as the network would deliver it, keyed
        /// "Section/Key", each value serialized as in the .cfg file. Replaces the previous delivery.
        /// </summary>
        public void ReceiveServerConfig(IDictionary<string, string> serializedEntries)
        {
            _serverValues = new Dictionary<string, string>(serializedEntries);
            Apply();
        }

        /// <summary>Host API: a custom synced value received from the server, found by its identifier.</summary>
        public void ReceiveServerValue(string identifier, object value) => _customValues[identifier](value);

        private static string Key(ConfigEntryBase entry) => entry.Definition.Section + "/" + entry.Definition.Key;

        private bool IsLocked()
        {
            if (_lockingEntry == null) return true;
            var text = _serverValues.TryGetValue(Key(_lockingEntry), out var server) ? server : _lockingEntry.GetSerializedValue();
            return Convert.ToInt32(TomlTypeConverter.ConvertToValue(text, _lockingEntry.SettingType)) == 1;
        }

        /// <summary>
        /// On a locked client every synchronized entry the server sent takes the server's value and
        /// its local value is kept aside; otherwise the local values are put back.
        /// </summary>
        private void Apply()
        {
            _applying = true;
            try
            {
                var locked = IsClient && IsLocked();
                foreach (var (entry, synchronized) in _entries)
                {
                    if (locked && synchronized() && _serverValues.TryGetValue(Key(entry), out var server))
                    {
                        if (!_localValues.ContainsKey(entry)) _localValues[entry] = entry.GetSerializedValue();
                        entry.SetSerializedValue(server);
                    }
                    else if (_localValues.Remove(entry, out var local)) entry.SetSerializedValue(local);
                }
            }
            finally { _applying = false; }
        }

        /// <summary>
        /// A local change (an edit or a .cfg reload) to an entry that holds the server's value
        /// becomes its new local value, and the server's value is put back while locked. Reading
        /// back the server's value itself (a reload after a save) keeps the local value.
        /// </summary>
        private void OnLocalChange(ConfigEntryBase entry)
        {
            if (_applying) return;
            var value = entry.GetSerializedValue();
            if (_localValues.ContainsKey(entry) && value != _serverValues[Key(entry)]) _localValues[entry] = value;
            Apply();
        }
    }

    public sealed class SyncedConfigEntry<T>
    {
        internal SyncedConfigEntry() { }
        public bool SynchronizedConfig { get; set; } = true;
    }

    public sealed class CustomSyncedValue<T>
    {
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default)
        {
            Value = value;
            configSync.AddCustomValue(identifier, received => AssignLocalValue((T)received));
        }

        public T Value { get; private set; }
        public event Action ValueChanged;

        public void AssignLocalValue(T value)
        {
            Value = value;
            ValueChanged?.Invoke();
        }
    }
}
