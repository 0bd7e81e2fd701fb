/*
 * Reads and writes the ConnectionString, AARShopCode and MachineNumber values of a controller
 * service over an unsecured named pipe, with one reconnect and retry. Getters pass lambdas to
 * TryTwoWayCall and setters to TryOneWayCall. On any failure the helper replaces proxy with a new
 * channel from the stored factory, runs OnConnectionEstablished and calls the same delegate again.
 * A second failure becomes ServiceConnectionLostException.
 */
using BRIRAVIK.Shipping.ServiceContracts;

namespace BRIRAVIK.Shipping.Clients
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;

    public class ShippingControllerClient : IShippingControllerService
    {
        private IShippingControllerService proxy;
        private ChannelFactory<IShippingControllerService> factory;
        private ServiceEndpoint se;

        /// <summary>
        /// Runs only after a reconnect, before the retried call; it defaults to a no-op so the
        /// helpers need no null check.
        /// </summary>
        public Action OnConnectionEstablished = () => { };

        public ShippingControllerClient(string address)
        {
            Binding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);

            this.se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IShippingControllerService)), binding, new EndpointAddress(address));
            // se.Binding is the named-pipe binding above, so the pipe gets two-minute open and
            // close timeouts, a 30-second send timeout and no receive limit.
            this.se.Binding.CloseTimeout = new TimeSpan(0, 2, 0);
            this.se.Binding.OpenTimeout = new TimeSpan(0, 2, 0);
            this.se.Binding.ReceiveTimeout = TimeSpan.MaxValue;
            this.se.Binding.SendTimeout = new TimeSpan(0, 0, 30);

            this.factory = new ChannelFactory<IShippingControllerService>(se);
            this.proxy = factory.CreateChannel(se.Address);
            factory.Faulted += factory_Faulted;
        }

        private void factory_Faulted(object sender, EventArgs e)
        {
            throw new Exception(e.ToString());
        }

        public string ConnectionString
        {
            // The lambda reads this.proxy when it runs, not when it is created, which is why the
            // helpers can retry by calling the same delegate after replacing proxy.
            get { return this.TryTwoWayCall(() => this.proxy.ConnectionString); }
            set { this.TryOneWayCall((string x) => this.proxy.ConnectionString = x, value); }
        }

        public string AARShopCode
        {
            get { return this.TryTwoWayCall(() => this.proxy.AARShopCode); }
            set { this.TryOneWayCall((string x) => this.proxy.AARShopCode = x, value); }
        }

        public short MachineNumber
        {
            get { return this.TryTwoWayCall(() => this.proxy.MachineNumber); }
            set { this.TryOneWayCall((short x) => this.proxy.MachineNumber = x, value); }
        }

        private TReturn TryTwoWayCall<TReturn>(Func<TReturn> method)
        {
            TReturn ret;
            try
            {
                ret = method();
            }
            catch
            {
                // Unlike ShippingClient, no reflection is needed here because the delegate itself
                // picks up the new proxy.
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    // If the callback throws, the retry is skipped and its exception becomes the
                    // inner exception of ServiceConnectionLostException.
                    this.OnConnectionEstablished();
                    ret = method();
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Association Service Lost.", ex);
                }
            }

            return ret;
        }

        private void TryOneWayCall(Action method)
        {
            try
            {
                method();
            }
            catch
            {
                this.proxy = this.factory.CreateChannel(this.se.Address);
                try
                {
                    this.OnConnectionEstablished();
                    method();
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Association Service Lost.", ex);
                }
            }
        }

        private void TryOneWayCall<T>(Action<T> method, T param)
        {
            try
            {
                method(param);
            }
            catch
            {
                this.proxy = this.factory.CreateChannel(this.se.Address);
                try
                {
                    this.OnConnectionEstablished();
                    method(param);
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Association Service Lost.", ex);
                }
            }
        }
    }
}
