// Replaces Branomex.Shared.ConfigurationUi (the maker's shared configuration-UI library): a plain
// request/response protocol over YAML text, the service that answers it, field descriptors and an
// atomic two-file commit.
//
// Protocol (ModuleConfigProtocolV1). A request is one YAML map:
//   Op: View | Defaults | Validate | Save | Open | Close
//   Scope: Server | Player            (not needed for Open and Close)
//   Candidate:                        (Validate and Save)
//     Yaml: <the scope's whole policy YAML as text>
//     Cfg: {"Section/Key": <value as in the .cfg file>, ...}   (every .cfg entry of the scope)
// The answer is one YAML map:
//   Ok: true | false
//   Error: <message>                  (only when Ok is false)
//   View: <the scope's view>          (View: Version, Candidate, Descriptors, Warnings, Prefabs, CompatibilityWarnings)
//   Candidate: {Yaml, Cfg}            (Defaults: the defaults; Save: the configuration as saved)
// View reads the files first, so edits made outside the UI show up. Save needs a View of the same
// scope earlier in the session, refuses when the scope's YAML or the .cfg file changed since the UI last
// read them (View or Save), and for the Server scope needs an admin (the local user is admin when the
// game is the server). Open starts a UI session (it holds the game's input until Close or 60 s of game
// time without requests) and forgets earlier Views; Close ends it. Multi-line text such as Yaml may use
// any YAML string style (answers use the folded style '>').
// Example:
//   request:  "Op: Validate\nScope: Player\nCandidate:\n  Yaml: 'SchemaVersion: 1'\n  Cfg: {}\n"
//   answer:   "Ok: false\nError: The complete configuration must include only this scope's supported settings.\n"
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using YamlDotNet.Serialization;

namespace Branomex.Shared.ConfigurationUi
{
    public sealed class ModuleConfigurationCandidate
    {
        public string Yaml { get; set; }
        public Dictionary<string, string> Cfg { get; set; }
    }

    public sealed class ModuleConfigurationView
    {
        public string Version { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }
        public List<ConfigurationDescriptor> Descriptors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public List<string> Prefabs { get; set; }
        public List<CompatibilityWarning> CompatibilityWarnings { get; set; } = new();
    }

    public sealed class ConfigurationDescriptor
    {
        public string StableId { get; set; }
        public string Scope { get; set; }
        public string Group { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }
        public string Kind { get; set; }
        public string ValueYaml { get; set; }
        public string DefaultYaml { get; set; }
        public string EffectiveYaml { get; set; }
        public List<string> AllowedValues { get; set; }
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public bool Enabled { get; set; } = true;
        public string DisabledReason { get; set; }
    }

    public sealed class CompatibilityWarning
    {
        public string ModName { get; set; }
        public string DetectedVersion { get; set; }
        public string Reason { get; set; }
        public string SuggestedAction { get; set; }
    }

    internal sealed class ModuleConfigRequest
    {
        public string Op { get; set; }
        public string Scope { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }
    }

    internal sealed class ModuleConfigResponse
    {
        public bool Ok { get; set; }
        public string Error { get; set; }
        public ModuleConfigurationView View { get; set; }
        public ModuleConfigurationCandidate Candidate { get; set; }

        public static string Success(ModuleConfigurationView view = null, ModuleConfigurationCandidate candidate = null) =>
            ModuleConfigProtocolV1.SerializePayload(new ModuleConfigResponse { Ok = true, View = view, Candidate = candidate });

        public static string Failure(string error) => ModuleConfigProtocolV1.SerializePayload(new ModuleConfigResponse { Error = error });
    }

    public static class ModuleConfigProtocolV1
    {
        private static readonly ISerializer Serializer = new SerializerBuilder().ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build();
        private static readonly IDeserializer Deserializer = new DeserializerBuilder().Build();

        public static string SerializePayload(object value) => Serializer.Serialize(value);

        /// <summary>Throws on malformed YAML, on properties T does not have, and on an empty payload.</summary>
        public static T DeserializePayload<T>(string yaml) =>
            Deserializer.Deserialize<T>(yaml ?? string.Empty) ?? throw new InvalidDataException("The YAML payload is empty.");
    }

    /// <summary>Answers the protocol's View, Defaults, Validate and Save requests with the module's delegates.</summary>
    public sealed class ModuleConfigurationService
    {
        private readonly Func<string, ModuleConfigurationView> _read;
        private readonly Func<string, ModuleConfigurationCandidate> _defaults;
        private readonly Func<string, ModuleConfigurationCandidate, string> _validate;
        private readonly Action<string, ModuleConfigurationCandidate> _commit;
        private readonly Func<string, ModuleConfigurationCandidate> _readCandidate;
        /// <summary>The scopes viewed in this session; only those may be saved.</summary>
        private readonly HashSet<string> _viewed = new();

