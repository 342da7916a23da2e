/*
 * Runs the TeleportCreatures plugin end to end through the example's Host, one scripted scenario
 * per test, and checks what a player would observe. Each test instance gets its own config
 * directory, which the constructor hands to the host before any script runs. Run feeds command
 * lines to the host in order and fails on any output containing "error:". Assertions read back the
 * YAML and cfg files, object positions from the host, log lines, and the messages and screens
 * listed by "show". Dispose quits the host and deletes the directory, so no files carry over from
 * one test to the next.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using TeleportCreatures.Example;
using UnityEngine;
using Xunit;

// The plugin keeps its policy, patches and the stand-in world in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeleportCreatures.Tests;

/// <summary>
/// One test per job: the plugin is loaded into the stand-in world by the example's host and driven with
/// the commands a user types; each asserts what the player would see (positions, files, messages).
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Server policy YAML, per-player YAML and BepInEx-style cfg, all written into the per-test
    /// config directory the host was pointed at.
    /// </summary>
    private const string ServerFile = "branomex.TeleportCreatures.server.yml";
    private const string PlayerFile = "branomex.TeleportCreatures.yml";
    private const string CfgFile = "branomex.TeleportCreatures.cfg";
    /// <summary>
    /// Shared world script: player at the origin, portal a at x 0, z 5, and portal b at x 100, z
    /// 100 linked to a. Tests expect a traveller through a to stand at (100, 0, 102).
    /// </summary>
    private static readonly string[] World =
    {
        "start", "player 0 0", "portal a portal_wood 0 5 tag=home", "portal b portal_stone 100 100 tag=away link=a"
    };

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh GUID-named directory
    /// and never sees another test's files.
    /// </summary>
    private readonly string _config = Path.Combine(Path.GetTempPath(), "tc-tests", Guid.NewGuid().ToString("N"));
    private readonly Host _host = new();

    /// <summary>
    /// Pointing the host at the directory must come before any "start", or the plugin would write
    /// its default files elsewhere.
    /// </summary>
    public JobTests()
    {
        Directory.CreateDirectory(_config);
        Run("config " + _config);
    }

    /// <summary>
    /// The chattr -i line removes the immutable flag that ConfigurationUi puts on the cfg;
    /// otherwise the recursive delete would fail on that file.
    /// </summary>
    public void Dispose()
    {
        Run("sh chattr -i " + Path.Combine(_config, CfgFile) + " 2>/dev/null", "quit");
        Directory.Delete(_config, true);
    }

    /// <summary>
    /// Each line's output is concatenated in command order. The check is case-sensitive, so
    /// expected validation texts such as "Error: ..." still pass while a lowercase "error:" fails
    /// the test.
    /// </summary>
    private string Run(params string[] lines)
    {
        var output = string.Concat(lines.Select(_host.Run));
        Assert.DoesNotContain("error:", output);
        return output;
    }

    private string Read(string file) => File.ReadAllText(Path.Combine(_config, file));

    /// <summary>
    /// Looks up an object the scripts created by its id, for example "wolf", and returns its world
    /// position.
    /// </summary>
    private Vector3 At(string id) => _host[id].transform.position;

    /// <summary>
    /// Ignores height. Example: (3, 0, 4) against the origin gives sqrt(9 + 16) = 5.
    /// </summary>
    private static float Horizontal(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    /// <summary>Asserts the creature landed near the player's current position, on the ground.</summary>
    private void AssertNearPlayer(string id, float radius = 10f)
    {
        var player = Player.m_localPlayer.transform.position;
        Assert.InRange(Horizontal(At(id), player), 0.5f, radius);
        Assert.InRange(At(id).y - player.y, -0.5f, 0.5f);
    }

    [Fact]
    public void Load_WritesDefaultFilesLoadsThemAndWarnsAboutIncompatiblePlugins()
    {
        // The conflicting plugin is registered before "start" so the incompatibility warning is
        // logged during load.
        Run("plugin com.kpro.TeleportEverything \"Teleport Everything\" 2.1.0", "start");

        Assert.Contains("SchemaVersion: 2", Read(ServerFile));
        Assert.Contains("Mode: AllTamed", Read(PlayerFile));
        Assert.Contains("Enable Mod = true", Read(CfgFile));
        Assert.Contains(_host.Log, line => line.Contains("Incompatible mod detected: Teleport Everything (2.1.0)"));
        Assert.Contains(_host.Log, line => line.Contains("TeleportCreatures loaded. enabled=True, yamlSource=True."));
        // The localized key takes the count as an argument, so "3" becomes part of the sentence.
        Assert.Equal("Allies coming with you: 3", Localization.instance.Localize("$tc_transporting_allies_message", "3"));
    }

    [Fact]
    public void PortalAllies_EligibleTamedCreaturesArriveBesideThePlayerAndTheOthersStay()
    {
        // The edits deny Lox and comment out the Allow line; "wait 0.5" gives the live reload time
        // to pick up the file. Deer is untamed, and "far" at 40 units lies outside the default
        // search radius of 10.
        Run(World);
        Run("creature wolf Wolf 3 2 tamed follow name=Rex", "creature boar Boar -2 3 tamed", "creature lox Lox 2 -3 tamed",
            "creature deer Deer 4 4", "creature far Wolf 40 0 tamed",
            "replace " + ServerFile + " \"Deny: []\" \"Deny: [Lox]\"", "replace " + ServerFile + " \"  Allow: [\" \"  # Allow: [\"", "wait 0.5");
        // An Allies section without Allow admits every ally; a second portal touch before arrival captures again.
        _host["wolf"].GetComponent<Tameable>().m_unsummonDistance = 64f;
        // Entering twice checks that a repeat capture does not duplicate the wolf or break the
        // restore of its settings.
        Run("enter a", "enter a", "wait 2");

        Assert.Equal(new Vector3(100f, 0f, 102f), Player.m_localPlayer.transform.position);
        AssertNearPlayer("wolf");
        AssertNearPlayer("boar");
        // Allies are spread apart on arrival rather than stacked on one spot.
        Assert.True(Horizontal(At("wolf"), At("boar")) >= 2.5f);
        // Lox is tamed but denied, so its position is exactly unchanged.
        Assert.Equal(new Vector3(2f, 0f, -3f), At("lox"));
        Assert.Equal(new Vector3(4f, 0f, 4f), At("deer"));
        Assert.Equal(new Vector3(40f, 0f, 0f), At("far"));
        // The value changed before transport is back to 64 after arrival, so the plugin restores
        // it.
        Assert.Equal(64f, _host["wolf"].GetComponent<Tameable>().m_unsummonDistance);
        Assert.Contains("message TopLeft: 2 allies came through with you", Run("show"));
    }

    [Fact]
    public void PortalEnemies_TakeThemWithYouBringsAlertedEnemiesAlong()
    {
        Run(World);
        // Turning Enemies on lets the alerted troll follow. The neck is not alerted and stays
        // where it was.
        Run("creature troll Troll 4 3 alerted", "creature neck Neck 5 -5",
            "replace " + ServerFile + " \"Enabled: false\" \"Enabled: true\"", "wait 0.5", "enter a", "wait 2");

        // A wider radius of 12 is allowed because enemies use their own placement settings.
        AssertNearPlayer("troll", 12f);
        Assert.Equal(new Vector3(5f, 0f, -5f), At("neck"));
        Assert.Contains("message Center: 1 enemies followed you through", Run("show"));
    }

    [Fact]
    public void VikingsDontRun_PortalRefusesWhileAnEnemyIsNear()
    {
        Run(World);
        // The replacement adds a Mode line under Enabled, switching enemy handling to refusing
        // travel instead of taking enemies along.
        Run("creature wolf Wolf 3 2 tamed", "creature troll Troll 4 3 alerted",
            "replace " + ServerFile + " \"Enabled: false\" \"Enabled: true\\n  Mode: VikingsDontRun\"", "wait 0.5", "enter a", "wait 2");

        // The player never left the origin, so the portal was blocked while the troll was near.
        Assert.Equal(Vector3.zero, Player.m_localPlayer.transform.position);
        Assert.Contains("message Center: Vikings don't run! 1 enemies are too close to leave", Run("show"));

        // With the troll removed the same portal works and the wolf still comes along.
        Run("remove troll", "enter a", "wait 2");
        Assert.Equal(new Vector3(100f, 0f, 102f), Player.m_localPlayer.transform.position);
        AssertNearPlayer("wolf");
    }

    [Fact]
    public void DungeonDoors_AlliesFollowInThroughTheEntranceAndOutThroughTheExit()
    {
        // The floor gives ground at height 5000 so the wolf can land level with the player inside
        // the dungeon. The exit door leads back to (0, 0, -3).
        Run("start", "player 0 0", "creature wolf Wolf 3 2 tamed", "floor 0 5000 0 80",
            "door entrance 0 1 to 0 5000 0", "door exit 0 -1 5000 to 0 0 -3", "use entrance", "wait 2");
        Assert.Equal(5000f, Player.m_localPlayer.transform.position.y);
        AssertNearPlayer("wolf");

        Run("use exit", "wait 2");
        Assert.Equal(new Vector3(0f, 0f, -3f), Player.m_localPlayer.transform.position);
        AssertNearPlayer("wolf");
    }

    [Fact]
    public void Basements_AlliesFollowWhenTheBasementsPluginIsInstalled()
    {
        // Dungeon transport is off, so only the basement branch can carry the wolf through this door.
        Run("plugin com.rolopogo.Basement Basements", "start", "player 0 0", "creature wolf Wolf 3 2 tamed",
            "replace " + ServerFile + " \"exits.\\n      Enabled: true\" \"exits.\\n      Enabled: false\"", "wait 0.5",
            "env Basement", "floor 10 -20 0 30", "door basement 1 -3 to 10 -20 0", "use basement", "wait 2");

        // The player arrives exactly at the door's target, and the wolf lands beside them.
        Assert.Equal(new Vector3(10f, -20f, 0f), Player.m_localPlayer.transform.position);
        AssertNearPlayer("wolf");
    }

    [Fact]
    public void DirectTeleport_AnotherModsTeleportAfterAPortalEntryCarriesAllies()
    {
        // Entering portal c first marks the player as travelling. The teleport that follows goes
        // through a different route, yet the wolf still arrives at (200, 0, 200).
        Run("start", "player 0 0", "creature wolf Wolf 3 2 tamed", "portal c portal_wood 0 5", "enter c", "teleportto 200 0 200", "wait 2");

        Assert.Equal(new Vector3(200f, 0f, 200f), Player.m_localPlayer.transform.position);
        AssertNearPlayer("wolf");
    }

    [Fact]
    public void Mount_TheRiddenMountTouchingAPortalTakesItsRiderAndIsRemountedOnArrival()
    {
        Run(World);
        // "touch lox a" makes the ridden mount, not the player, touch portal a. "wait 0.1" lets
        // the mount be set up before that.
        Run("creature lox Lox 1 1 tamed", "ride lox", "wait 0.1", "touch lox a", "wait 3");

        var player = Player.m_localPlayer;
        Assert.Equal(100f, player.transform.position.x);
        Assert.Equal(new Vector3(100f, 0f, 102f), At("lox"));
        // The player's controller holds the lox's Character again, meaning they were put back in
        // the saddle after arrival.
        Assert.Same(_host["lox"].GetComponent<Character>(), player.GetDoodadController()?.GetControlledComponent());
    }

    [Fact]
    public void Counters_ShowWhileInAnActivePortalAndHideWhenLeavingDyingOrSwitchedOff()
    {
        // The player starts at z 3, beside portal a at z 5, which is close enough for both
        // counters to show.
        Run("start", "player 0 3", "portal a portal_wood 0 5", "portal b portal_wood 100 100 link=a",
            "creature wolf Wolf 3 2 tamed", "creature troll Troll 4 3 alerted",
            "replace " + ServerFile + " \"Enabled: false\" \"Enabled: true\"", "wait 1");
        var shown = Run("show");
        Assert.Contains("screen TeleportCreaturesAllyCounter: Allies coming with you: 1", shown);
        Assert.Contains("Enemies nearby: 1", shown);

        // Walking 25 units away from the portal hides every counter within 3 seconds.
        Assert.DoesNotContain("screen", Run("goto 0 -20", "wait 3", "show"));

        // Only the ally message mode is switched off; the enemy counter has its own display
        // setting and stays.
        Run("goto 0 3", "replace " + CfgFile + " \"Portal Message Mode = Top left\" \"Portal Message Mode = No messages\"", "wait 3");
        shown = Run("show");
        Assert.DoesNotContain("Allies coming with you", shown);
        Assert.Contains("Enemies nearby: 1", shown);

        // Death hides all counters at once.
        Assert.DoesNotContain("screen", Run("die", "wait 0.1", "show"));
    }

    [Fact]
    public void AllyModeHotkeys_CycleTheModeAndRewriteOnlyTheModeLineTwoSecondsLater()
    {
        Run("start", "player 0 0");
        var original = Read(PlayerFile);

        // Shift+Right steps forward through the modes, AllTamed to OnlyFollow to OnlyNamed, and
        // Shift+Left steps back.
        Assert.Contains("screen Mode: Only following", Run("press RightArrow LeftShift", "show"));
        Assert.Contains("screen Mode: Only named", Run("press RightArrow LeftShift", "show"));
        Assert.Contains("screen Mode: Only following", Run("press LeftArrow LeftShift", "show"));
        // The policy changes right away, but the file on disk is still untouched at this point.
        Assert.Equal(AllySelectionMode.OnlyFollow, TeleportCreaturesPlugin.Policy.PlayerPreferences.Allies.Mode);
        Assert.Equal(original, Read(PlayerFile));

        Run("wait 2.5");
        // After the delay the whole file equals the original with only the Mode line swapped,
        // proving nothing else was rewritten.
        Assert.Equal(original.Replace("  Mode: AllTamed", "  Mode: OnlyFollow"), Read(PlayerFile));
    }

    [Fact]
    public void LiveReload_ServerPlayerAndCfgEditsTakeEffectAndInvalidOnesKeepThePreviousPolicy()
    {
        Run(World);
        // A SchemaVersion 1 file whose AnimalSpacing should migrate into Allies.Placement.Spacing.
        File.WriteAllText(Path.Combine(_config, "v1.yml"), "SchemaVersion: 1\nAllies:\n  Allow: [all]\n  Deny: [Boar]\nPlacement:\n  AnimalSpacing: 3\n");
        Run("file " + ServerFile + " " + Path.Combine(_config, "v1.yml"), "wait 0.5");
        Assert.StartsWith("SchemaVersion: 2", Read(ServerFile));
        Assert.Contains(_host.Log, line => line.Contains("Migrated TeleportCreatures server YAML from SchemaVersion 1 to 2"));
        Assert.Equal(3f, TeleportCreaturesPlugin.ServerPolicy.Allies.Placement.Spacing);

        // A radius of 0 is invalid, so the previous policy stays, including Deny [Boar] from the
        // migrated file.
        Run("replace " + ServerFile + " \"Radius: 10\" \"Radius: 0\"", "wait 0.5");
        Assert.Contains(_host.Log, line => line.Contains("retained the previous valid server YAML: Allies.Placement and Enemies.Placement require positive radius"));
        Assert.Equal(new[] { "Boar" }, TeleportCreaturesPlugin.ServerPolicy.Allies.Deny);

        Run("replace " + PlayerFile + " \"SearchRadius: 10\" \"SearchRadius: 10\\n  Colour: red\"", "wait 0.5");
        // An unknown property in the player file keeps the old settings and shows a centered
        // notice. One more "wait 0.5" clears the notice.
        Assert.Contains("message Center: TeleportCreatures kept your previous settings; branomex.TeleportCreatures.yml is invalid: Property 'Colour' not found", Run("show"));
        Run("wait 0.5");
        Assert.DoesNotContain("message", Run("show"));

        Run("replace " + CfgFile + " \"Enable Mod = true\" \"Enable Mod = false\"", "wait 0.5");
        Assert.False(TeleportCreaturesPlugin.IsEnabled);
    }

    [Fact]
    public void Client_TheServersPolicyAndForcedEntriesApplyAndServerEditsAreRefused()
    {
        File.WriteAllText(Path.Combine(_config, "deny.yml"), "SchemaVersion: 2\nAllies:\n  Allow: [all]\n  Deny: [Boar]\n");
        File.WriteAllText(Path.Combine(_config, "bad.yml"), "SchemaVersion: 2\nAllies:\n  Deny: ['']\n");
        // As a client, received snapshots are applied but the server file is never written. The
        // second, invalid snapshot is rejected, and the first one's Deny list is kept.
        Run("client", "start", "receive-policy " + Path.Combine(_config, "deny.yml"), "receive-policy " + Path.Combine(_config, "bad.yml"));

        Assert.False(File.Exists(Path.Combine(_config, ServerFile)));
        Assert.Contains(_host.Log, line => line.Contains("Rejected TeleportCreatures server snapshot: Allies.Deny cannot contain an empty filter."));
        Assert.Equal(new[] { "Boar" }, TeleportCreaturesPlugin.ServerPolicy.Allies.Deny);

        // With Force Server Config On the server's Enable Mod=false wins; switching it Off falls
        // back to the local value, true.
        Run("receive-config \"General/Enable Mod=false\" \"General/Force Server Config=On\"");
        Assert.False(TeleportCreaturesPlugin.IsEnabled);
        Run("receive-config \"General/Enable Mod=false\" \"General/Force Server Config=Off\"");
        Assert.True(TeleportCreaturesPlugin.IsEnabled);

        Assert.Contains("Read-only: only the server host can edit the server policy", Run("editor open server", "editor save"));
    }

    [Fact]
    public void ConfigurationUi_ReadsValidatesSavesAndRollsBackAFailedSave()
    {
        // The server's MaximumSearchRadius of 8 caps the player's SearchRadius of 10, so the
        // effective value shown is 8.
        Run("start", "replace " + ServerFile + " \"MaximumSearchRadius: 20\" \"MaximumSearchRadius: 8\"", "wait 0.5");
        var view = Run("ui {Op: View, Scope: Player}");
        // The slice runs from this entry's StableId to the next one; searching from offset 10
        // skips the match at the slice's start.
        var radius = view.Substring(view.IndexOf("StableId: Allies.SearchRadius"));
        Assert.Contains("EffectiveYaml: >\n      8\n", radius.Substring(0, radius.IndexOf("StableId:", 10)));
        Assert.Contains("TE_ENEMY_SERVER_SETTINGS|Enabled=False|Mode=TakeThemWithYou", view);
        Assert.Contains("SearchRadius: 10", Run("ui {Op: Defaults, Scope: Player}"));

        const string cfg = "'Diagnostics/Enable Creature Teleport Diagnostics': 'false', 'Diagnostics/Log Skipped Animals': 'false', 'Diagnostics/Profile Creature Transport': 'false', 'Allies Display/Portal Message Mode': 'Center', 'Enemies Display/Transport Message Mode': 'Center', 'Controls/Previous Allies Mode Hotkey': 'LeftArrow + LeftShift', 'Controls/Next Allies Mode Hotkey': 'RightArrow + LeftShift'";
        var before = Read(PlayerFile);
        // Validation reports the error without touching the player file.
        Assert.Contains("Error: Allies.SearchRadius and Allies.SearchHeightRadius must be positive.",
            Run("ui {Op: Validate, Scope: Player, Candidate: {Yaml: \"SchemaVersion: 1\\nAllies:\\n  SearchRadius: 0\\n  Allow: [all]\", Cfg: {" + cfg + "}}}"));
        Assert.Equal(before, Read(PlayerFile));

        // One Save writes both the YAML and the cfg values, and applies the message mode and ally
        // mode immediately.
        Assert.Contains("Ok: true", Run("ui {Op: Save, Scope: Player, Candidate: {Yaml: \"SchemaVersion: 1\\nAllies:\\n  Mode: OnlyFollow\\n  Allow: [all]\", Cfg: {" + cfg + "}}}"));
        Assert.Contains("Mode: OnlyFollow", Read(PlayerFile));
        Assert.Contains("Portal Message Mode = Center", Read(CfgFile));
        Assert.Equal(AllyTransportMessageMode.Center, TeleportCreaturesPlugin.AllyTransportMessageMode);
        Assert.Equal(AllySelectionMode.OnlyFollow, TeleportCreaturesPlugin.Policy.PlayerPreferences.Allies.Mode);

        var server = Read(ServerFile);
        // Making the cfg immutable forces the server save to fail partway through.
        var saved = Run("ui {Op: View, Scope: Server}", "sh chattr +i " + Path.Combine(_config, CfgFile),
            "ui {Op: Save, Scope: Server, Candidate: {Yaml: \"SchemaVersion: 2\\nAllies:\\n  Allow: [all]\\n  Deny: [Boar]\", Cfg: {'General/Force Server Config': 'On', 'General/Enable Mod': 'false'}}}");
        Assert.Contains("Ok: false", saved);
        Assert.Contains("Error: Access to the path", saved);
        // After the failure the server YAML is rolled back byte for byte, and neither the Deny
        // list nor Enable Mod takes effect.
        Assert.Equal(server, Read(ServerFile));
        Assert.Empty(TeleportCreaturesPlugin.ServerPolicy.Allies.Deny);
        Assert.True(TeleportCreaturesPlugin.IsEnabled);
    }

    [Fact]
    public void YamlEditor_RefusesAnInvalidTextSavesAValidOneAndHoldsTheHotkeys()
    {
        Run("start", "player 0 0");
        var server = Read(ServerFile);
        File.WriteAllText(Path.Combine(_config, "bad.yml"), "SchemaVersion: 2\nAllies:\n  Deny: ['']\n");
        File.WriteAllText(Path.Combine(_config, "deny.yml"), "SchemaVersion: 2\nAllies:\n  Allow: [all]\n  Deny: [Boar]\n");

        // The invalid text is refused with the validation error, and the server file stays as it
        // was.
        Assert.Contains("Allies.Deny cannot contain an empty filter.", Run("editor open server", "editor set " + Path.Combine(_config, "bad.yml"), "editor save"));
        Assert.Equal(server, Read(ServerFile));
        Assert.Contains("saved", Run("editor set " + Path.Combine(_config, "deny.yml"), "editor save", "press RightArrow LeftShift", "wait 0.5"));
        Assert.Equal(new[] { "Boar" }, TeleportCreaturesPlugin.ServerPolicy.Allies.Deny);
        // A hotkey pressed while the editor is open does not change the ally mode.
        Assert.Equal(AllySelectionMode.AllTamed, TeleportCreaturesPlugin.Policy.PlayerPreferences.Allies.Mode);
    }

    [Fact]
    public void Shutdown_FlushesThePendingModeCancelsTransportsUnpatchesAndSavesTheCfg()
    {
        Run(World);
        Run("creature wolf Wolf 3 2 tamed follow");
        _host["wolf"].GetComponent<Tameable>().m_unsummonDistance = 64f;
        // The mode change is still pending here, because less than the two-second delay has
        // passed.
        Run("press RightArrow LeftShift", "enter a");
        // During transport the plugin sets the wolf's unsummon distance to 0.
        Assert.Equal(0f, _host["wolf"].GetComponent<Tameable>().m_unsummonDistance);
        // Deleting the cfg lets the test check that shutdown writes it back.
        File.Delete(Path.Combine(_config, CfgFile));

        // On quit the pending mode is written, the wolf's 64 is restored, every patch under this
        // id is removed, and the cfg is recreated.
        Run("quit");
        Assert.Contains("  Mode: OnlyFollow", Read(PlayerFile));
        Assert.Equal(64f, _host["wolf"].GetComponent<Tameable>().m_unsummonDistance);
        Assert.False(Harmony.HasAnyPatches("branomex.TeleportCreatures"));
        Assert.Contains("Enable Mod = true", Read(CfgFile));
    }
}
