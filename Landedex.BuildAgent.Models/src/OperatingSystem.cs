/*
 * Defines operating system label strings as public constants, and GetOperatingSystems collects
 * them by reflection. Adding another public constant therefore adds it to the returned array.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Landedex.BuildAgent.Models
{
    public class OperatingSystem
    {
        public const string WindowsServer2012 = "Windows Server 2012";
        public const string WindowsServer2012R2 = "Windows Server 2012 R2";
        public const string VisualStudio2015 = "Visual Studio 2015";

        public static string[] GetOperatingSystems()
        {
            OperatingSystem oses = new OperatingSystem();

            // GetFields with no flags returns public fields, static ones included, so each const
            // is found. Because constants are static, GetValue ignores the instance it is given.
            return (from p in typeof(OperatingSystem).GetFields() select p.GetValue(oses).ToString()).ToArray();
        }
    }
}
