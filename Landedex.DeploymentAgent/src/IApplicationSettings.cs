/*
 * Declares the local API server contract and the settings source, which looks up named values and
 * supplies an optional web proxy.
 */
using Landedex.Deploy.Applications;
using Autofac;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Owin.Hosting;

namespace Landedex.DeploymentAgent
{
    public interface IApiServer
    {
        void Start();
    }

    public interface IApplicationSettings
    {
        string GetSetting(string name);

        /// <summary>
        /// A null proxy leaves the hub connection on its default.
        /// </summary>
        System.Net.IWebProxy GetWebProxy();
    }    
}
