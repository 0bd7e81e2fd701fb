/*
 * Acts as a request-reply WCF client for the OEE service: each public operation hands the matching
 * method of the current channel and its request to a retry helper. On any exception the helper
 * creates a new channel from the stored factory and repeats the same contract method on it by
 * reflection. A second failure is wrapped in a plain Exception. There is no callback, session
 * reconnect or connection state.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.ServiceContracts.Oee;

namespace BRIRAVIK.ServiceClients.Oee
{
    public class OeeClient : IOeeService
    {
        private IOeeService _serviceProxy;
        /// <summary>
        /// Kept for the client's lifetime so a fresh channel can be made after each failure.
        /// </summary>
        private readonly ChannelFactory<IOeeService> _channelFactory;
        private readonly ServiceEndpoint _serviceEndpoint;

        public OeeClient(string serverAddress)
        {
            // Infinite receive timeout with 30-second open, close and send limits.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
            {
                CloseTimeout = new TimeSpan(0, 0, 30),
                OpenTimeout = new TimeSpan(0, 0, 30),
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = new TimeSpan(0, 0, 30),
            };

            _serviceEndpoint = new ServiceEndpoint(ContractDescription.GetContract(typeof(IOeeService)), binding,
               new EndpointAddress(serverAddress));


            _channelFactory = new ChannelFactory<IOeeService>(_serviceEndpoint);

            _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
        }

        /// <summary>
        /// Accepts a caller-built binding, so its timeouts and security settings apply as given.
        /// </summary>
        public OeeClient(BasicHttpBinding binding, EndpointAddress endpointAddress)
        {
            _serviceEndpoint = new ServiceEndpoint(ContractDescription.GetContract(typeof(IOeeService)), binding,
               endpointAddress);

            _channelFactory = new ChannelFactory<IOeeService>(_serviceEndpoint);

            _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
        }

        public SetRunRateResponse SetRunRate(SetRunRateRequest request)
        {
            // The method group binds to the channel current at this moment; if that channel has
            // faulted, the helper still knows which contract method to repeat.
            return TryTwoWayCall(_serviceProxy.SetRunRate, request);
        }

        public RetrieveRunRateResponse RetrieveRunRate(RetrieveRunRateRequest request)
        {
            return TryTwoWayCall(_serviceProxy.RetrieveRunRate, request);
        }

        public NotifyUnitCompleteResponse NotifyUnitComplete(NotifyUnitCompleteRequest request)
        {
            return TryTwoWayCall(_serviceProxy.NotifyUnitComplete, request);
        }

        public StartRunRateResponse StartRunRate(StartRunRateRequest request)
        {
            return TryTwoWayCall(_serviceProxy.StartRunRate, request);
        }

        public StopRunRateResponse StopRunRate(StopRunRateRequest request)
        {
            return TryTwoWayCall(_serviceProxy.StopRunRate, request);
        }

        public RetrieveQuotaResponse RetrieveQuota(RetrieveQuotaRequest request)
        {
            return TryTwoWayCall(_serviceProxy.RetrieveQuota, request);
        }

        public SetQuotaResponse SetQuota(SetQuotaRequest request)
        {
            return TryTwoWayCall(_serviceProxy.SetQuota, request);
        }

        public RetrieveMachineResponse RetrieveMachine(RetrieveMachineRequest request)
        {
            return TryTwoWayCall(_serviceProxy.RetrieveMachine, request);
        }

        private TReturn TryTwoWayCall<TReturn>(Func<TReturn> method)
        {
            TReturn returnValue;

            try
            {
                returnValue = method();
            }
            catch
            {
                _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
                try
                {
                    returnValue = (TReturn)method.Method.Invoke(_serviceProxy, null);
                }
                catch (Exception e)
                {
                    throw new Exception("Connection to Oee Service lost.", e);
                }
            }

            return returnValue;
        }

        /// <summary>
        /// A failed first attempt for any reason, including a service fault, triggers a new channel
        /// and a second send, so the request may be processed twice.
        /// </summary>
        private TReturn TryTwoWayCall<TReturn, T>(Func<T, TReturn> method, T param)
        {
            TReturn returnValue;

            try
            {
                returnValue = method(param);
            }
            catch
            {
                _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
                try
                {
                    // Repeats the same contract method on the new proxy; exceptions raised through
                    // reflection arrive as TargetInvocationException, which becomes the inner
                    // exception below.
                    returnValue = (TReturn)method.Method.Invoke(_serviceProxy, new object[] { param });
                }
                catch (Exception e)
                {
                    // Callers receive System.Exception rather than a communication exception type,
                    // so they must catch Exception to handle a lost service.
                    throw new Exception("Connection to Oee Service lost.", e);
                }
            }

            return returnValue;
        }


        /// <summary>
        /// The one-way helpers follow the same sequence of attempt, new channel and reflective
        /// retry, with no return value.
        /// </summary>
        private void TryOneWayCall(Action method)
        {
            try
            {
                method();
            }
            catch
            {
                _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
                try
                {
                    method.Method.Invoke(_serviceProxy, null);
                }
                catch (Exception e)
                {
                    throw new Exception("Connection to Oee Service lost.", e);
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
                _serviceProxy = _channelFactory.CreateChannel(_serviceEndpoint.Address);
                try
                {
                    method.Method.Invoke(_serviceProxy, new object[] { param });
                }
                catch (Exception e)
                {
                    throw new Exception("Connection to Oee Service lost.", e);
                }
            }
        }

        /// <summary>
        /// Wraps the address in a default BasicHttpBinding with security off, so the timeouts are
        /// the binding defaults rather than the values set by the string constructor.
        /// </summary>
        public static OeeClient GetServiceClient(string serviceAddress)
        {
            return new OeeClient(new BasicHttpBinding(BasicHttpSecurityMode.None), new EndpointAddress(serviceAddress));
        }
    }
}
