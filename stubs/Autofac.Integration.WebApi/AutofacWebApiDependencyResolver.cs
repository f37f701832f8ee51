// Stand-in for Autofac.WebApi2 (assembly Autofac.Integration.WebApi), which is not served here.
// Web API resolves controllers and services through Autofac; each request gets its own lifetime scope.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;

namespace Autofac.Integration.WebApi
{
    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope container;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            return Scope.GetService(container, serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return Scope.GetServices(container, serviceType);
        }

        public IDependencyScope BeginScope()
        {
            // Opens an untagged lifetime scope, whereas Autofac.WebApi2 tags each request scope
            // with its request lifetime tag, so InstancePerRequest registrations fail to resolve
            // here.
            return new Scope(container.BeginLifetimeScope());
        }

        // The container belongs to the caller, so the resolver leaves it alone.
        public void Dispose()
        {
        }

        private class Scope : IDependencyScope
        {
            private readonly ILifetimeScope lifetimeScope;

            public Scope(ILifetimeScope lifetimeScope)
            {
                this.lifetimeScope = lifetimeScope;
            }

            public object GetService(Type serviceType)
            {
                return GetService(lifetimeScope, serviceType);
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                return GetServices(lifetimeScope, serviceType);
            }

            public void Dispose()
            {
                lifetimeScope.Dispose();
            }

            public static object GetService(ILifetimeScope scope, Type serviceType)
            {
                return scope.ResolveOptional(serviceType);
            }

            public static IEnumerable<object> GetServices(ILifetimeScope scope, Type serviceType)
            {
                if (!scope.IsRegistered(serviceType))
                {
                    return Enumerable.Empty<object>();
                }
                return ((System.Collections.IEnumerable)scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();
            }
        }
    }
}
