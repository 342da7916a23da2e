/*
 * Turns server YAML text into a CreatureConfig, converting the version 1 layout to version 2. A
 * lenient probe that ignores unknown keys reads only SchemaVersion, and a strict deserializer then
 * reads the whole document as either the private version 1 shapes or CreatureConfig. Version 1
 * sections are mapped field by field onto version 2 objects, and missing sections get version 2
 * defaults. The out flag tells the caller whether the result came from migration; the result is
 * not validated here.
 */
using System.Collections.Generic;
using System.IO;
using YamlDotNet.Serialization;

namespace TeleportCreatures;

public static class CreatureConfigYaml
{
    public static CreatureConfig DeserializeAndMigrate(string yaml)
    {
        // Overload for callers that do not need to know whether migration ran.
        return DeserializeAndMigrate(yaml, out _);
    }

    public static CreatureConfig DeserializeAndMigrate(
        string yaml,
        out bool migrated)
    {
        // Built without IgnoreUnmatchedProperties, so an unknown key in the document makes the
        // full deserialization throw.
        var deserializer = new DeserializerBuilder().Build();
        // Ignoring other keys lets the probe succeed on both layouts. An empty document yields
        // null and is reported as empty, and a document without SchemaVersion leaves it at 0,
        // which reaches the unsupported-version error.
        var probe = new DeserializerBuilder()
            .IgnoreUnmatchedProperties()
            .Build()
            .Deserialize<CreatureConfigSchemaProbe>(yaml) ??
            throw new InvalidDataException("Creature configuration document is empty.");

        if (probe.SchemaVersion == 1)
        {
            var legacy = deserializer.Deserialize<LegacyCreatureConfigV1>(yaml) ??
                throw new InvalidDataException("Creature configuration document is empty.");
            // A missing legacy Allies section becomes a default CreatureFilterConfig, and
            // MigrateEnemyConfig also handles a missing Enemies section.
            var migratedConfig = new CreatureConfig
            {
                SchemaVersion = 2,
                Allies = legacy.Allies ?? new CreatureFilterConfig(),
                Enemies = MigrateEnemyConfig(legacy.Enemies)
            };
            // Without a legacy shared Placement section, allies keep the Placement already
            // present, either the default or the one from the legacy Allies section.
            if (legacy.Placement != null)
                migratedConfig.Allies.Placement = MigratePlacement(legacy.Placement);
            // This runs after MigrateEnemyConfig, so a legacy EnemyPlacement section replaces the
            // placement set there; its dungeon and basement settings come from the legacy shared
            // Placement when present.
            if (legacy.EnemyPlacement != null)
            {
                migratedConfig.Enemies.Placement = MigrateEnemyPlacement(
                    legacy.EnemyPlacement,
                    legacy.Placement);
            }
            migrated = true;
            return migratedConfig;
        }

        if (probe.SchemaVersion != 2)
        {
            throw new InvalidDataException(string.Format(
                "Unsupported SchemaVersion {0}; expected 1 or 2.",
                probe.SchemaVersion));
        }

        migrated = false;
        return deserializer.Deserialize<CreatureConfig>(yaml) ??
            throw new InvalidDataException("Creature configuration document is empty.");
    }

    /// <summary>
    /// Copies the version 1 shared placement, renaming AnimalSpacing to Spacing; the Dungeons and
    /// Basements objects are reused rather than recreated.
    /// </summary>
    private static CreaturePlacementConfig MigratePlacement(
        LegacyPlacementConfigV1 legacy)
    {
        return new CreaturePlacementConfig
        {
            Radius = legacy.Radius,
            MaximumHeightDifference = legacy.MaximumHeightDifference,
            DistanceFromPlayer = legacy.DistanceFromPlayer,
            Spacing = legacy.AnimalSpacing,
            Water = legacy.Water,
            Dungeons = legacy.Dungeons,
            Basements = legacy.Basements
        };
    }

