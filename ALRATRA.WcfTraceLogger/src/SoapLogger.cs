using System;
using System.IO;
using System.Linq;  
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ALRATRA.WcfTraceLogger
{
    /// <summary>
    /// The SoapLogger class. Used to register calls made from a Client to the logger. Logging is done automatically when used in conjunction with a CustomInspectionBehavior.
    /// </summary>
    public class SoapLogger<T> where T : Transaction
    {
        private TransactionLog<T> _log;
        /// <summary>
        /// Holds transactions reported ahead of their request, matched first in first out in the
        /// order they were reported.
        /// </summary>
        private ConcurrentQueue<T> pendingTransactions;
        private List<T> waitingForReply;
        private String _path;


        /// <summary>
        /// Shared by all loggers with the same T. A second logger for the same service name
        /// replaces the first in this map.
        /// </summary>
        public static Dictionary<String,SoapLogger<T>> SoapLoggers { get; set; }

        public String Path
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// The constructor for the class.
        /// </summary>
        /// <param name="logFileName">the file name for the index.</param>
        /// <param name="traceFolder">the file name for the folder to keep traces.</param>
        /// <param name="serviceName">the name of the SOAP Service the client wants to send and log requests to.</param>
		public SoapLogger(String logFileName, String traceFolder, String serviceName)
        {
            if (SoapLoggers == null) SoapLoggers = new Dictionary<string, SoapLogger<T>>();
            if (SoapLoggers.ContainsKey(serviceName))
            {
                SoapLoggers[serviceName]=this;
            }
            else
            {
                SoapLoggers.Add(serviceName, this);
            }
            pendingTransactions = new ConcurrentQueue<T>();
            waitingForReply = new List<T>();

            // Determine directory of running assembly.

            String assembly = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
            
            // Files go beside the entry executable. GetEntryAssembly can be null in some hosts,
            // such as unmanaged ones; then this assembly's folder is used.
            _path = System.IO.Path.GetDirectoryName(assembly);
            try
            {
                if (!Directory.Exists(_path + "\\" + traceFolder))
                {
                    Directory.CreateDirectory(_path + "\\" + traceFolder);
                }
            }
            catch { }
            // An unreadable or missing index starts a new log. A loaded log keeps its own saved
            // folder and capacity.
            _log = TransactionLog<T>.Deserialize(_path, logFileName) ?? new TransactionLog<T>(_path, logFileName, traceFolder);
        }

        /// <summary>
        /// Adds the reported transaction to a queue until the actual SOAP request-Message arrives.
        /// </summary>
        /// <param name="transaction">The Transaction of the report. It includes some information about the corresponding and not yet logged request.</param>
        public void ReportTransaction(T transaction)
        {
            pendingTransactions.Enqueue(transaction);
        }
        
        /// <summary>
        /// Adds the transaction and the given request to the log.
        /// </summary>
        /// <param name="messageId">Guid corresponding to the transaction.</param>
        /// <param name="request">The content of the request.</param>
        public void LogRequest(Guid messageId, String request)
        {
            T transaction;
            // With nothing reported, the request is not logged. Each request uses up exactly one
            // reported transaction.
            if (pendingTransactions.TryDequeue(out transaction))
            {
                transaction.MessageId = messageId;
                if (_log == null)
                    return;
                _log.LogRequest(transaction, request);
                // Checks against a snapshot copy. The check and the Add are synchronized on the list.
                lock (waitingForReply)
                {
                    if (!waitingForReply.ToList().Contains(transaction))
                    {
                        waitingForReply.Add(transaction);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the transaction and the given response to the log.
        /// </summary>
        /// <param name="messageId">Guid corresponding to the transaction.</param>
        /// <param name="response">The content of the response.</param>
        public void LogResponse(Guid messageId, String response)
        {
            // A reply with no match, for example after a restart or a skipped request, is dropped.
            lock (waitingForReply)
            {
                T transaction = waitingForReply.ToList().FirstOrDefault(t => t.MessageId == messageId);
                if (transaction != null)
                {
                    _log.LogResponse(transaction, response);
                    waitingForReply.Remove(transaction);
                }
            }
        }

        public List<T> GetLogIndex()
        {
            return _log.GetLogIndex();
        }

        public String GetRequestPath(String id)
        {
            return _log.GetRequestPath(id);
        }

        public String GetResponsePath(String id)
        {
            return _log.GetResponsePath(id);
        }
    }
}
