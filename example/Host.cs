// The host: does for the plugin what the game and the mod loader do (config folder, installed plugins,
// world, frame loop) and turns typed commands into what a player does. Program.cs and the tests use it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Branomex.Shared.YamlEditor;
using ServerSync;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TeleportCreatures.Example
{
    /// <summary>
    /// Commands run one line at a time through Run, and most of them need "start" first: it makes
    /// the plugin and the objects that later commands reach through EnvMan.instance,
    /// ZNetScene.instance and MessageHud.instance. Ids given to placed things live in _things, so
    /// "enter", "use", "touch", "ride" and "remove" can only name something placed earlier.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Simulated length of one frame. "wait" divides its seconds by this and rounds up, so
        /// "wait 1" steps 50 frames and "wait 0.03" steps 2.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        /// <summary>
        /// The lookup ignores case, so "P1" and "p1" are one id. Placing a new thing under a used
        /// id repoints the id, and the earlier object stays in the world. "remove" destroys the
        /// object but keeps the entry, which then compares equal to null.
        /// </summary>
        private readonly Dictionary<string, GameObject> _things = new(StringComparer.OrdinalIgnoreCase);
        private readonly StringBuilder _out = new();
        /// <summary>
        /// Kept in a field so that "quit" can unsubscribe the very delegate that was added. The
        /// event is static, so until then every line logged from any source lands in Log.
        /// </summary>
        private readonly Action<string, string, string> _logged;
        /// <summary>
        /// Counts how many entries of MessageHud.instance.Shown have already been printed, so each
        /// "show" prints only the messages that arrived since the previous one.
        /// </summary>
        private int _messagesShown;

        public Host()
        {
            // Destroys whatever an earlier Host left behind and empties Chainloader.PluginInfos,
            // so it has to run before anything else this Host makes.
            PlayerLoop.Reset();
            // A new Host acts as the server until the "client" command.
            ConfigSync.IsClient = false;
            // Resolved against the current directory at construction. "config" can point it
            // elsewhere, but only a plugin made afterwards by "start" sees the change, because the
            // plugin's constructor builds its .cfg path from this value.
            Paths.ConfigPath = Path.GetFullPath("example-config");
            _logged = (level, source, message) => Log.Add(level + ": " + message);
            BepInEx.Logging.Logger.MessageLogged += _logged;
        }

        public TeleportCreaturesPlugin Plugin { get; private set; }
        public List<string> Log { get; } = new();
        public bool Quit { get; private set; }

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never placed.
        /// </summary>
        public GameObject this[string id] => _things[id];

        /// <summary>
        /// Output is collected per call, so the returned text holds only what this line produced.
        /// Any exception from a command becomes an "error: message" line, so a script can carry on
        /// with its next line.
        /// </summary>
        public string Run(string line)
        {
            _out.Clear();
            // A quoted run becomes one word holding its inner text, spaces included; anything else
            // splits on whitespace. For example, portal p1 "Stone Portal" 3 4 gives p1, Stone
            // Portal, 3 and 4.
            var words = Regex.Matches(line ?? "", "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            // Blank lines, and lines whose first word starts with #, run nothing and return empty
            // output.
            if (words.Length == 0 || words[0].StartsWith("#")) return "";
            // Only the command name is lower-cased; arguments keep their case. The trimmed raw
            // line is passed along for "ui" and "sh", which take the rest of the line as text.
            try { Execute(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim()); }
            catch (Exception ex) { _out.AppendLine("error: " + ex.Message); }
            return _out.ToString();
        }

        /// <summary>
        /// Arguments are read by position. A missing one throws IndexOutOfRangeException and a
        /// non-numeric coordinate throws FormatException; Run reports both as errors.
        /// </summary>
        private void Execute(string command, string[] a, string line)
        {
            // Read once, before the switch, so commands that act as the player use whichever
            // player was local when the command began.
            var player = Player.m_localPlayer;
            switch (command)
            {
                case "config": Paths.ConfigPath = Path.GetFullPath(a[0]); break;
                // Form is plugin guid [name] [version]. The name defaults to the GUID and the
                // version to 1.0.0, and a version that System.Version cannot parse is an error. A
                // repeated GUID replaces the earlier entry.
                case "plugin": Chainloader.PluginInfos[a[0]] = new PluginInfo(new BepInPlugin(a[0], a.Length > 1 ? a[1] : a[0], a.Length > 2 ? a[2] : "1.0.0")); break;
                case "client": ConfigSync.IsClient = true; break;
                case "start":
                    Directory.CreateDirectory(Paths.ConfigPath);
                    new ZDOMan(); new ZNetScene(); new ZNet(); new ZoneSystem(); new EnvMan(); new Chat();
                    var hud = new GameObject("Hud");
                    hud.AddComponent<MessageHud>();
                    hud.AddComponent<Hud>();
                    // The plugin is added last, after the world and HUD objects, so those already
                    // exist when its Awake runs; AddComponent runs Awake at once.
                    Plugin = new GameObject("BepInEx").AddComponent<TeleportCreaturesPlugin>();
                    // Steps one frame so the plugin's Start has run before the next command.
                    PlayerLoop.Step(FrameSeconds);
                    break;
                case "player":
                    // Form is player x z [y] [name], with the name as the fourth word, so naming a
                    // player needs y as well. "player 1 2 Bob" reads Bob as y, which does not
                    // parse, so it stands at ground height and is still named "Player".
                    player = new GameObject(a.Length > 3 ? a[3] : "Player").AddComponent<Player>();
                    player.transform.position = Position(a, 0);
                    break;
                case "creature": Spawn(a); break;
                case "portal":
                    // Form is portal id name x z [y] [tag=t] [link=id]. An option word in the y
                    // slot does not parse as a number, so y falls back to the ground height.
                    var portal = Place(a[0], a[1], a, 2).AddComponent<TeleportWorld>();
                    portal.gameObject.AddComponent<TeleportWorldTrigger>();
                    portal.m_tag = Option(a, "tag") ?? "";
                    // Links both ways: each portal's m_target is set to the other. The linked id
                    // must already be placed and must hold a TeleportWorld.
                    if (Option(a, "link") is { } link) (portal.m_target = _things[link].GetComponent<TeleportWorld>()).m_target = portal;
                    break;
                case "door":
                    var target = new GameObject(a[0] + " target");
                    // Form is door id x z [y] to tx ty tz. The destination follows the word "to"
                    // and is read in x, y, z order, unlike Position's x, z, y.
                    var to = Array.IndexOf(a, "to");
                    target.transform.position = new Vector3(Number(a[to + 1]), Number(a[to + 2]), Number(a[to + 3]));
                    // The door object is named "Door" and registered under the id. Its target is a
                    // separate empty object standing at the destination.
                    Place(a[0], "Door", a, 1).AddComponent<Teleport>().m_targetPoint = target.transform;
                    break;
                case "floor":
                    var floor = new GameObject("Floor").AddComponent<BoxCollider>();
                    floor.transform.position = new Vector3(Number(a[0]), Number(a[1]), Number(a[2]));
                    // Makes a square slab with the given side, 1 unit thick. Lowering the center
                    // by 0.5 puts its top face at y, so "floor 0 10 0 40" gives a top at height 10
                    // spanning -20 to 20 on x and z.
                    floor.size = new Vector3(Number(a[3]), 1f, Number(a[3]));
                    floor.center = new Vector3(0f, -0.5f, 0f);
                    break;
                case "water":
                    var water = new GameObject("Water");
                    // Form is water x z size height. The fourth word sets the height, and the
                    // third sets both sides of m_size.
                    water.transform.position = new Vector3(Number(a[0]), Number(a[3]), Number(a[1]));
                    water.AddComponent<WaterVolume>().m_size = new Vector2(Number(a[2]), Number(a[2]));
                    break;
                case "env": EnvMan.instance.m_currentEnv.m_name = a[0]; break;
                case "goto": player.transform.position = Position(a, 0); break;
                // Feeds the local player's collider to the portal's trigger, as when the player
                // walks in.
                case "enter": _things[a[0]].GetComponent<TeleportWorldTrigger>().OnTriggerEnter(player.m_collider); break;
                case "use": _out.AppendLine("door " + (_things[a[0]].GetComponent<Teleport>().Interact(player, false, false) ? "opened" : "refused")); break;
                case "teleportto": _out.AppendLine("teleport " + (player.TeleportTo(new Vector3(Number(a[0]), Number(a[1]), Number(a[2])), Quaternion.identity, true) ? "accepted" : "refused")); break;
                case "ride":
                    // Adds a Sadle only when the mount lacks one, so riding twice reuses the same
                    // component.
                    var mount = _things[a[0]];
                    (mount.GetComponent<Sadle>() ?? mount.AddComponent<Sadle>()).Interact(player, false, false);
                    break;
                case "touch":
                    // Form is touch creature target. The creature's collider enters the target:
                    // through its TeleportWorldTrigger when it has one, otherwise through its
                    // Teleport as a door.
                    var collider = _things[a[0]].GetComponent<Character>().m_collider;
                    var touched = _things[a[1]];
                    if (touched.GetComponent<TeleportWorldTrigger>() is { } trigger) trigger.OnTriggerEnter(collider);
                    else touched.GetComponent<Teleport>().OnTriggerEnter(collider);
                    break;
                // Key names are KeyCode names in any case. The keys count only for the single
                // frame stepped here; after it, Input releases them.
                case "press": Input.Press(a.Select(key => Enum.Parse<KeyCode>(key, true)).ToArray()); PlayerLoop.Step(FrameSeconds); break;
                case "wait":
                    // The pause lets actions posted from other threads through PlayerLoop.Post
                    // reach the queue, so the first stepped frame runs them.
                    Thread.Sleep(300);
                    for (var frames = (int)Math.Ceiling(Number(a[0]) / FrameSeconds); frames > 0; frames--) PlayerLoop.Step(FrameSeconds);
                    break;
                case "die": player.OnDeath(); break;
                case "remove": Object.Destroy(_things[a[0]]); break;
                // Form is ui path-or-text. If the argument names an existing file, its contents
                // are sent; otherwise everything after the command word is sent as the text
                // itself.
                case "ui": _out.AppendLine(Plugin.HandleUiConfigRequestV1(File.Exists(a[0]) ? File.ReadAllText(a[0]) : line.Substring(2).Trim())); break;
                case "editor": Editor(a); break;
                // Hands the file's text to the plugin's ConfigSync as a server value under
                // YamlPolicy.
                case "receive-policy": ConfigSync.Find("branomex.TeleportCreatures").ReceiveServerValue("YamlPolicy", File.ReadAllText(a[0])); break;
                // Each word is a key=value pair split at the first '=', so a value may itself
                // contain '='. A word with no '=', or a repeated key, is an error.
                case "receive-config": ConfigSync.Find("branomex.TeleportCreatures").ReceiveServerConfig(a.Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1])); break;
                // Form is file name source. Copies source into the config folder under name,
                // overwriting any existing file. The pause lets work posted from other threads
                // reach the frame loop's queue before later commands step it.
                case "file": File.Copy(a[1], ConfigFile(a[0]), true); Thread.Sleep(300); break;
                case "replace":
                    // Form is replace file old new. Only the first exact, case-sensitive match
                    // changes, and the two characters \n in either argument stand for a newline.
                    // When old is absent the file is left as it was.
                    var text = File.ReadAllText(ConfigFile(a[0]));
                    (a[1], a[2]) = (a[1].Replace("\\n", "\n"), a[2].Replace("\\n", "\n"));
                    var at = text.IndexOf(a[1], StringComparison.Ordinal);
                    if (at < 0) throw new ArgumentException("'" + a[1] + "' is not in " + a[0]);
                    File.WriteAllText(ConfigFile(a[0]), text.Substring(0, at) + a[2] + text.Substring(at + a[1].Length));
                    Thread.Sleep(300);
                    break;
                // Everything after "sh" runs through sh -c, and the host waits for it to finish
                // before the next line.
                case "sh": System.Diagnostics.Process.Start("sh", new[] { "-c", line.Substring(2).Trim() }).WaitForExit(); break;
                case "cat": _out.Append(File.ReadAllText(ConfigFile(a[0]))); break;
                case "show": Show(); break;
                case "quit":
                    // Destroying the plugin's object runs its OnDestroy right away. Quit only
                    // marks that the script has ended.
                    if (Plugin != null) Object.Destroy(Plugin.gameObject);
                    BepInEx.Logging.Logger.MessageLogged -= _logged;
                    Quit = true;
                    break;
                default: throw new ArgumentException("unknown command " + command + "; see README.md");
            }
        }

        /// <summary>
        /// Form is creature id name x z [y] [tamed] [alerted] [follow] [name=n]. The flags count
        /// only as exact words, anywhere after the name.
        /// </summary>
        private void Spawn(string[] a)
        {
            var creature = Place(a[0], a[1], a, 2).AddComponent<Character>();
            var ai = creature.gameObject.AddComponent<MonsterAI>();
            creature.m_tamed = a.Contains("tamed");
            ai.m_alerted = a.Contains("alerted");
            // Needs a player placed earlier, since the follow target is the local player's object.
            if (a.Contains("follow")) ai.SetFollowTarget(Player.m_localPlayer.gameObject);
            // The name= option is used only for tamed creatures; without it m_tamedName is null.
            if (creature.m_tamed) creature.gameObject.AddComponent<Tameable>().m_tamedName = Option(a, "name");
            ZNetScene.instance.m_prefabs.Add(creature.gameObject);
        }

        private GameObject Place(string id, string name, string[] a, int at)
        {
            var thing = new GameObject(name);
            thing.transform.position = Position(a, at);
            // Overwrites any earlier mapping of the same id.
            _things[id] = thing;
            return thing;
        }

        /// <summary>
        /// Subcommands are open path, set file, save and close; any other subcommand does nothing.
        /// </summary>
        private void Editor(string[] a)
        {
            var editor = YamlEditorBehaviour.Instance;
            switch (a[0])
            {
                case "open": editor.Open(a[1]); _out.Append(editor.Text); break;
                case "set": editor.Text = File.ReadAllText(a[1]); break;
                // Prints Save's result when it is non-null, otherwise "saved".
                case "save": _out.AppendLine(editor.Save() ?? "saved"); break;
                case "close": editor.Close(); break;
            }
        }

        /// <summary>
        /// What the player would see: where everyone stands, the HUD messages shown since the last
        /// look, and the texts on screen (counters, the mode readout).
        /// </summary>
        private void Show()
        {
            var player = Player.m_localPlayer;
            if (player != null)
                _out.AppendLine("player " + Format(player.transform.position) + (player.IsTeleporting() ? " teleporting" : "") + (player.IsDead() ? " dead" : "") +
                    (player.GetDoodadController()?.GetControlledComponent() is Character ridden ? " riding " + ridden.name : ""));
            // Only things with a Character, that is creatures, are listed. Removed ones are
            // skipped because a destroyed object compares equal to null.
            foreach (var (id, thing) in _things)
                if (thing != null && thing.GetComponent<Character>() != null) _out.AppendLine(id + " " + thing.name + " " + Format(thing.transform.position));
            var shown = MessageHud.instance.Shown;
            // Continues from the count left by the previous call, so each message appears in only
            // one "show".
            for (; _messagesShown < shown.Count; _messagesShown++) _out.AppendLine("message " + shown[_messagesShown].Type + ": " + shown[_messagesShown].Text);
            // Texts on inactive objects are not found. Texts that are empty, or whose own
            // CanvasGroup has alpha 0, are skipped, and newlines become spaces so each text stays
            // on one line.
            foreach (var text in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            {
                var group = text.GetComponent<CanvasGroup>();
                if (!string.IsNullOrEmpty(text.text) && (group == null || group.alpha > 0f)) _out.AppendLine("screen " + text.name + ": " + text.text.Replace("\n", " "));
            }
        }

        private static string ConfigFile(string name) => Path.Combine(Paths.ConfigPath, name);

        /// <summary>
        /// Gives the text after "name=" in the first matching word: an empty string for "name="
        /// alone, and null when no word has the prefix.
        /// </summary>
        private static string Option(string[] a, string name) => a.FirstOrDefault(word => word.StartsWith(name + "="))?.Substring(name.Length + 1);

        /// <summary>
        /// x and z come first and y is optional. "5 7" gives (5, ground height, 7) and "5 7 3"
        /// gives (5, 3, 7); a third word that is not a number also gives the ground height.
        /// </summary>
        private static Vector3 Position(string[] a, int at) => new(Number(a[at]), a.Length > at + 2 && float.TryParse(a[at + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? y : Physics.GroundHeight, Number(a[at + 1]));

        /// <summary>
        /// Uses the invariant culture, so "1.5" reads the same under any locale. Text that is not a
        /// number throws FormatException.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// One decimal, invariant culture: a position of (1, 0, -2.5) prints as (1.0, 0.0, -2.5).
        /// </summary>
        private static string Format(Vector3 position) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", position.x, position.y, position.z);
    }
}