        public ModuleConfigurationService(string moduleId, Func<string, ModuleConfigurationView> read, Func<string, ModuleConfigurationCandidate> defaults,
            Func<string, ModuleConfigurationCandidate, string> validate, Action<string, ModuleConfigurationCandidate> commit, Func<string, ModuleConfigurationCandidate> readCandidate)
        {
            _read = read;
            _defaults = defaults;
            _validate = validate;
            _commit = commit;
            _readCandidate = readCandidate;
        }

        public void NewSession() => _viewed.Clear();

        /// <summary>Never throws: a malformed request or a failing delegate is answered with Ok false and the message.</summary>
        public string Handle(string request, string caller, bool admin, DateTime utcNow)
        {
            try
            {
                var parsed = ModuleConfigProtocolV1.DeserializePayload<ModuleConfigRequest>(request);
                var scope = parsed.Scope;
                if (scope != "Server" && scope != "Player") return ModuleConfigResponse.Failure("Scope must be Server or Player.");
                switch (parsed.Op)
                {
                    case "View":
                        // Reading the candidate first picks up edits made outside the UI.
                        var current = _readCandidate(scope);
                        var view = _read(scope);
                        view.Candidate = current;
                        _viewed.Add(scope);
                        return ModuleConfigResponse.Success(view: view);
                    case "Defaults":
                        return ModuleConfigResponse.Success(candidate: _defaults(scope));
                    case "Validate":
                    case "Save":
                        if (parsed.Candidate == null) return ModuleConfigResponse.Failure("The request has no Candidate.");
                        if (parsed.Op == "Save" && scope == "Server" && !admin) return ModuleConfigResponse.Failure("Only an admin can save the server configuration.");
                        if (parsed.Op == "Save" && !_viewed.Contains(scope)) return ModuleConfigResponse.Failure("View the " + scope + " configuration before saving it.");
                        var error = _validate(scope, parsed.Candidate);
                        if (error != null) return ModuleConfigResponse.Failure(error);
                        if (parsed.Op == "Validate") return ModuleConfigResponse.Success();
                        _commit(scope, parsed.Candidate);
                        return ModuleConfigResponse.Success(candidate: _readCandidate(scope));
                    default:
                        return ModuleConfigResponse.Failure("Op must be View, Defaults, Validate or Save.");
                }
            }
            catch (Exception ex) { return ModuleConfigResponse.Failure(ex.Message); }
        }
    }

    /// <summary>Carries the local user's requests to the module's handler and keeps the UI session.</summary>
    public sealed class NativeConfigTransport : IDisposable
    {
        private const float SessionIdleSeconds = 60f;
        private readonly Func<string, string, bool, string> _handler;
        private readonly Action _onNewSession;
        private bool _session;
        private float _lastRequestAt;

        public NativeConfigTransport(string moduleId, Func<string, string, bool, string> handler, Action onNewSession)
        {
            _handler = handler;
            _onNewSession = onNewSession;
        }

        /// <summary>Runs a request as the local user, who is admin when the game is the server.</summary>
        public string Exchange(string request)
        {
            string op = null;
            try { op = ModuleConfigProtocolV1.DeserializePayload<ModuleConfigRequest>(request).Op; } catch { }
            if (op == "Open")
            {
                _onNewSession();
                _session = WrapperUiInput.IsBlocking = true;
                _lastRequestAt = UnityEngine.Time.time;
                return ModuleConfigResponse.Success();
            }
            if (op == "Close")
            {
                EndSession();
                return ModuleConfigResponse.Success();
            }
            if (_session) _lastRequestAt = UnityEngine.Time.time;
            return _handler(request, "local", !ServerSync.ConfigSync.IsClient);
        }

        /// <summary>Ends a session left without requests for 60 s of game time.</summary>
        public void Tick()
        {
            if (_session && UnityEngine.Time.time - _lastRequestAt > SessionIdleSeconds) EndSession();
        }

        public void Dispose() => EndSession();

        private void EndSession()
        {
            if (_session) _session = WrapperUiInput.IsBlocking = false;
        }
    }

    public static class WrapperUiInput
    {
        /// <summary>True while a configuration UI session holds the game's input.</summary>
        public static bool IsBlocking { get; internal set; }
    }

