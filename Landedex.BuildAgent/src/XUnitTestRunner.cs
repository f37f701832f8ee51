/*
 * Collects assemblies that reference an assembly named xunit and builds one console command per
 * assembly. Like MSpecTestRunner, DiscoverAssembly sorts each match into four lists by processor
 * architecture and runtime version. GetRunCommands, enumerated after discovery, walks those lists
 * in a fixed order and picks a console executable for each list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class XUnitTestRunner : ITestRunner
    {
        /// <summary>
        /// Checked by file name ignoring case before any reference is looked at, so these libraries
        /// are never queued even if they reference xunit.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "xunit.dll", true },
            { "xunit.runner.msbuild.dll", true },
            { "xunit.runner.tdnet.dll", true },
            { "xunit.runner.utility.dll", true },
            { "xunit.extensions.dll", true },
            { "FluentAssertions.dll", true }
        };
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        /// <summary>
        /// Compared ignoring case against the whole reference name, so a reference to xunit.core
        /// does not match here.
        /// </summary>
        public string XUnitFrameworkAssembly = "xunit";
        private IList<string> assemblies_AnyCpu_X86_Clr4 = new List<string>();
        private IList<string> assemblies_X64_Clr4 = new List<string>();
        private IList<string> assemblies_AnyCpu_X86_Clr2 = new List<string>();
        private IList<string> assemblies_X64_Clr2 = new List<string>();
        public XUnitTestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "xUnit";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var fileName = Path.GetFileName(assembly.Path);
            if (!ignoredAssemblies.ContainsKey(fileName)
                && assembly.References.Any(r => r.Name.Equals(XUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Amd64 goes to the x64 lists and every other architecture to the AnyCPU/x86
                // lists. A runtime version starting with "v4." selects the CLR 4 list, and
                // anything else selects the CLR 2 list.
                if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.Amd64)
                {
                    if (assembly.RuntimeVersion.StartsWith("v4."))
                    {
                        assemblies_X64_Clr4.Add(assembly.Path);
                    }
                    else
                    {
                        assemblies_X64_Clr2.Add(assembly.Path);
                    }
                }
                else
                {
                    if (assembly.RuntimeVersion.StartsWith("v4."))
                    {
                        assemblies_AnyCpu_X86_Clr4.Add(assembly.Path);
                    }
                    else
                    {
                        assemblies_AnyCpu_X86_Clr2.Add(assembly.Path);
                    }
                }
            }
        }
        /// <summary>
        /// Order: x86 CLR 2, x86 CLR 4, x64 CLR 2, x64 CLR 4. The lists are read lazily, only when
        /// the result is enumerated.
        /// </summary>
        public IEnumerable<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            foreach (string item in RunForArchitecture(assemblies_AnyCpu_X86_Clr2, "xunit.console.x86", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_AnyCpu_X86_Clr4, "xunit.console.clr4.x86", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_X64_Clr2, "xunit.console", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_X64_Clr4, "xunit.console.clr4", categories, excludeCategories))
            {
                yield return item;
            }
        }
        /// <summary>
        /// Yields nothing for an empty list, and each command names exactly one assembly.
        /// </summary>
        public IEnumerable<string> RunForArchitecture(IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count > 0)
            {
                foreach (string assembly in assemblies)
                {
                    StringBuilder output = new StringBuilder();
                    // Example: a.dll on the x64 CLR 4 list with included ["A","B"] gives
                    // xunit.console.clr4 "a.dll" /landedex /trait "category=A" /trait
                    // "category=B". Excluding turns each switch into /-trait.
                    output.AppendFormat(@"{0} ""{1}"" /landedex", runnerPath, assembly);
                    if (categories.Count > 0)
                    {
                        output.Append(" ").Append(string.Join(" ", categories.Select(c => string.Format("/{0} \"category={1}\"", excludeCategories ? "-trait" : "trait", c))));
                    }

                    yield return output.ToString();
                }
            }
        }
    }
}
