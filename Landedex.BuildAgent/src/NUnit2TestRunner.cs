/*
 * Collects assemblies that reference nunit.framework with a major version below 3 and builds NUnit
 * 2 console command lines for them, one per architecture list that has entries. DiscoverAssembly
 * must run for each candidate before GetRunCommands reads the two lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class NUnit2TestRunner : ITestRunner
    {
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        public string NUnitFrameworkAssembly = "nunit.framework";
        private IList<string> assembliesAnyCpuX64 = new List<string>();
        private IList<string> assembliesX86 = new List<string>();
        public NUnit2TestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "NUnit2";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            // A reference with major version 3 is left to NUnit3TestRunner, and a reference with
            // major version 4 or higher matches neither runner. The name match ignores case.
            if (assembly.References.Any(r => r.Name.Equals(NUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase) && r.Version.Major < 3))
            {
                // Only X86 assemblies use the x86 console; MSIL, Amd64 and other architectures
                // share the default console.
                if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.X86)
                {
                    assembliesX86.Add(assembly.Path);
                }
                else
                {
                    assembliesAnyCpuX64.Add(assembly.Path);
                }
            }
        }
        public IEnumerable<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            string run = RunForArchitecture(assembliesX86, "nunit-console-x86", categories, excludeCategories);
            if (run != null)
            {
                yield return run;
            }

            run = RunForArchitecture(assembliesAnyCpuX64, "nunit-console", categories, excludeCategories);
            if (run != null)
            {
                yield return run;
            }
        }
        /// <summary>
        /// Returns null for an empty list so GetRunCommands can skip it. Example: two assemblies
        /// with included ["A","B"] give nunit-console "a.dll" "b.dll" /include=A,B, and excluding
        /// uses /exclude= instead.
        /// </summary>
        public string RunForArchitecture(IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count > 0)
            {
                StringBuilder output = new StringBuilder();
                output.Append(runnerPath);
                foreach (string assembly in assemblies)
                {
                    output.AppendFormat(" \"{0}\"", assembly);
                }

                if (categories.Count > 0)
                {
                    output.AppendFormat(" /{0}={1}", excludeCategories ? "exclude" : "include", string.Join(",", categories));
                }
                return output.ToString();
            }

            return null;
        }
    }
}
