/*
 * Keeps an SSH client configuration in memory as an ordered list of comments, top-level settings
 * and Host blocks, so Save writes them back in the order they were read or added. Load puts each
 * setting into the block opened by the latest Host line, or at top level if no Host line has
 * appeared yet. GetValue and SetValue look up a Host block and then a setting by name, both
 * ignoring case. Settings at top level are reachable only through Elements. Blank lines are not
 * kept, and Save writes one blank line after each Host block it outputs.
 */
namespace Landedex.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Represents an SSH configuration file.
    /// </summary>
    public class SshConfigFile
    {
        /// <summary>
        /// Exposes the live list, so any change made through it is what Save writes.
        /// </summary>
        public IList<Element> Elements { get { return elements; } }
        private IList<Element> elements = new List<Element> ();

        /// <summary>
        /// Gets the value of the host setting.
        /// </summary>
        /// <param name="hostName">Host name.</param>
        /// <param name="settingName">Setting name.</param>
        public string GetValue (string hostName, string settingName)
        {
            if (String.IsNullOrEmpty (hostName)) {
                throw new ArgumentNullException ("hostName");
            }
            if (String.IsNullOrEmpty (settingName)) {
                throw new ArgumentNullException ("settingName");
            }

            // Only Host blocks are searched; a setting stored at top level is never returned here.
            HostSection section = GetSection (hostName);
            if (section != null) {
                HostSetting hostSetting = section.GetHostSetting (settingName);
                if (hostSetting != null) {
                    return hostSetting.Value;
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// Sets the value of specified host setting.
        /// </summary>
        /// <param name="hostName">Host name.</param>
        /// <param name="settingName">Setting name.</param>
        /// <param name="value">The new value. If the value is null, the name will be removed.</param>
        public void SetValue (string hostName, string settingName, string value)
        {
            if (String.IsNullOrEmpty (hostName)) {
                throw new ArgumentNullException ("hostName");
            }
            if (String.IsNullOrEmpty (settingName)) {
                throw new ArgumentNullException ("settingName");
            }

            HostSection section = GetSection (hostName);
            // A new Host block is appended after all existing elements. It is created even when
            // value is null, and Save writes it only once it holds a setting.
            if (section == null) {
                section = new HostSection () { HostName = hostName, Elements = new List<Element> () };
                elements.Add (section);
            }

            HostSetting hostSetting = section.GetHostSetting (settingName);
            if (hostSetting == null) {
                // A new setting is added only when value is not null.
                if (value == null) {
                    return;
                }
                hostSetting = new HostSetting () { Name = settingName, Value = value };
                section.Elements.Add (hostSetting);
                return;
            }

            if (value != null) {
                hostSetting.Value = value;
                return;
            }

            // Removes only the first matching setting; if Load kept a second copy, that copy
            // becomes the one GetValue returns.
            section.Elements.Remove (hostSetting);
        }

        /// <summary>
        /// Loads a SSH configuration file (~/.ssh/config).
        /// </summary>
        /// <param name="iniFileName">SSH configuration file name.</param>
        public void Load (string iniFileName)
        {
            // A missing file is not an error and loads nothing. Existing elements are never
            // cleared, so a second Load appends to them.
            if (!File.Exists (iniFileName)) {
                return;
            }

            using (StreamReader reader = new StreamReader (iniFileName)) {
                HostSection section = null;
                string line;
                int lineNumber = 0;

                while ((line = reader.ReadLine ()) != null) {
                    lineNumber++;

                    // Only # in the first column marks a comment. Comment lines go to the top
                    // level even inside a Host block, so Save writes them after that block's
                    // settings.
                    if (line.StartsWith ("#")) {
                        elements.Add (new CommentLine { Comment = line });
                        continue;
                    }

                    // Blank lines are dropped; the only spacing in the saved file is the blank
                    // line after each Host block.
                    if (String.IsNullOrWhiteSpace(line)) {
                        continue;
                    }

                    line = line.Trim ();

                    // Section name
                    if (line.StartsWith ("Host ", StringComparison.OrdinalIgnoreCase)) {
                        // Only "Host" followed by a space, in any case, starts a block, so
                        // "Host=x" falls through and is stored as a setting. Everything after
                        // "Host " is one name, so "Host a b" makes a block named "a b".
                        string hostName = line.Substring (5).Trim ();
                        if (hostName == String.Empty) {
                            throw new ArgumentNullException (String.Format ("Empty section name. Line {0}.", lineNumber));
                        }

                        section = new HostSection () { HostName = hostName, Elements = new List<Element> () };
                        // Host names are compared ignoring case, so "host A" after "Host a"
                        // throws.
                        if (GetSection (hostName) == null) {
                            elements.Add (section);
                        } else {
                            throw new Exception (String.Format ("Section \"{0}\" is defined several times. Line {1}.", hostName, lineNumber));
                        }
                        continue;
                    }

                    // Name/value
                    int valueIndex = line.IndexOfAny (new char[] { ' ', '\t', '=' });
                    // The first space, tab or '=' splits name from value. For "Port = 22" the
                    // split is at the space and value is "= 22", which the check below strips to
                    // "22"; for "Port=22" the split is at '=' and value is "22". A line with no
                    // separator is dropped.
                    if (valueIndex != -1) {
                        string name = line.Substring (0, valueIndex).Trim ();
                        string value = line.Substring (valueIndex + 1).Trim ();
                        if (line[valueIndex] != '=' && value.StartsWith ("=")) {
                            value = value.Substring (1).Trim ();
                        }

                        if (name == String.Empty) {
                            throw new Exception (String.Format ("Empty name. Line {0}.", lineNumber));
                        }
                        // Settings before the first Host line are global in SSH, and are kept
                        // at top level.
                        HostSetting nameValue = new HostSetting () { Name = name, Value = value };
                        if (section == null) {
                            elements.Add (nameValue);
                            continue;
                        }

                        section.Elements.Add (nameValue);
                    }
                }
            }
        }

        /// <summary>
        /// Saves a SSH configuration file (~/.ssh/config).
        /// </summary>
        /// <param name="iniFileName">SSH configuration file name.</param>
        public void Save (string iniFileName)
        {
            // Replaces any existing file. Top-level settings and comments are written where they
            // stand in the list, and each Host block writes its own settings.
            using (StreamWriter writer = new StreamWriter (iniFileName)) {
                foreach (Element elem in this.elements) {
                    elem.Serialize (writer);
                }
            }
        }

        public IEnumerable<HostSection> GetSections ()
        {
            // Comments and top-level settings map to null, which GetSection skips.
            return this.elements.Select (line => line as HostSection);
        }

        public HostSection GetSection (string sectionName)
        {
            // SingleOrDefault cannot meet two matches here, because Load throws on a repeated host
            // and SetValue adds a block only when none matches.
            return GetSections ().SingleOrDefault (s => s != null && s.HostName.Equals (sectionName, StringComparison.OrdinalIgnoreCase));
        }

        public abstract class Element
        {
            internal abstract void Serialize (TextWriter writer);
        }

        public class CommentLine : Element
        {
            public string Comment { get; set; }

            internal override void Serialize (TextWriter writer)
            {
                writer.WriteLine (Comment);
            }
        }

        public class HostSection : Element
        {
            public string HostName { get; set; }

            public IList<Element> Elements { get; set; }

            public HostSetting GetHostSetting (string name)
            {
                // If Load stored the same setting twice in one Host, the first one is returned,
                // as SSH uses the first value obtained.
                return GetNameValues ().FirstOrDefault (v => v != null && v.Name.Equals (name, StringComparison.OrdinalIgnoreCase));
            }

            public IEnumerable<HostSetting> GetNameValues ()
            {
                return Elements.Select (line => line as HostSetting);
            }

            internal override void Serialize (TextWriter writer)
            {
                // A block without settings writes nothing, so an empty block created by SetValue
                // does not appear in the file.
                if (this.Elements.Any (e => e is HostSetting)) {
                    writer.WriteLine ("Host " + this.HostName);

                    foreach (var setting in this.Elements) {
                        setting.Serialize (writer);
                    }

                    writer.WriteLine ();
                }
            }
        }

        public class HostSetting : Element
        {
            public string Name { get; set; }
            public string Value { get; set; }

            internal override void Serialize (TextWriter writer)
            {
                // Writes "Name Value" with a single space, which Load splits at the first space. A
                // value that starts with '=', such as "=x", comes back from the next Load as "x".
                writer.WriteLine (String.Format ("{0} {1}", this.Name, this.Value));
            }
        }
    }
}
