/*
 * Polls the local file system once a second, for up to five minutes, until the VM settings JSON
 * file appears, then deserializes it into worker metadata and throws if it never appears.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using static System.Diagnostics.Trace;

namespace Landedex.BuildAgent.Service
{
    public class LinuxAzureMetadataReader : IMetadataReader
    {
        public const string VM_SETTINGS_PATH = @"/opt/landedex/build-agent/vm-settings.json";

        public async Task<WorkerMetadata> ReadMetadata()
        {
            TraceInformation(@"Checking /opt/landedex/build-agent/vm-settings.json existance every 1 sec for 5 minutes");
            // 300 one-second delays, so the total wait is slightly over five minutes once each
            // existence check is counted.
            for (int secondsWaited = 0; secondsWaited < 5 * 60; secondsWaited++)
            {
                if (File.Exists(VM_SETTINGS_PATH))
                {
                    return JsonUtility.Deserialize<WorkerMetadata>(await File.ReadAllTextAsync(VM_SETTINGS_PATH));
                }

                await Task.Delay(1000);
            }

            throw new Exception(@"JSON file with VM metadata not found: /opt/landedex/build-agent/vm-settings.json");
        }
    }
}
