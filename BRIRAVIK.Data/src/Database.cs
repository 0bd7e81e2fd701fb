/*
 * Central access point for the Entity Framework context: it holds the process-wide connection
 * string, diagnoses connection failures and hands out new contexts. Assigning a changed, non-blank
 * connection string runs TestConnection at once. That call fills ConnectionError and
 * HasConnectionError, which callers read afterwards. Each getEntities overload builds a fresh
 * context; when the process was started with a /debug argument, the context's SQL is routed
 * through LogSql into a shared text file. Version and TableExists open their own short-lived
 * contexts from the stored connection string, so that string must be set before they are used.
 */
using System;
using System.Data.Entity.Core;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;


using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Data.Entity;
using System.Globalization;
using System.Linq.Expressions;
using System.Linq;
using ALRATRA.Logging;

namespace BRIRAVIK.Data
{
    public static class Database
    {
        /// <summary>
        /// Guards LogSql so that contexts running on different threads in debug mode append to the
        /// log file one at a time.
        /// </summary>
        private static object myLock = new object();
        /// <summary>
        /// Backing field for sqlConnectionString; TestConnection reads it directly rather than
        /// through the property.
        /// </summary>
        private static string _sqlConnectionString;

        public static bool AuditingDisabled { get; set; } = false;

        static Database()
        {


            // Runs once, before the first use of any Database member: it registers the licence
            // with the Entity Framework Classic manager and throws if validation fails. A failure
            // therefore surfaces as a type initializer error on that first access.
            Z.EntityFramework.Classic.EntityFrameworkManager.AddLicense("YOUR_LICENSE_NAME", "YOUR_LICENSE_KEY");
            string error;
            if (!Z.EntityFramework.Classic.EntityFrameworkManager.ValidateLicense(out error))
                throw new Exception(error);

        }

        #region Connection Management
        // Handle the exceptions for the database that currently been loaded.

        public static string ConnectionError { get; private set; }
        /// <summary>
        /// TestConnection resets and rebuilds both values; they keep their last state until a
        /// different connection string is assigned.
        /// </summary>
        public static bool HasConnectionError { get; private set; }

