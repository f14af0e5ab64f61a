/*
 * Parses a resource file once into a case-insensitive map keyed section.key. Typed lookups then
 * read that map and fall back to the caller's default for a missing or unparsable value.
 */
namespace Config.Reader
{
    using System;
    using System.Collections.Generic;
    using static CitizenFX.Core.Native.API;

    // settings read once from an ini file of the resource: [section] lines, key=value lines, ; and # comments
    public class iniconfig
    {
        /// <summary>
        /// Lines that come before any [section] are stored under ".key", because the section starts
        /// out empty.
        /// </summary>
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public iniconfig(string resource, string file)
        {
            string section = "";
            // A missing file gives no settings. Trim also strips the \r of \r\n line ends.
            foreach (string raw in (LoadResourceFile(resource, file) ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains("=") && !line.StartsWith(";") && !line.StartsWith("#"))
                    values[$"{section}.{line.Substring(0, line.IndexOf('=')).Trim()}"] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string GetStringValue(string section, string key, string defaultValue)
        {
            return values.TryGetValue($"{section}.{key}", out string value) ? value : defaultValue;
        }

        public bool GetBoolValue(string section, string key, bool defaultValue)
        {
            // bool.TryParse takes true or false in any case; "yes" or "1" gives the default.
            return bool.TryParse(GetStringValue(section, key, ""), out bool value) ? value : defaultValue;
        }

        public int GetIntValue(string section, string key, int defaultValue)
        {
            return int.TryParse(GetStringValue(section, key, ""), out int value) ? value : defaultValue;
        }
    }
}
