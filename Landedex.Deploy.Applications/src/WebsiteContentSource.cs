/*
 * Names the two kinds of package a website's content can be deployed from.
 */
namespace Landedex.Deploy.Applications
{
    public enum WebsiteContentSource
    {
        WebDeployPackage,
        Zip
    }
}
