using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace privono
{
    /// <summary>
    /// Reads and writes an ini file in managed code, in place of the Win32 profile functions.
    /// Sections and keys are matched without regard to case.
    /// </summary>
    class IniFileHandler
    {
        /// <summary>
        /// The value of the key as a number; def when the file, section or key is missing or the
        /// value is no number.
        /// </summary>
        internal static int GetPrivateProfileInt(string section, string key, int def, string path)
        {
            List<string> lines = readLines(path);
            int index = findKey(lines, section, key);
            int value;
            if (index >= 0
                && int.TryParse(lines[index].Substring(lines[index].IndexOf('=') + 1).Trim(), out value))
            {
                return value;
            }
            return def;
        }

        /// <summary>
        /// Makes the file and the section header when they are missing; values already there stay.
        /// </summary>
        internal static void CreateIniHeader(string path, string section)
        {
            List<string> lines = readLines(path);
            if (findSection(lines, section) < 0)
            {
                lines.Add("[" + section + "]");
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
        }

        internal static void appendIni(string path, string section, string key, int value)
        {
            appendIni(path, section, key, value, null);
        }

        /// <summary>
        /// Sets key=value in the section, in place when the key is there, else at the section's
        /// end. The comment lines follow the key and replace the comment lines that stood there.
        /// </summary>
        internal static void appendIni(string path, string section, string key, int value, string comment)
        {
            List<string> lines = readLines(path);
            int index = findKey(lines, section, key);
            if (index < 0)
            {
                int sectionIndex = findSection(lines, section);
                if (sectionIndex < 0)
                {
                    lines.Add("[" + section + "]");
                    sectionIndex = lines.Count - 1;
                }
                // after the last line of the section that is not empty
                index = sectionIndex + 1;
                for (int i = sectionIndex + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
                {
                    if (lines[i].Trim().Length > 0) index = i + 1;
                }
                lines.Insert(index, "");
            }
            lines[index] = key + "=" + value;
            if (comment != null)
            {
                while (index + 1 < lines.Count && lines[index + 1].TrimStart().StartsWith(";"))
                {
                    lines.RemoveAt(index + 1);
                }
                lines.InsertRange(index + 1, comment.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        private static List<string> readLines(string path)
        {
            if (!File.Exists(path)) return new List<string>();
            return new List<string>(File.ReadAllLines(path, Encoding.UTF8));
        }

        private static int findSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.Equals(lines[i].Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static int findKey(List<string> lines, string section, string key)
        {
            int sectionIndex = findSection(lines, section);
            if (sectionIndex < 0) return -1;
            for (int i = sectionIndex + 1; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
            {
                int equal = lines[i].IndexOf('=');
                if (equal > 0 && !lines[i].TrimStart().StartsWith(";")
                    && string.Equals(lines[i].Substring(0, equal).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
