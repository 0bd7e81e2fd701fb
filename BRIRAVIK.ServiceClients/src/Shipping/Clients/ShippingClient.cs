/*
 * Forwards each shipping operation to a remote service over unsecured basic HTTP, with one
 * reconnect and retry: authentication, shipments with their components and items, customers,
 * carriers, shops, configurations, settings, barcode definitions and load numbers. Every public
 * method passes the proxy's method group and request to TryTwoWayCall. When a call fails, the
 * helper creates a new channel from the stored factory and address, replaces proxy and runs
 * OnConnectionEstablished. It then invokes the same contract method on the new channel by
 * reflection, and a second failure becomes ServiceConnectionLostException. The callback therefore
 * runs only after a reconnect, never for the first channel.
 */
using BRIRAVIK.DataContracts;
using BRIRAVIK.Shipping.ServiceContracts;

namespace BRIRAVIK.Shipping.Clients
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;

    public class ShippingClient : IShippingService
    {
        private IShippingService proxy;
        private ChannelFactory<IShippingService> factory;
        private ServiceEndpoint se;
        /// <summary>
        /// Defaults to a no-op so the helpers can call it without a null check; if a caller sets it
        /// to null, every retry throws NullReferenceException inside the try and ends as
        /// ServiceConnectionLostException.
        /// </summary>
        public Action OnConnectionEstablished = () => { };

        public ShippingClient(string address)
        {
            // The binding keeps BasicHttpBinding's default size limits, so a response over 65,536
            // bytes is rejected, and that rejection also goes through the retry path.
            Binding binding = new BasicHttpBinding(BasicHttpSecurityMode.None);

            this.se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IShippingService)), binding, new EndpointAddress(address));
            // se.Binding is the binding created above, so these assignments set two-minute open
            // and close timeouts, a 30-second send timeout and an unbounded receive timeout.
            this.se.Binding.CloseTimeout = new TimeSpan(0, 2, 0);
            this.se.Binding.OpenTimeout = new TimeSpan(0, 2, 0);
            this.se.Binding.ReceiveTimeout = TimeSpan.MaxValue;
            this.se.Binding.SendTimeout = new TimeSpan(0, 0, 30);

            this.factory = new ChannelFactory<IShippingService>(se);
            this.proxy = factory.CreateChannel(se.Address);
            // Subscribed after the first channel exists; factory_Faulted rethrows the notification
            // as a plain Exception.
            factory.Faulted += factory_Faulted;
        }

        public AuthenticationResponse Authenticate(AuthenticationRequest request)
        {
            // The delegate is built from a method group on the current proxy, so the helper's
            // retry does not reuse its target but only its MethodInfo.
            return TryTwoWayCall(this.proxy.Authenticate, request);
        }

        public AddShipmentResponse AddShipment(AddShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.AddShipment, request);
        }

        public RemoveShipmentResponse RemoveShipment(RemoveShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.RemoveShipment, request);
        }

        public ModifyShipmentResponse ModifyShipment(ModifyShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.ModifyShipment, request);
        }

        public RetrieveCustomersResponse RetrieveCustomers(RetrieveCustomersRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveCustomers, request);
        }

        public RetrieveShippingCarriersResponse RetrieveShippingCarriers(RetrieveShippingCarriersRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveShippingCarriers, request);
        }

        public RetrieveShipmentsResponse RetrieveShipments(RetrieveShipmentsRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveShipments, request);
        }

        public RetrieveShipmentConfigurationsResponse RetrieveShipmentConfigurations(RetrieveShipmentConfigurationsRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveShipmentConfigurations, request);
        }

        public RetrieveShopsResponse RetrieveShops()
        {
            // This is the only parameterless operation here, so it uses the overload that takes
            // just a Func, whose retry invokes with an empty argument array.
            return TryTwoWayCall(this.proxy.RetrieveShops);
        }

        public RetrieveRequiredElementListResponse RetrieveRequiredElementList(RetrieveRequiredElementListRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveRequiredElementList, request);
        }

        public RetrieveShipmentTypesResponse RetrieveShipmentTypes(RetrieveShipmentTypesRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveShipmentTypes, request);
        }

        public RetrieveShipmentResponse RetrieveShipment(RetrieveShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.RetrieveShipment, request);
        }

        public AddComponentToShipmentResponse AddComponentToShipment(AddComponentToShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.AddComponentToShipment, request);
        }

        public RemoveComponentFromShipmentResponse RemoveComponentFromShipment(
            RemoveComponentFromShipmentRequest request)
        {
            return TryTwoWayCall(this.proxy.RemoveComponentFromShipment, request);
        }

        public SaveShipmentItemsResponse SaveShipmentItems(SaveShipmentItemsRequest request)
        {
            return TryTwoWayCall(this.proxy.SaveShipmentItems, request);
        }

        public NextLoadNumberResponse GetNextLoadNumber(NextLoadNumberRequest request)
        {
            return TryTwoWayCall(this.proxy.GetNextLoadNumber, request);
        }

        public GetSettingsResponse GetSettings(GetSettingsRequest request)
        {
            return this.TryTwoWayCall(this.proxy.GetSettings, request);
        }

        public SaveSettingResponse SaveSetting(SaveSettingRequest request)
        {
            return this.TryTwoWayCall(this.proxy.SaveSetting, request);
        }

        public GetBarcodeDefinitionsResponse GetBarcodeDefinitions(GetBarcodeDefinitionsRequest request)
        {
            return this.TryTwoWayCall(this.proxy.GetBarcodeDefinitions, request);
        }

        private void factory_Faulted(object sender, EventArgs e)
        {
            throw new Exception(e.ToString());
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
                // proxy is replaced before the retry, so every later call on this client also goes
                // to the new channel.
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    // The callback runs inside the try before the retry, so if it throws, the
                    // retry is skipped and its exception becomes the inner exception.
                    this.OnConnectionEstablished();
                    // method.Method is the contract method, so Invoke dispatches to the new
                    // channel; an exception from the service arrives wrapped in
                    // TargetInvocationException.
                    ret = (TReturn)method.Method.Invoke(this.proxy, new object[] { });
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to service lost.", ex);
                }
            }

            return ret;
        }

        private TReturn TryTwoWayCall<TReturn, T>(Func<T, TReturn> method, T param)
        {
            TReturn ret;
            try
            {
                // Any exception starts the retry, including a fault returned by the service, so a
                // request may reach the service twice.
                ret = method(param);
            }
            catch
            {
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    this.OnConnectionEstablished();
                    ret = (TReturn)method.Method.Invoke(this.proxy, new object[] { param });
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to service lost.", ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// The one-way helpers follow the same reconnect, callback and reflection retry, only
        /// without returning a value.
        /// </summary>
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
                    method.Method.Invoke(this.proxy, new object[] { });
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to service lost.", ex);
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
                    method.Method.Invoke(this.proxy, new object[] { param });
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to service lost.", ex);
                }
            }
        }
    }
}
