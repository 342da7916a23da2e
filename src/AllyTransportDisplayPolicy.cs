/*
 * Decides whether ally transport messages and the enemy preview appear, and parses configured
 * message-mode text without regard to case or surrounding spaces; null or unrecognised text falls
 * back to Center.
 */
namespace TeleportCreatures;

internal static class AllyTransportDisplayPolicy
{
    public static bool ShouldShowMessage(AllyTransportMessageMode mode, int allyCount) =>
        mode != AllyTransportMessageMode.NoMessages && allyCount > 0;

    public static bool ShouldShowEnemyPreview(bool portalReady, int enemyCount) =>
        portalReady && enemyCount > 0;

    public static AllyTransportMessageMode ParseMessageMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "no messages" => AllyTransportMessageMode.NoMessages,
        "top left" => AllyTransportMessageMode.TopLeft,
        "top center" => AllyTransportMessageMode.TopCenter,
        _ => AllyTransportMessageMode.Center
    };
}
