using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Branomex.Shared.ConfigurationUi;
using Xunit;
using YamlDotNet.Serialization;

namespace TeleportCreatures.Tests;

/// <summary>The pure rules under the jobs, called directly, so a broken rule fails with a small readable case.</summary>
public sealed class RuleTests
{
    private static CreatureConfig Server(string yaml) => CreatureConfigYaml.DeserializeAndMigrate("SchemaVersion: 2\n" + yaml);

    private static List<PortalRuleConfig> Rules(string yaml) => new DeserializerBuilder().Build().Deserialize<List<PortalRuleConfig>>(yaml);

    /// <summary>A YAML flow map of body, plus a portal_stone rule with the given fields unless rule is null.</summary>
    private static string Section(string body, string rule = null) => "{" + string.Join(", ", new[] { body, rule == null ? "" :
        "Teleport: {Portals: {Rules: [{Id: r, Source: {Prefabs: [portal_stone]}" + (rule == "" ? "" : ", " + rule) + "}]}}" }.Where(p => p != "")) + "}";

    /// <summary>The server body must name its Allow: a written Allies section starts with an empty one.</summary>
    private static EffectiveCreaturePolicy Policy(string server = "Allow: [all]", string player = "", string enemies = "",
        string serverRule = null, string playerRule = null, string enemyRule = null) =>
        EffectiveCreaturePolicy.Create(Server("Allies: " + Section(server, serverRule) + "\nEnemies: " + Section(enemies, enemyRule)),
            new DeserializerBuilder().Build().Deserialize<PlayerCreaturePreferences>("Allies: " + Section(player, playerRule)));

    /// <summary>One row per server-validator rejection; each message names the section to fix.</summary>
    [Theory]
    [InlineData("Allies: ~", "cannot be null")]
    [InlineData("Allies: {Placement: {Dungeons: {Radius: 0}}}", "dungeon and basement radii must be positive")]
    [InlineData("Allies: {MaximumSearchRadius: -1}", "Allies.MaximumSearchRadius and")]
    [InlineData("Enemies: {Placement: {Water: 7}}", "require positive radius, distance, and spacing, a non-negative height difference, and Water set to")]
    [InlineData("Allies: {Allow: ['']}", "Allies.Allow cannot contain an empty filter")]
    [InlineData("Enemies: {Deny: ['^Troll$']}", "Enemies.Deny uses legacy regular-expression syntax")]
    [InlineData("Enemies: {Teleport: {Portals: {Rules: [{Id: a, Source: {}}]}}}", "Enemies.Teleport.Portals.Rules[0].Source requires")]
    [InlineData("Enemies: {Mode: 5}", "Enemies.Mode must be VikingsDontRun or TakeThemWithYou")]
    [InlineData("Enemies: {Placement: {Radius: 5, DistanceFromPlayer: 6}}", "DistanceFromPlayer cannot exceed its Radius")]
    public void ServerValidator_RejectsEachInvalidShape(string yaml, string fragment)
    {
        var config = Server(yaml);
        Assert.Contains(fragment, Assert.Throws<InvalidDataException>(() => CreatureConfigValidator.Validate(config)).Message);
    }

    /// <summary>A config that skipped migration is refused; an ally (unlike an enemy) DistanceFromPlayer may exceed its Radius.</summary>
    [Fact]
    public void ServerValidator_RejectsUnmigratedVersionButNotFarAllyDistance()
    {
        var error = Assert.Throws<InvalidDataException>(() => CreatureConfigValidator.Validate(new CreatureConfig { SchemaVersion = 1 }));
        Assert.Contains("Only SchemaVersion 2 is supported", error.Message);
        CreatureConfigValidator.Validate(Server("Allies: {Allow: [all], Placement: {Radius: 2, DistanceFromPlayer: 6}}"));
    }

