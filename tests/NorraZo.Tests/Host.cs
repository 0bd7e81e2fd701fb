/*
 * Starts the update service as a separate mono process for tests and tears it down again. The
 * constructor copies the build's assemblies and NorraZo.exe files into a host folder and emits
 * small test programs under an apps root. It then picks a free loopback port and rewrites the
 * copied config with that address, the SmtpSink's port and the root. Last it sets registry values
 * and starts the process, and Dispose later stops it and deletes everything under Dir. Station
 * loads an emitted TestApp.exe as the entry assembly of a new AppDomain and runs calls there
 * through a remoting proxy. SmtpSink answers the service's SMTP dialogue and queues the text of
 * each message.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ALRATRA;

namespace NorraZo.Tests
{
    /// <summary>
    /// The update service as it is started (mono NorraZo.exe) from a copy of the build, on a free port of
    /// 127.0.0.1, over a root folder of its own, mailing to an SMTP sink on 127.0.0.1, with DeveloperMode
    /// set so that the station list is not uploaded, in a registry of its own.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Each Host gets a new folder under the temp path, named with a fresh Guid, so runs never
        /// share files; Dispose deletes it whole.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "NorraZo.Tests-" + Guid.NewGuid());
        public readonly string HostDir, RootDir, BaseAddress;
        public readonly SmtpSink Mail = new SmtpSink();
        private readonly int _port;
        private Process _process;

        public Host()
        {
            // HostDir holds the copied service; RootDir is the apps root that is handed to the
            // service as CurrentVersionRootDirectory.
            HostDir = Directory.CreateDirectory(Path.Combine(Dir, "host")).FullName;
            RootDir = Directory.CreateDirectory(Path.Combine(Dir, "apps")).FullName;
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // The NorraZo.exe* pattern also takes NorraZo.exe.config, which is edited below.
            foreach (var file in Directory.GetFiles(bin, "*.dll").Concat(Directory.GetFiles(bin, "NorraZo.exe*")))
                File.Copy(file, Path.Combine(HostDir, Path.GetFileName(file)));

            EmitApp(Path.Combine(RootDir, "TestApp", "TestApp.exe"), "2.0.0.0");
            Directory.CreateDirectory(Path.Combine(RootDir, "TestApp", "Lib", "Sub"));
            File.WriteAllBytes(Path.Combine(RootDir, "TestApp", "Lib", "Extra.dll"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(RootDir, "TestApp", "Lib", "Sub", "Deep.dll"), new byte[] { 4, 5 });
            EmitApp(Path.Combine(RootDir, "ZipApp", "ZipApp.exe"), "1.0.0.0");
            EmitApp(Path.Combine(RootDir, "SubApp", "SubApp.exe"), "1.0.0.0");
            Directory.CreateDirectory(Path.Combine(RootDir, "SubApp", "Lib"));
            File.WriteAllBytes(Path.Combine(RootDir, "SubApp", "Lib", "Old.dll"), new byte[] { 9 });

            // Binding to port 0 lets the OS choose a free port; the listener is stopped again at
            // once so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseAddress = $"http://127.0.0.1:{_port}/ALRATRA/UpdateService/";

            var configPath = Path.Combine(HostDir, "NorraZo.exe.config");
            var config = XDocument.Load(configPath);
            // Single throws unless exactly one add element carries baseAddress, so the service's
            // one base address becomes BaseAddress.
            config.Descendants("add").Single(e => e.Attribute("baseAddress") != null).SetAttributeValue("baseAddress", BaseAddress);
            var appSettings = config.Root.Element("appSettings");
            // The service mails to the sink's port; the SmtpPort key must already exist in the
            // copied config or Single throws, while CurrentVersionRootDirectory is added rather
            // than replaced.
            appSettings.Elements().Single(e => (string)e.Attribute("key") == "SmtpPort").SetAttributeValue("value", Mail.Port);
            appSettings.Add(new XElement("add", new XAttribute("key", "CurrentVersionRootDirectory"), new XAttribute("value", RootDir)));
            config.Save(configPath);

            // The service keeps its settings under the fixed key "Update Service". Under Mono the
            // service and the tests share a registry of their own (MONO_REGISTRY_PATH, read at the
            // first registry access), so this machine's is neither read nor changed.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Directory.CreateDirectory(Path.Combine(Dir, "registry")).FullName);
            // AppKey is set before the first Set so the value lands under the service's key in the
            // shared registry.
            MachineSettings.AppKey = "Update Service";
            MachineSettings.Set("DeveloperMode", 1);

            Start();
        }

        private void Start()
        {
            // The working directory makes the relative NorraZo.exe resolve to the copy in HostDir.
            _process = Process.Start(new ProcessStartInfo("mono", "NorraZo.exe")
            {
                WorkingDirectory = HostDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Standard output is redirected and read asynchronously with no handler attached, so
            // the service's output is discarded and a full pipe never blocks it.
            _process.BeginOutputReadLine();

            // Polls at most 300 times every 100 ms, about 30 seconds, until the port accepts a
            // connection; if the service never listens it returns without error and the test's
            // first call fails instead.
            for (var i = 0; i < 300 && !Listening(_port); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// Stops and starts the service again (Mono reads a saved appSettings section only at start).
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        private void Stop()
        {
            // Kill is skipped for a process that has already exited; WaitForExit runs either way.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            // Waits up to 10 seconds for the port to stop accepting, so a following Start does not
            // mistake the old listener for the new service.
            for (var i = 0; i < 100 && Listening(_port); i++) Thread.Sleep(100);
        }

        public static void EmitApp(string path, string version)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(path)) { Version = new Version(version) };
            // Save access lets the assembly be written to disk; because the module's file name
            // equals the target file name, the single-module assembly is saved as that one file.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            var type = assembly.DefineDynamicModule(name.Name, Path.GetFileName(path)).DefineType("Program");
            // Main(string[]) only returns, so running the program does nothing; it exists to make
            // the file an executable with an entry point and the chosen version.
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main);
            assembly.Save(Path.GetFileName(path));
        }

        public T Channel<T>(string path)
        {
            // The size and array quotas are raised to int.MaxValue so whole files and zips passed
            // as byte arrays fit in one message.
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = { MaxArrayLength = int.MaxValue } };
            // path is appended to BaseAddress, for example "Update" or "Controller"; each call
            // makes a new factory and channel.
            return new ChannelFactory<T>(binding, new EndpointAddress(BaseAddress + path)).CreateChannel();
        }

        private static bool Listening(int port)
        {
            try
            {
                // A completed connection means something listens, and the client is closed
                // straight away; a refused connection raises SocketException and yields false.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Stop runs first so the service process is gone before its folder is deleted.
            Stop();
            Mail.Dispose();
            // Clears the DeveloperMode value in the shared registry.
            MachineSettings.Set("DeveloperMode", null);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// A station: the program TestApp.exe of the given version, as the entry assembly of an AppDomain of
    /// its own, from which the real Updater runs.
    /// </summary>
    public class Station : MarshalByRefObject
    {
        public static Station Start(string dir, string version)
        {
            Host.EmitApp(Path.Combine(dir, "TestApp.exe"), version);
            // The new domain reuses the test domain's setup information, so it resolves the test
            // and ALRATRA assemblies from the same base folder.
            var domain = AppDomain.CreateDomain("Station " + version, null, AppDomain.CurrentDomain.SetupInformation);
            // Running the emitted Main returns at once but makes TestApp.exe the domain's entry
            // assembly, as on a real station.
            domain.ExecuteAssembly(Path.Combine(dir, "TestApp.exe"));
            // The Station returned is a proxy: Run and Connect execute inside the station's
            // domain, so Updater sees that domain's entry assembly.
            return (Station)domain.CreateInstanceAndUnwrap(typeof(Station).Assembly.FullName, typeof(Station).FullName);
        }

        /// <summary>
        /// job crosses into the station domain and runs there, so the delegate and its result must
        /// be serializable across domains.
        /// </summary>
        public T Run<T>(Func<T> job) => job();

        public void Connect(string address) => ALRATRA.UpdateClient.Updater.Connect(address);
    }

    /// <summary>
    /// Takes the mail that the service sends, on 127.0.0.1.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick; Port reads the chosen port once Start has bound it.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _listener.Start();
            // A background thread, so it never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                // Serves one connection at a time until the listener stops.
                while (true)
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 localhost");
                        for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                        {
                            // After DATA, the lines up to a lone "." are the message, headers
                            // included (such as a "Subject: ..." line), and they are queued as one
                            // string.
                            if (line.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                var message = new StringBuilder();
                                for (string data; (data = reader.ReadLine()) != ".";) message.AppendLine(data);
                                Messages.Enqueue(message.ToString());
                            }
                            // Every command except QUIT gets 250, which is enough for the
                            // greeting, sender and recipient commands; after DATA the same 250
                            // acknowledges the end of the message.
                            writer.WriteLine("250 OK");
                        }
                        writer.WriteLine("221 bye");
                    }
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        /// <summary>
        /// Stopping the listener makes the pending AcceptTcpClient throw, which ends Serve.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
