/*
 * Reads settings from an injected IConfiguration, either binding the "LandeDex" section onto a new
 * object or looking up a single value by a dotted name.
 */
using Landedex.Services;
using Microsoft.Extensions.Configuration;

namespace Landedex.Configuration
{
    public class ApplicationSettings : IApplicationSettings
    {
        private IConfiguration _configuration;

        public ApplicationSettings(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// T needs a parameterless constructor, so each call builds and returns a fresh object.
        /// </summary>
        public T GetSettings<T>() where T : new()
        {
            var settings = new T();
            // Keys absent from the section leave that object's default values unchanged.
            _configuration.GetSection("LandeDex").Bind(settings);

            return settings;
        }

        public string GetSetting(string settingName)
        {
            // "Build.Timeout" tries LandeDex:Build:Timeout, then Build:Timeout, then Build.Timeout
            // as written; null if none match.
            return _configuration["LandeDex:" + settingName.Replace(".", ":")] ??
                   _configuration[settingName.Replace(".", ":")] ??
                   _configuration[settingName];
        }
    }
}