    /// <summary>One row per portal-rule rejection; IDs collide case- and trim-insensitively.</summary>
    [Theory]
    [InlineData("[~]", "[0] cannot be null")]
    [InlineData("[{Source: {Tags: [a]}}]", "[0].Id is required")]
    [InlineData("[{Id: Boat, Source: {Tags: [a]}}, {Id: ' boat ', Source: {Tags: [a]}}]", "[1].Id ' boat ' duplicates")]
    [InlineData("[{Id: a, Priority: 0, Source: {Tags: [a]}}]", "[0].Priority must be between 1 and 100")]
    [InlineData("[{Id: a, Source: {Tags: [], Prefabs: ~}}]", "[0].Source requires Tags and/or Prefabs")]
    [InlineData("[{Id: a, Source: {Tags: [a]}, Allow: ['regex:.*']}]", "[0].Allow uses legacy")]
    public void ServerValidator_RejectsEachInvalidPortalRule(string rules, string fragment)
    {
        var error = Assert.Throws<InvalidDataException>(() => CreatureConfigValidator.ValidatePortalRules(Rules(rules)));
        Assert.Contains("Allies.Teleport.Portals.Rules" + fragment, error.Message);
    }

    /// <summary>A rejected player file keeps the last valid object and reports why (the HUD shows it); one row per rejection.</summary>
    [Theory]
    [InlineData("SchemaVersion: 2", "Only SchemaVersion 1 is supported")]
    [InlineData("Allies: {Teleport: ~}", "Allies and Allies.Teleport sections are required")]
    [InlineData("Allies: {Mode: 9}", "Allies.Mode must be valid")]
    [InlineData("Allies: {SearchRadius: 0}", "SearchRadius and Allies.SearchHeightRadius must be positive")]
    [InlineData("Allies: {Deny: ['Wolf|Boar']}", "Allies.Deny uses legacy")]
    [InlineData("Allies: {Teleport: {Portals: {Rules: [{Id: a, Source: {}}]}}}", "Allies.Teleport.Portals.Rules[0].Source requires")]
    [InlineData("Allies: {Radius: 3}", "Property 'Radius' not found")]
    public void PlayerSnapshot_RejectsInvalidTextAndKeepsLastValid(string yaml, string fragment)
    {
        var lastValid = PlayerCreaturePreferences.CreateDefault();
        Assert.False(PlayerPreferenceSnapshot.TryReplace(lastValid, yaml, out var retained, out var error));
        Assert.Same(lastValid, retained);
        Assert.Contains(fragment, error);
    }

    /// <summary>Valid text must give the newly read object, not the retained one.</summary>
    [Fact]
    public void PlayerSnapshot_AcceptsValidTextAsNewObject()
    {
        var lastValid = PlayerCreaturePreferences.CreateDefault();
        Assert.True(PlayerPreferenceSnapshot.TryReplace(lastValid, "Allies: {Mode: OnlyFollow}", out var retained, out var error));
        Assert.NotSame(lastValid, retained);
        Assert.Equal((AllySelectionMode.OnlyFollow, ""), (retained.Allies.Mode, error));
    }

    /// <summary>Each renamed v1 value lands in its v2 place (enemy dungeons borrow v1 Placement); a lost one would default silently.</summary>
    [Fact]
    public void Migration_MovesVersion1ValuesIntoVersion2Sections()
    {
        var config = CreatureConfigYaml.DeserializeAndMigrate("SchemaVersion: 1\nAllies: {Allow: [Wolf]}\n" +
            "Enemies: {Enabled: true, Teleport: {PortalsEnabled: false}}\nPlacement: {Radius: 9, AnimalSpacing: 4, Water: Avoid, Dungeons: {Radius: 15}}\n" +
            "EnemyPlacement: {MaximumRadius: 14, DistanceFromPlayer: 5, Spacing: 3}", out var migrated);
        var (allies, enemies) = (config.Allies.Placement, config.Enemies.Placement);
        Assert.Equal((true, 2, "Wolf"), (migrated, config.SchemaVersion, config.Allies.Allow.Single()));
        Assert.Equal((9f, 4f, WaterPolicy.Avoid, 15f), (allies.Radius, allies.Spacing, allies.Water, allies.Dungeons.Radius));
        Assert.Equal((14f, 5f, 3f, 15f), (enemies.Radius, enemies.DistanceFromPlayer, enemies.Spacing, enemies.Dungeons.Radius));
        Assert.Equal((true, false), (config.Enemies.Enabled, config.Enemies.Teleport.Portals.Enabled));
        CreatureConfigValidator.Validate(config);
    }

