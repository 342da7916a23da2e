/*
 * Decides whether a prefab name satisfies a filter pattern, and rejects malformed patterns. Every
 * IsMatch call first validates its pattern, so a bad entry throws InvalidDataException instead of
 * simply failing to match. The keywords all, * and none short-circuit. Any other pattern becomes
 * an anchored, case-insensitive regex built from the glob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace TeleportCreatures
{
    public static class CreatureMatcher
    {
        /// <summary>
        /// These characters mark old regex-style filters. '.', '{' and '}' are not in the list
        /// because GlobToRegex escapes them, so they match literally.
        /// </summary>
        private static readonly char[] LegacyRegexCharacters =
        {
            '^', '$', '[', ']', '(', ')', '|', '+', '\\'
        };

        public static bool IsMatch(string pattern, string prefabName)
        {
            ValidatePattern(pattern, "filter");
            string normalizedPattern = pattern.Trim();
            if (normalizedPattern.Equals("all", StringComparison.OrdinalIgnoreCase) ||
                normalizedPattern == "*")
                return true;
            if (normalizedPattern.Equals("none", StringComparison.OrdinalIgnoreCase))
                return false;

            // Anchoring forces a whole-name match: Wolf* becomes ^Wolf.*$, which matches Wolf and
            // WolfCub but not GreyWolf.
            string regex = "^" + GlobToRegex(normalizedPattern) + "$";
            // A null prefab name is matched as empty text. Apart from all, only patterns made
            // entirely of * can match it.
            return Regex.IsMatch(prefabName ?? string.Empty, regex,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public static void ValidateList(IEnumerable<string> patterns, string section)
        {
            if (patterns == null)
                throw new InvalidDataException(section + " cannot be null.");
            foreach (string pattern in patterns)
                ValidatePattern(pattern, section);
        }

        private static void ValidatePattern(string pattern, string section)
        {
            if (string.IsNullOrWhiteSpace(pattern))
                throw new InvalidDataException(section + " cannot contain an empty filter.");

            string normalizedPattern = pattern.Trim();
            // The regex: prefix is refused even when the rest of the pattern is plain text.
            if (normalizedPattern.StartsWith("regex:", StringComparison.OrdinalIgnoreCase) ||
                normalizedPattern.IndexOfAny(LegacyRegexCharacters) >= 0)
                throw new InvalidDataException(
                    section + " uses legacy regular-expression syntax. Use an exact prefab name " +
                    "or * / ? glob instead.");
        }

        private static string GlobToRegex(string pattern)
        {
            var result = new System.Text.StringBuilder();
            foreach (char character in pattern)
            {
                switch (character)
                {
                    case '*':
                        result.Append(".*");
                        break;
                    case '?':
                        result.Append('.');
                        break;
                    default:
                        result.Append(Regex.Escape(character.ToString()));
                        break;
                }
            }
            return result.ToString();
        }
    }
}
