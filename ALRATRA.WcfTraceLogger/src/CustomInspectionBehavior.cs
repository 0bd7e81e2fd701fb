/*
 * Attaches one shared SoapMessageInspector, built around the given SoapLogger, to a client
 * endpoint so that outgoing requests and their replies reach that logger; the validation, binding
 * and dispatch hooks do nothing.
 */
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace ALRATRA.WcfTraceLogger
{
    public class CustomInspectionBehavior<T> : IEndpointBehavior where T : Transaction
    {
        private SoapMessageInspector<T> inspector;

        public CustomInspectionBehavior(SoapLogger<T> soapLogger)
        {
            inspector = new SoapMessageInspector<T>(soapLogger);
        }

        public void Validate(ServiceEndpoint endpoint) { }
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(inspector);
        }
    }
}
