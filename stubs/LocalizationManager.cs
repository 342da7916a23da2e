// Replaces LocalizationManager (the community library that loads a mod's translation files into the
// game's Localization). Only English is read: the calling assembly's embedded translations/English.yml,
// a YAML map of key (without '$') to text.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        /// <summary>Adds every word of the calling assembly's English translations to Localization.instance.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            var assembly = Assembly.GetCallingAssembly();
            var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("translations.English.yml"))
                ?? throw new FileNotFoundException("No embedded translations/English.yml in " + assembly.GetName().Name + ".");
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader) ?? new Dictionary<string, string>();
            foreach (var (key, value) in words) Localization.instance.AddWord(key, value);
        }
    }
}
