/*
 * Checks a deserialized player preferences object and stops at the first problem by throwing an
 * InvalidDataException whose message names the offending section. PlayerPreferenceSnapshot and
 * EffectiveCreaturePolicy.Create both run it before using preferences.
 */
using System;
using System.IO;

namespace TeleportCreatures
{
    public static class PlayerCreaturePreferencesValidator
    {
        public static void Validate(PlayerCreaturePreferences preferences)
        {
            if (preferences == null)
                throw new InvalidDataException("Player creature preferences cannot be null.");
            if (preferences.SchemaVersion != 1)
                throw new InvalidDataException("Only SchemaVersion 1 is supported.");
            // Every nested section is checked for null before later steps dereference it.
            if (preferences.Allies == null || preferences.Allies.Teleport == null ||
                preferences.Allies.Teleport.Portals == null ||
                preferences.Allies.Teleport.Dungeons == null ||
                preferences.Allies.Teleport.Basements == null)
                throw new InvalidDataException("Allies and Allies.Teleport sections are required.");
            // Enum.IsDefined rejects numbers cast to the enum that have no named value.
            if (!Enum.IsDefined(typeof(AllySelectionMode), preferences.Allies.Mode))
                throw new InvalidDataException("Allies.Mode must be valid.");
            if (preferences.Allies.SearchRadius <= 0.0f ||
                preferences.Allies.SearchHeightRadius <= 0.0f)
                throw new InvalidDataException(
                    "Allies.SearchRadius and Allies.SearchHeightRadius must be positive.");

            // Patterns are checked here, so bad filters fail at load time rather than at match
            // time.
            CreatureMatcher.ValidateList(preferences.Allies.Allow, "Allies.Allow");
            CreatureMatcher.ValidateList(preferences.Allies.Deny, "Allies.Deny");
            CreatureConfigValidator.ValidatePortalRules(
                preferences.Allies.Teleport.Portals.Rules,
                "Allies.Teleport.Portals.Rules");
        }
    }
}