    /// <summary>
    /// Maps MaximumRadius to Radius, and takes Dungeons and Basements from the legacy shared
    /// placement, or fresh defaults when that section is absent.
    /// </summary>
    private static CreaturePlacementConfig MigrateEnemyPlacement(
        EnemyPlacementConfig legacy,
        LegacyPlacementConfigV1? previousPlacement)
    {
        return new CreaturePlacementConfig
        {
            Radius = legacy.MaximumRadius,
            MaximumHeightDifference = legacy.MaximumHeightDifference,
            DistanceFromPlayer = legacy.DistanceFromPlayer,
            Spacing = legacy.Spacing,
            Water = legacy.Water,
            Dungeons = previousPlacement?.Dungeons ?? new DungeonPlacementConfig(),
            Basements = previousPlacement?.Basements ?? new BasementPlacementConfig()
        };
    }

    /// <summary>
    /// A missing legacy enemy section gives the version 2 enemy defaults, with enemies disabled.
    /// Otherwise PortalsEnabled becomes Portals.Enabled with an empty rule list, and null values
    /// fall back to the version 2 defaults, such as Allow of "all" and a placement Radius of 12
    /// with DistanceFromPlayer 6.
    /// </summary>
    private static EnemyFilterConfig MigrateEnemyConfig(
        LegacyEnemyFilterConfigV1? legacy)
    {
        if (legacy == null) return new EnemyFilterConfig();

        return new EnemyFilterConfig
        {
            Enabled = legacy.Enabled,
            Teleport = new EnemyTeleportConfig
            {
                Portals = new PortalTransportConfig
                {
                    Enabled = legacy.Teleport?.PortalsEnabled ?? true
                },
                Dungeons = legacy.Teleport?.Dungeons ??
                    new TransitionToggleConfig(),
                Basements = legacy.Teleport?.Basements ??
                    new TransitionToggleConfig { Enabled = false }
            },
            MaximumSearchRadius = legacy.MaximumSearchRadius,
            MaximumSearchHeightRadius = legacy.MaximumSearchHeightRadius,
            Allow = legacy.Allow ?? new List<string> { "all" },
            Deny = legacy.Deny ?? new List<string>(),
            Placement = legacy.Placement ?? new CreaturePlacementConfig
            {
                Radius = 12f,
                DistanceFromPlayer = 6f
            }
        };
    }

    /// <summary>
    /// Holds only SchemaVersion and is read by a deserializer that ignores every other key.
    /// </summary>
    private sealed class CreatureConfigSchemaProbe
    {
        public int SchemaVersion { get; set; }
    }

    private sealed class LegacyEnemyFilterConfigV1
    {
        public bool Enabled { get; set; }
        public LegacyEnemyTeleportConfigV1? Teleport { get; set; }
        public float MaximumSearchRadius { get; set; } = 20f;
        public float MaximumSearchHeightRadius { get; set; } = 8f;
        public List<string> Allow { get; set; } =
            new List<string> { "all" };
        public List<string> Deny { get; set; } = new List<string>();
        public CreaturePlacementConfig? Placement { get; set; }
    }

    private sealed class LegacyEnemyTeleportConfigV1
    {
        public bool PortalsEnabled { get; set; } = true;
        public TransitionToggleConfig Dungeons { get; set; } =
            new TransitionToggleConfig();
        public TransitionToggleConfig Basements { get; set; } =
            new TransitionToggleConfig { Enabled = false };
    }

    private sealed class LegacyCreatureConfigV1
    {
        /// <summary>
        /// Declared so the strict deserializer accepts the SchemaVersion key of a version 1
        /// document; its value is not read afterwards.
        /// </summary>
        public int SchemaVersion { get; set; }
        public CreatureFilterConfig? Allies { get; set; }
        public LegacyEnemyFilterConfigV1? Enemies { get; set; }
        public LegacyPlacementConfigV1? Placement { get; set; }
        public EnemyPlacementConfig? EnemyPlacement { get; set; }
    }
}
