using System;
using System.IO;

namespace Seldelio.ZENDAVIK.Support.Ini
{
    /// <summary>
    /// Reads values from an INI-style file (such as a driver INF): [section] headers, then
    /// key = value lines; text after ';' is a comment.
    /// </summary>
    public class IniFile
    {
        private readonly string path;
        private readonly StringComparison comparison;

        /// <summary>
        /// An INI file at path; with ignoreCase, section and key names match in any case, as INF
        /// files need.
        /// </summary>
        public IniFile(string path, bool ignoreCase)
        {
            this.path = path;
            this.comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }

        /// <summary>
        /// True when the file exists.
        /// </summary>
        public bool FileExists()
        {
            return File.Exists(this.path);
        }

        /// <summary>
        /// The value of key in section, trimmed, or an empty string when either is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(this.path))
            {
                int comment = raw.IndexOf(';');
                string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, this.comparison);
                }
                else if (inSection)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, this.comparison))
                    {
                        return line.Substring(eq + 1).Trim();
                    }
                }
            }
            return string.Empty;
        }
    }
}
