/*
 * Defines the server's creature configuration tree as mutable classes whose property initializers
 * supply every default, so a section missing from the document keeps them: allies enabled, enemies
 * disabled. CreatureConfig splits into an ally section and an enemy section, each with search
 * limits, Allow and Deny pattern lists, teleport toggles per transition kind and a placement
 * section. CreatureConfigYaml fills these classes from YAML, and CreatureConfigValidator checks
 * them. AllySelectionPolicy turns a selection mode into a yes or no, and the legacy placement and
 * enemy-placement shapes are read by the version 1 migration.
 */
using System.Collections.Generic;

namespace TeleportCreatures;

/// <summary>
/// Server-authoritative creature filtering and placement configuration.
/// Version 2 made the ally/enemy ownership explicit.
/// </summary>
public sealed class CreatureConfig
{
    /// <summary>
    /// CreatureConfigValidator rejects any value other than 2; a version 1 document is converted by
    /// CreatureConfigYaml, which sets this to 2.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public CreatureFilterConfig Allies { get; set; } = new CreatureFilterConfig
    {
        Allow = new List<string> { "all" },
        Deny = new List<string>()
    };
    public EnemyFilterConfig Enemies { get; set; } = new EnemyFilterConfig();
}

public sealed class CreatureFilterConfig
{
    public bool Enabled { get; set; } = true;
    public AllyTeleportConfig Teleport { get; set; } = new AllyTeleportConfig();
    public float MaximumSearchRadius { get; set; } = 20f;
    public float MaximumSearchHeightRadius { get; set; } = 8f;
    public List<string> Allow { get; set; } = new List<string> { "all" };
    public List<string> Deny { get; set; } = new List<string>();
    public CreaturePlacementConfig Placement { get; set; } =
        new CreaturePlacementConfig();
}

public sealed class EnemyFilterConfig
{
    /// <summary>
    /// Defaults to false, so enemies are only handled when the document turns them on.
    /// </summary>
    public bool Enabled { get; set; }
    public EnemyPortalMode Mode { get; set; } =
        EnemyPortalMode.TakeThemWithYou;
    public EnemyTeleportConfig Teleport { get; set; } =
        new EnemyTeleportConfig();
    public float MaximumSearchRadius { get; set; } = 20f;
    public float MaximumSearchHeightRadius { get; set; } = 8f;
    public List<string> Allow { get; set; } = new List<string> { "all" };
    public List<string> Deny { get; set; } = new List<string>();
    /// <summary>
    /// Radius 12 and DistanceFromPlayer 6 replace the 10 and 3 of CreaturePlacementConfig, and the
    /// validator requires enemy DistanceFromPlayer not to exceed this Radius.
    /// </summary>
    public CreaturePlacementConfig Placement { get; set; } =
        new CreaturePlacementConfig
        {
            Radius = 12f,
            DistanceFromPlayer = 6f
        };
}

public sealed class EnemyTeleportConfig
{
    public PortalTransportConfig Portals { get; set; } =
        new PortalTransportConfig();
    public TransitionToggleConfig Dungeons { get; set; } =
        new TransitionToggleConfig();
    /// <summary>
    /// Enemies start with basement transport off, while the ally Basements toggle keeps
    /// TransitionToggleConfig's own default.
    /// </summary>
    public TransitionToggleConfig Basements { get; set; } =
        new TransitionToggleConfig { Enabled = false };
}

public static class AllySelectionPolicy
{
    /// <summary>
    /// AllTamed always selects, OnlyFollow needs a following creature, OnlyNamed needs a custom
    /// name, and AllTamedExceptNamed needs none; None and any value outside the enum give false.
    /// Example: OnlyNamed with a named creature that is not following gives true.
    /// </summary>
    public static bool IsSelected(
        AllySelectionMode mode,
        bool isFollowingPlayer,
        bool hasCustomName)
    {
        return mode switch
        {
            AllySelectionMode.AllTamed => true,
            AllySelectionMode.OnlyFollow => isFollowingPlayer,
            AllySelectionMode.OnlyNamed => hasCustomName,
            AllySelectionMode.AllTamedExceptNamed => !hasCustomName,
            AllySelectionMode.None => false,
            _ => false
        };
    }
}

