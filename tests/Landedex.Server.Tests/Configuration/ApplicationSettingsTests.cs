/*
 * Checks that a setting written under the LandeDex section of an environment's JSON settings file
 * can be read through IApplicationSettings by its dotted name, once the configuration is built and
 * the Landedex configuration module is registered over it.
 */
using System.IO;
using Autofac;
using Landedex.Configuration;
using Landedex.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Landedex.Server.Tests.Configuration
{
    public class ApplicationSettingsTests
    {
        [Fact]
        public void DottedSettingIsReadFromTheLandeDexSectionOfTheEnvironmentFile()
        {
            // A rooted app name stands for the settings folder: Path.Combine keeps it as it is.
            var directory = Directory.CreateTempSubdirectory().FullName;
            // The environment is passed below as "ConfigTest" while this file name is lower case,
            // so the assertion also rests on how ConfigureJsonSettings names and finds the file.
            File.WriteAllText(Path.Combine(directory, "appsettings.configtest.json"),
                "{ \"LandeDex\": { \"Messaging\": { \"BuildManagerQueueName\": \"build-manager\" } } }");

            var configuration = new ConfigurationBuilder().ConfigureJsonSettings("ConfigTest", directory, directory).Build();
            var builder = new ContainerBuilder();
            builder.RegisterInstance<IConfiguration>(configuration);
            // The module is expected to build IApplicationSettings from the IConfiguration
            // instance registered above.
            builder.RegisterModule<Landedex.Configuration.Module>();
            using var container = builder.Build();

            Assert.Equal("build-manager", container.Resolve<IApplicationSettings>().GetSetting("Messaging.BuildManagerQueueName"));
        }
    }
}
