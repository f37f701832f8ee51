/*
 * Collects assemblies that reference an MSTest framework library under either of two framework
 * names. It builds one vstest.console command that covers all of them and uses the Landedex
 * logger. Assemblies are not split by architecture or runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Landedex.Utilities;

namespace Landedex.BuildAgent
{
    public class VsTestRunner : ITestRunner
    {
        private IApplicationSettings appSettings;
        private IBuildContext cntx;
        public string UnitTestFrameworkAssembly = "Microsoft.VisualStudio.QualityTools.UnitTestFramework";
        public string UnitTestFrameworkAssembly_VS2017 = "Microsoft.VisualStudio.TestPlatform.TestFramework";
        /// <summary>
        /// Matched by file name ignoring case. These framework and adapter files are skipped even
        /// when they reference one of the framework names.
        /// </summary>
        public static Dictionary<string, bool> ignoredAssemblies = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "Microsoft.VisualStudio.TestPlatform.MSTest.TestAdapter.dll", true },
            { "Microsoft.VisualStudio.TestPlatform.MSTestAdapter.PlatformServices.dll", true },
            { "Microsoft.VisualStudio.TestPlatform.MSTestAdapter.PlatformServices.Interface.dll", true },
            { "Microsoft.VisualStudio.TestPlatform.TestFramework.Extensions.dll", true },
            { "Microsoft.VisualStudio.TestPlatform.TestFramework.dll", true }
        };
        private IList<string> assemblies = new List<string>();
        public VsTestRunner(IApplicationSettings appSettings, IBuildContext cntx)
        {
            this.appSettings = appSettings;
            this.cntx = cntx;
        }
        public string Name
        {
            get
            {
                return "MSTest";
            }
        }
        public void DiscoverAssembly(AssemblyInfo assembly)
        {
            var fileName = Path.GetFileName(assembly.Path);
            // Unlike the other runners, the names here are compared with ==, which is ordinal and
            // case-sensitive.
            if (!ignoredAssemblies.ContainsKey(fileName)
                && assembly.References.Any(r => (r.Name == UnitTestFrameworkAssembly || r.Name == UnitTestFrameworkAssembly_VS2017)))
            {
                assemblies.Add(assembly.Path);
            }
        }
        /// <summary>
        /// Built eagerly rather than as an iterator. With no assemblies it returns an empty
        /// sequence instead of a command that names no assemblies.
        /// </summary>
        public IEnumerable<string> GetRunCommands(IList<string> categories, bool excludeCategories)
        {
            if (assemblies.Count == 0)
            {
                return Enumerable.Empty<string>();
            }

            StringBuilder output = new StringBuilder();
            output.Append("vstest.console /logger:Landedex");
            // Excluded categories are joined with & and included ones with |. Example: excluding
            // ["A","B"] gives /TestCaseFilter:"TestCategory!=A&TestCategory!=B", and including
            // them gives "TestCategory=A|TestCategory=B".
            if (categories.Count > 0)
            {
                if (excludeCategories)
                {
                    output.AppendFormat(" /TestCaseFilter:\"{0}\"", string.Join("&", categories.Select(c => "TestCategory!=" + c)));
                }
                else
                {
                    output.AppendFormat(" /TestCaseFilter:\"{0}\"", string.Join("|", categories.Select(c => "TestCategory=" + c)));
                }
            }

            foreach (string assembly in assemblies)
            {
                output.AppendFormat(" \"{0}\"", assembly);
            }

            return output.ToString().Yield();
        }
    }
}
