using System;

namespace Landedex
{
    /// <summary>
    /// Settings that an environment variable may tune; a missing or unparsable value gives the default.
    /// </summary>
    public static class EnvironmentUtility
    {
        public static int GetTweakEnvironmentVariable(string name, int defaultValue)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out int value) ? value : defaultValue;
        }

        public static string GetTweakEnvironmentVariable(string name, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
