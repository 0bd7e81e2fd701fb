/*
 * Lets callers read and write the Endpoint, UserName, Password and CompanyCode values of a remote
 * controller and ask it to refresh its settings, with the transport picked from the address.
 * Getters go through TryTwoWayCall, setters through TryOneWayCall, and RefreshSettings wraps its
 * own call the same way. Each of them turns any exception into ServiceConnectionLostException
 * without a retry. All of them share the one channel created in the constructor.
 */
using BRIRAVIK.RailincProxy.ServiceContracts;
using BRIRAVIK.ServiceClients;

namespace BRIRAVIK.RailincProxy.Clients
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;

    public class RailincServiceController : IRailincServiceController
    {
        private IRailincServiceController proxy;

        public RailincServiceController(string address)
        {
            Binding binding;
            ServiceEndpoint se;
            if (address.StartsWith("http://"))
            {
                // All three size limits are raised to int.MaxValue so large messages are not
                // rejected by the default quotas; in buffered mode MaxBufferSize has to match
                // MaxReceivedMessageSize.
                binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
                {
                    CloseTimeout = new TimeSpan(0, 0, 30),
                    OpenTimeout = new TimeSpan(0, 0, 30),
                    SendTimeout = new TimeSpan(0, 0, 30),
                    ReceiveTimeout = TimeSpan.MaxValue,
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxBufferSize = int.MaxValue,
                    MaxBufferPoolSize = int.MaxValue
                };

                se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IRailincServiceController)), binding, new EndpointAddress(address));
            }
            else
            {
                binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IRailincServiceController)), binding, new EndpointAddress(address));
                // se.Binding is the same object as binding, so these assignments give the pipe
                // two-minute open and close timeouts and a 30-second send timeout.
                se.Binding.CloseTimeout = new TimeSpan(0, 2, 0);
                se.Binding.OpenTimeout = new TimeSpan(0, 2, 0);
                se.Binding.ReceiveTimeout = TimeSpan.MaxValue;
                se.Binding.SendTimeout = new TimeSpan(0, 0, 30);
            }

            var factory = new ChannelFactory<IRailincServiceController>(se);
            this.proxy = factory.CreateChannel(se.Address);
            factory.Faulted += factory_Faulted;
        }

        /// <summary>
        /// Turns a Faulted notification from the factory into a plain Exception whose message is
        /// the text of the event arguments.
        /// </summary>
        private void factory_Faulted(object sender, EventArgs e)
        {
            throw new Exception(e.ToString());
        }

        public string Endpoint
        {
            get { return this.TryTwoWayCall(() => this.proxy.Endpoint); }
            // The setter lambda assigns the remote property and is passed together with the value,
            // so TryOneWayCall can wrap the assignment in the same error handling as the getter.
            set { this.TryOneWayCall((string x) => this.proxy.Endpoint = x, value); }
        }

        public string UserName
        {
            get { return this.TryTwoWayCall(() => this.proxy.UserName); }
            set { this.TryOneWayCall((string x) => this.proxy.UserName = x, value); }
        }

        public string Password
        {
            get { return this.TryTwoWayCall(() => this.proxy.Password); }
            set { this.TryOneWayCall((string x) => this.proxy.Password = x, value); }
        }

        public string CompanyCode
        {
            get { return this.TryTwoWayCall(() => this.proxy.CompanyCode); }
            set { this.TryOneWayCall((string x) => this.proxy.CompanyCode = x, value); }
        }

        public void RefreshSettings()
        {
            try
            {
                this.proxy.RefreshSettings();
            }
            catch (Exception ex)
            {
                throw new ServiceConnectionLostException("Connection Lost.", ex);
            }
        }

        private TReturn TryTwoWayCall<TReturn>(Func<TReturn> method)
        {
            TReturn ret;
            try
            {
                ret = method();
            }
            catch (Exception ex)
            {
                throw new ServiceConnectionLostException("Connection Lost.", ex);
            }

            return ret;
        }

        private void TryOneWayCall<T>(Action<T> method, T param)
        {
            try
            {
                method(param);
            }
            catch (Exception ex)
            {
                throw new ServiceConnectionLostException("Connection Lost.", ex);
            }
        }
    }
}