    /// <summary>An unknown or missing version, a v1-only key in a v2 file and an empty file are refused, not defaulted.</summary>
    [Theory]
    [InlineData("Allies: {Allow: [all]}", "Unsupported SchemaVersion 0")]
    [InlineData("SchemaVersion: 2\nPlacement: {AnimalSpacing: 3}", "Property 'Placement' not found")]
    [InlineData("", "document is empty")]
    public void Migration_RejectsUnreadableDocuments(string yaml, string fragment)
    {
        Assert.Contains(fragment, Assert.ThrowsAny<Exception>(() => CreatureConfigYaml.DeserializeAndMigrate(yaml)).Message);
    }

    /// <summary>Globs are case-insensitive and trimmed; only * and ? are special; "all" and "none" are words.</summary>
    [Theory]
    [InlineData("Wolf*", "Wolf_Cub", true)]
    [InlineData("Wo?f", "Wolf", true)]
    [InlineData(" wolf ", "WOLF", true)]
    [InlineData("ALL", null, true)]
    [InlineData("None", "Boar", false)]
    [InlineData("a.b", "axb", false)]
    public void Matcher_MatchesGlobs(string pattern, string prefab, bool expected)
    {
        Assert.Equal(expected, CreatureMatcher.IsMatch(pattern, prefab));
    }

    /// <summary>Old regex filters and blank entries are refused, not read as literal names.</summary>
    [Theory]
    [InlineData("regex:Wolf", "legacy regular-expression")]
    [InlineData(" ", "empty filter")]
    public void Matcher_RefusesLegacyRegexAndEmptyFilters(string pattern, string fragment)
    {
        Assert.Contains(fragment, Assert.Throws<InvalidDataException>(() => CreatureMatcher.IsMatch(pattern, "Wolf")).Message);
    }

    /// <summary>Lowest Priority wins, ties keep order, omitted ranks after 99, Tags and Prefabs must both match; no prefab, no rule.</summary>
    [Theory]
    [InlineData("[{Id: a, Priority: 50, Source: {Tags: [home]}}, {Id: b, Priority: 10, Source: {Tags: [home]}}]", "b")]
    [InlineData("[{Id: a, Priority: 10, Source: {Tags: [home]}}, {Id: b, Priority: 10, Source: {Tags: [home]}}]", "a")]
    [InlineData("[{Id: a, Source: {Tags: [home]}}, {Id: b, Priority: 99, Source: {Tags: [home]}}]", "b")]
    [InlineData("[{Id: a, Priority: 1, Source: {Tags: [home], Prefabs: [portal_stone]}}, {Id: b, Source: {Prefabs: [portal_wood]}}]", "b")]
    [InlineData("[{Id: a, Source: {Tags: [away]}}, {Id: b, Source: {Prefabs: [portal_stone]}}]", null)]
    public void PortalRules_SelectByPriorityThenOrder(string rules, string expectedId)
    {
        var portals = new PortalTransportConfig { Rules = Rules(rules) };
        Assert.Equal(expectedId, PortalRuleResolver.Select(portals, new PortalContext("portal_wood", "home"))?.Id);
        Assert.Null(PortalRuleResolver.Select(portals, new PortalContext(" ", "home")));
    }

