/*
 * Project kinds the solution analysis can assign to a project.
 */
namespace Landedex.BuildAgent.Models
{
    public enum VsProjectType
    {
        /// <summary>
        /// Listed first, so it is the default value of an uninitialised VsProjectType.
        /// </summary>
        Unknown,
        ClassLibrary,
        WebApplication,
        WebSite,
        ConsoleApplication,
        WindowsApplication,
        AzureCloudService, 
        Wix,
        SdkWebJob,
        GenericXml,
        Vdproj,
        AspNetCoreApplication,
        DotnetConsoleApplication,
        DotnetCoreTest, // discoverable unit test with dotnet.exe
        DotnetNuGetPackage
    }
}
