/*
 * Forwards registration, modification, removal and bulk registration of component GUIDs to a
 * remote service over unsecured basic HTTP, retrying once on a fresh channel. Each public method
 * hands the proxy's method group and argument to TryTwoWayCall. On any failure it builds a new
 * channel from the stored factory and endpoint address, stores it in proxy, and re-invokes the
 * same contract method there by reflection. A second failure becomes
 * ServiceConnectionLostException; the proxy field is the only state that changes, and every later
 * call uses the replacement.
 */
namespace BRIRAVIK.RailincProxy.Clients
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using RailincProxy.ServiceContracts;
    using RailincProxy.DataContracts;
    using ServiceClients;

    public class RegistrationClientV2 : IRegistrationServiceV2
    {
        private IRegistrationServiceV2 proxy;
        private readonly ChannelFactory<IRegistrationServiceV2> factory;
        private readonly ServiceEndpoint se;

        public RegistrationClientV2(string serverAddress)
        {
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
            {
                CloseTimeout = new TimeSpan(0, 0, 30),
                OpenTimeout = new TimeSpan(0, 0, 30),
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = new TimeSpan(0, 0, 30),
            };

            this.se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IRegistrationServiceV2)), binding, new EndpointAddress(serverAddress));
            this.factory = new ChannelFactory<IRegistrationServiceV2>(se);
            this.proxy = factory.CreateChannel(se.Address);
        }

        public RegistrationResponse RegisterComponent(Guid componentGuid)
        {
            // The method group binds to the proxy current at this moment, so on retry the helper
            // cannot simply call the delegate again; it takes the delegate's MethodInfo and
            // invokes it on the new proxy instead.
            return this.TryTwoWayCall(this.proxy.RegisterComponent, componentGuid);
        }

        public RegistrationResponse ModifyRegistration(Guid componentGuid)
        {
            return this.TryTwoWayCall(this.proxy.ModifyRegistration, componentGuid);
        }

        public RegistrationResponse RemoveRegistration(Guid componentGuid)
        {
            return this.TryTwoWayCall(this.proxy.RemoveRegistration, componentGuid);
        }

        public RegistrationResponse[] RegisterMultiple(Guid[] componentIds)
        {
            return this.TryTwoWayCall(this.proxy.RegisterMultiple, componentIds);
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
                // Any exception starts the retry, including a fault sent back by the service, so a
                // request that already reached the service may be sent a second time.
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    // Reflection wraps an exception thrown by the call in
                    // TargetInvocationException, so that is what becomes the inner exception when
                    // the second attempt fails.
                    ret = (TReturn)method.Method.Invoke(this.proxy, null);
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Registration Service lost.", ex);
                }
            }

            return ret;
        }

        private TReturn TryTwoWayCall<TReturn, T>(Func<T, TReturn> method, T param)
        {
            TReturn ret;
            try
            {
                ret = method(param);
            }
            catch
            {
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    // For RegisterMultiple the whole Guid array is the single element of the
                    // argument array, matching the one-parameter contract method.
                    ret = (TReturn) method.Method.Invoke(this.proxy, new object[] {param});
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Registration Service lost.", ex);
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
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    method.Method.Invoke(proxy, null);
                }
                catch (Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Registration Service lost.", ex);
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
                this.proxy = this.factory.CreateChannel(se.Address);
                try
                {
                    method.Method.Invoke(this.proxy, new object[] { param });
                }
                catch(Exception ex)
                {
                    throw new ServiceConnectionLostException("Connection to Registration Service Lost.", ex);
                }
            }
        }
    }
}
