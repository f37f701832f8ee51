/*
 * Lists known operating system names as constants and returns every one of them through
 * reflection, so a public constant added here also appears in GetOperatingSystems.
 */
using System;
using System.Linq;

namespace Landedex.Models
{
    /// <summary>
    /// Known list of operating systems
    /// </summary>
    public partial class OperatingSystem
    {
        public const string WindowsServer2012 = "Windows Server 2012";

        public const string WindowsServer2012R2 = "Windows Server 2012 R2";

        public const string VisualStudio2015 = "Visual Studio 2015";

        public static string[] GetOperatingSystems()
        {
            var oses = new OperatingSystem();
            // Public constants are static fields, so GetFields includes each of them and GetValue
            // reads it without needing the instance.
            return typeof(OperatingSystem).GetFields()
              .Select(p => p.GetValue(oses).ToString()).ToArray();
        }
    }
}
