using System.Text;
using System.Text.RegularExpressions;

namespace Landedex.Utilities
{
    /// <summary>
    /// Wildcard file pattern: "*" matches within one folder, "**" across folders, "?" one character;
    /// "/" and "\" are both folder separators and case is ignored.
    /// </summary>
    public class FileGlob
    {
        private readonly Regex regex;

        public FileGlob(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
                {
                    i++;
                    bool dirs = i + 1 < pattern.Length && (pattern[i + 1] == '/' || pattern[i + 1] == '\\');
                    sb.Append(dirs ? @"(.*[/\\])?" : ".*");
                    if (dirs) i++;
                }
                else if (c == '*') sb.Append(@"[^/\\]*");
                else if (c == '?') sb.Append(@"[^/\\]");
                else if (c == '/' || c == '\\') sb.Append(@"[/\\]");
                else sb.Append(Regex.Escape(c.ToString()));
            }
            // The ^ and $ anchors make the pattern match the whole path, not part of it.
            regex = new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase);
        }

        public bool IsMatch(string path)
        {
            return regex.IsMatch(path);
        }
    }
}
