/*
 * Describes one configuration file: its path, template, line formats with matching regexes, text
 * encoding and optional per-heading subsections. GetEncoding turns the encoding name into an
 * Encoding, and GetConfigType resolves the "auto" type from the file extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using ModuleShared;
using Newtonsoft.Json;
using Version = System.Version;

namespace GenericModule
{
    public class MetaConfigFile
    {
        public string ConfigFile { get; set; }
        public string ConfigFileTemplate { get; set; }
        public string ConfigType { get; set; } = "auto";
        public string ConfigFormat { get; set; } = "{0}={1}";
        /// <summary>
        /// Named groups key and value; the lazy key stops at the first '=', so "a=b=c" yields key
        /// "a" and value "b=c".
        /// </summary>
        public string ConfigFormatRegex { get; set; } = @"^(?<key>.+?)=(?<value>.*?)$";
        public string ConfigHeaderFormat { get; set; } = "[{0}]";
        public string ConfigHeaderRegex { get; set; } = @"^\[(?<header>.+?)\]$";
        public string ConfigEncoding { get; set; } = "utf8-nobom";
        public bool Importable { get; set; }
        public bool AutoMap { get; set; }
        public List<MetaConfigSubsection> Subsections { get; set; }

        internal Encoding GetEncoding()
        {
            try
            {
                switch (ConfigEncoding)
                {
                    case "utf16-le-nobom":
                        // UTF-16 little-endian with no byte order mark; the second false makes
                        // invalid bytes decode without throwing.
                        return new UnicodeEncoding(false, false);
                    case "":
                    case "utf8":
                    case "utf8-nobom":
                        return new UTF8Encoding(false, false);
                    default:
                        // Any other name goes to the framework lookup, which throws for unknown
                        // names; the catch below logs that and returns the default encoding.
                        return Encoding.GetEncoding(ConfigEncoding);
                }
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger.Warning($"Could not get encoding {ConfigEncoding} - falling back to default.");
                Utilities.DefaultLogger.WriteException(e);
                return Encoding.Default;
            }
        }
        
        internal string GetConfigType()
        {
            // Lowercased so ".JSON" and ".json" resolve alike.
            var fext = Path.GetExtension(ConfigFile).ToLower();
            if (ConfigType == "auto")
            {
                return fext switch
                {
                    ".json" => "jsonkvp",
                    ".properties" => "kvp",
                    ".ini" => "ini",
                    _ => fext.TrimStart('.')
                };
            }

            return ConfigType;
        }

        public override string ToString()
        {
            // Shows the raw ConfigType, so "auto" appears rather than the resolved type.
            return $"{ConfigFile} ({ConfigType})";
        }
    }

    public class MetaConfigSubsection
    {
        public string Heading { get; set; }
        public Dictionary<string, string> SettingMappings { get; set; }
        public bool AutoMap { get; set; }
    }
}
