/*
 * Picks the portal rule that applies to a given portal. PortalContext turns null names into empty
 * text and counts as usable only with a non-blank prefab name. Select keeps the rules that Matches
 * accepts and returns the one with the lowest effective priority, or null if none match.
 */
using System.Collections.Generic;
using System.Linq;

namespace TeleportCreatures
{
    public sealed class PortalContext
    {
        public PortalContext(string prefabName, string tag)
        {
            PrefabName = prefabName ?? string.Empty;
            Tag = tag ?? string.Empty;
        }

        public string PrefabName { get; }
        public string Tag { get; }
        public bool IsUsable => !string.IsNullOrWhiteSpace(PrefabName);
    }

    public static class PortalRuleResolver
    {
        public static PortalRuleConfig Select(PortalTransportConfig portals,
            PortalContext context)
        {
            if (portals == null || context == null || !context.IsUsable)
                return null;

            PortalRuleConfig selected = null;
            foreach (PortalRuleConfig rule in portals.Rules)
            {
                if (!Matches(rule, context))
                    continue;
                // The strict less-than keeps the earlier rule on ties. For example, priorities
                // unset, 50 and 50 read as 100, 50 and 50, and the first 50 is picked.
                if (selected == null || GetEffectivePriority(rule) < GetEffectivePriority(selected))
                    selected = rule;
            }
            return selected;
        }

        public static int GetEffectivePriority(PortalRuleConfig rule)
        {
            return (rule.Priority ?? 100);
        }

        public static bool Matches(PortalRuleConfig rule, PortalContext context)
        {
            if (rule?.Source == null || context == null || !context.IsUsable)
                return false;

            bool hasTags = rule.Source.Tags != null && rule.Source.Tags.Count > 0;
            bool hasPrefabs = rule.Source.Prefabs != null && rule.Source.Prefabs.Count > 0;
            // A rule that names neither tags nor prefabs matches nothing rather than everything.
            if (!hasTags && !hasPrefabs)
                return false;

            // Each list that is present must match, so a rule with both lists needs both its tag
            // and its prefab to match.
            return (!hasTags || MatchesAny(rule.Source.Tags, context.Tag)) &&
                (!hasPrefabs || MatchesAny(rule.Source.Prefabs, context.PrefabName));
        }

        private static bool MatchesAny(IEnumerable<string> patterns, string value)
        {
            return patterns.Any(pattern => CreatureMatcher.IsMatch(pattern, value));
        }
    }
}
