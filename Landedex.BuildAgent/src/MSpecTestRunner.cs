/*
 * Collects test assemblies that reference the MSpec framework and turns them into console runner
 * command lines. DiscoverAssembly is called once per candidate assembly and sorts each match into
 * one of four lists by processor architecture and runtime version. GetRunCommands, used after
 * discovery, emits one command for each non-empty list and picks the runner executable for that
 * list. Category filters go into every command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class MSpecTestRunner : ITestRunner
    {
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        public string MSpecFrameworkAssembly = "Machine.Specifications";
        /// <summary>
        /// Matched by file name ignoring case. These framework libraries are skipped even if they
        /// reference the framework, so they are never queued as tests.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "Machine.Specifications.dll", true },
            { "Machine.Specifications.clr4.dll", true },
            { "Machine.Specifications.Should.dll", true }
        };
        /// <summary>
        /// The four lists are filled only by DiscoverAssembly and read by GetRunCommands. They are
        /// never cleared, so an assembly discovered twice has its path listed twice.
        /// </summary>
        private IList<string> assemblies_AnyCpu_X86_Clr4 = new List<string>();
        private IList<string> assemblies_X64_Clr4 = new List<string>();
        private IList<string> assemblies_AnyCpu_X86_Clr2 = new List<string>();
        private IList<string> assemblies_X64_Clr2 = new List<string>();
        public MSpecTestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "MSpec";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            string fileName = Path.GetFileName(assembly.Path);
            if (!ignoredAssemblies.ContainsKey(fileName)
                && assembly.References.Any(r => r.Name.Equals(MSpecFrameworkAssembly, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Only Amd64 goes to the x64 lists, while MSIL, X86 and any other architecture go
                // to the AnyCPU/x86 lists. A runtime version starting with "v4." selects CLR 4,
                // and anything else, for example "v2.0.50727", selects CLR 2.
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
        /// Commands come lazily in a fixed order: x86 CLR 2, x86 CLR 4, x64 CLR 2, x64 CLR 4. The
        /// lists are read when the sequence is enumerated, not when this method is called.
        /// </summary>
        public IEnumerable<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            foreach (string item in RunForArchitecture(assemblies_AnyCpu_X86_Clr2, "mspec-x86", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_AnyCpu_X86_Clr4, "mspec-x86-clr4", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_X64_Clr2, "mspec", categories, excludeCategories))
            {
                yield return item;
            }
            foreach (string item in RunForArchitecture(assemblies_X64_Clr4, "mspec-clr4", categories, excludeCategories))
            {
                yield return item;
            }
        }
        public IEnumerable<string> RunForArchitecture(IList<string> assemblies, string runnerPath, IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count > 0)
            {
                StringBuilder output = new StringBuilder();
                // Example: two assemblies with included categories ["A","B"] give mspec-x86
                // --landedex -i "A,B" "a.dll" "b.dll". Setting excludeCategories switches -i to
                // -x. Options come before the assembly paths.
                output.AppendFormat("{0} --landedex", runnerPath);
                if (categories.Count > 0)
                {
                    output.AppendFormat(" {0} \"{1}\"", excludeCategories ? "-x" : "-i", string.Join(",", categories));
                }
                foreach (string assembly in assemblies)
                {
                    output.AppendFormat(" \"{0}\"", assembly);
                }

                yield return output.ToString();
            }
        }
    }
}
