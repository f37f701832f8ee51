/*
 * Collects assemblies that reference xunit.core and builds xUnit 2 console command lines, one per
 * assembly. DiscoverAssembly splits matches into an x64 list and an AnyCPU/x86 list.
 * GetRunCommands, enumerated after discovery, yields the x86 console commands first and then the
 * x64 ones. Runner paths begin with a %xunit20% variable reference, which is not expanded here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class XUnit20TestRunner : ITestRunner
    {
        // xunit 2.0
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "xunit.core.dll", true },
            { "xunit.assert.dll", true },
            { "xunit.abstractions.dll", true },
            { "xunit.execution.dll", true },
            { "xunit.execution.desktop.dll", true },
            { "xunit.execution.MonoAndroid.dll", true },
            { "xunit.runner.tdnet.dll", true },
            { "xunit.runner.msbuild.dll", true },
            { "xunit.runner.utility.dll", true },
            { "xunit.extensions.dll", true },
            { "FluentAssertions.dll", true }
        };
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        /// <summary>
        /// References are matched by name ignoring case, but the framework's own libraries and
        /// FluentAssertions.dll are first excluded by file name.
        /// </summary>
        public string XUnitFrameworkAssembly = "xunit.core";
        private IList<string> assemblies_AnyCpu_X86 = new List<string>();
        private IList<string> assemblies_X64 = new List<string>();
        public XUnit20TestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "xUnit 2.0";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var fileName = Path.GetFileName(assembly.Path);
            if (!ignoredAssemblies.ContainsKey(fileName)
                && assembly.References.Any(r => r.Name.Equals(XUnitFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Only Amd64 selects the x64 console; MSIL and X86 assemblies both use
                // xunit.console.x86.
                if (assembly.ProcessorArchitecture == System.Reflection.ProcessorArchitecture.Amd64)
                {
                    assemblies_X64.Add(assembly.Path);
                }
                else
                {
                    assemblies_AnyCpu_X86.Add(assembly.Path);
                }
            }
        }
        public IEnumerable<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            foreach (var item in RunForArchitecture(assemblies_AnyCpu_X86, @"%xunit20%\xunit.console.x86", categories, excludeCategories))
            {
                yield return item;
            }

            foreach (var item in RunForArchitecture(assemblies_X64, @"%xunit20%\xunit.console", categories, excludeCategories))
            {
                yield return item;
            }
        }
        /// <summary>
        /// Unlike the NUnit and MSpec runners, every assembly gets its own command, so the sequence
        /// has one entry per discovered path and none for an empty list.
        /// </summary>
        public IEnumerable<string> RunForArchitecture(IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count > 0)
            {
                foreach (string assembly in assemblies)
                {
                    StringBuilder output = new StringBuilder();
                    output.AppendFormat(@"{0} ""{1}"" -landedex", runnerPath, assembly);
                    if (categories.Count > 0)
                    {
                        // Each category becomes a separate switch. Example: a.dll with included
                        // ["A","B"] gives %xunit20%\xunit.console.x86 "a.dll" -landedex -trait
                        // "category=A" -trait "category=B", and excluding uses -notrait instead.
                        output.Append(" ").Append(string.Join(" ", categories.Select(c => string.Format("{0} \"category={1}\"", excludeCategories ? "-notrait" : "-trait", c))));
                    }

                    yield return output.ToString();
                }
            }
        }
    }
}
