// Stand-in for Microsoft.AspNet.WebApi.Owin (assembly System.Web.Http.Owin), which is not served here.
// UseWebApi puts Web API's own HttpServer for the configuration into the pipeline.
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}
