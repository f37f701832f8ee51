/*
 * Collects assemblies that reference nunit.framework with major version exactly 3 and builds
 * nunit3-console command lines: one for X86 assemblies and one for all others. Discovery fills the
 * lists, and GetRunCommands, run afterwards, skips any list for which the builder returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class NUnit3TestRunner : ITestRunner
    {
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        public string NUnitFrameworkAssembly = "nunit.framework";
        private IList<string> assembliesAnyCpuX64 = new List<string>();
        private IList<string> assembliesX86 = new List<string>();
        public NUnit3TestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "NUnit3";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            // Version 2 references go to NUnit2TestRunner instead, and the name match ignores
            // case.
            if (assembly.References.Any(r => r.Name.Equals(NUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase) && r.Version.Major == 3))
            {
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
            string run = RunForArchitecture(assembliesX86, "x86", categories, excludeCategories);
            if (run != null)
            {
                yield return run;
            }

            run = RunForArchitecture(assembliesAnyCpuX64, "AnyCPU", categories, excludeCategories);
            if (run != null)
            {
                yield return run;
            }
        }
        /// <summary>
        /// platform only decides whether --x86 is appended. Any value other than "x86" leaves the
        /// console on its default platform.
        /// </summary>
        public string RunForArchitecture(IList<string> assemblies, string platform, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count > 0)
            {
                StringBuilder output = new StringBuilder();
                output.Append("nunit3-console");
                foreach (string assembly in assemblies)
                {
                    output.AppendFormat(" \"{0}\"", assembly);
                }
                if (platform == "x86")
                {
                    output.Append(" --x86");
                }
                if (categories.Count > 0)
                {
                    // Included categories are OR-ed, so a test runs if it has any of them.
                    // Excluded ones are AND-ed, so a test runs only if it has none of them.
                    // Example: excluding ["Fast","Db"] gives --where "cat != Fast && cat != Db",
                    // and including them gives "cat == Fast || cat == Db".
                    string equalityOp = excludeCategories ? "!=" : "==";
                    string category = string.Join(excludeCategories ? " && " : " || ", categories.Select(cat => string.Format("cat {0} {1}", equalityOp, cat)).ToArray());
                    output.AppendFormat(" --where \"{0}\"", category);
                }

                return output.ToString();
            }

            return null;
        }
    }
}
