/*
 * Describes one project in a solution: its name, GUID, type, paths, build configurations and .NET
 * flags. Subclasses such as the test, WiX and cloud service projects add their own fields.
 */
using System;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class VsProject
    {
        public string ProjectName { get; set; }
        public Guid ProjectGuid { get; set; }
        public VsProjectType ProjectType { get; set; }
        public string Path { get; set; }
        public string OutputPath { get; set; }

        public Dictionary<string, VsProjectConfiguration> Configurations { get; set; }

        public bool IsDotNetCsProj { get; set; }
        public bool DotnetNuGetPackage { get; set; }

        public VsProject()
        {
            // Keys are compared ignoring case, so "Release" and "release" refer to the same
            // configuration entry.
            Configurations = new Dictionary<string, VsProjectConfiguration>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
