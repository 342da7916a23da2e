/*
 * Decides whether a creature may travel as an ally: it must be tamed, have a non-blank prefab
 * name, match no Allies.Deny pattern and match at least one Allies.Allow pattern.
 */
using System.Linq;

namespace TeleportCreatures;

public static class CreatureEligibility
{
    public static bool IsAllowed(
        CreatureConfig config,
        string prefabName,
        bool isTamed)
    {
        if (!isTamed || string.IsNullOrWhiteSpace(prefabName))
            return false;

        if (config.Allies.Deny.Any(pattern =>
            CreatureMatcher.IsMatch(pattern, prefabName)))
        {
            return false;
        }

        return config.Allies.Allow.Any(pattern =>
            CreatureMatcher.IsMatch(pattern, prefabName));
    }
}
