using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BRIRAVIK.Common.Oee;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.ServiceContracts.Oee;
using BRIRAVIK.ServiceReplacements;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests.Common
{
    /// <summary>
    /// The OEE replacement, hosted over basic HTTP on 127.0.0.1 at the path that OeeHelper adds to
    /// the Lorrania6ServiceAddress setting.
    /// </summary>
    public sealed class OeeHost : IDisposable
    {
        public readonly OeeServiceReplacement Oee = new OeeServiceReplacement();
        private readonly ServiceHost _host;

        public OeeHost()
        {
            // The system picks a free port, which is released so that the service host can take
            // it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var baseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            _host = new ServiceHost(Oee);
            _host.AddServiceEndpoint(typeof(IOeeService), new BasicHttpBinding(BasicHttpSecurityMode.None), baseAddress + "BRIRAVIK/OEEService/OEE");
            _host.Open();
            ServiceRuleTests.UseOwnMachineKey();
            // OeeHelper builds its service address from this setting, so the setting must point at
            // this host before any test runs.
            Settings.Set("Lorrania6ServiceAddress", baseAddress);
        }

        public void Dispose()
        {
            _host.Close();
        }
    }

    public class OeeHelperTests : IClassFixture<OeeHost>
    {
        private readonly OeeServiceReplacement _oee;

        public OeeHelperTests(OeeHost host)
        {
            _oee = host.Oee;
        }

        private RetrieveMachineResponse State(Machine machine)
        {
            // The replacement is queried directly, so reading the state doesn't go through
            // OeeHelper.
            return _oee.RetrieveMachine(new RetrieveMachineRequest { ShopCode = machine.ShopCode, MachineNumber = machine.MachineNumber });
        }

        /// <summary>
        /// This polls every 50 ms for up to 30 seconds and returns either way. The caller's assert
        /// then reports a timeout.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(50);
        }

        [Fact]
        public void WorkStartsOnTheRunRateTellsOfAMissedRunRateAndCountsAUnitComplete()
        {
            var machine = new Machine("BRVK", "Shop", 5, "Press 5", "Press");
            // A one-second unit time makes a missed run rate come soon after work starts.
            _oee.SetRunRate(new SetRunRateRequest
            {
                ShopCode = machine.ShopCode, MachineNumber = machine.MachineNumber, UnitTime = TimeSpan.FromSeconds(1),
                StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromDays(1), Days = (BRIRAVIK.DataContracts.Oee.FlaggableDays)127,
            });
            var missed = new ManualResetEventSlim();
            EventHandler onMissed = (s, e) => missed.Set();
            OeeHelper.RunRateMissed += onMissed;
            try
            {
                OeeHelper.StartWork(machine);
                Assert.True(missed.Wait(TimeSpan.FromSeconds(30)));
                Assert.True(State(machine).Running);

                OeeHelper.ReportWorkComplete(machine);
                // The completed unit reaches the replacement later, so the count is awaited before
                // it is asserted.
                WaitFor(() => State(machine).QuotaCount == 1);
                Assert.Equal(1, State(machine).QuotaCount);
                Assert.True(State(machine).Running);
            }
            finally
            {
                // The static event would keep the handler beyond this test, and stopping work
                // leaves the machine stopped for later runs.
                OeeHelper.RunRateMissed -= onMissed;
                OeeHelper.StopWork(machine);
            }
        }

        [Fact]
        public void WithoutTheServiceAddressSettingThereIsNoOeeServiceToCall()
        {
            var address = Settings.GetString("Lorrania6ServiceAddress");
            // The address is restored afterwards because the other test of the class needs it.
            Settings.Set("Lorrania6ServiceAddress", null);
            try
            {
                // With no setting, there is no address at all rather than a partial path.
                Assert.Null(OeeHelper.GetOeeServiceAddress());
            }
            finally
            {
                Settings.Set("Lorrania6ServiceAddress", address);
            }
        }
    }
}
