/*
 * Keeps an INI file in memory as an ordered list of elements, so Save writes comments, sections
 * and name/value lines back in the order Load read them or SetValue added them. Load fills the
 * top-level list with comment lines and sections, and puts each name/value line into the section
 * opened by the latest bracketed header. GetValue and SetValue first find a section and then a
 * name, both ignoring case. SetValue creates, updates or removes entries in place. Sections that
 * hold no name/value entries are left out when saving.
 */
namespace Landedex.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Represents an INI file.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Top-level entries in file order; only CommentLine and Section instances are added here,
        /// and each name/value lives inside its Section.
        /// </summary>
        private IList<Element> elements = new List<Element> ();

        /// <summary>
        /// Gets the value of the specified name by section.
        /// </summary>
        public string GetValue (string sectionName, string name)
        {
            // An empty string is rejected the same way as null.
            if (String.IsNullOrEmpty (sectionName))
                throw new ArgumentNullException ("sectionName");

            if (String.IsNullOrEmpty (name))
                throw new ArgumentNullException ("name");

            // A missing section and a missing name both give null, so callers cannot tell the two
            // apart.
            Section section = GetSection (sectionName);
            if (section != null) {
                // GetNameValue uses SingleOrDefault, so it throws InvalidOperationException if
                // Load stored the same name twice in this section.
                NameValue nameValue = section.GetNameValue (name);
                if (nameValue != null)
                    return nameValue.Value;
                else
                    return null;
            }

            return null;
        }

        /// <summary>
        /// Sets the value of the specified name by section.
        /// </summary>
        /// <param name="value">The new value. If the value is null, the name will be removed.</param>
        public void SetValue (string sectionName, string name, string value)
        {
            if (String.IsNullOrEmpty (sectionName))
                throw new ArgumentNullException ("sectionName");

            if (String.IsNullOrEmpty (name))
                throw new ArgumentNullException ("name");

            Section section = GetSection (sectionName);
            // The section is created even when value is null and the name is absent; Save skips
            // such an empty section.
            if (section == null) {
                section = new Section () { Name = sectionName, Elements = new List<Element> () };
                elements.Add (section);
            }

            NameValue nameValue = section.GetNameValue (name);
            if (nameValue == null) {
                // A new name is added here only when value is not null.
                if (value == null)
                    return;
                nameValue = new NameValue () { Name = name, Value = value };
                section.Elements.Add (nameValue);
                return;
            }

            if (value != null) {
                nameValue.Value = value;
                return;
            }

            // Reached only when the name exists and value is null, so the entry is deleted; the
            // section stays even if it is now empty.
            section.Elements.Remove (nameValue);
        }

        /// <summary>
        /// Loads a Windows INI file.
        /// </summary>
        public void Load (string iniFileName)
        {
            // A missing file leaves the current contents unchanged. Load never clears existing
            // elements, so a second call appends to them, and it throws if that file repeats a
            // section already loaded.
            if (!File.Exists (iniFileName)) {
                return;
            }

            using (StreamReader reader = new StreamReader (iniFileName)) {
                Section section = null;
                string line;
                int lineNumber = 0;

                while ((line = reader.ReadLine ()) != null) {
                    lineNumber++;

                    // The comment test runs before trimming, so only ; or # in the first column
                    // marks a comment; an indented one is trimmed and handled like any other line
                    // below. Comment and blank lines go to the top-level list, not into the
                    // current section.
                    if (line.StartsWith (";") || line.StartsWith ("#") || String.IsNullOrWhiteSpace (line)) {
                        elements.Add (new CommentLine () { Comment = line });
                        continue;
                    }

                    line = line.Trim ();

                    // Section name
                    if (line.StartsWith ("[") && line.EndsWith ("]")) {
                        // The brackets are removed first and the inner spaces after, so "[ Main ]"
                        // gives the name "Main".
                        string sectionName = line.Substring (1, line.Length - 2).Trim ();
                        if (sectionName == String.Empty)
                            throw new ArgumentNullException (String.Format ("Empty section name. Line {0}.", lineNumber));

                        section = new Section () { Name = sectionName, Elements = new List<Element> () };
                        // Duplicate detection ignores case, so [Main] after [main] throws.
                        if (GetSection (sectionName) == null)
                            elements.Add (section);
                        else
                            throw new Exception (String.Format ("Section \"{0}\" is defined several times. Line {1}.", sectionName, lineNumber));

                        continue;
                    }

                    // Name/value
                    int valueIndex = line.IndexOf ("=");
                    // The first '=' splits the line, so "a = b=c" gives name "a" and value "b=c".
                    // A line that is neither a header nor contains '=' is dropped and is not
                    // written by Save.
                    if (valueIndex != -1) {
                        string name = line.Substring (0, valueIndex).Trim ();
                        string value = line.Substring (valueIndex + 1).Trim ();

                        if (name == String.Empty)
                            throw new Exception (String.Format ("Empty name. Line {0}.", lineNumber));

                        // Name/value lines that come before the first header are rejected.
                        if (section == null)
                            throw new Exception (String.Format ("Value defined without enclosing section. Line {0}.", lineNumber));

                        NameValue nameValue = new NameValue () { Name = name, Value = value };
                        section.Elements.Add (nameValue);

                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Saves a Windows INI file.
        /// </summary>
        public void Save (string iniFileName)
        {
            // StreamWriter replaces any existing file with the serialized elements.
            using (StreamWriter writer = new StreamWriter (iniFileName)) {
                foreach (Element elem in this.elements) {
                    elem.Serialize (writer);
                }
            }
        }

        public IEnumerable<Section> GetSections ()
        {
            // Comment lines map to null, so users of this sequence must skip nulls as GetSection
            // does.
            return this.elements.Select (line => line as Section);
        }

        public Section GetSection (string sectionName)
        {
            // SingleOrDefault cannot meet two matches here, because Load throws on a repeated
            // section and SetValue adds a section only when none matches.
            return GetSections ().SingleOrDefault (s => s != null && s.Name.Equals (sectionName, StringComparison.OrdinalIgnoreCase));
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
                writer.WriteLine (this.Comment);
            }
        }

        public class Section : Element
        {
            public string Name { get; set; }
            public IList<Element> Elements { get; set; }

            public NameValue GetNameValue (string name)
            {
                return this.GetNameValues ().SingleOrDefault (v => v != null && v.Name.Equals (name, StringComparison.OrdinalIgnoreCase));
            }

            public IEnumerable<NameValue> GetNameValues ()
            {
                return this.Elements.Select (line => line as NameValue);
            }

            internal override void Serialize (TextWriter writer)
            {
                // A section with no name/value entries writes nothing, not even its header.
                if (this.Elements.Any (e => e is NameValue)) {
                    writer.WriteLine ("[" + this.Name + "]");

                    foreach (var setting in this.Elements) {
                        setting.Serialize (writer);
                    }
                }
            }
        }

        public class NameValue : Element
        {
            public string Name { get; set; }
            public string Value { get; set; }

            internal override void Serialize (TextWriter writer)
            {
                // Writes "name = value", which Load reads back by splitting at the first '=' and
                // trimming both sides.
                writer.WriteLine(String.Format("{0} = {1}", this.Name, this.Value));
            }
        }
    }
}
