using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BRIRAVIK.Services.CommonServices.Implementations;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    public class EmailServiceTests
    {
        public EmailServiceTests()
        {
            // Points the machine settings at a key nothing writes, so this machine's registry
            // cannot change the mail settings read below.
            ServiceRuleTests.UseOwnMachineKey();
        }

        /// <summary>
        /// A mail server on this machine that takes one message and gives back what it got.
        /// </summary>
        private static async Task<string> ReceiveOneMessage(TcpListener listener)
        {
            // Takes one connection only, so the test works with exactly one message per listener.
            using (var client = await listener.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                var data = new StringBuilder();
                // An SMTP server speaks first. The client waits for this 220 greeting before it
                // sends its first command.
                writer.WriteLine("220 localhost");
                // Every command, including EHLO, MAIL and RCPT, gets "250 OK". The loop ends on
                // QUIT or when the client closes the stream.
                for (string line; (line = await reader.ReadLineAsync()) != null && !line.StartsWith("QUIT");)
                {
                    if (line.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 Send");
                        // After DATA, every line up to the lone "." belongs to the message,
                        // headers included. The "250 OK" below then acknowledges the whole
                        // message.
                        for (string text; (text = await reader.ReadLineAsync()) != "." && text != null;)
                            data.AppendLine(text);
                    }
                    writer.WriteLine("250 OK");
                }
                writer.WriteLine("221 Bye");
                return data.ToString();
            }
        }

        [Fact]
        public void MailGoesToTheMailServerTheSettingsName()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Settings.Set("Email\\SmtpHost", "127.0.0.1");
                Settings.Set("Email\\SmtpPort", ((IPEndPoint)listener.LocalEndpoint).Port);
                Settings.Set("Email\\EnableSsl", false);
                // Started before sending and not awaited, because SendEmail blocks until the
                // server has answered.
                var received = ReceiveOneMessage(listener);

                var sent = new DbEmailService().SendEmail(
                    new MailMessage("station@shop.example", "feedback@vendor.example", "Feature request", "More charts"),
                    new NetworkCredential("station", "secret"));

                Assert.True(sent);
                // Bounds the test at ten seconds if the message never arrives.
                Assert.True(received.Wait(10000));
                Assert.Contains("Subject: Feature request", received.Result);
                Assert.Contains("More charts", received.Result);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
