/*
 * Checks a loaded creature configuration and throws InvalidDataException naming the first problem
 * found, returning normally when everything passes. Validate first demands schema version 2 and a
 * non-null value for every nested section, so the later checks can read nested members without
 * null guards. It then checks radii and search limits, each placement section through
 * IsPlacementValid, each Allow, Deny and portal-rule list through CreatureMatcher.ValidateList and
 * ValidatePortalRules, the enemy mode, and the enemy distance limit. The checks run in a fixed
 * order, so a document with several errors reports only the earliest.
 */
using System;
using System.IO;

namespace TeleportCreatures;

public static class CreatureConfigValidator
{
    public static void Validate(CreatureConfig config)
    {
        if (config == null)
            throw new InvalidDataException("Creature configuration cannot be null.");
        if (config.SchemaVersion != 2)
            throw new InvalidDataException("Only SchemaVersion 2 is supported. SchemaVersion 1 is migrated when the server YAML is loaded.");
        // Every section read below is checked here in one condition; a null section would
        // otherwise make the later reads throw NullReferenceException instead of this descriptive
        // error.
        if (config.Allies == null || config.Enemies == null ||
            config.Enemies.Teleport == null ||
            config.Allies.Teleport == null || config.Allies.Placement == null ||
            config.Enemies.Placement == null ||
            config.Allies.Teleport.Portals == null ||
            config.Enemies.Teleport.Portals == null ||
            config.Enemies.Teleport.Dungeons == null ||
            config.Enemies.Teleport.Basements == null ||
            config.Allies.Placement.Dungeons == null ||
            config.Allies.Placement.Basements == null ||
            config.Enemies.Placement.Dungeons == null ||
            config.Enemies.Placement.Basements == null ||
            config.Allies.Teleport.Dungeons == null ||
            config.Allies.Teleport.Basements == null)
        {
            throw new InvalidDataException(
                "Allies, Enemies, their Placement sections, " +
                "and their required Teleport sections cannot be null.");
        }
        // Zero fails as well as negative values.
        if (config.Allies.Placement.Dungeons.Radius <= 0 ||
            config.Allies.Placement.Basements.Radius <= 0 ||
            config.Enemies.Placement.Dungeons.Radius <= 0 ||
            config.Enemies.Placement.Basements.Radius <= 0)
            throw new InvalidDataException("Allies.Placement and Enemies.Placement dungeon and basement radii must be positive.");
        if (config.Allies.MaximumSearchRadius <= 0 ||
            config.Allies.MaximumSearchHeightRadius <= 0)
            throw new InvalidDataException(
                "Allies.MaximumSearchRadius and " +
                "Allies.MaximumSearchHeightRadius must be positive.");
        if (!IsPlacementValid(config.Allies.Placement) ||
            !IsPlacementValid(config.Enemies.Placement))
        {
            throw new InvalidDataException(
                "Allies.Placement and Enemies.Placement require positive " +
                "radius, distance, and spacing, a non-negative height " +
                "difference, and Water set to Avoid, Allow, or Require.");
        }
        CreatureMatcher.ValidateList(
            config.Allies.Allow, "Allies.Allow");
        CreatureMatcher.ValidateList(
            config.Allies.Deny, "Allies.Deny");
        ValidatePortalRules(
            config.Allies.Teleport.Portals.Rules,
            "Allies.Teleport.Portals.Rules");
        ValidatePortalRules(
            config.Enemies.Teleport.Portals.Rules,
            "Enemies.Teleport.Portals.Rules");
        CreatureMatcher.ValidateList(
            config.Enemies.Allow, "Enemies.Allow");
        CreatureMatcher.ValidateList(
            config.Enemies.Deny, "Enemies.Deny");
        // Enum.IsDefined rejects a Mode value that names no EnemyPortalMode member, such as an
        // out-of-range number cast to the enum.
        if (!Enum.IsDefined(typeof(EnemyPortalMode), config.Enemies.Mode))
            throw new InvalidDataException(
                "Enemies.Mode must be VikingsDontRun or TakeThemWithYou.");
        // Equal values pass: the default DistanceFromPlayer 6 against Radius 12 passes, while 13
        // against 12 fails. Only enemy placement is held to this limit.
        if (config.Enemies.MaximumSearchRadius <= 0 ||
            config.Enemies.MaximumSearchHeightRadius <= 0 ||
            config.Enemies.Placement.DistanceFromPlayer >
            config.Enemies.Placement.Radius)
            throw new InvalidDataException(
                "Enemy search limits must be positive and " +
                "Enemies.Placement.DistanceFromPlayer " +
                "cannot exceed its Radius.");
    }

