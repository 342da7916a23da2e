/*
 * Rewrites the Mode value in player preferences YAML as plain text, leaving the rest of the
 * document unchanged.
 */
using System.Text.RegularExpressions;

namespace TeleportCreatures
{
    internal static class PlayerYamlModeWriter
    {
        private static readonly Regex ModeLine = new Regex(
            @"^([ \t]*)Mode\s*:.*$",
            RegexOptions.Multiline | RegexOptions.Compiled);

        public static bool TryReplaceModeLine(string yaml, string modeName, out string updated)
        {
            updated = yaml;
            if (string.IsNullOrEmpty(yaml) || string.IsNullOrWhiteSpace(modeName))
                return false;
            Match match = ModeLine.Match(yaml);
            if (!match.Success)
                return false;
            // Only the first line that starts with Mode and a colon, at any indentation, is
            // rewritten. Its indent is kept, so "  Mode: A" with modeName B becomes "  Mode: B".
            updated = yaml.Substring(0, match.Index) + match.Groups[1].Value + "Mode: " +
                modeName + yaml.Substring(match.Index + match.Length);
            return true;
        }
    }
}
