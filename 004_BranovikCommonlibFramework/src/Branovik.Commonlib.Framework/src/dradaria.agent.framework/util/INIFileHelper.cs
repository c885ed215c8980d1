using System.Collections.Generic;
using System.IO;
using System.Text;

namespace dradaria.agent.framework.util
{
    /// <summary>Writes and reads values of an INI file ([section] then key=value lines), keeping the rest of the file.</summary>
    public class INIFileHelper
    {
        private readonly string path;

        public INIFileHelper(string path)
        {
            this.path = path;
        }

        public string ReadValue(string section, string key)
        {
            string current = null;
            if (!File.Exists(path)) return null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { current = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, section, System.StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, System.StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }

        public void WriteValue(string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path) : new string[0]);
            int sectionLine = -1, end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (sectionLine >= 0) { end = i; break; }
                    if (string.Equals(line.Substring(1, line.Length - 2), section, System.StringComparison.OrdinalIgnoreCase)) sectionLine = i;
                }
            }
            string entry = key + "=" + value;
            if (sectionLine < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            else
            {
                int found = -1;
                for (int i = sectionLine + 1; i < end; i++)
                {
                    int eq = lines[i].IndexOf('=');
                    if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, System.StringComparison.OrdinalIgnoreCase)) { found = i; break; }
                }
                if (found >= 0) lines[found] = entry; else lines.Insert(end, entry);
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.Default);
        }
    }
}