    /// <summary>
    /// Needs Radius, DistanceFromPlayer and Spacing above zero and MaximumHeightDifference at zero
    /// or above; NaN fails every comparison and is therefore rejected, and Enum.IsDefined rejects a
    /// Water value that names no WaterPolicy member.
    /// </summary>
    private static bool IsPlacementValid(CreaturePlacementConfig placement)
    {
        return placement.Radius > 0 &&
            placement.MaximumHeightDifference >= 0 &&
            placement.DistanceFromPlayer > 0 &&
            placement.Spacing > 0 &&
            Enum.IsDefined(typeof(WaterPolicy), placement.Water);
    }

    /// <summary>
    /// A null list fails and an empty list passes. Error paths carry the index, so a blank Id in
    /// the third rule reports Allies.Teleport.Portals.Rules[2].Id.
    /// </summary>
    internal static void ValidatePortalRules(
        System.Collections.Generic.IReadOnlyList<PortalRuleConfig>? rules,
        string path = "Allies.Teleport.Portals.Rules")
    {
        if (rules == null)
            throw new InvalidDataException(path + " cannot be null.");

        // Ids are compared trimmed and case-insensitively, so 'Forest' and ' forest ' in two rules
        // are duplicates; the message still shows the untrimmed Id.
        var seen = new System.Collections.Generic.HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < rules.Count; index++)
        {
            // A sequence item left blank in the server file deserializes as
            // null. Report that as a configuration error rather than letting a
            // later NullReferenceException fail configuration load.
            var entryPath = string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0}[{1}]", path, index);
            var rule = rules[index] ??
                throw new InvalidDataException(entryPath + " cannot be null.");

            if (string.IsNullOrWhiteSpace(rule.Id))
                throw new InvalidDataException(entryPath + ".Id is required.");
            if (!seen.Add(rule.Id.Trim()))
                throw new InvalidDataException(
                    entryPath + ".Id '" + rule.Id + "' duplicates " +
                    "another portal rule Id.");
            // Priority 0 or 101 fails; a missing Priority passes.
            if (rule.Priority.HasValue &&
                (rule.Priority.Value < 1 || rule.Priority.Value > 100))
                throw new InvalidDataException(
                    entryPath + ".Priority must be between 1 and 100 when specified.");
            if (rule.Source == null)
                throw new InvalidDataException(entryPath + ".Source is required.");

            // The null-conditional Count comparison is false for a null list, so a missing list
            // and an empty list both count as absent.
            var hasTags = rule.Source.Tags?.Count > 0;
            var hasPrefabs = rule.Source.Prefabs?.Count > 0;
            if (!hasTags && !hasPrefabs)
                throw new InvalidDataException(entryPath + ".Source requires Tags and/or Prefabs.");

            // A non-null but empty Tags list is still passed to ValidateList when Prefabs supplies
            // the source.
            if (rule.Source.Tags != null)
                CreatureMatcher.ValidateList(
                    rule.Source.Tags,
                    entryPath + ".Source.Tags");
            if (rule.Source.Prefabs != null)
                CreatureMatcher.ValidateList(
                    rule.Source.Prefabs,
                    entryPath + ".Source.Prefabs");
            if (rule.Allow != null)
                CreatureMatcher.ValidateList(rule.Allow, entryPath + ".Allow");
            CreatureMatcher.ValidateList(rule.Deny, entryPath + ".Deny");
        }
    }
}
