/*
 * Reads worker metadata from the local machine registry, polling once a second for up to five
 * minutes until both the Landedex URL and worker id values are present. The registry key itself
 * must already exist, since only its values are waited for. If the key is missing, it fails at
 * once, and if the time runs out, it throws.
 */
using System;
using System.Threading.Tasks;
using Landedex.Services;
using Microsoft.Win32;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Service
{
    public class WindowsAzureMetadataReader : IMetadataReader
    {
        public const string BUILD_AGENT_SETTINGS_REG_KEY = @"SOFTWARE\LandeDex\BuildAgent";

        private readonly IApplicationSettings _appSettings;

        public WindowsAzureMetadataReader(IApplicationSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public async Task<WorkerMetadata> ReadMetadata()
        {
            TraceInformation(@"Waiting 5 minutes for Azure cloud to configure Build Agent settings...");
            // Opened once and kept open for the whole polling loop, with the values re-read on
            // each pass.
            using (RegistryKey settingsKey = Registry.LocalMachine.OpenSubKey(BUILD_AGENT_SETTINGS_REG_KEY))
            {
                if (settingsKey == null)
                {
                    throw new InvalidOperationException($@"{BUILD_AGENT_SETTINGS_REG_KEY} key was not found.");
                }

                for (int secondsWaited = 0; secondsWaited < 5 * 60; secondsWaited++)
                {
                    var landedexUrl = settingsKey.GetValue(@"landedexUrl");
                    var workerId = settingsKey.GetValue(@"workerId");
                    // Both values are required; if only one has been written so far, polling
                    // continues.
                    if (landedexUrl != null && workerId != null)
                    {
                        // The casts expect string registry values; any other value kind raises
                        // InvalidCastException here.
                        return new WorkerMetadata
                        {
                            LandedexUrl = (string) landedexUrl,
                            WorkerId = (string) workerId
                        };
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }

            throw new Exception(@"Worker metadata was not received in 5 minutes.");
        }
    }
}