        // Retrieve the version of the database
        public static Version Version
        {
            get
            {
                try
                {
                    using (LORRANIA6Entities context = new LORRANIA6Entities(sqlConnectionString))
                    {
                        // Passed to GetDatabaseVersion, and the result is read back from Value
                        // after the call.
                        ObjectParameter version = new ObjectParameter("Version", typeof(Decimal));
                        version.Value = 1.00001;
                        context.GetDatabaseVersion(version);

                        // Formats with the invariant culture so the separator is always a dot
                        // whatever the machine locale; for example 6.2 gives "6.2" rather than
                        // "6,2", which Version would reject. A value such as 6.10 comes back as
                        // "6.1", so its minor part is 1.
                        var versionText = Convert.ToDouble(version.Value).ToString(CultureInfo.InvariantCulture);
                        // Version needs at least a major and a minor part, so a whole number such
                        // as 6 becomes "6.0" and parses as 6.0.
                        return new Version(versionText.Contains(".") ? versionText : versionText + ".0");
                    }

                }
                catch (Exception)
                {
                    // Any failure, such as an unreachable server, reaches the caller unchanged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Reports whether the table mapped to entity type T can be queried. It runs an existence
        /// query and treats an EntityCommandExecutionException from that query as absence;
        /// exceptions of any other type propagate.
        /// </summary>
        public static bool TableExists<T>()
        {
            try
            {
                using (LORRANIA6Entities context = new LORRANIA6Entities(sqlConnectionString))
                {
                    // The result of Any is discarded; only whether the query executes matters.
                    context.Set(typeof(T)).OfType<T>().Any();
                    return true;
                }
            }
            catch (EntityCommandExecutionException)
            {
                return false;
            }
        }

        /// <summary>
        /// Assigning the same value again does nothing, so no new test runs. A blank value is
        /// stored but not tested, which leaves the previous ConnectionError and HasConnectionError
        /// in place.
        /// </summary>
        public static string sqlConnectionString
        {
            get { return _sqlConnectionString; }
            set
            {
                if (value != _sqlConnectionString)
                {
                    _sqlConnectionString = value;
                    if (!string.IsNullOrWhiteSpace(_sqlConnectionString))
                    {
                        try
                        {
                            // Any exception escaping the diagnostics is swallowed, so assigning
                            // the property does not throw; the outcome is read from
                            // ConnectionError and HasConnectionError instead.
                            TestConnection();
                        }
                        catch (Exception)
                        {



                        }
                    }

                }
            }
        }

        /// <summary>
        /// Diagnoses the current connection string in stages, appending one line per finding to
        /// ConnectionError and setting HasConnectionError on any failure. It first tries a direct
        /// open and returns with an empty error if that works. Otherwise it checks network
        /// availability, pings the host, opens the same server's master database and finally the
        /// target database. It stops early when the ping throws or when the master or target
        /// connection fails.
        /// </summary>
        private static void TestConnection()
        {
            ConnectionError = string.Empty;
            HasConnectionError = false;

            using (System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(_sqlConnectionString))
            {
                try
                {
                    // A successful open means nothing else needs checking. An exception here is
                    // ignored because the later stages rebuild a more specific message.
                    sqlConnection.Open();

                    if (sqlConnection.State == System.Data.ConnectionState.Open)
                        return;
                }
                catch (Exception) { }

            }
            // let's see if there is a problem with the network conection

            System.Net.NetworkInformation.NetworkInterface[] networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            // A missing network flags an error, but the checks continue, so the ping and
            // connection stages still add their own lines.
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                ConnectionError += "Network adapter appears to be disconnected. Please check your network cables." + Environment.NewLine;
                HasConnectionError = true;
            }
            else
            {
                ConnectionError += "Network adapters detected" + Environment.NewLine;
            }
            //retrieve host from connection string and ping the host

            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(_sqlConnectionString, @"(?:Data Source|Server|Address|Network Address)=([^\\;:,]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (matches.Count > 0)
            {
                var host = matches[0].Groups[1].Value;

                // A one-character host, such as "." from "Data Source=.\SQLEXPRESS", is not
                // pinged.
                if (host.Length > 1) // exclude local connections
                {
                    System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                    try
                    {
                        System.Net.NetworkInformation.PingReply reply = ping.Send(host);
                        // A reply whose status is anything other than Success flags the error but
                        // lets the later stages run; only an exception from Send ends the method.
                        if (reply != null && reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                        {
                            ConnectionError += "Unable to establish network connection to server: " + host + " - Ping Status: " + reply.Status.ToString() + Environment.NewLine;
                            HasConnectionError = true;
                        }
                        else
                        {
                            ConnectionError += "Connection to server host established." + Environment.NewLine;
                        }
                    }
                    catch (Exception ex)
                    {
                        ConnectionError += "-----------------------" + Environment.NewLine;
                        ConnectionError += "Unable to establish network connection to server: " + host + Environment.NewLine;
                        // probably a ping error
                        ConnectionError += "Please verify server address and make sure it is up and running" + Environment.NewLine;
                        HasConnectionError = true;
                        ConnectionError += "-----------------------" + Environment.NewLine;

                        // Concatenates the messages from the outermost to the innermost exception.
                        // After the loop, ex refers to the innermost one, and that is what gets
                        // logged alongside the combined text.
                        string message = ex.Message + Environment.NewLine;
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                            message += ex.Message + Environment.NewLine;

                        }
                        Logger.LogException(ex, message);
                        return;
                    }

                }

            }

            // let's see if we can connect to the server 
            string sqlConnectionStringMaster = System.Text.RegularExpressions.Regex.Replace(_sqlConnectionString, @"(.*Initial Catalog=)([^;]*)(.*)", "$1master$3");
            //now connect to master database

            using (System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(sqlConnectionStringMaster))
            {
                // The master string is the original with only the Initial Catalog value swapped,
                // so "Server=x;Initial Catalog=Prod;User ID=u" becomes "Server=x;Initial
                // Catalog=master;User ID=u". The match is case-sensitive: a string without that
                // exact keyword is left unchanged, and this stage then opens the original target
                // instead.
                try
                {
                    sqlConnection.Open();
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                    {
                        ConnectionError += "Unable to open connection to database. Make sure your database is up and running.  Contact your database administrator." + Environment.NewLine;
                        HasConnectionError = true;
                    }
                    else
                    {
                        ConnectionError += "Connection to Master database successful." + Environment.NewLine;
                    }

                }
                catch (System.Data.SqlClient.SqlException dbex)
                {
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    ConnectionError += "Unable to connect to master database." + Environment.NewLine;
                    // Known SqlException numbers get a short fixed explanation, and any other
                    // number falls back to the driver's own message. A failure here returns, so
                    // the target database stage is not attempted.
                    switch (dbex.Number)
                    {
                        case 2:
                            ConnectionError += "Sql server nor found, offline or access denied" + Environment.NewLine;
                            break;
                        case 17:
                            ConnectionError += "Sql server does not exist or access denied" + Environment.NewLine;
                            break;
                        case 4060:
                            ConnectionError += "Offline or Invalid Database" + Environment.NewLine;
                            break;
                        case 18456:
                            ConnectionError += "Sql login failed" + Environment.NewLine;
                            break;
                        case 1205:
                            ConnectionError += "Sql deadlock victim" + Environment.NewLine;
                            break;
                        default:
                            ConnectionError += dbex.Message + Environment.NewLine;
                            break;
                    }
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    HasConnectionError = true;
                    return;
                }
                catch (Exception ex)
                {
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    ConnectionError += "Unable to connect to master database. Make sure your database is up and running. Contact your database administrator." + Environment.NewLine;
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    HasConnectionError = true;
                    string message = ex.Message + Environment.NewLine;
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                        message += ex.Message + Environment.NewLine;

                    }
                    Logger.LogException(ex, message);
                    return;
                }

            }


            // finally, try to connect to the actual database
            using (System.Data.SqlClient.SqlConnection sqlConnection = new System.Data.SqlClient.SqlConnection(_sqlConnectionString))
            {
                // Reached only when master opened. The same number-to-message mapping is applied,
                // naming the target database taken from the connection.
                try
                {
                    sqlConnection.Open();
                    if (sqlConnection.State != System.Data.ConnectionState.Open)
                    {
                        ConnectionError += "Unable to open connection to database: " + sqlConnection.Database + " Pleas contact your database administrator." + Environment.NewLine;
                        HasConnectionError = true;
                    }

                }
                catch (System.Data.SqlClient.SqlException dbex)
                {
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    ConnectionError += "Unable to connect to database: " + sqlConnection.Database + Environment.NewLine;
                    switch (dbex.Number)
                    {
                        case 2:
                            ConnectionError += "Sql server nor found, offline or access denied" + Environment.NewLine;
                            break;
                        case 17:
                            ConnectionError += "Sql server does not exist or access denied" + Environment.NewLine;
                            break;
                        case 4060:
                            ConnectionError += "Offline or Invalid Database" + Environment.NewLine;
                            break;
                        case 18456:
                            ConnectionError += "Sql login failed" + Environment.NewLine;
                            break;
                        case 1205:
                            ConnectionError += "Sql deadlock victim" + Environment.NewLine;
                            break;
                        default:
                            ConnectionError += dbex.Message + Environment.NewLine;
                            break;
                    }
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    HasConnectionError = true;
                    return;
                }
                catch (Exception ex)
                {
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    ConnectionError += "Unable to connect to database: " + sqlConnection.Database + "  Contact your database administrator." + Environment.NewLine;
                    ConnectionError += "-----------------------" + Environment.NewLine;
                    HasConnectionError = true;
                    string message = ex.Message + Environment.NewLine;
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                        message += ex.Message + Environment.NewLine;

                    }
                    Logger.LogException(ex, message);
                    return;
                }

            }

        }


        public static bool DisableAuditing { get; set; }
        #endregion

        /// <summary>
        /// Builds a new context from an explicit connection string, independent of
        /// sqlConnectionString; null is rejected but an empty string is passed through. The caller
        /// owns the returned context and must dispose it.
        /// </summary>
        public static LORRANIA6Entities getEntities(string sqlConnString)
        {
            if (sqlConnString == null)
                throw new ArgumentException("sqlConnString can not be null");

            LORRANIA6Entities LORRANIAContext;
            try
            {
                LORRANIAContext = new LORRANIA6Entities(sqlConnString);
                // The /debug check lowercases each argument, so /DEBUG also matches. When it is
                // present, every SQL statement the context logs is appended to SqlLog.txt through
                // LogSql.
                if (Environment.GetCommandLineArgs().Any(arg => arg.ToLower() == "/debug"))
                    LORRANIAContext.Database.Log = LogSql;

            }
            catch (Exception ex)
            {
                throw ex;

            }

            return LORRANIAContext;
        }
        /// <summary>
        /// Opens the log file in append mode for each entry and closes it again, under myLock so
        /// concurrent contexts don't collide on the file. The path is built from the current
        /// working directory at the moment of each call.
        /// </summary>
        internal static void LogSql(string s)
        {
            lock (myLock)
            {
                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(Environment.CurrentDirectory + "\\SqlLog.txt", true))
                {
                    writer.WriteLine(s);
                }
            }
        }


