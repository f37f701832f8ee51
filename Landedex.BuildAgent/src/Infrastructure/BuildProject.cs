/*
 * Plain data types describing projects found in a Visual Studio solution. VsProject holds the
 * shared identity, paths, build configurations and flags, and the subclasses add fields for .NET
 * Core test projects, cloud service projects with their role projects, and WiX installer projects.
 * The only logic is constructors that create empty collections.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Landedex.BuildAgent.Infrastructure
{
    public class DotnetCoreTestProject : VsProject
    {
        public DotnetCoreTestRunner TestRunner { get; set; }
        public string TestLogger { get; set; }
    }

    public class AzureCloudServiceProject : VsProject
    {
        public IEnumerable<Guid> RoleProjectGuids { get; set; }
        public AzureCloudServiceProject()
        {
            // Starts as an empty list, so callers can enumerate it without a null check unless it
            // is replaced.
            this.RoleProjectGuids = new List<Guid>();
        }
    }

    public class VsProjectConfiguration
    {
        public string Platform { get; set; }
        public string Configuration { get; set; }
        public bool IncludeInBuild { get; set; }
    }

    public class WixProject : VsProject
    {
        public string OutputName { get; set; }
        public string OutputType { get; set; }
    }

    public class VsProject
    {
        public string ProjectName { get; set; }

        public Guid ProjectGuid { get; set; }

        public VsProjectType ProjectType { get; set; }

        public string Path { get; set; }

        public string OutputPath { get; set; }

        public Dictionary<string, VsProjectConfiguration> Configurations { get; set; }

        public bool DotnetСsproj { get; set; }

        public bool DotnetNuGetPackage { get; set; }

        public VsProject()
        {
            // Keys are compared ordinally ignoring case, so two configuration names that differ
            // only in letter case share one entry.
            this.Configurations = new Dictionary<string, VsProjectConfiguration>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
