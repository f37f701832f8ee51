// Stand-in for Autofac.WebApi2 (assembly Autofac.Integration.WebApi), which is not served here.
// RegisterApiControllers registers every Web API controller class of the given assemblies.
using System;
using System.Reflection;
using System.Web.Http.Controllers;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(
            this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }
}
