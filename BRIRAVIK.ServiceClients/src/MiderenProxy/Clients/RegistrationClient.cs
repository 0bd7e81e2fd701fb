/*
 * Acts as a duplex WCF client for the registration service: it forwards each contract call to a
 * channel built in the constructor, and it is also the callback object, passing server callbacks
 * on to the public Action fields. Most outgoing calls go through the TryTwoWayCall or
 * TryOneWayCall helpers, and Connect repeats the same logic inline. On any exception they build a
 * fresh channel, send Connect again with the stored shop code and repeat the call once. If that
 * also fails, they clear Connected, raise the status-change handler and throw
 * ServiceConnectionLostException.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using BRIRAVIK.Data;
using BRIRAVIK.RailincProxy.ServiceContracts;

namespace BRIRAVIK.MiderenProxy.Clients
{
    public class RegistrationClient : IRegistrationService, IRegistrationCallback
    {
        #region Private Fields

        /// <summary>
        /// Current channel, replaced whenever a call fails, so a delegate built from it before the
        /// failure still points at the old channel.
        /// </summary>
        private IRegistrationService proxy;
        private readonly DuplexChannelFactory<IRegistrationService> factory;
        private readonly ServiceEndpoint se;

        /// <summary>
        /// Shop code from the most recent Connect call, sent again on every automatic reconnect.
        /// </summary>
        private string _shopCode;
        #endregion

        #region Registration Service Host events
        /// <summary>
        /// Handlers start as empty lambdas so the callback methods below can invoke them without a
        /// null check until a caller assigns its own.
        /// </summary>
        public Action<Guid> OnRegistrationPending = (e) => { };
        public Action<Guid, RegistrationStatus, DateTimeOffset?, string> OnRegistrationCompleted = (componentGuid, status, date, response) => { };
        public Action<string> OnNotify = (e) => { };
        public Action OnNotifyStatusChanged = () => { };
        public Action OnNotifyCountChanged = () => { };
        public Action OnConnectionEstablished = () => { };

        #endregion

        /// <summary>
        /// Uses this machine's DNS host name as the callback host; the port comes from
        /// MachineSettings.GetInt with key WCFCallbackPort and 80 as its second argument.
        /// </summary>
        public RegistrationClient(string serverAddress)
           : this(serverAddress, Dns.GetHostName(), ALRATRA.MachineSettings.GetInt("WCFCallbackPort", 80))
        {
        }

        public RegistrationClient(string serverAddress, string callbackAddress, int? callbackPort)
        {
            // The server calls back over HTTP to ClientBaseAddress, and the new Guid segment gives
            // each client instance its own path even when two share a host and port. Infinite
            // receive and inactivity timeouts keep an idle session open, and Ordered keeps
            // callbacks in sending order.
            var binding = new WSDualHttpBinding(WSDualHttpSecurityMode.None)
            {
                ClientBaseAddress = new Uri(string.Format("http://{0}:{1}/Temporary_Listen_Addresses/{2}/", callbackAddress, callbackPort, Guid.NewGuid())),
                CloseTimeout = new TimeSpan(0, 0, 30),
                OpenTimeout = new TimeSpan(0, 0, 30),
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = new TimeSpan(0, 0, 30),
                ReliableSession = new ReliableSession() { Ordered = true, InactivityTimeout = TimeSpan.MaxValue}
            };

            se = new ServiceEndpoint(ContractDescription.GetContract(typeof (IRegistrationService)), binding,
                new EndpointAddress(serverAddress));


            factory = new DuplexChannelFactory<IRegistrationService>(this, se);
            // Replaces the 30-second send timeout from the initializer with 10 seconds, before
            // CreateChannel runs.
            factory.Endpoint.Binding.SendTimeout = new TimeSpan(0, 0, 10);

            // The InstanceContext wraps this object, so server callbacks arrive at the callback
            // methods below.
            proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
        }

        #region Service Client Implementation


        public string ServiceStatus
        {
            get
            {
                return TryTwoWayCall(() => proxy.ServiceStatus);
            }
        }

        /// <summary>
        /// True after any successful call; set false only when the retry after a failure also
        /// fails.
        /// </summary>
        public bool Connected { get; private set; }

        public bool Connect(string shopCode)
        {
            // Stored before the first attempt so later reconnects in the helpers have it.
            _shopCode = shopCode;
            bool returnValue;

            try
            {
                returnValue = proxy.Connect(shopCode);
            }
            catch
            {
                // Connect is retried once on a new channel, and the first exception is discarded.
                proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
                try
                {
                    returnValue = proxy.Connect(shopCode);
                }
                catch (Exception e)
                {
                    Connected = false;
                    NotifyStatusChange();
                    throw new  ServiceClients.ServiceConnectionLostException("Connection to service lost.", e);
                }
            }

            Connected = true;
            OnConnectionEstablished();
            return returnValue;
        }

        public bool Disconnect(string shopCode)
        {
           // proxy.Disconnect binds to the channel that is current when this line runs; after a
           // failure the helper repeats that contract method on the new channel through
           // reflection.
           return TryTwoWayCall<bool, string>(proxy.Disconnect, shopCode);
        }


        public void RegisterComponent(Guid componentGuid)
        {
            // Failures still reach the caller: the helper retries once and then throws
            // ServiceConnectionLostException.
            TryOneWayCall<Guid>(proxy.RegisterComponent, componentGuid);
        }


        public void ModifyRegistration(Guid componentGuid)
        {
            TryOneWayCall<Guid>(proxy.ModifyRegistration, componentGuid);
        }


        public void RemoveRegistration(Guid componentGuid)
        {
            TryOneWayCall<Guid>(proxy.RemoveRegistration, componentGuid);
        }


        public void RegisterMultiple(Guid[] componentIds)
        {
           TryOneWayCall<Guid[]>(proxy.RegisterMultiple, componentIds);
        }





        #endregion

        #region Callback Implementation

        public void RegistrationPending(Guid componentGuid)
        {
            OnRegistrationPending(componentGuid);
        }

        public void RegistrationComplete(Guid componentGuid, RegistrationStatus registrationStatus, DateTimeOffset? registrationDate, string response)
        {
            OnRegistrationCompleted(componentGuid, registrationStatus, registrationDate, response);
        }

        public void Notify(string message)
        {
            OnNotify(message);
        }

        /// <summary>
        /// Also invoked locally by the helpers after a failed retry, so handlers run both for
        /// server notices and for lost connections.
        /// </summary>
        public void NotifyStatusChange()
        {
            OnNotifyStatusChanged();
        }

        public void NotifyCountChange()
        {
            OnNotifyCountChanged();   
        }

        #endregion

        #region Private Helper Methods


        /// <summary>
        /// Used by ServiceStatus. That lambda reads the proxy field each time it runs, so calling
        /// it again after the reconnect reaches the new channel. A delegate bound directly to
        /// another IRegistrationService instance is re-invoked by reflection on the new proxy
        /// instead.
        /// </summary>
        private TReturn TryTwoWayCall<TReturn>(Func<TReturn> method)
        {
            TReturn returnValue;

            try
            {
                returnValue = method();
                Connected = true;
            }
            catch
            {
                // Any exception leads here, including a fault returned by the service, so the
                // operation can reach the service twice.
                proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
                try
                {
                    // A new channel has no session yet, so the stored shop code is sent before the
                    // call is repeated.
                    proxy.Connect(_shopCode);
                    Connected = true;
                    OnConnectionEstablished();
                    returnValue = method.Target is IRegistrationService && method.Target != this
                        ? (TReturn)method.Method.Invoke(proxy, null)
                        : method();
                }
                catch (Exception e)
                {
                    Connected = false;
                    NotifyStatusChange();
                    throw new ServiceClients.ServiceConnectionLostException("Connection to service lost.", e);
                }
            }

            return returnValue;
        }

        private TReturn TryTwoWayCall<TReturn, T>(Func<T, TReturn> method, T param)
        {
            TReturn returnValue;

            try
            {
                returnValue = method(param);
                Connected = true;
            }
            catch
            {
                proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
                try
                {
                    proxy.Connect(_shopCode);
                    Connected = true;
                    OnConnectionEstablished();
                    // Invoking the contract method on proxy repeats the call on the new channel.
                    // Exceptions from this reflective path arrive wrapped in
                    // TargetInvocationException, which becomes the inner exception below.
                    returnValue = (TReturn)method.Method.Invoke(proxy, new object[] { param });
                }
                catch (Exception e)
                {
                    Connected = false;
                    NotifyStatusChange();
                    throw new ServiceClients.ServiceConnectionLostException("Connection to service lost.", e);
                }
            }

            return returnValue;
        }


        private void TryOneWayCall(Action method)
        {
            try
            {
                method();
                Connected = true;
            }
            catch
            {
                proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
                try
                {
                    proxy.Connect(_shopCode);
                    Connected = true;
                    OnConnectionEstablished();
                    method.Method.Invoke(proxy, null);
                }
                catch (Exception e)
                {
                    Connected = false;
                    NotifyStatusChange();
                    throw new ServiceClients.ServiceConnectionLostException("Connection to service lost.", e);
                }
            }
        }

        /// <summary>
        /// Same retry sequence as TryTwoWayCall, with no return value.
        /// </summary>
        private void TryOneWayCall<T>(Action<T> method, T param)
        {
            try
            {
                method(param);
                Connected = true;
            }
            catch
            {
                proxy = factory.CreateChannel(new InstanceContext(this), se.Address);
                try
                {
                    proxy.Connect(_shopCode);
                    Connected = true;
                    OnConnectionEstablished();
                    method.Method.Invoke(proxy, new object[] { param });
                }
                catch (Exception e)
                {
                    Connected = false;
                    NotifyStatusChange();
                    throw new ServiceClients.ServiceConnectionLostException("Connection to Registration Service Lost.", e);
                }
            }
        }

        #endregion
    }
}
