// Stands in for the BepInEx mod loader: the plugin base class with its Config and Logger, a .cfg
// configuration file that saves and reloads plain text, keyboard shortcuts, the loaded-plugin list
// the host fills, a synchronizing object that hands file-watcher events to the frame loop, and log
// sources that write "[Level:Source] message" lines to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Config is Paths.ConfigPath/&lt;GUID&gt;.cfg and Logger a log source named after the plugin, both
    /// made by the constructor, so they are live in Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = global::BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }

        /// <summary>
        /// The GUID and flags are dropped here. BepInEx keeps them as DependencyGUID and Flags, and
        /// its chainloader uses them to order plugins and check hard dependencies; its enum also
        /// has HardDependency = 1.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    /// <summary>Host API: new PluginInfo(new BepInPlugin(guid, name, version)) for Chainloader.PluginInfos.</summary>
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) => Metadata = metadata;

        public BepInPlugin Metadata { get; }
    }

    public static class Paths
    {
        /// <summary>Host API: the config folder; set it before creating a plugin.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        /// <summary>Queues every call to the frame loop: PlayerLoop.Step runs it on the main thread.</summary>
        public static System.ComponentModel.ISynchronizeInvoke SynchronizingObject { get; } = new FrameLoopInvoker();

        private sealed class FrameLoopInvoker : System.ComponentModel.ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                PlayerLoop.Post(() => method.DynamicInvoke(args));
                return Task.CompletedTask;
            }

            public object EndInvoke(IAsyncResult result) => null;
            /// <summary>
            /// Invoke only queues the call and returns at once, without a result.
            /// ISynchronizeInvoke.Invoke, by contrast, runs the delegate and waits for its return
            /// value. EndInvoke here likewise gives null.
            /// </summary>
            public object Invoke(Delegate method, object[] args) => BeginInvoke(method, args);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Host API: the other installed plugins, by GUID (cleared by PlayerLoop.Reset).</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: "[Section]", "# ..." comment lines and "Key = value" lines. Values read for
    /// entries not bound yet are kept and given to them when bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _unbound = new();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        /// <summary>When true, a changed value saves the file (except while reloading).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add((section, key), entry);
            if (_unbound.Remove((section, key), out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Descriptions are written after a single '#', with no file header and no "# Setting
        /// type:" line. BepInEx writes "## " description lines and a setting-type line. Reload
        /// skips every '#' line, so reading the file back is unaffected.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.Keys.Concat(_unbound.Keys).Select(k => k.Section).Distinct())
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    foreach (var line in entry.Description.Description.Split('\n').Where(l => l.Trim().Length > 0)) text.AppendLine("# " + line.Trim());
                    text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    if (entry.Description.AcceptableValues is { } acceptable) text.AppendLine("# Acceptable values: " + acceptable.Describe());
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
                foreach (var value in _unbound.Where(u => u.Key.Section == section)) text.AppendLine(value.Key.Key + " = " + value.Value).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Reads the file back; each bound entry takes its value from its text.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            var values = new List<((string, string) Key, string Text)>();
            var section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                var split = line.IndexOf('=');
                if (split > 0) values.Add(((section, line[..split].Trim()), line[(split + 1)..].Trim()));
            }
            _reloading = true;
            try
            {
                foreach (var (key, text) in values)
                {
                    if (_entries.TryGetValue(key, out var entry)) entry.SetSerializedValue(text);
                    else _unbound[key] = text;
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped here; BepInEx keeps them in ConfigDescription.Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override bool IsValid(object value) => value is T item && AcceptableValues.Contains(item);
        internal override string Describe() => string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Raised after the value changed (set, reloaded or deserialized).</summary>
        public event EventHandler SettingChanged;

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that cannot be converted is ignored with a warning, and the value stays.</summary>
        public void SetSerializedValue(string value)
        {
            object converted;
            try
            {
                converted = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception error)
            {
                global::BepInEx.Logging.Logger.Write("Warning", "BepInEx", $"Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored: {error.Message}");
                return;
            }
            BoxedValue = converted;
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set
            {
                // No check against AcceptableValues here. BepInEx's setter first passes the value
                // through AcceptableValues.Clamp, which for a list replaces an unlisted value with
                // the first listed one.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>
    /// IsDown here ignores extra held modifiers. BepInEx's IsDown is false while a modifier key
    /// that is not part of the shortcut is held.
    /// </summary>
    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True in the frame its main key is pressed while its modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"RightArrow + LeftShift"; "None" when empty.</summary>
        public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object other) => other is KeyboardShortcut shortcut && MainKey == shortcut.MainKey && Modifiers.SequenceEqual(shortcut.Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }

    /// <summary>Converts bool, string, numbers, enums and KeyboardShortcut to and from .cfg text; bad text throws.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(string)) return (string)value ?? "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Host API: raised for every line logged, with (level, source, message).</summary>
        public static event Action<string, string, string> MessageLogged;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(string level, string source, object data)
        {
            var message = data?.ToString();
            System.Console.Out.WriteLine($"[{level}:{source}] {message}");
            MessageLogged?.Invoke(level, source, message);
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }
}
