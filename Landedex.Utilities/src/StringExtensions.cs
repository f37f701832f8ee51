using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Landedex
{
    public static class StringExtensions
    {
        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string Symbols = "!@#$%^&*-_=+?";

        /// <summary>
        /// The name with its first letter in lower case, as the server's JSON names go: "Warning"
        /// gives "warning", "NotRunnable" gives "notRunnable".
        /// </summary>
        public static string Camelize(this string value)
        {
            return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// The name with its first letter in upper case: "gitHub" gives "GitHub"; null stays null.
        /// </summary>
        public static string Capitalize(this string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Random letters (both cases) and digits, from a cryptographic generator.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            return GenerateRandom(length, Lower + Upper + Digits);
        }

        public static string GenerateRandomAlpha(int length)
        {
            return GenerateRandom(length, Lower);
        }

        public static string GenerateRandomNumeric(int length)
        {
            return GenerateRandom(length, Digits);
        }

        /// <summary>
        /// A password with at least one lower-case letter, upper-case letter, digit and symbol.
        /// </summary>
        public static string GenerateRandomPassword(int length)
        {
            var all = Lower + Upper + Digits + Symbols;
            while (true)
            {
                var password = GenerateRandom(length, all);
                if (length < 4 || (password.IndexOfAny(Lower.ToCharArray()) >= 0 && password.IndexOfAny(Upper.ToCharArray()) >= 0
                    && password.IndexOfAny(Digits.ToCharArray()) >= 0 && password.IndexOfAny(Symbols.ToCharArray()) >= 0))
                {
                    return password;
                }
            }
        }

        /// <summary>
        /// A new unique id of 32 lower-case hex digits.
        /// </summary>
        public static string GenerateId()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string GenerateRandom(int length, string chars)
        {
            var result = new char[length];
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(bytes);
                    result[i] = chars[(int)(BitConverter.ToUInt32(bytes, 0) % (uint)chars.Length)];
                }
            }
            return new string(result);
        }

        /// <summary>
        /// Lower-case letters and digits with every other run of characters turned into one "-":
        /// "My Project.Web" gives "my-project-web".
        /// </summary>
        public static string GenerateSlug(this string value)
        {
            if (value == null)
            {
                return null;
            }
            return Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }

        /// <summary>
        /// Replaces each "{name}" (any case) with the value: "1.0.{build}" with build 42 gives "1.0.42".
        /// </summary>
        public static string ReplaceVariable(this string value, string name, object variableValue)
        {
            if (value == null)
            {
                return null;
            }
            return Regex.Replace(value, Regex.Escape("{" + name + "}"), (variableValue ?? "").ToString().Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Replaces each "$(name)" whose name is in the variables with its value; other references
        /// stay as they are.
        /// </summary>
        public static string SubstituteEnvironmentVariables(this string value, IDictionary<string, string> variables)
        {
            if (string.IsNullOrEmpty(value) || variables == null)
            {
                return value;
            }
            return Regex.Replace(value, @"\$\(([^()\s]+)\)", m => variables.TryGetValue(m.Groups[1].Value, out string v) && v != null ? v : m.Value);
        }

        /// <summary>
        /// The path without empty, "." and ".." segments: "a/../b/./c" gives "a/b/c".
        /// </summary>
        public static string RemovePathTraversal(this string path, char separator)
        {
            if (path == null)
            {
                return null;
            }
            return string.Join(separator.ToString(), path.Split(separator).Where(s => s.Trim().Length > 0 && s.Trim() != "." && s.Trim() != ".."));
        }

        /// <summary>
        /// Splits "Name &lt;mail@host&gt;" into the name, returned, and the address. A bare address
        /// gives the address for both; other text is taken as the name, with no address.
        /// </summary>
        public static string ParseMailAddress(this string value, out string email)
        {
            email = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var match = Regex.Match(value, @"^\s*(.*?)\s*<([^<>]*)>\s*$");
            if (match.Success)
            {
                email = match.Groups[2].Value.Trim();
                var name = match.Groups[1].Value.Trim().Trim('"');
                return name.Length > 0 ? name : email;
            }

            if (value.Contains("@") && !value.Trim().Contains(" "))
            {
                email = value.Trim();
            }
            return value.Trim();
        }

        /// <summary>
        /// True when the value equals the pattern, or matches it as a regular expression when the
        /// pattern is written between slashes ("/release.*/").
        /// </summary>
        public static bool IsMatchRegexOrString(this string value, string pattern)
        {
            if (pattern == null)
            {
                return false;
            }
            if (pattern.Length > 2 && pattern.StartsWith("/") && pattern.EndsWith("/"))
            {
                return Regex.IsMatch(value, pattern.Substring(1, pattern.Length - 2));
            }
            return string.Equals(value, pattern, StringComparison.Ordinal);
        }

        /// <summary>
        /// The first word of a full name: "John Smith" gives "John".
        /// </summary>
        public static string GetFirstName(this string fullName)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                return fullName;
            }
            return fullName.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        /// <summary>
        /// The bytes written as hex digits: "0aff" gives { 0x0a, 0xff }.
        /// </summary>
        public static byte[] StringToByteArray(this string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("A hex string must have an even number of digits.");
            }
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
