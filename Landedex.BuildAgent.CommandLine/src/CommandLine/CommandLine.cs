/*
 * Turns an argument array into a verb, a case-insensitive option map and a list of positional
 * values. Parse creates an instance and calls ParseInternal, which reads the verb from the first
 * element and then walks the rest with the shared cursor pos. Each element goes to one of three
 * readers, and each reader moves pos past what it consumes. Malformed input raises one of the two
 * exception types declared below.
 */
using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.CommandLine
{
    public class CommandLine
    {
        private string[] args;
        private int pos = 0;

        private string _verb;
        public string Verb { get { return _verb; } }

        /// <summary>
        /// Keys are compared ignoring case, so "-Out x" and "--out=y" land on the same key.
        /// </summary>
        private Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Options { get { return _options; } }

        private List<string> _values = new List<string>();
        public List<string> Values { get { return _values; } }

        public static CommandLine Parse(string[] args)
        {
            var cmd = new CommandLine();
            cmd.ParseInternal(args);
            return cmd;
        }

        private void ParseInternal(string[] args)
        {
            this.args = args;
            ParseVerb();
            // Skips the verb, because ParseVerb reads args[pos] without advancing the cursor.
            pos++;
            while (pos < args.Length)
            {
                if (args[pos].StartsWith("--"))
                {
                    ParseOptionLinux();
                }
                else if (args[pos].StartsWith("-"))
                {
                    ParseOptionWindows();
                }
                else
                {
                    ParseValue();
                }
            }
        }

        private void ParseVerb()
        {
            // An empty array fails here with an IndexOutOfRangeException before this check runs.
            if (args[pos].StartsWith("-"))
            {
                throw new CommandLineVerbMissingException("Command verb is not specified.");
            }
            this._verb = args[pos];
        }

        private void ParseOptionLinux()
        {
            // All leading dashes are trimmed. For example, "--out=bin" becomes "out=bin".
            var p = args[pos].TrimStart('-');
            pos++;

            // The text is split at the first '=', so "--a=b=c" yields key "a" and value "b=c".
            int n = p.IndexOf("=");
            string key = null, value = null;
            if (n != -1)
            {
                key = p.Substring(0, n);
                value = p.Substring(n + 1);
            }
            else
            {
                throw new CommandLineParsingException("Option must be in format --option=value");
            }

            if (String.IsNullOrEmpty(key))
            {
                throw new CommandLineParsingException("Option name cannot be empty.");
            }
            if (String.IsNullOrEmpty(value))
            {
                throw new CommandLineParsingException("Option value is not specified: " + key);
            }
            // Dictionary.Add throws ArgumentException on a repeated key, including one that
            // differs only in case.
            this._options.Add(key, value);
        }

        private void ParseOptionWindows()
        {
            var key = args[pos].TrimStart('-');
            ++pos;
            if (pos == args.Length)
            {
                throw new CommandLineParsingException("Option value is not specified: " + key);
            }
            // The next element is taken as the value as-is, even when it starts with a dash.
            var value = args[pos];
            ++pos;
            this._options.Add(key, value);
        }

        private void ParseValue()
        {
            this._values.Add(args[pos]);
            ++pos;
        }
    }

    public class CommandLineParsingException : Exception
    {
        public CommandLineParsingException(String message) : base(message) { }
    }

    public class CommandLineVerbMissingException : Exception
    {
        public CommandLineVerbMissingException(String message) : base(message) { }
    }
}
