/*
 * Supports moving tamed allies and nearby enemies along with a player through portals, dungeon
 * entrances and basements. It tallies why creature placement candidates were rejected and reports
 * the result in one line. It holds per-player ally preferences with defaults, validates them, and
 * reloads them from YAML while keeping the last valid copy. It matches prefab names against glob
 * filters and picks the portal rule that applies. It combines server policy with player
 * preferences into allow, transition and search-radius decisions. It also counts preview
 * candidates, formats log lines, keeps simple counters and answers the yes/no checks for a direct
 * teleport.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TeleportCreatures
{
    /// <summary>
    /// Accumulates rejection counts for one placement search and snapshots the first rejected
    /// candidate. Because it is a mutable struct, calls made on a copy do not change the original,
    /// so the same variable or field has to be used for every Record call and for the final
    /// FormatSummary.
    /// </summary>
    internal struct CreaturePlacementProbe
    {
        /// <summary>
        /// One counter per failure kind, raised by RecordFailure and printed by FormatSummary only
        /// when above zero.
        /// </summary>
        private int _radius;
        private int _terrainUnavailable;
        private int _dungeonFloorLevel;
        private int _naturalGround;
        private int _basementLevel;
        private int _dungeonFallbackLevel;
        private int _slope;
        private int _clearance;
        private int _waterPolicy;
        private int _spacing;
        /// <summary>
        /// Set by the first RecordFailure call of any kind and never changed afterwards, so the
        /// summary always describes the earliest rejection.
        /// </summary>
        private bool _hasFailure;
        private CreaturePlacementFailure _firstFailure;
        private float _candidateX;
        private float _candidateY;
        private float _candidateZ;
        /// <summary>
        /// Only set when the very first failure came with a floor height; a height passed with any
        /// later failure is dropped.
        /// </summary>
        private bool _hasFloorHeight;
        private float _floorHeight;
        /// <summary>
        /// Snapshot of the first clearance rejection, kept separately from the first failure, which
        /// may be of a different kind.
        /// </summary>
        private bool _hasClearanceCandidate;
        private float _clearanceCandidateX;
        private float _clearanceCandidateY;
        private float _clearanceCandidateZ;
        private float _clearanceFloorHeight;
        private float _clearanceCapsuleRadius;
        private float _clearanceCapsuleHeight;
        /// <summary>
        /// Position of the first clearance rejection that named a blocker, which can be a later
        /// candidate than the first clearance candidate.
        /// </summary>
        private float _blockerCandidateX;
        private float _blockerCandidateY;
        private float _blockerCandidateZ;
        private float _blockerFloorHeight;

        /// <summary>
        /// Also serves as the flag that blocker coordinates were stored; it stays null while every
        /// clearance failure passed a null blocker.
        /// </summary>
        public object FirstClearanceBlocker { get; private set; }

        /// <summary>
        /// Counts the failure under its kind and, on the first call only, stores the candidate
        /// position and optional floor height. A value outside the listed kinds is not counted but
        /// can still become the first failure, which FormatSummary then prints as "unknown".
        /// </summary>
        public void RecordFailure(CreaturePlacementFailure failure, float candidateX, float candidateY, float candidateZ, float? floorHeight = null)
        {
            switch (failure)
            {
                case CreaturePlacementFailure.SearchRadius:
                    ++_radius;
                    break;
                case CreaturePlacementFailure.TerrainUnavailable:
                    ++_terrainUnavailable;
                    break;
                case CreaturePlacementFailure.DungeonFloorLevel:
                    ++_dungeonFloorLevel;
                    break;
                case CreaturePlacementFailure.NaturalGround:
                    ++_naturalGround;
                    break;
                case CreaturePlacementFailure.BasementLevel:
                    ++_basementLevel;
                    break;
                case CreaturePlacementFailure.DungeonFallbackLevel:
                    ++_dungeonFallbackLevel;
                    break;
                case CreaturePlacementFailure.SlopeTooSteep:
                    ++_slope;
                    break;
                case CreaturePlacementFailure.BlockedClearance:
                    ++_clearance;
                    break;
                case CreaturePlacementFailure.WaterPolicy:
                    ++_waterPolicy;
                    break;
                case CreaturePlacementFailure.Spacing:
                    ++_spacing;
                    break;
            }

            // Example: SlopeTooSteep at (1,2,3) with no height, then BlockedClearance with height
            // 5, leaves firstFailure as slope and no floorHeight, because only the first call is
            // stored.
            if (!_hasFailure)
            {
                _hasFailure = true;
                _firstFailure = failure;
                _candidateX = candidateX;
                _candidateY = candidateY;
                _candidateZ = candidateZ;
                if (floorHeight.HasValue)
                {
                    _hasFloorHeight = true;
                    _floorHeight = floorHeight.Value;
                }
            }
        }

        /// <summary>
        /// Records a clearance rejection together with capsule size and the object in the way. It
        /// goes through RecordFailure first, so the clearance counter and the first-failure
        /// snapshot stay consistent with the other kinds.
        /// </summary>
        public void RecordClearanceFailure(
            float candidateX,
            float candidateY,
            float candidateZ,
            float floorHeight,
            float capsuleRadius,
            float capsuleHeight,
            object blocker)
        {
            RecordFailure(
                CreaturePlacementFailure.BlockedClearance,
                candidateX,
                candidateY,
                candidateZ,
                floorHeight);

            // Only the first clearance rejection keeps its capsule radius and height; later
            // clearance failures just add to the count.
            if (!_hasClearanceCandidate)
            {
                _hasClearanceCandidate = true;
                _clearanceCandidateX = candidateX;
                _clearanceCandidateY = candidateY;
                _clearanceCandidateZ = candidateZ;
                _clearanceFloorHeight = floorHeight;
                _clearanceCapsuleRadius = capsuleRadius;
                _clearanceCapsuleHeight = capsuleHeight;
            }

            // The first non-null blocker wins, even if earlier clearance failures had none; its
            // coordinates are stored with it so the summary pairs blocker and position.
            if (blocker != null && FirstClearanceBlocker == null)
            {
                FirstClearanceBlocker = blocker;
                _blockerCandidateX = candidateX;
                _blockerCandidateY = candidateY;
                _blockerCandidateZ = candidateZ;
                _blockerFloorHeight = floorHeight;
            }
        }

        /// <summary>
        /// Builds one log line from the counts and snapshots. Example: two slope and one clearance
        /// rejection, the first at (1, 2.5, 3), give "placement candidates rejected: slope=2
        /// clearance=1; firstFailure=slope candidate=(1,2.5,3)" followed by the clearance details.
        /// With nothing recorded, only the prefix ending in a colon is returned.
        /// </summary>
        public string FormatSummary()
        {
            StringBuilder summary = new StringBuilder("placement candidates rejected:");
            AppendCount(summary, "radius", _radius);
            AppendCount(summary, "terrainUnavailable", _terrainUnavailable);
            AppendCount(summary, "dungeonFloorLevel", _dungeonFloorLevel);
            AppendCount(summary, "naturalGround", _naturalGround);
            AppendCount(summary, "basementLevel", _basementLevel);
            AppendCount(summary, "dungeonFallbackLevel", _dungeonFallbackLevel);
            AppendCount(summary, "slope", _slope);
            AppendCount(summary, "clearance", _clearance);
            AppendCount(summary, "waterPolicy", _waterPolicy);
            AppendCount(summary, "spacing", _spacing);

            if (_hasFailure)
            {
                summary.Append("; firstFailure=").Append(FailureName(_firstFailure))
                    .Append(" candidate=(")
                    .Append(Format(_candidateX)).Append(',')
                    .Append(Format(_candidateY)).Append(',')
                    .Append(Format(_candidateZ)).Append(')');
            }

            // Only true when a first failure was stored, so this never prints a height without a
            // candidate before it.
            if (_hasFloorHeight)
            {
                summary.Append(" floorHeight=").Append(Format(_floorHeight));
            }

            if (_hasClearanceCandidate)
            {
                summary.Append(" firstClearanceCandidate=(")
                    .Append(Format(_clearanceCandidateX)).Append(',')
                    .Append(Format(_clearanceCandidateY)).Append(',')
                    .Append(Format(_clearanceCandidateZ)).Append(')')
                    .Append(" firstClearanceFloorHeight=").Append(Format(_clearanceFloorHeight))
                    .Append(" capsuleRadius=").Append(Format(_clearanceCapsuleRadius))
                    .Append(" capsuleHeight=").Append(Format(_clearanceCapsuleHeight));
            }

            if (FirstClearanceBlocker != null)
            {
                summary.Append(" firstBlockerCandidate=(")
                    .Append(Format(_blockerCandidateX)).Append(',')
                    .Append(Format(_blockerCandidateY)).Append(',')
                    .Append(Format(_blockerCandidateZ)).Append(')')
                    .Append(" firstBlockerFloorHeight=").Append(Format(_blockerFloorHeight));
            }

            return summary.ToString();
        }

        /// <summary>
        /// Zero counts are skipped so the line lists only kinds that actually rejected something.
        /// </summary>
        private static void AppendCount(StringBuilder summary, string name, int count)
        {
            if (count <= 0)
            {
                return;
            }

            summary.Append(' ').Append(name).Append('=').Append(count);
        }

        /// <summary>
        /// Returns the same names AppendCount uses, so firstFailure can be matched against the
        /// count fields in the line.
        /// </summary>
        private static string FailureName(CreaturePlacementFailure failure)
        {
            switch (failure)
            {
                case CreaturePlacementFailure.SearchRadius:
                    return "radius";
                case CreaturePlacementFailure.TerrainUnavailable:
                    return "terrainUnavailable";
                case CreaturePlacementFailure.DungeonFloorLevel:
                    return "dungeonFloorLevel";
                case CreaturePlacementFailure.NaturalGround:
                    return "naturalGround";
                case CreaturePlacementFailure.BasementLevel:
                    return "basementLevel";
                case CreaturePlacementFailure.DungeonFallbackLevel:
                    return "dungeonFallbackLevel";
                case CreaturePlacementFailure.SlopeTooSteep:
                    return "slope";
                case CreaturePlacementFailure.BlockedClearance:
                    return "clearance";
                case CreaturePlacementFailure.WaterPolicy:
                    return "waterPolicy";
                case CreaturePlacementFailure.Spacing:
                    return "spacing";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// The "0.##" format with invariant culture drops trailing zeros and always uses a dot:
        /// 2.456 becomes "2.46" and 3.0 becomes "3". A comma decimal separator would be ambiguous
        /// inside the comma-separated coordinates.
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Root of a player's settings, built with usable defaults so CreateDefault passes
    /// PlayerCreaturePreferencesValidator.
    /// </summary>
    public sealed class PlayerCreaturePreferences
    {
        /// <summary>
        /// The validator accepts only 1, so any other value makes a reload fail.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public PlayerAllyPreferences Allies { get; set; } = new PlayerAllyPreferences();

        public static PlayerCreaturePreferences CreateDefault()
        {
            return new PlayerCreaturePreferences();
        }
    }

    public sealed class PlayerAllyPreferences
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// With no initializer, Mode starts at the enum's default value.
        /// </summary>
        public AllySelectionMode Mode { get; set; }
        public PlayerAllyTeleportConfig Teleport { get; set; } = new PlayerAllyTeleportConfig();
        /// <summary>
        /// The defaults of 10 and 3 are upper requests only; GetAllySearchRadius and
        /// GetAllySearchHeightRadius cap them by the server maximums.
        /// </summary>
        public float SearchRadius { get; set; } = 10f;
        public float SearchHeightRadius { get; set; } = 3f;
        /// <summary>
        /// "all" matches every prefab in CreatureMatcher. If a file sets Allow to an empty list, no
        /// prefab matches, so no ally is allowed unless a matching portal rule supplies its own
        /// Allow list.
        /// </summary>
        public List<string> Allow { get; set; } = new List<string> { "all" };
        public List<string> Deny { get; set; } = new List<string>();
    }

    public sealed class PlayerAllyTeleportConfig
    {
        /// <summary>
        /// All three sections must be non-null for validation to pass; CreatureTransitionPolicy
        /// reads their Enabled flags.
        /// </summary>
        public PortalTransportConfig Portals { get; set; } = new PortalTransportConfig();
        public TransitionToggleConfig Dungeons { get; set; } = new TransitionToggleConfig();
        public TransitionToggleConfig Basements { get; set; } = new TransitionToggleConfig();
    }

    /// <summary>
    /// Checks one preferences object and throws InvalidDataException describing the first problem
    /// found. Checks run in order: null, schema, required sections, mode, radii, filter lists and
    /// then portal rules.
    /// </summary>
    public static class PlayerCreaturePreferencesValidator
    {
        public static void Validate(PlayerCreaturePreferences preferences)
        {
            if (preferences == null)
            {
                throw new InvalidDataException("Player creature preferences cannot be null.");
            }

            if (preferences.SchemaVersion != 1)
            {
                throw new InvalidDataException("Only SchemaVersion 1 is supported.");
            }

            // A YAML file can set any of these to null explicitly, which would bypass the
            // initializers, so each level is checked before later code reads through it.
            if (preferences.Allies == null
                || preferences.Allies.Teleport == null
                || preferences.Allies.Teleport.Portals == null
                || preferences.Allies.Teleport.Dungeons == null
                || preferences.Allies.Teleport.Basements == null)
            {
                throw new InvalidDataException("Allies and Allies.Teleport sections are required.");
            }

            // Enum.IsDefined rejects numeric values that have no named member, which a
            // deserializer could otherwise store in Mode.
            if (!Enum.IsDefined(typeof(AllySelectionMode), preferences.Allies.Mode))
            {
                throw new InvalidDataException("Allies.Mode must be valid.");
            }

            // Zero is rejected too, since the effective radius is the smaller of this and the
            // server maximum.
            if (preferences.Allies.SearchRadius <= 0f
                || preferences.Allies.SearchHeightRadius <= 0f)
            {
                throw new InvalidDataException("Allies.SearchRadius and Allies.SearchHeightRadius must be positive.");
            }

            // Both lists must be non-null, contain no blank entry and use glob syntax rather than
            // regex; the section name goes into the error message.
            CreatureMatcher.ValidateList(preferences.Allies.Allow, "Allies.Allow");
            CreatureMatcher.ValidateList(preferences.Allies.Deny, "Allies.Deny");
            // Portal rule filters are checked by the shared rule validator under the player-side
            // section name.
            CreatureConfigValidator.ValidatePortalRules(
                preferences.Allies.Teleport.Portals.Rules,
                "Allies.Teleport.Portals.Rules");
        }
    }

    /// <summary>
    /// Swaps in newly loaded preferences only when they parse and validate, so a bad edit leaves
    /// the previous settings in force.
    /// </summary>
    public static class PlayerPreferenceSnapshot
    {
        /// <summary>
        /// Returns true with the new object and an empty error, or false with lastValid handed back
        /// and the exception message. Callers can assign retained unconditionally.
        /// </summary>
        public static bool TryReplace(
            PlayerCreaturePreferences lastValid,
            string yaml,
            out PlayerCreaturePreferences retained,
            out string error)
        {
            try
            {
                // Uses a default YamlDotNet deserializer with no naming convention, so keys are
                // matched to the property names as written, and properties missing from the YAML
                // keep their initializer defaults. If the text yields no object, Validate throws
                // on null and the catch keeps the old value.
                PlayerCreaturePreferences candidate = new YamlDotNet.Serialization.DeserializerBuilder()
                    .Build()
                    .Deserialize<PlayerCreaturePreferences>(yaml);
                PlayerCreaturePreferencesValidator.Validate(candidate);
                retained = candidate;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                retained = lastValid;
                error = exception.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Matches prefab names against filters: "all" or "*" match everything, "none" matches nothing,
    /// and anything else is a case-insensitive glob where * and ? are wildcards.
    /// </summary>
    public static class CreatureMatcher
    {
        /// <summary>
        /// Any of these characters marks a filter as regex syntax. Dot, * and ? are not listed, so
        /// names with dots are allowed and the dots match literally.
        /// </summary>
        private static readonly char[] LegacyRegexCharacters =
            { '^', '$', '[', ']', '(', ')', '|', '+', '\\' };

        /// <summary>
        /// Validates the pattern before matching, so an invalid filter throws InvalidDataException
        /// here as well, labelled "filter". Surrounding whitespace is ignored. A null prefab name
        /// is treated as empty: "*" still matches it, but "?" does not. Example: "Wolf*" becomes
        /// "^Wolf.*$" and matches "wolf_cub".
        /// </summary>
        public static bool IsMatch(string pattern, string prefabName)
        {
            ValidatePattern(pattern, "filter");
            string trimmed = pattern.Trim();
            if (trimmed.Equals("all", StringComparison.OrdinalIgnoreCase)
                || trimmed == "*")
            {
                return true;
            }

            if (trimmed.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Anchoring at both ends makes the glob match the whole name, so "Boar" alone does not
            // match "Boar_piggy".
            string regex = "^" + GlobToRegex(trimmed) + "$";
            return Regex.IsMatch(
                prefabName ?? string.Empty,
                regex,
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Rejects a null list outright and then checks each entry, stopping at the first bad one.
        /// </summary>
        public static void ValidateList(IEnumerable<string> patterns, string section)
        {
            if (patterns == null)
            {
                throw new InvalidDataException(section + " cannot be null.");
            }

            foreach (string pattern in patterns)
            {
                ValidatePattern(pattern, section);
            }
        }

        /// <summary>
        /// Blank and regex-style filters are refused with the section name in the message; the
        /// "regex:" prefix check ignores case.
        /// </summary>
        private static void ValidatePattern(string pattern, string section)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                throw new InvalidDataException(section + " cannot contain an empty filter.");
            }

            string trimmed = pattern.Trim();
            if (trimmed.StartsWith("regex:", StringComparison.OrdinalIgnoreCase)
                || trimmed.IndexOfAny(LegacyRegexCharacters) >= 0)
            {
                throw new InvalidDataException(
                    section + " uses legacy regular-expression syntax. Use an exact prefab name or * / ? glob instead.");
            }
        }

        /// <summary>
        /// Translates a glob into a regex body: * becomes ".*", ? becomes ".", and every other
        /// character is escaped. For example, "Boar?.x" becomes "Boar.\.x", so the dot stays
        /// literal.
        /// </summary>
        private static string GlobToRegex(string pattern)
        {
            StringBuilder regex = new StringBuilder();
            foreach (char character in pattern)
            {
                switch (character)
                {
                    case '*':
                        regex.Append(".*");
                        break;
                    case '?':
                        regex.Append('.');
                        break;
                    default:
                        regex.Append(Regex.Escape(character.ToString()));
                        break;
                }
            }

            return regex.ToString();
        }
    }

    /// <summary>
    /// Describes the portal being used; null inputs become empty strings, so rule matching never
    /// sees null.
    /// </summary>
    public sealed class PortalContext
    {
        public PortalContext(string prefabName, string tag)
        {
            PrefabName = prefabName ?? string.Empty;
            Tag = tag ?? string.Empty;
        }

        public string PrefabName { get; }
        public string Tag { get; }
        /// <summary>
        /// A context without a prefab name matches no rule, while an empty tag is still allowed.
        /// </summary>
        public bool IsUsable => !string.IsNullOrWhiteSpace(PrefabName);
    }

    /// <summary>
    /// Chooses the single portal rule that applies to a portal, by source filters and then
    /// priority.
    /// </summary>
    public static class PortalRuleResolver
    {
        /// <summary>
        /// Returns the matching rule with the lowest effective priority, or null when nothing
        /// matches or the context is unusable. Because the comparison is strict, the earlier rule
        /// in the list wins a tie. Example: rule A with no priority (100) and rule B with 50 both
        /// match, so B is chosen.
        /// </summary>
        public static PortalRuleConfig Select(PortalTransportConfig portals, PortalContext context)
        {
            if (portals == null || context == null || !context.IsUsable)
            {
                return null;
            }

            PortalRuleConfig selected = null;
            foreach (PortalRuleConfig rule in portals.Rules)
            {
                if (!Matches(rule, context))
                {
                    continue;
                }

                if (selected == null || GetEffectivePriority(rule) < GetEffectivePriority(selected))
                {
                    selected = rule;
                }
            }

            return selected;
        }

        /// <summary>
        /// An unset priority counts as 100, so explicit values below 100 beat unset rules, and an
        /// explicit 100 ties with them.
        /// </summary>
        public static int GetEffectivePriority(PortalRuleConfig rule)
        {
            return rule.Priority ?? 100;
        }

        /// <summary>
        /// A rule must name tags, prefabs or both. When both are given, the portal must match both
        /// lists, and any single pattern within a list is enough. Example: Tags ["home*"] with no
        /// Prefabs matches every portal whose tag starts with "home".
        /// </summary>
        public static bool Matches(PortalRuleConfig rule, PortalContext context)
        {
            if (rule?.Source == null || context == null || !context.IsUsable)
            {
                return false;
            }

            bool hasTagPattern = rule.Source.Tags != null && rule.Source.Tags.Count > 0;
            bool hasPrefabPattern = rule.Source.Prefabs != null && rule.Source.Prefabs.Count > 0;
            if (!hasTagPattern && !hasPrefabPattern)
            {
                return false;
            }

            return (!hasTagPattern || MatchesAny(rule.Source.Tags, context.Tag))
                && (!hasPrefabPattern || MatchesAny(rule.Source.Prefabs, context.PrefabName));
        }

        private static bool MatchesAny(IEnumerable<string> patterns, string value)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, value));
        }
    }

    /// <summary>
    /// Combines the server policy with one player's preferences. It can only be built through
    /// Create, so the player preferences it holds have passed validation.
    /// </summary>
    public sealed class EffectiveCreaturePolicy
    {
        private EffectiveCreaturePolicy(CreatureConfig serverPolicy, PlayerCreaturePreferences playerPreferences)
        {
            ServerPolicy = serverPolicy;
            PlayerPreferences = playerPreferences;
        }

        public CreatureConfig ServerPolicy { get; }
        public PlayerCreaturePreferences PlayerPreferences { get; }

        /// <summary>
        /// Both inputs are validated before the instance exists; a failure propagates to the caller
        /// and nothing is created.
        /// </summary>
        public static EffectiveCreaturePolicy Create(
            CreatureConfig server,
            PlayerCreaturePreferences player)
        {
            CreatureConfigValidator.Validate(server);
            PlayerCreaturePreferencesValidator.Validate(player);
            return new EffectiveCreaturePolicy(server, player);
        }

        /// <summary>
        /// Decides whether one ally is moved. It must be tamed, allies must be on at both server
        /// and player level, and the player's selection mode must accept its follow and name state.
        /// The prefab must then pass every allow list and match no deny list.
        /// </summary>
        public bool IsAllowed(
            string prefabName,
            bool isTamed,
            bool isFollowingPlayer,
            bool hasCustomName,
            PortalContext portalContext = null)
        {
            if (!isTamed
                || !ServerPolicy.Allies.Enabled
                || !PlayerPreferences.Allies.Enabled
                || string.IsNullOrWhiteSpace(prefabName))
            {
                return false;
            }

            if (!AllySelectionPolicy.IsSelected(
                PlayerPreferences.Allies.Mode,
                isFollowingPlayer,
                hasCustomName))
            {
                return false;
            }

            // With no portal context, both rules stay null and only the general lists apply.
            PortalRuleConfig serverRule = portalContext == null
                ? null
                : PortalRuleResolver.Select(
                    ServerPolicy.Allies.Teleport.Portals,
                    portalContext);
            PortalRuleConfig playerRule = portalContext == null
                ? null
                : PortalRuleResolver.Select(
                    PlayerPreferences.Allies.Teleport.Portals,
                    portalContext);
            // A matching player rule's Allow list replaces the player's general Allow list, while
            // a server rule's Allow list is an extra requirement on top of the server's general
            // list.
            IEnumerable<string> playerAllow = playerRule?.Allow ?? PlayerPreferences.Allies.Allow;

            // Example: server Allow ["*"], player Allow ["Wolf*"] and server Deny ["Wolf_cub"] let
            // "Wolf" through but refuse "Wolf_cub". A deny match from any of the four deny sources
            // refuses the ally.
            return MatchesAllowedList(ServerPolicy.Allies.Allow, prefabName)
                && (serverRule?.Allow == null || MatchesAllowedList(serverRule.Allow, prefabName))
                && MatchesAllowedList(playerAllow, prefabName)
                && !MatchesAny(ServerPolicy.Allies.Deny, prefabName)
                && !(serverRule != null && MatchesAny(serverRule.Deny, prefabName))
                && !MatchesAny(PlayerPreferences.Allies.Deny, prefabName)
                && !(playerRule != null && MatchesAny(playerRule.Deny, prefabName));
        }

        /// <summary>
        /// Both the server and the player must enable the transition; either side can switch it
        /// off.
        /// </summary>
        public bool IsTransitionEnabled(TransportTransitionKind transitionKind, bool basementsInstalled)
        {
            return CreatureTransitionPolicy.IsEnabled(ServerPolicy.Allies.Teleport, transitionKind, basementsInstalled)
                && CreatureTransitionPolicy.IsEnabled(PlayerPreferences.Allies.Teleport, transitionKind, basementsInstalled);
        }

        /// <summary>
        /// Cheap check before any scan that looks only at toggles and mode and never at a prefab;
        /// selection mode None means no ally could be chosen.
        /// </summary>
        public bool ShouldScanAlliesFor(TransportTransitionKind transitionKind, bool basementsInstalled)
        {
            return ServerPolicy.Allies.Enabled
                && PlayerPreferences.Allies.Enabled
                && PlayerPreferences.Allies.Mode != AllySelectionMode.None
                && IsTransitionEnabled(transitionKind, basementsInstalled);
        }

        /// <summary>
        /// Enemies are scanned for portals only in TakeThemWithYou mode; for other kinds only the
        /// server transition toggle and the enemies switch decide.
        /// </summary>
        public bool ShouldScanEnemiesFor(TransportTransitionKind transitionKind, bool basementsInstalled)
        {
            return ServerPolicy.Enemies.Enabled
                && (transitionKind != TransportTransitionKind.Portal || ShouldTransportEnemiesThroughPortals)
                && IsEnemyTransitionEnabled(transitionKind, basementsInstalled);
        }

        /// <summary>
        /// In VikingsDontRun mode enemies are counted to block the portal, whatever the enemy
        /// transition toggles say.
        /// </summary>
        public bool ShouldCountEnemiesForPortalBlock => ServerPolicy.Enemies.Enabled
            && ServerPolicy.Enemies.Mode == EnemyPortalMode.VikingsDontRun;

        /// <summary>
        /// With requirePortalTransition false, only the enemies switch matters.
        /// </summary>
        public bool ShouldCountEnemiesForPortal(
            bool requirePortalTransition,
            bool basementsInstalled)
        {
            return ServerPolicy.Enemies.Enabled
                && (!requirePortalTransition
                    || IsEnemyTransitionEnabled(TransportTransitionKind.Portal, basementsInstalled));
        }

        /// <summary>
        /// Portal transport is captured if either allies or enemies would be moved through it.
        /// </summary>
        public bool ShouldCapturePortalTransport(bool basementsInstalled)
        {
            return ShouldScanAlliesFor(TransportTransitionKind.Portal, basementsInstalled)
                || ShouldScanEnemiesFor(TransportTransitionKind.Portal, basementsInstalled);
        }

        /// <summary>
        /// Portal work is also needed when enemies only have to be counted to block the portal.
        /// </summary>
        public bool ShouldEvaluatePortalWork(bool basementsInstalled)
        {
            return ShouldCapturePortalTransport(basementsInstalled)
                || ShouldCountEnemiesForPortalBlock;
        }

        /// <summary>
        /// Takes the smaller value, so a player can narrow the search but not widen it. For
        /// example, a server maximum of 8 and a player value of 10 give 8.
        /// </summary>
        public float GetAllySearchRadius()
        {
            return Math.Min(
                ServerPolicy.Allies.MaximumSearchRadius,
                PlayerPreferences.Allies.SearchRadius);
        }

        public float GetAllySearchHeightRadius()
        {
            return Math.Min(
                ServerPolicy.Allies.MaximumSearchHeightRadius,
                PlayerPreferences.Allies.SearchHeightRadius);
        }

        /// <summary>
        /// Without a portal context, no portal rule is applied.
        /// </summary>
        public bool IsEnemyAllowed(string prefabName)
        {
            return IsEnemyAllowed(prefabName, null);
        }

        /// <summary>
        /// Enemy eligibility uses only server lists, since players have no enemy settings. The
        /// prefab must pass the server Allow list and avoid its Deny list; a matching portal rule's
        /// Allow list further restricts it and its Deny list can still refuse it.
        /// </summary>
        public bool IsEnemyAllowed(string prefabName, PortalContext portalContext)
        {
            if (!ServerPolicy.Enemies.Enabled
                || string.IsNullOrWhiteSpace(prefabName)
                || !MatchesAllowedList(ServerPolicy.Enemies.Allow, prefabName)
                || MatchesAny(ServerPolicy.Enemies.Deny, prefabName))
            {
                return false;
            }

            PortalRuleConfig rule = portalContext == null
                ? null
                : PortalRuleResolver.Select(
                    ServerPolicy.Enemies.Teleport.Portals,
                    portalContext);
            return (rule?.Allow == null || MatchesAllowedList(rule.Allow, prefabName))
                && (rule == null || !MatchesAny(rule.Deny, prefabName));
        }

        public bool IsEnemyTransitionEnabled(
            TransportTransitionKind transitionKind,
            bool basementsInstalled)
        {
            return CreatureTransitionPolicy.IsEnabled(
                ServerPolicy.Enemies.Teleport,
                transitionKind,
                basementsInstalled);
        }

        /// <summary>
        /// TakeThemWithYou is the mode in which eligible enemies go through the portal with the
        /// player.
        /// </summary>
        public bool ShouldTransportEnemiesThroughPortals =>
            ServerPolicy.Enemies.Enabled
            && ServerPolicy.Enemies.Mode == EnemyPortalMode.TakeThemWithYou;

        /// <summary>
        /// Blocks only in VikingsDontRun mode and only when at least one eligible enemy was
        /// counted.
        /// </summary>
        public bool ShouldBlockPortalForNearbyEnemies(int eligibleEnemyCount)
        {
            return ServerPolicy.Enemies.Enabled
                && ServerPolicy.Enemies.Mode == EnemyPortalMode.VikingsDontRun
                && eligibleEnemyCount > 0;
        }

        /// <summary>
        /// Enemy search ranges come from the server alone.
        /// </summary>
        public float GetEnemySearchRadius()
        {
            return ServerPolicy.Enemies.MaximumSearchRadius;
        }

        public float GetEnemySearchHeightRadius()
        {
            return ServerPolicy.Enemies.MaximumSearchHeightRadius;
        }

        /// <summary>
        /// True when any pattern matches; an empty list gives false, so nothing is allowed.
        /// </summary>
        private static bool MatchesAllowedList(IEnumerable<string> patterns, string prefabName)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, prefabName));
        }

        /// <summary>
        /// An empty deny list gives false, so nothing is denied.
        /// </summary>
        private static bool MatchesAny(IEnumerable<string> patterns, string prefabName)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, prefabName));
        }
    }

    /// <summary>
    /// Counts allies and enemies in one pass for a preview. A predicate runs only when its include
    /// flag is true, and one candidate can be counted on both sides if both predicates accept it.
    /// </summary>
    internal static class CreaturePreviewCountCalculator
    {
        public static CreaturePreviewCounts Count<T>(
            IReadOnlyList<T> candidates,
            bool includeAllies,
            bool includeEnemies,
            Func<T, bool> isEligibleAlly,
            Func<T, bool> isEligibleEnemy)
        {
            int allyCount = 0;
            int enemyCount = 0;
            for (int index = 0; index < candidates.Count; ++index)
            {
                T candidate = candidates[index];
                if (includeAllies && isEligibleAlly(candidate))
                {
                    ++allyCount;
                }

                if (includeEnemies && isEligibleEnemy(candidate))
                {
                    ++enemyCount;
                }
            }

            return new CreaturePreviewCounts(allyCount, enemyCount);
        }
    }

    /// <summary>
    /// Builds the log lines for a transport: capture, each move or skip, the filter summary and
    /// completion. Null string arguments appear as empty text.
    /// </summary>
    internal static class CreatureTeleportDiagnostics
    {
        public static string FormatCapture(
            TransportTransitionKind transitionKind,
            string player,
            string source,
            string requestedDestination,
            int allies,
            int enemies)
        {
            return string.Format(
                "TeleportCaptured: transition={0} player={1} source={2} requestedDestination={3} allies={4} enemies={5}",
                transitionKind,
                player,
                source,
                requestedDestination,
                allies,
                enemies);
        }

        public static string FormatMovement(
            bool isEnemy,
            TransportTransitionKind transitionKind,
            string prefabName,
            string customName,
            string zdoId,
            string source,
            string destination,
            string method)
        {
            // The prefix tells whether the line is about an enemy or an ally, so logs can be
            // filtered by side.
            string messageKind = isEnemy ? "EnemyMoved" : "AllyMoved";
            return string.Format(
                "{0}: transition={1} prefab={2} name={3} zdo={4} source={5} destination={6} method={7}",
                messageKind,
                transitionKind,
                prefabName,
                customName,
                zdoId,
                source,
                destination,
                method);
        }

        public static string FormatCompletion(
            TransportTransitionKind transitionKind,
            string player,
            string source,
            string destination,
            int movedAllies,
            int movedEnemies,
            int skippedAllies,
            int skippedEnemies)
        {
            return string.Format(
                "TeleportCompleted: transition={0} player={1} source={2} destination={3} movedAllies={4} movedEnemies={5} skippedAllies={6} skippedEnemies={7}",
                transitionKind,
                player,
                source,
                destination,
                movedAllies,
                movedEnemies,
                skippedAllies,
                skippedEnemies);
        }

        public static string FormatSkip(
            bool isEnemy,
            TransportTransitionKind transitionKind,
            string prefabName,
            string customName,
            string zdoId,
            string source,
            string reason)
        {
            string messageKind = isEnemy ? "EnemySkipped" : "AllySkipped";
            return string.Format(
                "{0}: transition={1} prefab={2} name={3} zdo={4} source={5} reason={6}",
                messageKind,
                transitionKind,
                prefabName,
                customName,
                zdoId,
                source,
                reason);
        }

        public static string FormatFiltered(
            TransportTransitionKind transitionKind,
            string player,
            int eligibleAllies,
            int eligibleEnemies,
            int outOfRangeAllies,
            int outOfRangeEnemies,
            int transitionDisabledAllies,
            int transitionDisabledEnemies,
            int policyDeniedAllies,
            int policyDeniedEnemies)
        {
            return string.Format(
                "CreatureFilterSummary: transition={0} player={1} eligibleAllies={2} eligibleEnemies={3} outOfRangeAllies={4} outOfRangeEnemies={5} transitionDisabledAllies={6} transitionDisabledEnemies={7} policyDeniedAllies={8} policyDeniedEnemies={9}",
                transitionKind,
                player,
                eligibleAllies,
                eligibleEnemies,
                outOfRangeAllies,
                outOfRangeEnemies,
                transitionDisabledAllies,
                transitionDisabledEnemies,
                policyDeniedAllies,
                policyDeniedEnemies);
        }

        /// <summary>
        /// One decimal place in invariant culture, so 12.34 prints as "12.3" with a dot in any
        /// locale.
        /// </summary>
        public static string FormatPosition(float x, float y, float z)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "({0:0.0}, {1:0.0}, {2:0.0})",
                x,
                y,
                z);
        }
    }

    /// <summary>
    /// Reads the per-transition toggles. The three overloads apply the same rule to the server
    /// enemy, server ally and player ally configs.
    /// </summary>
    internal static class CreatureTransitionPolicy
    {
        public static bool IsEnabled(
            EnemyTeleportConfig config,
            TransportTransitionKind kind,
            bool basementsInstalled)
        {
            // Basements also require the basement feature to be installed; any kind other than
            // Basement or Portal uses the Dungeons toggle.
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                default:
                    return config.Dungeons.Enabled;
            }
        }

        public static bool IsEnabled(
            AllyTeleportConfig config,
            TransportTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                default:
                    return config.Dungeons.Enabled;
            }
        }

        public static bool IsEnabled(
            PlayerAllyTeleportConfig config,
            TransportTransitionKind kind,
            bool basementsInstalled)
        {
            switch (kind)
            {
                case TransportTransitionKind.Basement:
                    return basementsInstalled && config.Basements.Enabled;
                case TransportTransitionKind.Portal:
                    return config.Portals.Enabled;
                default:
                    return config.Dungeons.Enabled;
            }
        }
    }

    /// <summary>
    /// Counters for one transport run; they start at zero, only ever increase and cannot be reset.
    /// </summary>
    internal sealed class CreatureTransportMetrics
    {
        public int CharactersScanned { get; private set; }
        public int CandidatesEvaluated { get; private set; }
        public int ClearanceChecks { get; private set; }

        public void RecordCharacterScanned()
        {
            ++CharactersScanned;
        }

        public void RecordCandidateEvaluated()
        {
            ++CandidatesEvaluated;
        }

        public void RecordClearanceCheck()
        {
            ++ClearanceChecks;
        }
    }

    /// <summary>
    /// Pure yes/no checks for a direct teleport that take every fact as a parameter, so they can be
    /// tested without a game session.
    /// </summary>
    internal static class DirectTeleportDecision
    {
        /// <summary>
        /// The frame comparison stops the alert from being shown twice in the same frame when the
        /// check runs more than once.
        /// </summary>
        public static bool ShouldShowVikingsDontRunAlert(
            bool isLocalPlayer,
            bool pluginEnabled,
            bool isAlive,
            bool messageHudAvailable,
            bool localizationAvailable,
            int eligibleEnemyCount,
            int frame,
            int lastAlertFrame)
        {
            return isLocalPlayer
                && pluginEnabled
                && isAlive
                && messageHudAvailable
                && localizationAvailable
                && eligibleEnemyCount > 0
                && frame != lastAlertFrame;
        }

        /// <summary>
        /// Basement transitions are never blocked, and blocking needs a portal context and
        /// VikingsDontRun mode with at least one eligible enemy.
        /// </summary>
        public static bool ShouldBlockPortal(
            bool isLocalPlayer,
            bool isBasement,
            bool hasPortalContext,
            bool pluginEnabled,
            bool enemiesEnabled,
            EnemyPortalMode mode,
            int eligibleEnemyCount)
        {
            return isLocalPlayer
                && !isBasement
                && hasPortalContext
                && pluginEnabled
                && enemiesEnabled
                && mode == EnemyPortalMode.VikingsDontRun
                && eligibleEnemyCount > 0;
        }

        /// <summary>
        /// Captures only successful local-player teleports through a known portal that are neither
        /// basement moves nor native portal transitions, and only when the transition is enabled.
        /// </summary>
        public static bool ShouldCapture(
            bool teleportSucceeded,
            bool isLocalPlayer,
            bool isBasement,
            bool nativePortalTransition,
            bool hasPortalContext,
            bool transitionEnabled)
        {
            return teleportSucceeded
                && isLocalPlayer
                && !isBasement
                && !nativePortalTransition
                && hasPortalContext
                && transitionEnabled;
        }
    }

}
