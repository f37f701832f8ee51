/*
 * Hosts the deployment agent as a Windows service or, when started from an interactive session, as
 * a console process. Main builds an Autofac container, resolves the service from it and picks the
 * hosting mode. Both paths reach OnStart, which starts the injected IDeploymentAgentHost.
 */
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using Autofac;
using Autofac.Configuration;

namespace Landedex.DeploymentAgent.Service
{
    public class AgentService : ServiceBase
    {
        private IDeploymentAgentHost deploymentAgentHost;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Autofac picks the constructor with the most parameters it can resolve, so this one is
        /// used when an IDeploymentAgentHost is registered. Chaining to this() still sets up the
        /// component container.
        /// </summary>
        public AgentService(IDeploymentAgentHost deploymentAgentHost) : this()
        {
            this.deploymentAgentHost = deploymentAgentHost;
            
        }

        public AgentService()
        {
            InitializeComponent();
        }

        static void Main()
        {
            var builder = new ContainerBuilder();
            // Adds the registrations listed in the application configuration file.
            builder.RegisterModule(new ConfigurationSettingsReader());

            builder.RegisterType<AgentService>().AsSelf().As<ServiceBase>();
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>();
            
            using(var container = builder.Build())
            {
                // The console run blocks until Enter is pressed. Otherwise ServiceBase.Run blocks
                // until the service control manager stops the service, and the container is
                // disposed after that.
                if (System.Environment.UserInteractive)
                {
                    container.Resolve<AgentService>().Start();
                }
                else
                {
                    Run(container.Resolve<ServiceBase>());    
                }
            }
            
        }

        private void Start()
        {
            OnStart(null);
            System.Console.WriteLine("Press Enter to terminate ...");
            System.Console.ReadLine();
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Trace.TraceInformation("Deployment Agent service Start");

            deploymentAgentHost.Start();
        }

        protected override void OnStop()
        {
            Trace.TraceInformation("Deployment Agent service Stop");
        }
        
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }
		
		private void InitializeComponent()
        {            
            components = new System.ComponentModel.Container();
            // 
            // Service1
            // 
            ServiceName = "Service1";
        }
    }
}
