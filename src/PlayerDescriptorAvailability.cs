/*
 * Greys out configuration rows that the server's settings make pointless, and marks each one with
 * a reason prefixed by Disabled by server. The method only ever sets rows to disabled and never
 * turns one back on.
 */
using System;
using Branomex.Shared.ConfigurationUi;

namespace TeleportCreatures
{
    internal static class PlayerDescriptorAvailability
    {
        internal static void Apply(ModuleConfigurationView view, bool moduleEnabled,
            CreatureConfig server)
        {
            if (!moduleEnabled)
            {
                // When the module is off, every row is disabled and the method returns, so the
                // narrower checks never overwrite this reason.
                Disable(view, _ => true, "The creature module is off. Saved preferences are retained.");
                return;
            }

            if (!server.Allies.Enabled)
            {
                // Turning allies off covers the whole Allies tree plus the ally display rows and
                // the mode hotkeys. This makes the checks for each transition in the else branch
                // unnecessary.
                Disable(view, row => Under(row, "Allies") ||
                        row.StableId.StartsWith("cfg:Allies Display/", StringComparison.Ordinal) ||
                        row.StableId == "cfg:Controls/Previous Allies Mode Hotkey" ||
                        row.StableId == "cfg:Controls/Next Allies Mode Hotkey",
                    "Ally transport is off. Saved preferences are retained.");
            }
            else
            {
                if (!server.Allies.Teleport.Portals.Enabled)
                    Disable(view, row => Under(row, "Allies.Teleport.Portals"),
                        "Portal ally transport is off. Saved preferences are retained.");
                if (!server.Allies.Teleport.Dungeons.Enabled)
                    Disable(view, row => Under(row, "Allies.Teleport.Dungeons"),
                        "Dungeon ally transport is off. Saved preferences are retained.");
                if (!server.Allies.Teleport.Basements.Enabled)
                    Disable(view, row => Under(row, "Allies.Teleport.Basements"),
                        "Basement ally transport is off. Saved preferences are retained.");
            }

            // Once the module is on, the enemy check runs in either branch, independent of the
            // ally settings.
            if (!server.Enemies.Enabled)
                Disable(view, row => row.StableId.StartsWith("cfg:Enemies Display/", StringComparison.Ordinal),
                    "Enemy transport is off. Saved preferences are retained.");
        }

        private static bool Under(ConfigurationDescriptor row, string path)
        {
            // Requiring the dot means Allies.Teleport.Portals matches itself and
            // Allies.Teleport.Portals.Rules, but not a sibling such as
            // Allies.Teleport.PortalsExtra.
            return row.StableId.Equals(path, StringComparison.Ordinal) ||
                row.StableId.StartsWith(path + ".", StringComparison.Ordinal);
        }

        private static void Disable(ModuleConfigurationView view,
            Func<ConfigurationDescriptor, bool> matches, string reason)
        {
            foreach (ConfigurationDescriptor row in view.Descriptors)
            {
                if (!matches(row))
                    continue;
                row.Enabled = false;
                row.DisabledReason = "Disabled by server: " + reason;
            }
        }
    }
}