    /// <summary>Lists AND together and deny beats allow; a server portal rule only narrows, at its portal; a player rule's Allow replaces the player's.</summary>
    [Theory]
    [InlineData("Allow: [all]", null, "", null, "Wolf", null, true)]
    [InlineData("Allow: [all]", null, "Deny: [Wolf]", null, "Wolf", null, false)]
    [InlineData("Allow: [all], Deny: [Wolf]", null, "Allow: [Wolf]", null, "Wolf", null, false)]
    [InlineData("Allow: [all]", null, "Allow: [Boar]", null, "Wolf", null, false)]
    [InlineData("Allow: [all]", "Allow: [Wolf]", "", null, "Boar", "portal_stone", false)]
    [InlineData("Allow: [all]", "Allow: [Wolf]", "", null, "Boar", "portal_wood", true)]
    [InlineData("Allow: [Boar]", "Allow: [all]", "", null, "Wolf", "portal_stone", false)]
    [InlineData("Allow: [all]", "Deny: [Wolf]", "", null, "Wolf", "portal_stone", false)]
    [InlineData("Allow: [all]", null, "Allow: [Boar]", "Allow: [Wolf]", "Wolf", "portal_stone", true)]
    [InlineData("Allow: [all]", null, "Allow: [Boar]", "", "Wolf", "portal_stone", false)]
    [InlineData("Allow: [all]", null, "", "Deny: [Wolf]", "Wolf", "portal_stone", false)]
    public void Policy_CombinesServerPlayerAndPortalLists(string server, string serverRule, string player, string playerRule, string prefab, string portal, bool expected)
    {
        var policy = Policy(server, player, serverRule: serverRule, playerRule: playerRule);
        Assert.Equal(expected, policy.IsAllowed(prefab, true, false, false, portal == null ? null : new PortalContext(portal, "home")));
    }

    /// <summary>The player's selection mode decides among tamed creatures; untamed ones never go.</summary>
    [Theory]
    [InlineData("AllTamed", true, false, false, true)]
    [InlineData("AllTamed", false, true, true, false)]
    [InlineData("OnlyFollow", true, true, false, true)]
    [InlineData("OnlyNamed", true, false, true, true)]
    [InlineData("AllTamedExceptNamed", true, true, true, false)]
    [InlineData("None", true, true, true, false)]
    public void Policy_AppliesSelectionMode(string mode, bool tamed, bool following, bool named, bool expected)
    {
        Assert.Equal(expected, Policy(player: "Mode: " + mode).IsAllowed("Wolf", tamed, following, named));
    }

    /// <summary>The player (10 by 3) may shrink the search box but never exceed the server maximum.</summary>
    [Fact]
    public void Policy_ClampsAllySearchToServerMaximum()
    {
        var policy = Policy("Allow: [all], MaximumSearchRadius: 8, MaximumSearchHeightRadius: 4", "SearchRadius: 10, SearchHeightRadius: 3");
        Assert.Equal((8f, 3f), (policy.GetAllySearchRadius(), policy.GetAllySearchHeightRadius()));
    }

    /// <summary>A transition needs server and player on; dungeon exits use the dungeon switch; basements need the mod too.</summary>
    [Theory]
    [InlineData("Portals: {Enabled: false}", "", TransportTransitionKind.Portal, true, false)]
    [InlineData("", "Portals: {Enabled: false}", TransportTransitionKind.Portal, true, false)]
    [InlineData("Dungeons: {Enabled: false}", "", TransportTransitionKind.DungeonExit, true, false)]
    [InlineData("", "", TransportTransitionKind.DungeonEntry, false, true)]
    [InlineData("", "", TransportTransitionKind.Basement, false, false)]
    public void Policy_EnablesTransitionOnlyWhenBothSidesDo(string server, string player, TransportTransitionKind kind, bool basements, bool expected)
    {
        var policy = Policy("Allow: [all], Teleport: {" + server + "}", "Teleport: {" + player + "}");
        Assert.Equal(expected, policy.IsTransitionEnabled(kind, basements));
    }

