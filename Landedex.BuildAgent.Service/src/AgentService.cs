/*
 * Runs a build agent host as a Windows service, or as a console process when the session is
 * interactive or arguments are given. Main builds an Autofac container from configuration settings
 * and resolves the service, so Autofac can pass the host to the constructor that takes it. In
 * console mode, Start calls OnStart, waits for Enter when there are no arguments, then calls
 * OnStop. A failure in the host's Start is kept and rethrown only after the host is stopped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using Autofac;
using Autofac.Configuration;

namespace Landedex.BuildAgent.Service
{
    public class AgentService : ServiceBase
    {
        public AgentService(IBuildAgentHost buildAgentHost)
            : this()
        {
            this.buildAgentHost = buildAgentHost;
        }

        public AgentService()
        {
            InitializeComponent();

            // The handler only logs; it does not keep the process from terminating.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Lets the service control manager call OnShutdown when the system shuts down.
            CanShutdown = true;
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Trace.TraceError("Application exception: {0}", e.ExceptionObject);
        }

        static void Main(string[] args)
        {
            try
            {
                var containerBuilder = new ContainerBuilder();
                containerBuilder.RegisterModule(new ConfigurationSettingsReader());
                containerBuilder.RegisterType<AgentService>().AsSelf().As<ServiceBase>();
                using (var container = containerBuilder.Build())
                {
                    // Any argument forces console mode, even without an interactive session.
                    if (Environment.UserInteractive || (args != null && args.Length > 0))
                    {
                        container.Resolve<AgentService>().Start(args);
                    }
                    else
                    {
                        Run(container.Resolve<ServiceBase>());
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error starting Windows service: {0}", ex.ToString());
            }
        }

        private void Start(string[] args)
        {
            OnStart(args);
            // With arguments there is no wait, so OnStop runs as soon as OnStart returns.
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("Press Enter to terminate ...");
                Console.ReadLine();
            }
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Trace.TraceInformation("Build Agent service Start");
            try
            {
                buildAgentHost.Start(args);
            }
            catch (Exception ex)
            {
                // Kept so StopInternal can rethrow it wrapped once the host has been stopped.
                unhandledException = ex;
                Stop();
            }
        }

        protected override void OnStop()
        {
            Trace.TraceInformation("Build Agent service Stop");
            StopInternal();
        }

        protected override void OnShutdown()
        {
            Trace.TraceInformation("Build Agent service shutdown");
            StopInternal();
        }

        private void StopInternal()
        {
            // Runs before the rethrow so the host is stopped even after a failed start.
            buildAgentHost.Stop();

            if (unhandledException != null)
            {
                throw new InvalidOperationException("Exception in LandeDex Build Agent service", unhandledException);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            ServiceName = "Landedex.BuildAgent";
        }

        private IBuildAgentHost buildAgentHost;
        private Exception unhandledException;
        private System.ComponentModel.IContainer components;
    }
}
