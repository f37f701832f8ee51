/*
 * Keeps named string values for a build under one local-machine registry key so they survive an
 * agent restart. In Process mode nothing is stored: reads return null, and writes and removals do
 * nothing. Each call opens the key afresh, creating it if it is missing, and disposes it
 * afterwards.
 */
using Microsoft.Win32;

namespace Landedex.BuildAgent
{
    public class BuildState : IBuildState
    {
        private const string BUILD_STATE_REGISTRY_KEY = @"SOFTWARE\Landedex\Build Agent\State";

        public IBuildContext context;
        public IApplicationSettings appSettings;

        public BuildState(IBuildContext context, IApplicationSettings appSettings)
        {
            this.context = context;
            this.appSettings = appSettings;
        }

        public string GetValue(string name)
        {
            // Returns null when the value is absent or is not a string.
            if (appSettings.Mode == BuildAgentMode.Process)
                return null;

            System.Diagnostics.Trace.TraceInformation("Get build state value: {0}", name);
            using (var rootKey = Registry.LocalMachine.CreateSubKey(BUILD_STATE_REGISTRY_KEY))
                return rootKey.GetValue(name) as string;
        }

        public void SetValue(string name, string value)
        {
            if (appSettings.Mode == BuildAgentMode.Process)
                return;

            System.Diagnostics.Trace.TraceInformation("Set build state value: {0}", name);
            using (var rootKey = Registry.LocalMachine.CreateSubKey(BUILD_STATE_REGISTRY_KEY))
            {
                rootKey.SetValue(name, value);
                // Flush writes the change out right away, so a value set just before a restart is
                // not lost.
                rootKey.Flush();
            }
        }

        public void RemoveValue(string name)
        {
            if (appSettings.Mode == BuildAgentMode.Process)
                return;

            System.Diagnostics.Trace.TraceInformation("Remove build state value: {0}", name);
            using (var rootKey = Registry.LocalMachine.CreateSubKey(BUILD_STATE_REGISTRY_KEY))
            {
                // DeleteValue with false as second argument does not throw when the value does not exist.
                rootKey.DeleteValue(name, false);
                rootKey.Flush();
            }
        }
    }
}
