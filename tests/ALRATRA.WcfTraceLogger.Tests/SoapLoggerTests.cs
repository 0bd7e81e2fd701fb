using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Xunit;

namespace ALRATRA.WcfTraceLogger.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            return "echo of " + text;
        }
    }

    /// <summary>
    /// The client program. SoapLogger keeps its files beside the program that runs it, so the test
    /// runs this assembly as the program of a domain of its own.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Empty on purpose: ExecuteAssembly runs it only so that this assembly becomes the client
        /// domain's entry assembly.
        /// </summary>
        public static void Main()
        {
        }
    }

    public class SoapLoggerTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is released for the service host to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void A_clients_soap_request_and_reply_are_recorded()
        {
            // The new domain uses the same setup, so it loads the test assemblies from the same
            // place.
            AppDomain client = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                client.ExecuteAssembly(typeof(Program).Assembly.Location);
                // DoCallBack runs the static method inside the other domain. Failures come back as
                // text through the domain's data.
                client.DoCallBack(RecordCalls);
                string failure = (string)client.GetData("failure");
                // Null means the checks passed; otherwise the message is the failure's text.
                Assert.True(failure == null, failure);
            }
            finally
            {
                // Unloading the domain ends whatever it left running.
                AppDomain.Unload(client);
            }
        }

        [Fact]
        public void A_logger_is_made_in_a_host_that_has_no_entry_program()
        {
            AppDomain host = AppDomain.CreateDomain("no entry program", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                host.DoCallBack(MakeLogger);
                string failure = (string)host.GetData("failure");
                Assert.True(failure == null, failure);
            }
            finally
            {
                AppDomain.Unload(host);
            }
        }

        /// <summary>
        /// Runs in a domain that executed no program, so it has no entry assembly.
        /// </summary>
        private static void MakeLogger()
        {
            try
            {
                // The test's precondition: this domain ran no program.
                Assert.Null(System.Reflection.Assembly.GetEntryAssembly());
                string run = Guid.NewGuid().ToString("N");
                // A name unique to the run keeps the index and files of different runs apart.
                var logger = new SoapLogger<Transaction>(run + ".xml", run, "Echo");
                Assert.Empty(logger.GetLogIndex());
                // Directory.Delete without recursion removes the run's folder only if it is empty.
                if (Directory.Exists(logger.Path + "\\" + run)) Directory.Delete(logger.Path + "\\" + run);
            }
            catch (Exception ex)
            {
                AppDomain.CurrentDomain.SetData("failure", ex.ToString());
            }
        }

        /// <summary>
        /// Runs in the client's domain; a failure is handed back as text.
        /// </summary>
        private static void RecordCalls()
        {
            try
            {
                CallAndCheckLog();
            }
            catch (Exception ex)
            {
                AppDomain.CurrentDomain.SetData("failure", ex.ToString());
            }
        }

        private static void CallAndCheckLog()
        {
            string run = Guid.NewGuid().ToString("N");
            var address = new Uri("http://127.0.0.1:" + FreePort() + "/echo");
            var host = new ServiceHost(typeof(EchoService), address);
            host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), "");
            host.Open();
            var logger = new SoapLogger<Transaction>(run + ".xml", run, "Echo");
            try
            {
                var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding(), new EndpointAddress(address));
                // The behaviour hooks the logger into the client's channel, so messages are
                // recorded on the calling side.
                factory.Endpoint.Behaviors.Add(new CustomInspectionBehavior<Transaction>(logger));
                IEchoService client = factory.CreateChannel();

                // A call with no reported transaction is not recorded.
                client.Echo("unreported");
                Assert.Empty(logger.GetLogIndex());

                logger.ReportTransaction(new Transaction { ID = "wheel-42", Timestamp = DateTime.Now });
                Assert.Equal("echo of axle 7", client.Echo("axle 7"));
                factory.Close();

                Transaction logged = Assert.Single(logger.GetLogIndex());
                Assert.Equal("wheel-42", logged.ID);
                Assert.True(logged.HasResponse);
                // The request and the response are kept in separate files, found by the
                // transaction ID.
                Assert.Contains("axle 7", File.ReadAllText(logger.GetRequestPath("wheel-42")));
                Assert.Contains("echo of axle 7", File.ReadAllText(logger.GetResponsePath("wheel-42")));

                // The index is saved, so a logger started later for the same file finds the call.
                var reloaded = new SoapLogger<Transaction>(run + ".xml", run, "Echo");
                Assert.Equal("wheel-42", Assert.Single(reloaded.GetLogIndex()).ID);
                Assert.True(reloaded.GetLogIndex()[0].HasResponse);
            }
            finally
            {
                host.Close();
                foreach (string file in new[] { logger.GetRequestPath("wheel-42"), logger.GetResponsePath("wheel-42"), logger.Path + "\\" + run + ".xml" })
                {
                    if (file != null) File.Delete(file);
                }
                if (Directory.Exists(logger.Path + "\\" + run)) Directory.Delete(logger.Path + "\\" + run);
            }
        }
    }
}
