// Stand-in for PowerCommon.IniFile (another product's library, not served): an ini text of
// sections and keys, loaded from text, saved to a file (windows-1251, as Power.ini is read) and
// given back as text. Comment and blank lines are kept where they stand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PowerCommon
{
    public class IniFile
    {
        private readonly List<IniSection> sections = new List<IniSection>();
        // Lines before the first section header.
        private readonly List<string> head = new List<string>();

        /// <summary>Replaces the content with the given ini text.</summary>
        public void Load(string text)
        {
            sections.Clear();
            head.Clear();
            IniSection section = null;
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            // A closing line break ends the last line; it does not start an empty one.
            int count = lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            for (int i = 0; i < count; i++)
            {
                string raw = lines[i];
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = AddSection(line.Substring(1, line.Length - 2).Trim());
                else if (section == null)
                    head.Add(raw);
                else
                {
                    int eq = line.IndexOf('=');
                    if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || eq <= 0)
                        section.entries.Add(new IniSection.IniKey(null) { Value = raw });
                    else
                        (section.GetKey(line.Substring(0, eq).Trim()) ?? section.AddKey(line.Substring(0, eq).Trim())).Value = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save(string path)
        {
            File.WriteAllText(path, ToString(), Encoding.GetEncoding("windows-1251"));
        }

        public IniSection GetSection(string name)
        {
            return sections.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Gives the section of that name, created at the end when there is none.</summary>
        public IniSection AddSection(string name)
        {
            IniSection section = GetSection(name);
            if (section == null)
                sections.Add(section = new IniSection(name));
            return section;
        }

        public bool RemoveSection(IniSection section)
        {
            return sections.Remove(section);
        }

        public bool SetKeyValue(string section, string key, string value)
        {
            IniSection s = AddSection(section);
            (s.GetKey(key) ?? s.AddKey(key)).Value = value;
            return true;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (string line in head) sb.Append(line).Append("\r\n");
            foreach (IniSection section in sections)
            {
                sb.Append('[').Append(section.Name).Append("]\r\n");
                foreach (IniSection.IniKey key in section.entries)
                    sb.Append(key.Name == null ? key.Value : key.Name + "=" + key.Value).Append("\r\n");
            }
            return sb.ToString();
        }

        public class IniSection
        {
            internal readonly List<IniKey> entries = new List<IniKey>();

            internal IniSection(string name) { Name = name; }

            internal string Name { get; private set; }

            public IniKey GetKey(string name)
            {
                return entries.Find(k => k.Name != null && string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>Gives the key of that name, created after the section's last key when there is none.</summary>
            public IniKey AddKey(string name)
            {
                IniKey key = GetKey(name);
                if (key != null) return key;
                key = new IniKey(name) { Value = "" };
                int last = entries.FindLastIndex(k => k.Name != null);
                entries.Insert(last + 1, key);
                return key;
            }

            public bool RemoveKey(IniKey key)
            {
                return key.Name != null && entries.Remove(key);
            }

            public class IniKey
            {
                internal IniKey(string name) { Name = name; }

                /// <summary>Key name; null for a kept comment or blank line.</summary>
                internal string Name { get; private set; }
                public string Value { get; set; }
            }
        }
    }
}
