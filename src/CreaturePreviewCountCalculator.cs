/*
 * Tallies how many candidates would count as allies and how many as enemies for a transport
 * preview, using eligibility tests supplied by the caller.
 */
using System;
using System.Collections.Generic;

namespace TeleportCreatures
{
    internal static class CreaturePreviewCountCalculator
    {
        public static CreaturePreviewCounts Count<T>(IReadOnlyList<T> candidates,
            bool includeAllies, bool includeEnemies,
            Func<T, bool> isEligibleAlly, Func<T, bool> isEligibleEnemy)
        {
            int allies = 0;
            int enemies = 0;
            for (int index = 0; index < candidates.Count; index++)
            {
                T candidate = candidates[index];
                // Each predicate runs only when its side is included. One candidate can raise both
                // counts if both tests accept it.
                if (includeAllies && isEligibleAlly(candidate))
                    allies++;
                if (includeEnemies && isEligibleEnemy(candidate))
                    enemies++;
            }
            return new CreaturePreviewCounts(allies, enemies);
        }
    }
}
