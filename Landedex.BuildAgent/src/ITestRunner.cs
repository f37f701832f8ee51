/*
 * Named test runner contract: DiscoverAssembly takes assemblies, and GetRunCommands returns
 * commands including or excluding the listed categories.
 */
using System;
using System.Collections.Generic;
using Landedex.Utilities;

namespace Landedex.BuildAgent {
    public interface ITestRunner
    {
        String Name { get; }
        void DiscoverAssembly(AssemblyInfo assembly);
        IEnumerable<String> GetRunCommands(IList<String> categories, Boolean excludeCategories);
    }
}
