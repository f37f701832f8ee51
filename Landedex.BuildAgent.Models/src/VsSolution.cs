/*
 * Analysed solution: a fixed project list plus the build file and default configuration and
 * platform.
 */
using System.Collections.Generic;

namespace Landedex.BuildAgent.Models
{
    public class VsSolution
    {
        /// <summary>
        /// Created once and exposed only through a getter, so callers add to this list instead of
        /// replacing it.
        /// </summary>
        private IList<VsProject> projects = new List<VsProject>();

        public IList<VsProject> Projects
        {
            get { return projects; }
        }

        // Relative path to solution of build file
        public string MSBuildFile { get; set; }
        public string VisualStudioVersion { get; set; }
        public string DefaultConfiguration { get; set; }
        public string DefaultPlatform { get; set; }
    }
}
