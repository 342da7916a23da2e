/*
 * Steps an ally selection mode forward or backward through a fixed five-entry ring and maps each
 * mode to a localization key. Next and Previous both go through Cycle, which wraps at either end;
 * a mode not in Order is treated as its first entry.
 */
using System;

namespace TeleportCreatures;

internal static class AllyModeCycle
{
    internal static readonly AllySelectionMode[] Order =
    {
        AllySelectionMode.None,
        AllySelectionMode.AllTamed,
        AllySelectionMode.OnlyFollow,
        AllySelectionMode.OnlyNamed,
        AllySelectionMode.AllTamedExceptNamed
    };

    public static AllySelectionMode Next(AllySelectionMode mode) => Cycle(mode, 1);

    public static AllySelectionMode Previous(AllySelectionMode mode) => Cycle(mode, -1);

    public static string LocalizationKey(AllySelectionMode mode) => mode switch
    {
        AllySelectionMode.None => "$tc_ally_mode_none",
        AllySelectionMode.AllTamed => "$tc_ally_mode_all_tamed",
        AllySelectionMode.OnlyFollow => "$tc_ally_mode_only_follow",
        AllySelectionMode.OnlyNamed => "$tc_ally_mode_only_named",
        AllySelectionMode.AllTamedExceptNamed => "$tc_ally_mode_all_tamed_except_named",
        _ => "$tc_ally_mode_none"
    };

    private static AllySelectionMode Cycle(AllySelectionMode mode, int direction)
    {
        int currentIndex = Array.IndexOf(Order, mode);
        if (currentIndex < 0)
            currentIndex = 0;

        // Adding Order.Length before the modulo keeps the index non-negative when stepping back:
        // from index 0 with direction -1, (0 - 1 + 5) % 5 = 4, the last entry.
        int nextIndex = (currentIndex + direction + Order.Length) % Order.Length;
        return Order[nextIndex];
    }
}
