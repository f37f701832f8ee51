/*
 * Project kinds, with Unknown pinned at zero so that a default-initialized value reads as Unknown;
 * the other members follow from 1.
 */
namespace Landedex.BuildAgent.Infrastructure
{
    public enum VsProjectType
    {
        Unknown = 0,
        ClassLibrary,
        WebApplication,
        WebSite,
        ConsoleApplication,
        WindowsApplication,
        AzureCloudService,
        Wix,
        SdkWebJob,
        GenericXml,
        DotnetCoreTest,
        Vdproj,
        DotnetConsoleApplication,
        AspNetCoreApplication
    }
}
