/*
 * Hands each outgoing client request and its reply, as text, to a SoapLogger. A new Guid is made
 * per request and carried by WCF to AfterReceiveReply, which pairs the reply with that request.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;

namespace ALRATRA.WcfTraceLogger
{
    public class SoapMessageInspector<T> : IClientMessageInspector where T : Transaction
    {
        private SoapLogger<T> logger;
        
        public SoapMessageInspector(SoapLogger<T> soapLogger)
        {
            logger = soapLogger;
        }

        public Object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel)
        {
            Guid messageId = Guid.NewGuid();
            
            logger.LogRequest(messageId, request == null ? null : request.ToString());

            // WCF passes this Guid back as correlationState to AfterReceiveReply, where it finds
            // the transaction that LogRequest tagged with the same id.
            return messageId;
        }
        
        public void AfterReceiveReply(ref Message reply, Object correlationState)
        {
            if (correlationState is Guid)
            {
                Guid messageId = (Guid)correlationState;           
                logger.LogResponse(messageId, reply == null ? null : reply.ToString());
            }
        }
    }
}
