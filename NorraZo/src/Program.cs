using System;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;

namespace NorraZo
{
    /// <summary>
    /// The host of the update service: a Windows service, or, started from a console (or under Mono),
    /// a console program that runs until Ctrl+C. Its endpoints come from the app.config.
    /// </summary>
    public class Program : ServiceBase
    {
        private ServiceHost _host;

        public static void Main(string[] args)
        {
            var program = new Program { ServiceName = "NorraZo Update Service" };
            if (!Environment.UserInteractive && Type.GetType("Mono.Runtime") == null)
            {
                Run(program);
                return;
            }

            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            program.OnStart(args);
            Console.WriteLine("Update service started.");
            stopped.WaitOne();
            program.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            // One instance serves both endpoints.
            _host = new ServiceHost(new UpdateService());
            _host.Open();
        }

        protected override void OnStop()
        {
            _host?.Close();
        }
    }
}