    /// <summary>Describes the settings of a policy object: one descriptor per leaf property.</summary>
    public static class ConfigurationFields
    {
        public static List<ConfigurationDescriptor> Describe(object current, object defaults, string scope)
        {
            var descriptors = new List<ConfigurationDescriptor>();
            Walk(current, defaults, null, scope, descriptors);
            return descriptors;
        }

        private static void Walk(object current, object defaults, string path, string scope, List<ConfigurationDescriptor> descriptors)
        {
            foreach (var property in current.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                // The document's version is not a setting.
                if (path == null && property.Name == "SchemaVersion") continue;
                var id = path == null ? property.Name : path + "." + property.Name;
                var value = property.GetValue(current);
                var defaultValue = defaults == null ? null : property.GetValue(defaults);
                var kind = KindOf(property.PropertyType);
                if (kind == null)
                {
                    if (value != null) Walk(value, defaultValue, id, scope, descriptors);
                    continue;
                }
                descriptors.Add(new ConfigurationDescriptor
                {
                    StableId = id, Scope = scope, Group = id.Split('.')[0], Label = property.Name, Kind = kind,
                    ValueYaml = ModuleConfigProtocolV1.SerializePayload(value), DefaultYaml = ModuleConfigProtocolV1.SerializePayload(defaultValue),
                    AllowedValues = property.PropertyType.IsEnum ? Enum.GetNames(property.PropertyType).ToList() : null
                });
            }
        }

        /// <summary>The Kind of a leaf setting, or null for an object whose properties are settings themselves.</summary>
        private static string KindOf(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool)) return "Toggle";
            if (type.IsEnum) return "Enum";
            if (type == typeof(string)) return "Text";
            if (type.IsPrimitive || type == typeof(decimal)) return "Number";
            if (type == typeof(List<string>)) return "List";
            // The only lists of objects in a policy are its portal rules.
            if (typeof(IEnumerable).IsAssignableFrom(type)) return "PortalRules";
            return null;
        }

        /// <summary>True when a float or double reachable through public properties and lists is NaN or infinite.</summary>
        public static bool HasNonFinite(object value)
        {
            switch (value)
            {
                case null: return false;
                case float f: return !float.IsFinite(f);
                case double d: return !double.IsFinite(d);
                case string: return false;
                case IEnumerable items: return items.Cast<object>().Any(HasNonFinite);
            }
            var type = value.GetType();
            if (!type.IsClass) return false;
            return type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).Any(p => HasNonFinite(p.GetValue(value)));
        }
    }

    /// <summary>Writes a module's YAML and .cfg together, or puts both back.</summary>
    public static class AtomicModuleCommit
    {
        /// <summary>
        /// Refuses when a file no longer holds the text last observed (a missing file counts as
        /// ""). Writes the YAML, then runs forward, saveCfg and publish. On a failure it puts both
        /// files' old text back and runs restore (emergency gets the error if that fails), then
        /// rethrows the failure.
        /// </summary>
        public static void Execute(string yamlPath, string yaml, string cfgPath, Action forward, Action saveCfg, Action publish, Action restore,
            Action<Exception> emergency, string observedYaml, string observedCfg)
        {
            var oldYaml = ReadOrNull(yamlPath);
            var oldCfg = ReadOrNull(cfgPath);
            if ((oldYaml ?? "") != observedYaml) throw new InvalidOperationException(Path.GetFileName(yamlPath) + " was changed outside the UI since it was read. Reload the configuration and try again.");
            if ((oldCfg ?? "") != observedCfg) throw new InvalidOperationException(Path.GetFileName(cfgPath) + " was changed outside the UI since it was read. Reload the configuration and try again.");
            try
            {
                File.WriteAllText(yamlPath, yaml);
                forward();
                saveCfg();
                publish();
            }
            catch
            {
                try { RestoreAll(new Action[] { () => PutBack(yamlPath, oldYaml), () => PutBack(cfgPath, oldCfg), restore }); }
                catch (Exception restoreFailure) { emergency(restoreFailure); }
                throw;
            }
        }

        /// <summary>Runs every step, even after one throws, then throws the first failure.</summary>
        public static void RestoreAll(IEnumerable<Action> steps)
        {
            Exception first = null;
            foreach (var step in steps)
            {
                try { step(); }
                catch (Exception ex) { first ??= ex; }
            }
            if (first != null) ExceptionDispatchInfo.Throw(first);
        }

        private static string ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        /// <summary>A file that still holds its old text is left alone.</summary>
        private static void PutBack(string path, string text)
        {
            if (ReadOrNull(path) == text) return;
            if (text == null) File.Delete(path);
            else File.WriteAllText(path, text);
        }
    }
}
