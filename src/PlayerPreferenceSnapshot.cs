/*
 * Parses player preferences YAML and validates the result, keeping the last valid preferences when
 * anything fails.
 */
using System;
using YamlDotNet.Serialization;

namespace TeleportCreatures
{
    public static class PlayerPreferenceSnapshot
    {
        public static bool TryReplace(PlayerCreaturePreferences lastValid, string yaml,
            out PlayerCreaturePreferences retained, out string error)
        {
            try
            {
                IDeserializer deserializer = new DeserializerBuilder().Build();
                var parsed = deserializer.Deserialize<PlayerCreaturePreferences>(yaml);
                PlayerCreaturePreferencesValidator.Validate(parsed);
                retained = parsed;
                error = string.Empty;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from parsing or validation lands here. The caller keeps lastValid
                // and gets the exception message, and both out values are set on either path.
                retained = lastValid;
                error = exception.Message;
                return false;
            }
        }
    }
}