    /// <summary>Enemy lists apply server-wide and a portal rule narrows them at its portal only; disabled enemies allow nothing.</summary>
    [Theory]
    [InlineData(true, "Troll_Small", "portal_stone", true)]
    [InlineData(true, "Greyling", "portal_stone", false)]
    [InlineData(true, "Troll_Big", "portal_stone", false)]
    [InlineData(true, "Greyling", null, true)]
    [InlineData(true, "Draugr", null, false)]
    [InlineData(false, "Greyling", null, false)]
    public void Policy_AllowsEnemiesThroughServerAndPortalRule(bool enabled, string prefab, string portal, bool expected)
    {
        var policy = Policy(enemies: "Enabled: " + enabled + ", Deny: [Draugr]", enemyRule: "Allow: ['Troll*'], Deny: [Troll_Big]");
        Assert.Equal(expected, policy.IsEnemyAllowed(prefab, portal == null ? null : new PortalContext(portal, "home")));
    }

    /// <summary>VikingsDontRun blocks portals near enemies and never carries them; TakeThemWithYou carries; dungeons ignore the mode.</summary>
    [Theory]
    [InlineData(true, EnemyPortalMode.VikingsDontRun, true, false, true)]
    [InlineData(true, EnemyPortalMode.TakeThemWithYou, false, true, true)]
    [InlineData(false, EnemyPortalMode.VikingsDontRun, false, false, false)]
    public void Policy_SplitsEnemyPortalModes(bool enabled, EnemyPortalMode mode, bool blocks, bool scansPortal, bool scansDungeon)
    {
        var policy = Policy(enemies: "Enabled: " + enabled + ", Mode: " + mode);
        Assert.Equal((blocks, false), (policy.ShouldBlockPortalForNearbyEnemies(1), policy.ShouldBlockPortalForNearbyEnemies(0)));
        Assert.Equal((scansPortal, scansDungeon), (policy.ShouldScanEnemiesFor(TransportTransitionKind.Portal, true),
            policy.ShouldScanEnemiesFor(TransportTransitionKind.DungeonEntry, true)));
    }

    /// <summary>A ridden mount goes even in mode None, but either side's lists and the transition and ally switches still stop it.</summary>
    [Theory]
    [InlineData("Allow: [all]", "", TransportTransitionKind.Portal, true)]
    [InlineData("Allow: [all], Deny: [Lox]", "", TransportTransitionKind.Portal, false)]
    [InlineData("Allow: [all]", ", Deny: [Lox]", TransportTransitionKind.Portal, false)]
    [InlineData("Allow: [all], Teleport: {Portals: {Enabled: false}}", "", TransportTransitionKind.Portal, false)]
    [InlineData("Allow: [all]", ", Enabled: false", TransportTransitionKind.Portal, false)]
    public void Policy_AllowsMountIgnoringSelectionMode(string server, string player, TransportTransitionKind kind, bool expected)
    {
        Assert.Equal(expected, Policy(server, "Mode: None" + player).IsMountTransportAllowed("Lox", kind, true));
    }

    /// <summary>The height nearest 5 wins, the first of equals is kept, and only the first count entries are read.</summary>
    [Theory]
    [InlineData(new[] { 1f, 4f, 9f }, 3, 1)]
    [InlineData(new[] { 3f, 7f }, 2, 0)]
    [InlineData(new[] { 1f }, 0, -1)]
    [InlineData(new[] { 1f, 4.9f }, 1, 0)]
    public void Placement_FindsNearestSurface(float[] heights, int count, int expected)
    {
        Assert.Equal(expected, CreaturePlacementPolicy.FindNearestSurface(5f, heights, count));
    }

    /// <summary>With 5 slots a ring, slot 5 starts the next ring straight ahead and later slots alternate sides.</summary>
    [Theory]
    [InlineData(1, -30f)]
    [InlineData(2, 30f)]
    [InlineData(5, 0f)]
    public void Placement_SpreadsForwardSearchAngles(int slot, float expected)
    {
        Assert.Equal(expected, CreaturePlacementPolicy.GetForwardSearchAngle(slot, 5, 60f), 3);
    }

