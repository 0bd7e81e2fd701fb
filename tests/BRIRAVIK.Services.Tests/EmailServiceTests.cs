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
            ALRATRA.MachineSettings.AppKey = "ShopManager";
        }

        /// <summary>
        /// A mail server on this machine that takes one message and gives back what it got.
        /// </summary>
        private static async Task<string> ReceiveOneMessage(TcpListener listener)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                var data = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("EHLO") || command.StartsWith("HELO") || command.StartsWith("MAIL") || command.StartsWith("RCPT"))
                        writer.WriteLine("250 OK");
                    else if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 Send");
                        while ((line = await reader.ReadLineAsync()) != "." && line != null)
                            data.AppendLine(line);
                        writer.WriteLine("250 Queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        writer.WriteLine("221 Bye");
                        break;
                    }
                    else
                        writer.WriteLine("500 Unknown");
                }
                return data.ToString();
            }
        }

        [Fact]
        public void MailGoesToTheMailServerTheSettingsName()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Settings.Set("Email\\SmtpHost", "127.0.0.1");
                Settings.Set("Email\\SmtpPort", ((IPEndPoint)listener.LocalEndpoint).Port);
                Settings.Set("Email\\EnableSsl", false);
                var received = ReceiveOneMessage(listener);

                var sent = new DbEmailService().SendEmail(
                    new MailMessage("station@shop.example", "feedback@vendor.example", "Feature request", "More charts"),
                    new NetworkCredential("station", "secret"));

                Assert.True(sent);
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
