/*
 * Holds a player's remembered ally settings, starting at schema version 1 with default ally
 * preferences from CreateDefault.
 */
namespace TeleportCreatures;

/// <summary>
/// Remembered ally-portability state.
/// </summary>
public sealed class PlayerCreaturePreferences
{
    public static PlayerCreaturePreferences CreateDefault()
    {
        return new PlayerCreaturePreferences();
    }

    public int SchemaVersion { get; set; } = 1;
    public PlayerAllyPreferences Allies { get; set; } =
        new PlayerAllyPreferences();
}
