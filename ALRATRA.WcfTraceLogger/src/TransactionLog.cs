using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ALRATRA.WcfTraceLogger
{
    /// <summary>
    /// The log of all transactions happening for a SOAP Service. The log is a list of transactions. Each Transaction instance contains infomation about a single transaction.
    /// </summary>
    [DataContract]
    public class TransactionLog<T> where T : Transaction
    {
        /// <summary>
        /// Kept in insertion order, so index 0 is the oldest entry, and that is the one the
        /// capacity check removes first.
        /// </summary>
        [DataMember]
        private List<T> transactions;

        [DataMember(Name = "path")]
        private String path;
        [DataMember(Name = "traceFolder")]
        private String traceFolder;
        [DataMember(Name = "logName")]
        private String logName;

        /// <summary>
        /// Not a data member, so it is null after deserialization. The property below creates it
        /// lazily for that reason.
        /// </summary>
        private object _lock;
        private object transactionLock {
            get {
                return _lock ?? (_lock = new object());
            }
        }

        /// <summary>
        /// Upper bound on the number of kept entries. It is serialized, so a loaded index keeps the
        /// capacity it was saved with.
        /// </summary>
        [DataMember(Name = "capacity")]
        private int capacity = 10000;

        /// <summary>
        /// The constructor of the class.
        /// </summary>
        /// <param name="path">the root path for logging.</param>
        /// <param name="logName">the file name for index.</param>
        /// <param name="traceFolder">the name of the folder to keep all request and response traces.</param>
        public TransactionLog(String path, String logName, String traceFolder)
		{
            transactions = new List<T>();
            this.path = path;
            this.traceFolder = traceFolder;
            this.logName = logName;
        }

        private List<T> Snapshot()
        {
            lock (transactionLock)
            {
                return transactions.ToList();
            }
        }

        public string GetRequestPath(String id)
        {
            // Works on a snapshot copy, so the search does not walk the live list while another
            // thread changes it.
            if (Snapshot().Any(x => x.ID == id))
                return path + "\\" + traceFolder + "\\" + id + ".request.xml";
            else
                return null;
        }

        public string GetResponsePath(String id)
        {
            // Returns null both for an unknown ID and for a transaction with no reply yet.
            T tran = Snapshot().FirstOrDefault(x => x.ID == id);
            if (tran != null)
            {
                if (tran.HasResponse)
                {
                    return path + "\\" + traceFolder + "\\" + id + ".response.xml";
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves the log of all transactions sorted by timestamp.
        /// </summary>
        /// <returns>A List of Transaction.</returns>
        public List<T> GetLogIndex()
        {
            lock (transactionLock)
            {
                // Returns a sorted copy, so callers never hold the live list.
                return transactions.OrderBy(x => x.Timestamp).ToList();
            }
        }

        /// <summary>
        /// Adds a request to the log.
        /// </summary>
        /// <param name="detail">The Transaction associated with the Log.</param>
        /// <param name="request">The content of the request.</param>
        public void LogRequest(T detail, String request)
        {
            // Collects matches first, because removing while enumerating the list itself would
            // throw.
            List<T> redundants = Snapshot().Where(x => x.ID == detail.ID).ToList();
            foreach (T redundant in redundants)
            {
                RemoveTransaction(redundant);
            }
            AddTransaction(detail, request);
            // Trims from the front. With a capacity of 10000, the 10001st entry evicts the oldest
            // one together with its files.
            while (transactions.Count > capacity)
            {
                RemoveTransaction(transactions[0]);
            }
            // The index file is rewritten in full after every request.
            Serialize();
        }

        /// <summary>
        /// Adds a response to the log.
        /// </summary>
        /// <param name="transaction">The Transaction associated with the Log.</param>
        /// <param name="response">The content of the response.</param>
        public void LogResponse(T transaction, String response)
        {
            if (transaction != null)
            {
                AddResponse(transaction, response);
            }
            // Runs even when the transaction is null, so the index is still rewritten.
            Serialize();
        }

        private void AddResponse(T transaction, String response)
        {
            // The flag is set before the write, so the index can report a reply whose file failed
            // to write.
            transaction.HasResponse = true;
                            
            // Write the response to file, ignore errors

            // If the write failed, this method is having a fail safe behvaiour... 
            // Only the file will not exists but wcf call is still successful

            try
            {
                File.WriteAllText(path + "\\" + traceFolder + "\\" + transaction.ID + ".response.xml", response);
            }
            catch { }
        }

        private void AddTransaction(T transaction, String request)
        {
            lock (transactionLock)
            {
                transactions.Add(transaction);
            }

            // Create a file with the request content and delete an eventually existing response file with the same transaction ID.
            // All errors are ignored.

            try
            {
                File.WriteAllText(path + "\\" + traceFolder + "\\" + transaction.ID + ".request.xml", request);
                // A response file left over from an earlier transaction with the same ID is
                // removed, so an old reply is not paired with the new request.
                File.Delete(path + "\\" + traceFolder + "\\" + transaction.ID + ".response.xml");
            }
            catch { /* Ignore error. Just in time deletion of redundant transaction */ }
        }

        private void RemoveTransaction(T transaction)
        {
            lock (transactionLock)
            {
                // Remove matches by reference equality, since Transaction does not override
                // Equals.
                transactions.Remove(transaction);            
            }

            // Delete all files with the given transaction ID.
            // All errors are ignored.

            try
            {
                File.Delete(path + "\\" + traceFolder + "\\" + transaction.ID + ".request.xml");
                File.Delete(path + "\\" + traceFolder + "\\" + transaction.ID + ".response.xml");
            }
            catch { /* Ignore error. Just in time deletion of redundant transaction */ }
        }

        /// <summary>
        /// Serializes this instance e.g. persists it to the file system.
        /// </summary>
        public void Serialize()
        {
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(TransactionLog<T>));
                
                // FileMode.Create truncates any existing index. A failed write can leave it
                // partial, and errors are swallowed.
                using (FileStream stream = new FileStream(path + "\\" + logName, FileMode.Create, FileAccess.Write))
                {
                    using (XmlWriter writer = XmlWriter.Create(stream))
                    {
                        serializer.WriteObject(writer, this);
                        writer.Close();
                        stream.Close();
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Deserializes a TransactionLog at the specified path whose name is defined by logName.
        /// </summary>
        /// <param name="path">the root directory of the log.</param>
        /// <param name="logName">the file name of the log.</param>
        /// <returns>A TransactionLog who is an deserialized representation of the file with the specified name at the specified path.</returns>
        public static TransactionLog<T> Deserialize(String path, String logName)
        {
            TransactionLog<T> log = null;
            
            try{
                DataContractSerializer serializer = new DataContractSerializer(typeof(TransactionLog<T>));

                using (FileStream stream = new FileStream(path + "\\" + logName, FileMode.Open, FileAccess.Read))
                {
                    using (XmlReader reader = XmlReader.Create(stream))
                    {
                        log = (TransactionLog<T>)serializer.ReadObject(reader);
                        // An index written with no list member loads with a null list, so an empty
                        // one is put in its place.
                        if (log.transactions == null) // if transactions list is null, SOAP Logger can not be used correctly.
                            log.transactions = new List<T>();
                        reader.Close();
                        stream.Close();
                    }
                }
            }
            catch 
            {
                // Any read or parse failure yields null, and the caller then starts a fresh, empty
                // log.
                return null;
            }
            return log;
        }
    }
}
