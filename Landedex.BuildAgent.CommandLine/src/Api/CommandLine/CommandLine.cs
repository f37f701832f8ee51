/*
 * Splits an argument array into a leading verb, dash-prefixed name/value option pairs and
 * remaining positional values. Parse runs ParseInternal, which reads the verb and then moves the
 * shared cursor pos through args; ParseOption and ParseValue each advance it past what they
 * consume. For example, build -Config Release app.sln gives verb build, option Config=Release and
 * value app.sln.
 */
using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Api.CommandLine
{
    public class CommandLine
    {
        string[] args;
        int pos;

        string _verb;
        public string Verb
        {
            get
            {
                return _verb;
            }
        }

        /// <summary>
        /// Keys ignore case, so -config and -Config name the same option.
        /// </summary>
        Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Options
        {
            get
            {
                return _options;
            }
        }

        List<string> _values = new List<string>();
        public List<string> Values
        {
            get
            {
                return _values;
            }
        }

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
            // Steps past the verb so the loop starts at the first option or value.
            ++pos;

            while (pos < args.Length)
            {
                if (args[pos].StartsWith("-"))
                {
                    ParseOption();
                }
                else
                {
                    ParseValue();
                }
            }
        }

        private void ParseVerb()
        {
            if (args[pos].StartsWith("-"))
            {
                throw new CommandLineVerbMissingException("Command verb is not specified.");
            }
            _verb = args[pos];
        }

        private void ParseOption()
        {
            // The following token is always taken as the value, even if it starts with a dash, so
            // -a -b sets a to -b.
            var option = args[pos].Substring(1);
            ++pos;
            if (pos == args.Length)
            {
                throw new CommandLineParsingException("Option value is not specified: " + option);
            }
            var value = args[pos];
            ++pos;
            // Add throws on a repeated option name, including one differing only in case.
            _options.Add(option, value);
        }

        private void ParseValue()
        {
            _values.Add(args[pos]);
            ++pos;
        }
    }

    public class CommandLineParsingException : Exception
    {
        public CommandLineParsingException(string message) : base(message) { }
    }

    public class CommandLineVerbMissingException : Exception
    {
        public CommandLineVerbMissingException(string message) : base(message) { }
    }


}
