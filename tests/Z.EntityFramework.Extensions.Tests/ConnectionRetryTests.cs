using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Xunit;
using Z.BulkOperations;

namespace Z.EntityFramework.Extensions.Tests
{
    /// <summary>The opener of a factory's connection retries a transient SQL Server error RetryCount times.</summary>
    public class ConnectionRetryTests
    {
        /// <summary>A connection whose first opens fail with error 4060, which counts as transient.</summary>
        private class FailingConnection : DbConnection
        {
            public int Failures;
            public int Opens;
            private ConnectionState state = ConnectionState.Closed;

            public override string ConnectionString { get; set; }
            public override string Database => "";
            public override string DataSource => "";
            public override string ServerVersion => "";
            public override ConnectionState State => state;
            public override void ChangeDatabase(string databaseName) { }
            public override void Close() { state = ConnectionState.Closed; }
            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
            protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }

            public override void Open()
            {
                if (++Opens <= Failures)
                {
                    var error = typeof(SqlError).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single(c => c.GetParameters().Length == 8).Invoke(new object[] { 4060, (byte)0, (byte)11, "", "Cannot open database", "", 0, null });
                    var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
                    typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(errors, new[] { error });
                    throw (SqlException)typeof(SqlException).GetMethod("CreateException", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null).Invoke(null, new object[] { errors, "" });
                }

                state = ConnectionState.Open;
            }
        }

        [Fact]
        public void A_factory_connection_is_retried_RetryCount_times_after_a_transient_error()
        {
            var connection = new FailingConnection { Failures = 1 };

            using (var opener = new RetryingConnectionOpener(new BulkOperation { ConnectionFactory = () => connection, RetryCount = 1 }))
            {
                Assert.Equal(ConnectionState.Open, opener.Connection.State);
            }

            connection = new FailingConnection { Failures = 2 };
            Assert.Throws<Exception>(() => new RetryingConnectionOpener(new BulkOperation { ConnectionFactory = () => connection, RetryCount = 1 }));
            Assert.Equal(2, connection.Opens);
        }
    }
}
