namespace TeleportCreatures;

internal static class AllyClaimPolicy
{
    /// <summary>
    /// A tamed creature that follows another player, or carries another player in its saddle,
    /// belongs to that player and is never taken along.
    /// </summary>
    public static bool IsClaimedByAnotherPlayer(
        bool followedByAnotherPlayer,
        bool mountedByAnotherPlayer)
    {
        return followedByAnotherPlayer || mountedByAnotherPlayer;
    }
}
