/*
 * Runs the host agent as a Windows service, or as a console program when the session is
 * interactive or arguments are given. In both modes AppHost is started in the background on start
 * and stopped on stop, and failures are logged through Trace.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Landedex.HostAgent
{
    public class AgentService : ServiceBase
    {
        public AgentService()
        {
            ServiceName = "Landedex.HostAgent";

            // The handler is subscribed in the constructor so that unhandled exceptions are logged
            // in both modes.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Trace.TraceError("Application exception: {0}", e.ExceptionObject);
        }

        static void Main(string[] args)
        {
            // Console mode whenever the session is interactive or any argument is given.
            if (Environment.UserInteractive || args.Length > 0)
            {
                var service = new AgentService();
                // Calls the service hooks directly, so console mode follows the same start and
                // stop path as the service.
                service.OnStart(args);
                Console.WriteLine("Press Enter to terminate ...");
                Console.ReadLine();
                service.OnStop();
            }
            else
            {
                // ServiceBase.Run blocks for as long as the service control manager runs the
                // service.
                Run(new AgentService());
            }
        }

        protected override void OnStart(string[] args)
        {
            Trace.TraceInformation("Host Agent service Start");

            // The host connects and registers in the background, so the service starts at once.
            AppHost.Start().ContinueWith(t => Trace.TraceError("Error starting Host Agent: {0}", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        protected override void OnStop()
        {
            Trace.TraceInformation("Host Agent service Stop");

            AppHost.Stop();
        }
    }
}
