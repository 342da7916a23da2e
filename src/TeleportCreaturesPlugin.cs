/*
 * Runs a game plugin that loads creature-transport policy from a server YAML file, a local player
 * YAML file and a BepInEx .cfg file, merges them into one effective policy, and syncs the server
 * part to clients through ServerSync. File watchers reload each file when it changes. A
 * configuration UI reads drafts, validates them and commits them atomically through shared
 * helpers. Every reload and every UI request takes the same UiGate lock, and while a commit runs
 * or after a failed rollback, the reloads stop early. An ally-mode hotkey changes the mode in
 * memory at once and writes it to the player YAML after a short delay.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Branomex.Shared.ConfigurationUi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;
using YamlDotNet.Serialization;
using ServerSync;
using LocalizationManager;

namespace TeleportCreatures
{
    /// <summary>
    /// The soft dependencies only affect load order when those plugins exist. Whether the basement
    /// plugin is present is checked at runtime in Start and shown as a warning in the UI.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("elg.QuickTeleport", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blaxxun.TargetPortal", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rolopogo.Basement", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TeleportCreaturesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// _uiCommitting is true only during CommitUi, so that file-watcher reloads fired by the
        /// commit's own writes are ignored. _uiFaulted latches once a rollback fails, and from then
        /// on it blocks saves, reloads, YAML editing and shutdown writes for the rest of the
        /// process.
        /// </summary>
        private static bool _uiCommitting, _uiFaulted;
        private NativeConfigTransport _uiTransport;
        private ModuleConfigurationService _uiService;
        /// <summary>
        /// Entry point for the external configuration UI. The request text goes to the transport,
        /// which routes it to _uiService under UiGate and returns the serialized reply.
        /// </summary>
        public string HandleUiConfigRequestV1(string request) { EnsureUi(); return _uiTransport.Exchange(request); }
        /// <summary>
        /// Creates the service and the transport the first time they are needed, from a UI request
        /// or from Update. It first records the current file texts without reloading, so that later
        /// reads can spot outside edits. A failure to read the files is swallowed so the UI can
        /// still start.
        /// </summary>
        private void EnsureUi()
        {
            if (_uiService != null) return;
            try { ObserveUiFiles(false, "Server"); ObserveUiFiles(false, "Player"); } catch { }
            _uiService = new ModuleConfigurationService(ModGuid, ReadUi, UiDefaults, ValidateUi, CommitUi, ReadUiCandidate);
            // Both callbacks lock UiGate, the same lock the file reloads take, so a UI request
            // never runs while a watcher reload is changing the policy, and the reverse.
            _uiTransport = new NativeConfigTransport(ModGuid, (r, caller, admin) => { lock (UiGate) return _uiService.Handle(r, caller, admin, System.DateTime.UtcNow); }, () => { lock (UiGate) _uiService.NewSession(); });
        }
        /// <summary>
        /// Runs every frame, so the transport is ticked even before any UI request arrives.
        /// </summary>
        private void Update() { EnsureUi(); _uiTransport.Tick(); }
        /// <summary>
        /// Maps "Section/Key" to the bound entry for one scope: Server gives the two synced General
        /// entries, and any other scope gives the seven local entries. An entry that is still null,
        /// because BindConfiguration has not run yet, is left out, so the map can be smaller than
        /// expected.
        /// </summary>
        private Dictionary<string, ConfigEntryBase> UiEntries(string scope)
        {
            var entries = new Dictionary<string, ConfigEntryBase>();
            void add(ConfigEntryBase entry) { if (entry != null) entries[entry.Definition.Section + "/" + entry.Definition.Key] = entry; }
            if (scope == "Server") { add(_forceServerConfig); add(_enableMod); } else {
                add(_enableDiagnostics); add(_logSkippedAnimals); add(_profileCreatureTransport); add(_allyTransportMessageMode); add(_enemyTransportMessageMode); add(_previousAlliesModeHotkey); add(_nextAlliesModeHotkey);
            }
            return entries;
        }
        /// <summary>
        /// Any scope other than "Server" is treated as the player scope, here and in the other
        /// scope switches.
        /// </summary>
        private object UiPolicy(string scope) { return scope == "Server" ? ServerPolicy : PlayerPreferences; }
        private object UiDefaultPolicy(string scope) { return scope == "Server" ? new CreatureConfig() : PlayerCreaturePreferences.CreateDefault(); }
        /// <summary>
        /// The default candidate comes from a fresh policy object and each entry's DefaultValue
        /// written as TOML text, so it matches what a new install would produce.
        /// </summary>
        private ModuleConfigurationCandidate UiDefaults(string scope) { return new ModuleConfigurationCandidate { Yaml = ModuleConfigProtocolV1.SerializePayload(UiDefaultPolicy(scope)), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => TomlTypeConverter.ConvertToString(x.Value.DefaultValue, x.Value.SettingType)) }; }
        /// <summary>
        /// The last file texts read for each scope, with one shared copy for the .cfg file.
        /// CommitUi hands them to the atomic commit as the expected contents.
        /// </summary>
        private string _uiObservedServer = "", _uiObservedPlayer = "", _uiObservedCfg = "";
        /// <summary>
        /// With reload false, it only refreshes the stored texts. With reload true, it also reloads
        /// a file whose text differs from the stored copy. The .cfg text is compared against one
        /// baseline shared by both scopes, so a .cfg edit seen while reading one scope will not
        /// trigger a second reload for the other.
        /// </summary>
        private void ObserveUiFiles(bool reload, string scope)
        {
            var yamlPath = scope == "Server" ? _serverYamlPath : _playerYamlPath;
            var yaml = File.Exists(yamlPath) ? File.ReadAllText(yamlPath) : string.Empty;
            var cfg = File.Exists(Config.ConfigFilePath) ? File.ReadAllText(Config.ConfigFilePath) : string.Empty;
            var previousYaml = scope == "Server" ? _uiObservedServer : _uiObservedPlayer;
            if (scope == "Server") _uiObservedServer = yaml; else _uiObservedPlayer = yaml;
            // Goes through the locked wrappers, which skip the reload while committing or faulted,
            // so the stored text can update even though the in-memory policy stays the same.
            if (reload && yaml != previousYaml) { if (scope == "Server") ReloadServerYaml(); else ReloadPlayerYaml(); }
            // A synthetic Changed event reuses the watcher's handler for the .cfg file.
            if (reload && cfg != _uiObservedCfg) ReloadBepInExConfig(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath)));
            _uiObservedCfg = cfg;
        }
        /// <summary>
        /// Reloads any file edited outside the UI before serializing, so the candidate shows what
        /// is on disk and not an older in-memory state.
        /// </summary>
        private ModuleConfigurationCandidate ReadUiCandidate(string scope)
        {
            ObserveUiFiles(true, scope);
            return new ModuleConfigurationCandidate { Yaml = ModuleConfigProtocolV1.SerializePayload(UiPolicy(scope)), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) };
        }
        /// <summary>
        /// Builds everything the UI shows for a scope: the serialized policy and .cfg values, one
        /// descriptor per policy field and per .cfg entry, prefab names, compatibility notes and
        /// warnings. Help text and limits are then adjusted after the descriptors are built.
        /// </summary>
        private ModuleConfigurationView ReadUi(string scope)
        {
            object policy = UiPolicy(scope);
            var view = new ModuleConfigurationView { Version = ModVersion, Candidate = new ModuleConfigurationCandidate { Yaml = ModuleConfigProtocolV1.SerializePayload(policy), Cfg = UiEntries(scope).ToDictionary(x => x.Key, x => x.Value.GetSerializedValue()) }, Descriptors = ConfigurationFields.Describe(policy, UiDefaultPolicy(scope), scope) };
            if (scope == "Server" && _serverYamlMigratedFromV1)
                view.Warnings.Add("The server's SchemaVersion 1 settings were automatically migrated to SchemaVersion 2. Review the server log and confirm the migrated settings.");
            foreach (var entry in UiEntries(scope))
            {
                var setting = entry.Value;
                // The kind is chosen in order: bool gives Toggle, KeyboardShortcut keeps its own
                // kind, an enum gives Enum, and anything else gives Text. For example, Force
                // Server Config is the Toggle enum, so it becomes Enum with the names On and Off.
                var descriptor = new ConfigurationDescriptor { StableId = "cfg:" + entry.Key, Scope = scope, Group = setting.Definition.Section, Label = setting.Definition.Key, Help = setting.Description.Description, ValueYaml = setting.GetSerializedValue(), DefaultYaml = TomlTypeConverter.ConvertToString(setting.DefaultValue, setting.SettingType), Kind = setting.SettingType == typeof(bool) ? "Toggle" : setting.SettingType == typeof(KeyboardShortcut) ? "KeyboardShortcut" : setting.SettingType.IsEnum ? "Enum" : "Text" };
                if (setting.SettingType.IsEnum) descriptor.AllowedValues = Enum.GetNames(setting.SettingType).ToList();
                // A string setting limited by an AcceptableValueList becomes an Enum choice. For
                // example, Portal Message Mode shows its four layout strings as a dropdown instead
                // of free text.
                if (setting.Description.AcceptableValues is AcceptableValueList<string> list) { descriptor.Kind = "Enum"; descriptor.AllowedValues = list.AcceptableValues.ToList(); }
                view.Descriptors.Add(descriptor);
            }
            // Only prefabs that have a Character component are offered. They are de-duplicated,
            // sorted and capped at 2048 names, and the list stays null while the scene is not
            // loaded.
            if (ZNetScene.instance != null) view.Prefabs = ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<Character>() != null).Select(p => p.name).Distinct().OrderBy(x => x).Take(2048).ToList();
            // Uses the same GUID list as FindIncompatibleMods, but here the result is reported to
            // the UI instead of the log.
            foreach (var guid in new[] { "com.kpro.TeleportEverything", "zenox.teleporteverything" }) if (Chainloader.PluginInfos.TryGetValue(guid, out var info)) view.CompatibilityWarnings.Add(new CompatibilityWarning { ModName = info.Metadata.Name, DetectedVersion = info.Metadata.Version.ToString(), Reason = "Overlapping transport rules.", SuggestedAction = "Remove it or disable overlapping features, then restart." });
            if (!BasementsInstalled) view.Warnings.Add("Basements is not installed. Basement preferences are retained for future use.");
            if (scope == "Player")
            {
                // A pipe-separated marker warning that passes the server's enemy switches to the
                // player view, where those settings cannot be edited.
                view.Warnings.Add("TE_ENEMY_SERVER_SETTINGS|Enabled=" + ServerPolicy.Enemies.Enabled + "|Mode=" + ServerPolicy.Enemies.Mode + "|Portals=" + ServerPolicy.Enemies.Teleport.Portals.Enabled + "|Dungeons=" + ServerPolicy.Enemies.Teleport.Dungeons.Enabled + "|Basements=" + ServerPolicy.Enemies.Teleport.Basements.Enabled);
                // The effective search radius shown is the player value clamped to the server
                // maximum. The minimum is max/1000, capped at 0.01 and never below float.Epsilon.
                // For example, a maximum of 20 gives min(0.01, 0.02) = 0.01, a maximum of 5 gives
                // 0.005, and a maximum of 0 gives float.Epsilon.
                foreach (var descriptor in view.Descriptors.Where(r => !r.StableId.StartsWith("cfg:"))) if (descriptor.StableId == "Allies.SearchRadius") { descriptor.EffectiveYaml = ModuleConfigProtocolV1.SerializePayload(Math.Min(PlayerPreferences.Allies.SearchRadius, ServerPolicy.Allies.MaximumSearchRadius)); descriptor.Minimum = Math.Max(float.Epsilon, Math.Min(0.01f, ServerPolicy.Allies.MaximumSearchRadius / 1000f)); descriptor.Maximum = ServerPolicy.Allies.MaximumSearchRadius; } else if (descriptor.StableId == "Allies.SearchHeightRadius") { descriptor.EffectiveYaml = ModuleConfigProtocolV1.SerializePayload(Math.Min(PlayerPreferences.Allies.SearchHeightRadius, ServerPolicy.Allies.MaximumSearchHeightRadius)); descriptor.Minimum = Math.Max(float.Epsilon, Math.Min(0.01f, ServerPolicy.Allies.MaximumSearchHeightRadius / 1000f)); descriptor.Maximum = ServerPolicy.Allies.MaximumSearchHeightRadius; } view.Warnings.Add("Player filters only restrict server policy. Placement and enemy transport remain server-owned; Deny wins."); }
            // Every number without a lower bound gets 0. Only fields ending in
            // MaximumHeightDifference accept zero; the others must be greater than zero.
            foreach (var number in view.Descriptors.Where(r => r.Kind == "Number")) { number.Minimum ??= 0.0; string help = number.StableId.EndsWith("MaximumHeightDifference") ? "Enter zero or greater." : "Enter a number greater than zero." + (number.Maximum == null ? " There is no fixed upper limit." : ""); number.Help = string.IsNullOrWhiteSpace(number.Help) ? help : number.Help + " " + help; }
            foreach (var rule in view.Descriptors.Where(r => r.Kind == "PortalRules")) rule.Help += " Add at least one portal tag or type. Set priority from 1 to 100, or leave it blank (100).";
            // Runs last, so availability sees the final descriptors, limits and help text.
            if (scope == "Player") PlayerDescriptorAvailability.Apply(view, IsEnabled, ServerPolicy);
            return view;
        }
        /// <summary>
        /// Shared by ValidateUi and CommitUi. It deserializes the draft into the scope's policy
        /// type, runs that type's validator, and rejects NaN or infinity anywhere in it. Any
        /// failure is thrown, not returned.
        /// </summary>
        private object ParseUi(string scope, string yaml)
        {
            if (scope == "Server") { var candidate = ModuleConfigProtocolV1.DeserializePayload<CreatureConfig>(yaml); CreatureConfigValidator.Validate(candidate); if (ConfigurationFields.HasNonFinite(candidate)) throw new ArgumentException("Numbers must be finite."); return candidate; }
            var player = ModuleConfigProtocolV1.DeserializePayload<PlayerCreaturePreferences>(yaml); PlayerCreaturePreferencesValidator.Validate(player); if (ConfigurationFields.HasNonFinite(player)) throw new ArgumentException("Numbers must be finite."); return player;
        }
        /// <summary>
        /// Returns null when the draft is acceptable and otherwise one message. The .cfg part must
        /// hold exactly this scope's keys: the count must match and every key must be known, so a
        /// missing, extra or foreign key is rejected. Each value is converted to the setting's type
        /// and checked against its acceptable values, and enum values must be defined.
        /// </summary>
        private string ValidateUi(string scope, ModuleConfigurationCandidate candidate)
        {
            try
            {
                if (_uiFaulted) return "Saving is blocked after a rollback failure. Restart after checking the module log and configuration files.";
                ParseUi(scope, candidate.Yaml);
                var entries = UiEntries(scope);
                // For the Server scope this means exactly the keys "General/Force Server Config"
                // and "General/Enable Mod".
                if (candidate.Cfg is null || candidate.Cfg.Count != entries.Count || candidate.Cfg.Keys.Any(k => !entries.ContainsKey(k))) return "The complete configuration must include only this scope's supported settings.";
                foreach (var pair in candidate.Cfg)
                {
                    var setting = entries[pair.Key];
                    var converted = TomlTypeConverter.ConvertToValue(pair.Value, setting.SettingType);
                    if (setting.Description.AcceptableValues is not null && !setting.Description.AcceptableValues.IsValid(converted)) return "Invalid value for " + setting.Definition.Key + ".";
                    if (setting.SettingType.IsEnum && !Enum.IsDefined(setting.SettingType, converted)) return "Unsupported option.";
                }
                return null;
            }
            catch (ArgumentException ex) { return ex.Message; }
            catch (InvalidDataException ex) { return ex.Message; }
            catch { return "The draft contains malformed or unsupported configuration values."; }
        }
        /// <summary>
        /// Parses the draft again, captures the old policies, the snapshot and the serialized .cfg
        /// values, and then hands forward, save, publish, restore and emergency steps to
        /// AtomicModuleCommit along with the expected file texts. Autosave is off during the commit
        /// so each SetSerializedValue does not write the .cfg file separately, and _uiCommitting
        /// keeps the watchers from reloading the files the commit writes.
        /// </summary>
        private void CommitUi(string scope, ModuleConfigurationCandidate candidate)
        {
            var parsed = ParseUi(scope, candidate.Yaml);
            var oldServer = ServerPolicy; var oldPlayer = PlayerPreferences; var oldSnapshot = Snapshot.Value;
            var entries = UiEntries(scope);
            var oldCfg = entries.ToDictionary(x => x.Key, x => x.Value.GetSerializedValue());
            var oldSaveOnConfigSet = Config.SaveOnConfigSet;
            _uiCommitting = true;
            Config.SaveOnConfigSet = false;
            try
            {
                var yamlPath = scope == "Server" ? _serverYamlPath : _playerYamlPath;
                var yaml = ModuleConfigProtocolV1.SerializePayload(parsed);
                var cfgPath = Config.ConfigFilePath;
                // Applies the .cfg values, swaps in the parsed policy for this scope and rebuilds
                // the effective policy.
                Action forward = () => { foreach (var pair in candidate.Cfg) entries[pair.Key].SetSerializedValue(pair.Value); if (scope == "Server") ServerPolicy = (CreatureConfig)parsed; else PlayerPreferences = (PlayerCreaturePreferences)parsed; RebuildEffectivePolicy(); };
                Action saveCfg = () => Config.Save();
                // Only the server scope is synced, so only it publishes a new snapshot to clients.
                Action publish = () => { if (scope == "Server") Snapshot.AssignLocalValue(ModuleConfigProtocolV1.SerializePayload(ServerPolicy)); };
                // Restore first puts back every .cfg value, then both policies and the effective
                // policy, and for the server scope it also reassigns the old snapshot.
                Action restore = () => AtomicModuleCommit.RestoreAll(oldCfg.Select(pair => (Action)(() => entries[pair.Key].SetSerializedValue(pair.Value))).Concat(new Action[] { () => { ServerPolicy = oldServer; PlayerPreferences = oldPlayer; RebuildEffectivePolicy(); }, () => { if (scope == "Server") Snapshot.AssignLocalValue(oldSnapshot); } }));
                // Runs only when restoring fails. It latches _uiFaulted so that no later save,
                // reload or shutdown write touches a state that may be mixed.
                Action<Exception> emergency = error => { _uiFaulted = true; Log.LogError("UI configuration rollback failed: " + error.Message); };
                // The last two arguments are the file texts last observed, used to
                // detect edits made outside the UI since the last read.
                AtomicModuleCommit.Execute(yamlPath, yaml, cfgPath, forward, saveCfg, publish, restore, emergency, scope == "Server" ? _uiObservedServer : _uiObservedPlayer, _uiObservedCfg);
                // Drops a pending hotkey mode so the delayed flush cannot overwrite the player
                // YAML just committed with an older mode.
                if (scope == "Player") _pendingAllyMode = null;
                // Takes the files as written by the commit as the new baseline, so the next read
                // does not see them as outside edits and reload them.
                try { ObserveUiFiles(false, scope); } catch { }
                Log.LogInfo("UI configuration saved: scope=" + scope + ".");
            }
            finally { Config.SaveOnConfigSet = oldSaveOnConfigSet; _uiCommitting = false; }
        }
        /// <summary>
        /// The one lock shared by UI requests and all three file reloads.
        /// </summary>
        private static readonly object UiGate = new object();
        /// <summary>
        /// The three policies are static and initialized in this order, because Policy is built
        /// from the two before it.
        /// </summary>
        internal static CreatureConfig ServerPolicy { get; private set; } = new CreatureConfig();
        internal static PlayerCreaturePreferences PlayerPreferences { get; private set; } = PlayerCreaturePreferences.CreateDefault();
        /// <summary>
        /// Combined from the two policies. Every change to either of them is followed by
        /// RebuildEffectivePolicy.
        /// </summary>
        internal static EffectiveCreaturePolicy Policy { get; private set; } = EffectiveCreaturePolicy.Create(ServerPolicy, PlayerPreferences);

        internal const string Author = "branomex";
        internal const string ModGuid = Author + "." + ModName;
        internal const string ModName = "TeleportCreatures";
        internal const string ModVersion = "0.3.3";

        private const string ConfigFileName = Author + "." + ModName + ".cfg";
        public static readonly ManualLogSource TeleportCreaturesLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
        internal static ManualLogSource Log = TeleportCreaturesLogger;

        /// <summary>
        /// The current and minimum required version are both set to ModVersion for ServerSync's
        /// version check.
        /// </summary>
        private static readonly ConfigSync Sync = new(Author + "." + ModName) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };
        /// <summary>
        /// Carries the server policy as serialized YAML from the host to clients. The empty default
        /// is ignored by ReadSnapshot.
        /// </summary>
        private static readonly CustomSyncedValue<string> Snapshot = new(Sync, "YamlPolicy", string.Empty);
        private static readonly ISerializer Serializer = new SerializerBuilder().Build();
        private static ConfigEntry<Toggle> _forceServerConfig;
        private static ConfigEntry<bool> _enableMod;
        private static ConfigEntry<bool> _enableDiagnostics;
        private static ConfigEntry<bool> _logSkippedAnimals;
        private static ConfigEntry<bool> _profileCreatureTransport;
        private static ConfigEntry<string> _allyTransportMessageMode;
        private static ConfigEntry<KeyboardShortcut> _previousAlliesModeHotkey;
        private static ConfigEntry<KeyboardShortcut> _nextAlliesModeHotkey;
        /// <summary>
        /// A debounce for writing the ally mode. For example, presses at 10 s and 11 s move the
        /// write time to 13 s, so the file is written once with the last mode.
        /// </summary>
        private const float AllyModePersistDelaySeconds = 2f;
        /// <summary>
        /// Set by CycleAllyMode and cleared by a flush or by a player-scope UI commit.
        /// </summary>
        private static AllySelectionMode? _pendingAllyMode;
        private static float _allyModePersistAt;
        private static ConfigEntry<string> _enemyTransportMessageMode;
        private static string _playerYamlPath;
        /// <summary>
        /// The error of the last rejected player YAML reload, until it has been shown once.
        /// </summary>
        private static string _playerYamlWarning;
        private FileSystemWatcher _serverYamlWatcher;
        private FileSystemWatcher _playerYamlWatcher;
        private FileSystemWatcher _configWatcher;
        private string _serverYamlPath;
        private bool _serverYamlMigratedFromV1;
        private GameObject _yamlEditorHost;
        private readonly Harmony _harmony = new(Author + "." + ModName);

        /// <summary>
        /// Each getter has a fallback for before BindConfiguration runs: false for the switches and
        /// the built-in Shift+Arrow hotkeys.
        /// </summary>
        internal static bool IsEnabled => _enableMod?.Value ?? false;
        internal static bool DiagnosticsEnabled => _enableDiagnostics?.Value ?? false;
        internal static bool LogSkippedAnimals => _logSkippedAnimals?.Value ?? false;
        /// <summary>
        /// Profiling only counts when diagnostics are also on, so that the timing output needs both
        /// switches.
        /// </summary>
        internal static bool TransportProfilingEnabled => DiagnosticsEnabled && (_profileCreatureTransport?.Value ?? false);
        internal static AllyTransportMessageMode AllyTransportMessageMode =>
            AllyTransportDisplayPolicy.ParseMessageMode(_allyTransportMessageMode?.Value);
        internal static KeyboardShortcut PreviousAlliesModeHotkey =>
            _previousAlliesModeHotkey?.Value ?? new KeyboardShortcut(KeyCode.LeftArrow, KeyCode.LeftShift);
        internal static KeyboardShortcut NextAlliesModeHotkey =>
            _nextAlliesModeHotkey?.Value ?? new KeyboardShortcut(KeyCode.RightArrow, KeyCode.LeftShift);
        /// <summary>
        /// Before binding this reports true. After binding it turns false when the user clears the
        /// main key to None, which is how a hotkey is switched off.
        /// </summary>
        internal static bool IsPreviousAlliesModeHotkeyConfigured =>
            _previousAlliesModeHotkey is null || _previousAlliesModeHotkey.Value.MainKey != KeyCode.None;
        internal static bool IsNextAlliesModeHotkeyConfigured =>
            _nextAlliesModeHotkey is null || _nextAlliesModeHotkey.Value.MainKey != KeyCode.None;
        internal static AllyTransportMessageMode EnemyTransportMessageMode =>
            AllyTransportDisplayPolicy.ParseMessageMode(_enemyTransportMessageMode?.Value);
        internal static bool BasementsInstalled { get; private set; }
        internal static bool IsBlocked { get; private set; }

        /// <summary>
        /// The order matters. The .cfg entries are bound before the paths and watchers, the
        /// snapshot handler is attached before the first server reload publishes, and only the sync
        /// host reads and watches the server YAML. Clients get the server policy from the snapshot
        /// instead. Harmony patches are applied last, after all the state they read exists.
        /// </summary>
        private void Awake()
        {
            Log = TeleportCreaturesLogger;
            FindIncompatibleMods();
            BindConfiguration();
            _serverYamlPath = Path.Combine(Paths.ConfigPath, Author + "." + ModName + ".server.yml");
            _playerYamlPath = Path.Combine(Paths.ConfigPath, Author + "." + ModName + ".yml");
            Snapshot.ValueChanged += ReadSnapshot;
            if (Sync.IsSourceOfTruth) { ReloadServerYaml(); SetupServerYamlWatcher(); }
            ReloadPlayerYaml();
            SetupPlayerYamlWatcher();
            SetupConfigWatcher();
            // A failure to register the editor is logged and does not stop the rest of startup.
            try
            {
                RegisterYamlEditor();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("YAML editor unavailable; creature transport will continue. " + ex);
            }
            LocalizationManager.Localizer.Load();
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void Start()
        {
            // The UI may be ready before Start, because Update and UI requests also call EnsureUi.
            EnsureUi();
            if (IsBlocked) return;
            // Checked here rather than in Awake, once the other plugins have had a chance to load.
            BasementsInstalled = Chainloader.PluginInfos.ContainsKey("com.rolopogo.Basement");
            Logger.LogInfo($"{ModName} loaded. enabled={IsEnabled}, yamlSource={Sync.IsSourceOfTruth}.");
        }

        /// <summary>
        /// The watchers and the snapshot handler are removed before the final writes, so those
        /// writes cannot trigger reloads. After a failed rollback, neither the pending ally mode
        /// nor the .cfg file is written, so the files on disk are left as they are.
        /// </summary>
        private void OnDestroy()
        {
            _uiTransport?.Dispose();
            if (IsBlocked) return;
            _serverYamlWatcher?.Dispose();
            _playerYamlWatcher?.Dispose();
            _configWatcher?.Dispose();
            if (_yamlEditorHost != null) UnityEngine.Object.Destroy(_yamlEditorHost);
            Snapshot.ValueChanged -= ReadSnapshot;
            if (!_uiFaulted) FlushPendingAllyMode();
            AllyTransport.CancelPendingTransports();
            PortalAllyDisplay.Dispose();
            PortalEnemyDisplay.Dispose();
            AllyModeSwitchDisplay.Dispose();
            _harmony.UnpatchSelf();
            if (!_uiFaulted) Config.Save();
        }

        /// <summary>
        /// Autosave is off while binding, and one Save in finally writes every new entry and
        /// description, even if a bind throws.
        /// </summary>
        private void BindConfiguration()
        {
            var oldSaveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                _forceServerConfig = BindSynced("General", "Force Server Config", Toggle.On, "When On, the server's synchronized TeleportCreatures settings are enforced for connected clients.");
                // ServerSync uses this entry to decide whether synced values are enforced on
                // clients.
                Sync.AddLockingConfigEntry(_forceServerConfig);
                _enableMod = BindSynced("General", "Enable Mod", true, "Master switch for TeleportCreatures portal transport.");
                // The accepted strings here are the ones ParseMessageMode turns into a layout.
                // ReadUi presents them as an enum.
                _allyTransportMessageMode = Config.Bind("Allies Display", "Portal Message Mode", "Top left", new ConfigDescription("Shows a local live count of eligible allies while you stand in an active portal. No messages hides it.", new AcceptableValueList<string>(new[] { "No messages", "Top left", "Top center", "Center" })));
                _enemyTransportMessageMode = Config.Bind(
                    "Enemies Display",
                    "Transport Message Mode",
                    "Center",
                    new ConfigDescription(
                        "Local-only layout for the live enemy preview and completion message. Top left places the preview below the allies counter; the completion result uses the Valheim queue.",
                        new AcceptableValueList<string>("No messages", "Top left", "Top center", "Center")));
                _previousAlliesModeHotkey = BindLocal(
                    "Controls",
                    "Previous Allies Mode Hotkey",
                    new KeyboardShortcut(KeyCode.LeftArrow, KeyCode.LeftShift),
                    "Hotkey to cycle to the previous allies mode.");
                _nextAlliesModeHotkey = BindLocal(
                    "Controls",
                    "Next Allies Mode Hotkey",
                    new KeyboardShortcut(KeyCode.RightArrow, KeyCode.LeftShift),
                    "Hotkey to cycle to the next allies mode.");
                // Adds a .cfg entry that opens the YAML editor, not a stored setting.
                Branomex.Shared.YamlEditor.YamlEditorButton.Bind(Config, "Advanced Configuration", "Teleport Rules");
                _enableDiagnostics = Config.Bind("Diagnostics", "Enable Creature Teleport Diagnostics", false, new ConfigDescription("Writes capture, arrival, and per-animal placement details to this machine's log.", null, new Branomex.Shared.YamlEditor.ConfigurationManagerAttributes { IsAdvanced = true }));
                _logSkippedAnimals = Config.Bind("Diagnostics", "Log Skipped Animals", false, new ConfigDescription("When diagnostics are enabled, writes an individual reason for each animal not transported.", null, new Branomex.Shared.YamlEditor.ConfigurationManagerAttributes { IsAdvanced = true }));
                _profileCreatureTransport = Config.Bind("Diagnostics", "Profile Creature Transport", false, new ConfigDescription("When diagnostics are enabled, writes one timing and work-count summary for each creature transport.", null, new Branomex.Shared.YamlEditor.ConfigurationManagerAttributes { IsAdvanced = true }));
            }
            finally
            {
                Config.SaveOnConfigSet = oldSaveOnConfigSet;
                Config.Save();
            }
        }

        /// <summary>
        /// Binds the entry with the suffix " [Server synchronized]" added to its description and
        /// registers it with ServerSync as a synced value. For example, "Master switch for
        /// TeleportCreatures portal transport." gains that suffix.
        /// </summary>
        private ConfigEntry<T> BindSynced<T>(string group, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(group, key, defaultValue, Describe(description, "Server synchronized"));
            Sync.AddConfigEntry(entry).SynchronizedConfig = true;
            return entry;
        }

        private ConfigEntry<T> BindLocal<T>(string group, string key, T defaultValue, string description)
        {
            return Config.Bind(group, key, defaultValue, Describe(description, "Local only"));
        }

        private static ConfigDescription Describe(string description, string scope) => new(description + " [" + scope + "]");

        /// <summary>
        /// Only runs on the sync host. Changed, Created and Renamed all reload, and deletion is not
        /// watched. The synchronizing object raises the events on the main thread.
        /// </summary>
        private void SetupServerYamlWatcher()
        {
            _serverYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_serverYamlPath)) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime, SynchronizingObject = ThreadingHelper.SynchronizingObject, EnableRaisingEvents = true };
            _serverYamlWatcher.Changed += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Created += (_, _) => ReloadServerYaml();
            _serverYamlWatcher.Renamed += (_, _) => ReloadServerYaml();
        }

        private void SetupPlayerYamlWatcher()
        {
            _playerYamlWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(_playerYamlPath)) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime, SynchronizingObject = ThreadingHelper.SynchronizingObject, EnableRaisingEvents = true };
            _playerYamlWatcher.Changed += (_, _) => ReloadPlayerYaml();
            _playerYamlWatcher.Created += (_, _) => ReloadPlayerYaml();
            _playerYamlWatcher.Renamed += (_, _) => ReloadPlayerYaml();
        }

        private void SetupConfigWatcher()
        {
            _configWatcher = new FileSystemWatcher(Paths.ConfigPath, ConfigFileName) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime, SynchronizingObject = ThreadingHelper.SynchronizingObject, EnableRaisingEvents = true };
            _configWatcher.Changed += ReloadBepInExConfig;
            _configWatcher.Created += ReloadBepInExConfig;
            _configWatcher.Renamed += ReloadBepInExConfig;
        }

        /// <summary>
        /// The server document can be edited only on the sync host and only while no rollback has
        /// failed. The player document checks drafts with a dry-run TryReplace against the current
        /// preferences, so a draft that would be rejected on reload is rejected in the editor too.
        /// </summary>
        private void RegisterYamlEditor()
        {
            Branomex.Shared.YamlEditor.YamlEditorRegistry.Initialize(ModGuid, ModName);
            Branomex.Shared.YamlEditor.YamlEditorRegistry.Register(new Branomex.Shared.YamlEditor.YamlDocument(
                "server", "Server policy (" + Path.GetFileName(_serverYamlPath) + ")", _serverYamlPath,
                Branomex.Shared.YamlEditor.YamlValidation.FromExceptional(text => CreatureConfigValidator.Validate(CreatureConfigYaml.DeserializeAndMigrate(text))),
                () => Sync.IsSourceOfTruth && !_uiFaulted,
                () => "only the server host can edit the server policy"));
            Branomex.Shared.YamlEditor.YamlEditorRegistry.Register(new Branomex.Shared.YamlEditor.YamlDocument(
                "player", "Player preferences (" + Path.GetFileName(_playerYamlPath) + ")", _playerYamlPath,
                Branomex.Shared.YamlEditor.YamlValidation.FromTryPattern(text =>
                    PlayerPreferenceSnapshot.TryReplace(PlayerPreferences, text, out _, out var error)
                        ? null
                        : error),
                () => !_uiFaulted,
                null));
            // The editor's host object survives scene loads and is destroyed in OnDestroy.
            _yamlEditorHost = new GameObject("TeleportCreaturesYamlEditor");
            UnityEngine.Object.DontDestroyOnLoad(_yamlEditorHost);
            _yamlEditorHost.AddComponent<Branomex.Shared.YamlEditor.YamlEditorBehaviour>();
        }

        /// <summary>
        /// Skips the reload while a UI commit is writing the file or after a failed rollback, so
        /// the commit's own write is not reloaded halfway.
        /// </summary>
        private void ReloadBepInExConfig(object sender, FileSystemEventArgs eventArgs)
        {
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadBepInExConfigCore(sender, eventArgs); }
        }

        private void ReloadBepInExConfigCore(object sender, FileSystemEventArgs eventArgs)
        {
            // A deleted .cfg file is ignored and the values in memory are kept.
            if (!File.Exists(Config.ConfigFilePath)) return;

            try
            {
                Config.Reload();
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not reload " + ConfigFileName + ". Check its entries and format. " + ex.Message);
            }
        }

        private void ReloadServerYaml()
        {
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadServerYamlCore(); }
        }

        /// <summary>
        /// Creates the default file when it is missing, then migrates, validates, adopts and
        /// publishes it. On any error the previous server policy and snapshot stay in effect.
        /// </summary>
        private void ReloadServerYamlCore()
        {
            if (!Sync.IsSourceOfTruth) return;
            if (!File.Exists(_serverYamlPath)) File.WriteAllText(_serverYamlPath, DefaultServerYamlTemplate());
            try
            {
                var candidate = CreatureConfigYaml.DeserializeAndMigrate(File.ReadAllText(_serverYamlPath), out var migrated);
                CreatureConfigValidator.Validate(candidate);
                if (migrated)
                {
                    // Writing back the migrated YAML fires the watcher again. That second reload
                    // reads SchemaVersion 2, so it does not migrate or write again.
                    File.WriteAllText(_serverYamlPath, Serializer.Serialize(candidate));
                    _serverYamlMigratedFromV1 = true;
                    Logger.LogInfo("Migrated TeleportCreatures server YAML from SchemaVersion 1 to 2; placement settings were moved under Allies and Enemies.");
                }
                ServerPolicy = candidate;
                RebuildEffectivePolicy();
                // Publishing from the host is what updates the clients. ReadSnapshot ignores this
                // value on the host itself.
                Snapshot.AssignLocalValue(Serializer.Serialize(candidate));
                LogDiagnostic($"Accepted server YAML: ally allow={candidate.Allies.Allow.Count}, deny={candidate.Allies.Deny.Count}, radius={candidate.Allies.Placement.Radius:0.##}, water={candidate.Allies.Placement.Water}.");
            }
            catch (Exception ex)
            {
                Logger.LogError("TeleportCreatures retained the previous valid server YAML: " + ex.Message);
            }
        }

        private void ReloadPlayerYaml()
        {
            lock (UiGate) { if (_uiCommitting || _uiFaulted) return; ReloadPlayerYamlCore(); }
        }

        private void ReloadPlayerYamlCore()
        {
            // A missing file is recreated from the template and then read like any other edit.
            if (!File.Exists(_playerYamlPath)) File.WriteAllText(_playerYamlPath, DefaultPlayerYamlTemplate());
            var yaml = File.ReadAllText(_playerYamlPath);
            // TryReplace starts from the current preferences. A failure keeps those preferences,
            // logs the error and leaves it to be shown once on the HUD.
            if (PlayerPreferenceSnapshot.TryReplace(PlayerPreferences, yaml, out var candidate, out var error))
            {
                PlayerPreferences = candidate;
                RebuildEffectivePolicy();
                _playerYamlWarning = null;
                LogDiagnostic($"Accepted local player YAML: ally allow={candidate.Allies.Allow.Count}, deny={candidate.Allies.Deny.Count}.");
            }
            else
            {
                Logger.LogError("TeleportCreatures retained the previous valid local player YAML: " + error);
                _playerYamlWarning = error;
            }
        }

        /// <summary>
        /// Polled every frame for the living local player. A rejected player YAML is reported once
        /// on the HUD, because a player editing the file may not be reading the log.
        /// </summary>
        internal static void TryShowPlayerYamlWarning()
        {
            try
            {
                // The warning is cleared only after it has been shown, so while the HUD is not
                // ready it is kept for a later frame.
                if (_playerYamlWarning == null || MessageHud.instance == null) return;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Localization.instance.Localize("$tc_player_yaml_invalid_message", Path.GetFileName(_playerYamlPath), _playerYamlWarning));
                _playerYamlWarning = null;
            }
            catch (Exception ex)
            {
                LogDiagnostic("Could not show the player YAML warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Only clients adopt the snapshot, because the host already holds the policy it published.
        /// A blank value, as before the first sync, is skipped. On a rejected snapshot the last
        /// valid server policy is kept.
        /// </summary>
        private static void ReadSnapshot()
        {
            if (Sync.IsSourceOfTruth || string.IsNullOrWhiteSpace(Snapshot.Value)) return;
            try
            {
                var candidate = CreatureConfigYaml.DeserializeAndMigrate(Snapshot.Value);
                CreatureConfigValidator.Validate(candidate);
                ServerPolicy = candidate;
                RebuildEffectivePolicy();
                LogDiagnostic($"Accepted server YAML snapshot: ally allow={candidate.Allies.Allow.Count}, deny={candidate.Allies.Deny.Count}, radius={candidate.Allies.Placement.Radius:0.##}, water={candidate.Allies.Placement.Water}.");
            }
            catch (Exception ex)
            {
                Log.LogError("Rejected TeleportCreatures server snapshot: " + ex.Message);
            }
        }

        private static void RebuildEffectivePolicy() => Policy = EffectiveCreaturePolicy.Create(ServerPolicy, PlayerPreferences);

        /// <summary>
        /// Changes the mode in memory at once and delays writing it to the file. Any positive
        /// direction moves to the next mode, and zero or a negative one moves to the previous mode.
        /// </summary>
        internal static void CycleAllyMode(int direction)
        {
            if (_uiCommitting || _uiFaulted) return;
            var next = direction > 0
                ? AllyModeCycle.Next(PlayerPreferences.Allies.Mode)
                : AllyModeCycle.Previous(PlayerPreferences.Allies.Mode);
            // Changes the current preferences object in place instead of replacing it, so the
            // rebuild below picks up the new mode.
            PlayerPreferences.Allies.Mode = next;
            RebuildEffectivePolicy();
            _pendingAllyMode = next;
            _allyModePersistAt = Time.time + AllyModePersistDelaySeconds;
            LogDiagnostic($"Ally mode switched to {next} ({(direction > 0 ? "next" : "previous")}).");
            AllyModeSwitchDisplay.Show(next, direction);
        }

        /// <summary>
        /// Writes the pending mode once its debounce time has passed, and does nothing when no mode
        /// is pending.
        /// </summary>
        internal static void TickAllyModePersistence()
        {
            if (_pendingAllyMode.HasValue && Time.time >= _allyModePersistAt) FlushPendingAllyMode();
        }

        /// <summary>
        /// Clears the pending mode before writing, so a failed write is not retried and the mode
        /// stays only in memory for this session. It first tries to replace just the mode line,
        /// which keeps the user's comments. Otherwise it writes back the whole file with the new
        /// mode, and that drops the comments.
        /// </summary>
        private static void FlushPendingAllyMode()
        {
            if (_uiCommitting || _uiFaulted) return;
            var pending = _pendingAllyMode;
            if (!pending.HasValue) return;
            _pendingAllyMode = null;
            try
            {
                var current = File.ReadAllText(_playerYamlPath);
                if (PlayerYamlModeWriter.TryReplaceModeLine(current, pending.Value.ToString(), out var rewritten))
                    File.WriteAllText(_playerYamlPath, rewritten);
                else
                {
                    var preferences = new DeserializerBuilder().Build().Deserialize<PlayerCreaturePreferences>(current);
                    preferences.Allies.Mode = pending.Value;
                    File.WriteAllText(_playerYamlPath, Serializer.Serialize(preferences));
                }
                LogDiagnostic($"Persisted ally mode {pending.Value} to {Path.GetFileName(_playerYamlPath)}.");
            }
            catch (Exception ex)
            {
                Log.LogWarning("Could not persist the ally mode to " + Path.GetFileName(_playerYamlPath) + "; the in-memory mode stays active for this session. " + ex.Message);
            }
        }

        /// <summary>
        /// Only logs a warning for each conflicting GUID it finds. Loading continues either way.
        /// </summary>
        private void FindIncompatibleMods()
        {
            foreach (var guid in new[] { "com.kpro.TeleportEverything", "zenox.teleporteverything" })
            {
                if (!Chainloader.PluginInfos.TryGetValue(guid, out var info)) continue;
                Logger.LogWarning(
                    $"Incompatible mod detected: {info.Metadata.Name} ({info.Metadata.Version}), GUID: {guid}.\n" +
                    "This mod can conflict with TeleportCreatures.\n" +
                    "To avoid issues, please either:\n- Uninstall the detected mod, or\n- Disable the conflicting features in one of the mods.");
            }
        }

        internal static void LogDiagnostic(string message)
        {
            if (DiagnosticsEnabled) Log.LogInfo("TeleportCreatures: " + message);
        }

        /// <summary>
        /// Needs both diagnostics and the skipped-animal switch.
        /// </summary>
        internal static void LogSkipped(string message)
        {
            if (DiagnosticsEnabled && LogSkippedAnimals) Log.LogInfo("TeleportCreatures: skipped animal: " + message);
        }

        /// <summary>
        /// Written to the server YAML path only when that file is missing, then parsed like any
        /// user edit.
        /// </summary>
        private string DefaultServerYamlTemplate() => """
# Server policy. This file is synchronized to clients.
# Filters accept all/*, none, exact prefab names, and * / ? globs. Deny always wins.
# Portal rules use the lowest Priority number first (1 is strongest; omitted is 100).
# Equal priorities keep YAML order. Tags are portal link text; Prefabs are portal prefab names.
# A rule Allow narrows server Allow. It never expands the server's global creature ceiling.
SchemaVersion: 2

Allies:
  # Disable all allied-creature transport for every player.
  Enabled: true
  # Hard limits for each player's local SearchRadius and SearchHeightRadius.
  MaximumSearchRadius: 20
  MaximumSearchHeightRadius: 8
  # The server's global creature ceiling. These filters apply before portal rules.
  Allow: ["all"]
  Deny: []

  Teleport:
    Portals:
      # Disable creature transport through every normal portal.
      Enabled: true
      Rules:
        # These neutral defaults allow every server-allowed ally through Wood and Stone portals.
        # Add a source-specific rule with Priority: 1..99 to override them.
        - Id: "wood-portals"
          Source:
            Prefabs: ["portal_wood"]
          Allow: ["all"]
          Deny: []

        - Id: "stone-portals"
          Source:
            Prefabs: ["portal_stone"]
          Allow: ["all"]
          Deny: []

    Dungeons:
      # Covers both dungeon entrances and exits.
      Enabled: true
    Basements:
      # Requires the Basements mod on the server.
      Enabled: true
  Placement:
    # Search radius for ally placement in normal portals.
    Radius: 10
    MaximumHeightDifference: 3
    DistanceFromPlayer: 3
    Spacing: 2.5
    Water: Allow
    Dungeons:
      Radius: 12
      RequireNaturalGroundOnExit: true
    Basements:
      Radius: 8
      RequireClearance: true

Enemies:
  # Enemy transport is opt-in and controlled by this server policy.
  Enabled: false
  MaximumSearchRadius: 20
  MaximumSearchHeightRadius: 8
  Allow: ["all"]
  Deny: []
  Teleport:
    Portals:
      Enabled: true
      Rules:
        # Neutral defaults allow all server-allowed enemies through Wood and Stone portals.
        - Id: "wood-enemy-portals"
          Source:
            Prefabs: ["portal_wood"]
          Allow: ["all"]
          Deny: []
        - Id: "stone-enemy-portals"
          Source:
            Prefabs: ["portal_stone"]
          Allow: ["all"]
          Deny: []
    Dungeons:
      Enabled: true
    Basements:
      Enabled: false

  Placement:
    Radius: 12
    MaximumHeightDifference: 3
    DistanceFromPlayer: 6
    Spacing: 2.5
    Water: Allow
    Dungeons:
      Radius: 12
      RequireNaturalGroundOnExit: true
    Basements:
      Radius: 8
      RequireClearance: true

""";

        /// <summary>
        /// Written to the player YAML path only when that file is missing. It uses SchemaVersion 1,
        /// unlike the server template's 2.
        /// </summary>
        private string DefaultPlayerYamlTemplate() => """
# Local player preference. This file is never synchronized and can only restrict the server policy.
# SearchRadius values are clamped to the server maximums. Player portal rules cannot override server rules.
# Filters accept all/*, none, exact prefab names, and * / ? globs. Deny always wins.
SchemaVersion: 1

Allies:
  # Disable allied-creature transport only for this player.
  Enabled: true
  # None, AllTamed, OnlyFollow, OnlyNamed, or AllTamedExceptNamed.
  Mode: AllTamed
  # Personal search limits; the server clamps them to its configured maximums.
  SearchRadius: 10
  SearchHeightRadius: 3
  # Personal restrictions, applied in addition to the server's filters.
  Allow: ["all"]
  Deny: []

  Teleport:
    Portals:
      # Disable creature transport through normal portals only for this player.
      Enabled: true
      # Optional personal portal rules. They can narrow, never expand, server policy.
      Rules: []
    Dungeons:
      # Disable dungeon entrance and exit transport only for this player.
      Enabled: true
    Basements:
      # Disable Basements transport only for this player.
      Enabled: true


""";

        /// <summary>
        /// The value type of Force Server Config. ReadUi shows it as an Enum with the names On and
        /// Off.
        /// </summary>
        private enum Toggle { On = 1, Off = 0 }
    }
}
