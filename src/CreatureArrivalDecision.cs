/*
 * Chooses how an arriving creature is handled: a present instance is always moved, otherwise its
 * record is moved only when owned locally, otherwise it is skipped. Either move also persists the
 * network record.
 */
namespace TeleportCreatures;

/// <summary>
/// Selects arrival behaviour.
/// </summary>
internal static class CreatureArrivalDecision
{
    public static CreatureArrivalAction Select(
        bool instanceAvailable,
        bool recordAvailable,
        bool recordIsOwnedLocally)
    {
        if (instanceAvailable)
            return CreatureArrivalAction.MoveInstance;
        if (recordAvailable && recordIsOwnedLocally)
            return CreatureArrivalAction.MoveOwnedRecord;

        return CreatureArrivalAction.Skip;
    }

    public static bool ShouldPersistNetworkRecord(
        CreatureArrivalAction action)
    {
        return action is
            CreatureArrivalAction.MoveInstance or
            CreatureArrivalAction.MoveOwnedRecord;
    }
}