        /// <summary>
        /// Same flow as the string overload, but the builder itself is handed to the context
        /// constructor; only null is checked here.
        /// </summary>
        public static LORRANIA6Entities getEntities(SqlConnectionStringBuilder sqlBuilder)
        {
            if (sqlBuilder == null)
                throw new ArgumentException("sqlBuilder can not be null");

            LORRANIA6Entities LORRANIAContext;
            try
            {
                LORRANIAContext = new LORRANIA6Entities(sqlBuilder);

                if (Environment.GetCommandLineArgs().Any(arg => arg.ToLower() == "/debug"))
                    LORRANIAContext.Database.Log = LogSql;


            }
            catch (Exception ex)
            {
                throw ex;

            }

            return LORRANIAContext;
        }

        /// <summary>
        /// Uses the stored sqlConnectionString and throws InvalidOperationException if it is null
        /// or empty; a whitespace-only string passes this check. HasConnectionError is not
        /// consulted, so a context is returned even after a failed connection test.
        /// </summary>
        public static LORRANIA6Entities getEntities()
        {
            if (sqlConnectionString == null || sqlConnectionString == string.Empty)
                throw new InvalidOperationException("sqlConnectionString must be initialized before calling getEntities()");

            LORRANIA6Entities LORRANIAContext;
            try
            {
                LORRANIAContext = new LORRANIA6Entities(sqlConnectionString);

                if (Environment.GetCommandLineArgs().Any(arg => arg.ToLower() == "/debug"))
                    LORRANIAContext.Database.Log = LogSql;

            }
            catch (Exception ex)
            {
                throw ex;

            }

            return LORRANIAContext;
        }

    }


}