public sealed class AllyTeleportConfig
{
    public PortalTransportConfig Portals { get; set; } =
        new PortalTransportConfig();
    public TransitionToggleConfig Dungeons { get; set; } =
        new TransitionToggleConfig();
    public TransitionToggleConfig Basements { get; set; } =
        new TransitionToggleConfig();
}

public sealed class PortalTransportConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Empty by default; validation needs each rule to have a unique trimmed Id, a Priority from 1
    /// to 100 when set, and at least one source tag or prefab.
    /// </summary>
    public List<PortalRuleConfig> Rules { get; set; } = new List<PortalRuleConfig>();
}

public sealed class PortalRuleConfig
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Null means no priority was given; a set value outside 1 to 100 fails validation.
    /// </summary>
    public int? Priority { get; set; }
    public PortalRuleSourceConfig Source { get; set; } = new PortalRuleSourceConfig();
    /// <summary>
    /// Nullable, unlike Deny: validation checks Allow only when it is present, while Deny is always
    /// checked.
    /// </summary>
    public List<string>? Allow { get; set; }
    public List<string> Deny { get; set; } = new List<string>();
}

public sealed class PortalRuleSourceConfig
{
    /// <summary>
    /// Either list may be null or empty, but validation needs at least one of them to be non-empty.
    /// </summary>
    public List<string>? Tags { get; set; }
    public List<string>? Prefabs { get; set; }
}

public sealed class DungeonPlacementConfig
{
    public float Radius { get; set; } = 12f;
    public bool RequireNaturalGroundOnExit { get; set; } = true;
}

public sealed class BasementPlacementConfig
{
    public float Radius { get; set; } = 8f;
    public bool RequireClearance { get; set; } = true;
}

public sealed class CreaturePlacementConfig
{
    public float Radius { get; set; } = 10f;
    public float MaximumHeightDifference { get; set; } = 3f;
    public float DistanceFromPlayer { get; set; } = 3f;
    public float Spacing { get; set; } = 2.5f;
    public WaterPolicy Water { get; set; } = WaterPolicy.Allow;
    public DungeonPlacementConfig Dungeons { get; set; } =
        new DungeonPlacementConfig();
    public BasementPlacementConfig Basements { get; set; } =
        new BasementPlacementConfig();
}

/// <summary>
/// The v1 placement shape stored one shared animal placement section. It is
/// deserialized only by the explicit v1 -> v2 migration.
/// </summary>
internal sealed class LegacyPlacementConfigV1
{
    public float Radius { get; set; } = 10f;
    public float MaximumHeightDifference { get; set; } = 3f;
    public float DistanceFromPlayer { get; set; } = 3f;
    /// <summary>
    /// Named AnimalSpacing in version 1; migration copies it into CreaturePlacementConfig.Spacing.
    /// </summary>
    public float AnimalSpacing { get; set; } = 2.5f;
    public WaterPolicy Water { get; set; } = WaterPolicy.Allow;
    public DungeonPlacementConfig Dungeons { get; set; } =
        new DungeonPlacementConfig();
    public BasementPlacementConfig Basements { get; set; } =
        new BasementPlacementConfig();
}

/// <summary>
/// Version 1 enemy placement shape, read from the legacy EnemyPlacement key; migration maps
/// MaximumRadius to Radius and takes dungeon and basement settings from the legacy shared placement
/// section.
/// </summary>
public sealed class EnemyPlacementConfig
{
    public float MaximumRadius { get; set; } = 12f;
    public float DistanceFromPlayer { get; set; } = 6f;
    public float MaximumHeightDifference { get; set; } = 3f;
    public float Spacing { get; set; } = 2.5f;
    public WaterPolicy Water { get; set; } = WaterPolicy.Allow;
}
