using System.Collections.Generic;
using System.Reflection;

namespace Landedex.Utilities
{
    /// <summary>
    /// What the test runners read of a built assembly: its file, CLR version ("v4.0.30319"),
    /// architecture and the assemblies it references.
    /// </summary>
    public class AssemblyInfo
    {
        public string Path { get; set; }
        public string RuntimeVersion { get; set; }
        public ProcessorArchitecture ProcessorArchitecture { get; set; }
        public IList<AssemblyName> References { get; set; }
    }
}