    /// <summary>
    /// All failures count but the first candidate is kept, a floor height shows only from the first failure, clearance
    /// and blocker details come from their own first cases, and numbers keep a point in a comma-decimal culture.
    /// </summary>
    [Fact]
    public void Probe_SummarisesFailuresKeepingFirstDetails()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var (probe, withHeight) = (new CreaturePlacementProbe(), new CreaturePlacementProbe());
        probe.RecordFailure(CreaturePlacementFailure.Spacing, 1f, 2f, 3f);
        probe.RecordFailure(CreaturePlacementFailure.HeightDifference, 4f, 5f, 6f, 7f);
        probe.RecordFailure(CreaturePlacementFailure.HeightDifference, 4f, 5f, 6f, 7f);
        probe.RecordClearanceFailure(7.5f, 8f, 9f, 1.25f, 0.5f, 2f, null);
        probe.RecordClearanceFailure(10f, 11f, 12f, 3f, 0.6f, 2.2f, "rock");
        probe.RecordClearanceFailure(20f, 21f, 22f, 4f, 0.6f, 2.2f, "tree");
        withHeight.RecordFailure(CreaturePlacementFailure.SearchRadius, 1.234f, 0f, -2f, 2.5f);
        var (summary, heightSummary) = (probe.FormatSummary(), withHeight.FormatSummary());
        CultureInfo.CurrentCulture = culture;
        Assert.Equal("placement candidates rejected: clearance=3 spacing=1 heightDifference=2; firstFailure=spacing candidate=(1,2,3)" +
            " firstClearanceCandidate=(7.5,8,9) firstClearanceFloorHeight=1.25 capsuleRadius=0.5 capsuleHeight=2" +
            " firstBlockerCandidate=(10,11,12) firstBlockerFloorHeight=3", summary);
        Assert.Equal("placement candidates rejected: radius=1; firstFailure=radius candidate=(1.23,0,-2) floorHeight=2.5", heightSummary);
    }

    /// <summary>A live instance wins; a bare record moves only when owned here; a skip persists nothing.</summary>
    [Theory]
    [InlineData(true, true, false, CreatureArrivalAction.MoveInstance, true)]
    [InlineData(false, true, true, CreatureArrivalAction.MoveOwnedRecord, true)]
    [InlineData(false, true, false, CreatureArrivalAction.Skip, false)]
    public void Arrival_SelectsAction(bool instance, bool record, bool owned, object expected, bool persists)
    {
        var action = CreatureArrivalDecision.Select(instance, record, owned);
        Assert.Equal((expected, persists), ((object)action, CreatureArrivalDecision.ShouldPersistNetworkRecord(action)));
    }

    private static MountRemountObservation See(bool instance = false, bool view = true, bool saddle = false, bool range = false,
        bool mount = false, bool other = false, bool dead = false, bool teleporting = false) =>
        new(instanceFound: instance, viewValid: view, saddleActive: saddle, inRange: range,
            playerControllingMount: mount, playerControllingOther: other, playerDead: dead, playerTeleporting: teleporting);

    private static readonly MountRemountObservation Ready = See(instance: true, saddle: true, range: true);

    private static MountRemountDecision Arrived(float retrySeconds = 1f)
    {
        var decision = new MountRemountDecision(0f, retrySeconds: retrySeconds);
        decision.OnArrived(1f);
        return decision;
    }

    /// <summary>Before arrival only death or the 60 s pending timeout ends the decision, not even riding the mount.</summary>
    [Fact]
    public void Remount_PendingEndsOnlyByDeathOrTimeout()
    {
        var (decision, dying) = (new MountRemountDecision(0f), new MountRemountDecision(0f));
        decision.Tick(60f, See(instance: true, saddle: true, range: true, mount: true, other: true, teleporting: true));
        Assert.Equal(MountRemountState.Pending, decision.State);
        decision.Tick(60.5f, See());
        dying.Tick(1f, See(dead: true));
        Assert.Equal((MountFallbackReason.Timeout, MountFallbackReason.PlayerDead), (decision.FallbackReason, dying.FallbackReason));
    }

    /// <summary>Requests go out at once, then one interval apart up to the maximum; refusal comes one interval after the last.</summary>
    [Fact]
    public void Remount_RetriesThenReportsRefusal()
    {
        var decision = Arrived();
        var requests = new[] { 1f, 1.5f, 2f, 3f, 3.5f, 3.9f }.Select(now => decision.Tick(now, Ready) == MountRemountAction.RequestRemount);
        Assert.Equal(new[] { true, false, true, true, false, false }, requests);
        Assert.Equal((MountRemountState.RemountRequested, 3), (decision.State, decision.RequestCount));
        decision.Tick(4f, Ready);
        Assert.Equal((MountRemountState.Fallback, MountFallbackReason.RemountRefused), (decision.State, decision.FallbackReason));
    }

    /// <summary>A request needs all four in one tick; the 6 s deadline names the furthest stage ever reached, or refusal if all were.</summary>
    [Theory]
    [InlineData(true, false, true, true, MountFallbackReason.InstanceTimeout)]
    [InlineData(true, true, false, true, MountFallbackReason.SaddleTimeout)]
    [InlineData(true, true, true, false, MountFallbackReason.RangeTimeout)]
    [InlineData(true, true, true, true, MountFallbackReason.RemountRefused)]
    public void Remount_DeadlineReportsFurthestStage(bool instance, bool view, bool saddle, bool range, object expected)
    {
        var decision = Arrived(retrySeconds: 10f);
        var action = decision.Tick(1f, See(instance: instance, view: view, saddle: saddle, range: range));
        Assert.Equal(instance && view && saddle && range, action == MountRemountAction.RequestRemount);
        decision.Tick(6.9f, See());
        Assert.False(decision.IsFinished);
        decision.Tick(7f, See());
        Assert.Equal(expected, decision.FallbackReason);
    }

    /// <summary>After arrival death beats riding, riding beats a new teleport, and a new teleport beats controlling another.</summary>
    [Theory]
    [InlineData(true, false, false, true, MountRemountState.Fallback, MountFallbackReason.PlayerDead)]
    [InlineData(true, true, true, false, MountRemountState.Remounted, MountFallbackReason.None)]
    [InlineData(false, true, true, false, MountRemountState.Fallback, MountFallbackReason.NewTeleport)]
    [InlineData(false, false, true, false, MountRemountState.Fallback, MountFallbackReason.ControllingOther)]
    public void Remount_EndsOnPlayerState(bool mount, bool teleporting, bool other, bool dead, object state, object reason)
    {
        var decision = Arrived();
        decision.Tick(1.1f, See(mount: mount, teleporting: teleporting, other: other, dead: dead));
        Assert.Equal((state, reason), ((object)decision.State, (object)decision.FallbackReason));
    }

    /// <summary>The first ending is final (a later Abort changes neither a fallback nor a remount); a second arrival keeps the deadline.</summary>
    [Fact]
    public void Remount_FirstEndingWinsAndDeadlineIsFixed()
    {
        var (failed, remounted, late) = (Arrived(), Arrived(), Arrived());
        failed.Tick(1f, See(other: true));
        remounted.Tick(1f, See(mount: true));
        late.OnArrived(5f);
        late.Tick(7f, See());
        failed.Abort(MountFallbackReason.NewTeleport);
        remounted.Abort(MountFallbackReason.Timeout);
        Assert.Equal((MountFallbackReason.ControllingOther, MountRemountState.Remounted, MountFallbackReason.None, MountFallbackReason.InstanceTimeout),
            (failed.FallbackReason, remounted.State, remounted.FallbackReason, late.FallbackReason));
    }

    /// <summary>Only the first Mode line changes: its indentation stays, its trailing comment goes, every other byte is kept.</summary>
    [Fact]
    public void ModeWriter_RewritesOnlyFirstModeLine()
    {
        const string before = "# Mode: ignored\nAllies:\n    # None, AllTamed\n    Mode:  AllTamed # old\n    Enabled: true\nOther:\n  Mode: None\n";
        Assert.True(PlayerYamlModeWriter.TryReplaceModeLine(before, "OnlyNamed", out var updated));
        Assert.Equal(before.Replace("Mode:  AllTamed # old", "Mode: OnlyNamed"), updated);
    }

    /// <summary>Without a real Mode key, or with a blank mode name, the text comes back unchanged.</summary>
    [Theory]
    [InlineData("Allies:\n  # Mode: None\n  AllyMode: None\n", "OnlyNamed")]
    [InlineData("Allies:\n  Mode: None\n", " ")]
    public void ModeWriter_LeavesTextWithoutModeLineOrName(string yaml, string mode)
    {
        Assert.False(PlayerYamlModeWriter.TryReplaceModeLine(yaml, mode, out var updated));
        Assert.Same(yaml, updated);
    }

    private static readonly string[] Rows =
    {
        "Allies.Mode", "Allies.Teleport.Portals", "Allies.Teleport.Portals.Rules", "Allies.Teleport.PortalsX", "Allies.Teleport.Dungeons",
        "Allies.Teleport.Basements", "AlliesX", "cfg:Allies Display/A", "cfg:Controls/Previous Allies Mode Hotkey",
        "cfg:Controls/Next Allies Mode Hotkey", "cfg:Controls/X", "cfg:Enemies Display/E", "cfg:General/G"
    };

    /// <summary>Each server switch disables exactly its rows with a "Disabled by server: " reason; a longer-named sibling is no child.</summary>
    [Theory]
    [InlineData("module", "*", "creature module is off")]
    [InlineData("allies", "Allies.Mode|Allies.Teleport.Portals|Allies.Teleport.Portals.Rules|Allies.Teleport.PortalsX|Allies.Teleport.Dungeons|" +
        "Allies.Teleport.Basements|cfg:Allies Display/A|cfg:Controls/Previous Allies Mode Hotkey|cfg:Controls/Next Allies Mode Hotkey", "Ally transport is off")]
    [InlineData("portals", "Allies.Teleport.Portals|Allies.Teleport.Portals.Rules", "Portal ally transport is off")]
    [InlineData("dungeons", "Allies.Teleport.Dungeons", "Dungeon ally transport is off")]
    [InlineData("basements", "Allies.Teleport.Basements", "Basement ally transport is off")]
    [InlineData("enemies", "cfg:Enemies Display/E", "Enemy transport is off")]
    [InlineData("none", "", "")]
    public void Availability_DisablesRowsOfSwitchedOffFeature(string off, string expected, string reason)
    {
        var view = new ModuleConfigurationView { Descriptors = Rows.Select(id => new ConfigurationDescriptor { StableId = id }).ToList() };
        var server = new CreatureConfig { Enemies = { Enabled = off != "enemies" } };
        server.Allies.Enabled = off != "allies";
        server.Allies.Teleport.Portals.Enabled = off != "portals";
        server.Allies.Teleport.Dungeons.Enabled = off != "dungeons";
        server.Allies.Teleport.Basements.Enabled = off != "basements";
        PlayerDescriptorAvailability.Apply(view, off != "module", server);
        var disabled = view.Descriptors.Where(row => !row.Enabled).ToList();
        Assert.Equal(expected == "*" ? Rows : expected.Split('|', StringSplitOptions.RemoveEmptyEntries), disabled.Select(row => row.StableId));
        Assert.All(disabled, row => Assert.StartsWith("Disabled by server: ", row.DisabledReason));
        Assert.All(disabled, row => Assert.Contains(reason, row.DisabledReason));
    }

    /// <summary>A row disabled for another reason stays so, with its reason, while the server switches off something else.</summary>
    [Fact]
    public void Availability_NeverReenablesRows()
    {
        var row = new ConfigurationDescriptor { StableId = "Allies.Mode", Enabled = false, DisabledReason = "locked" };
        PlayerDescriptorAvailability.Apply(new ModuleConfigurationView { Descriptors = { row } }, true, new CreatureConfig());
        Assert.Equal((false, "locked"), (row.Enabled, row.DisabledReason));
    }
}
