// Stand-in for SQL Server Compact: SqlCeConnection opens the database file through
// Mono.Data.Sqlite and enlists in System.Transactions like SQL CE does.
using System.Data.Common;
using System.Transactions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Connection to a database file, given as "Data Source=file.sdf;".
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private SqliteConnection _inner;
        private SqliteTransaction _transaction;

        /// <summary>
        /// Takes a SQL CE connection string such as "Data Source=file.sdf;".
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => GetDataSource(ConnectionString);

        public override string ServerVersion => _inner.ServerVersion;

        public override ConnectionState State => _inner == null ? ConnectionState.Closed : ConnectionState.Open;

        /// <summary>
        /// The open SQLite connection that commands run on.
        /// </summary>
        internal SqliteConnection Inner => _inner;

        /// <summary>
        /// Opens the file, failing if it is missing; inside a TransactionScope the connection
        /// runs in a SQLite transaction that the scope commits or rolls back.
        /// </summary>
        public override void Open()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = DataSource,
                Version = 3,
                FailIfMissing = true,
                Enlist = false
            };
            _inner = new SqliteConnection(builder.ToString());
            _inner.Open();

            if (Transaction.Current != null)
            {
                _transaction = _inner.BeginTransaction();
                Transaction.Current.EnlistVolatile(new TransactionEnlistment(this, _inner, _transaction), EnlistmentOptions.None);
            }
        }

        /// <summary>
        /// Closes the connection; while a transaction is pending the SQLite connection stays
        /// open until the scope ends, and is closed then.
        /// </summary>
        public override void Close()
        {
            if (_inner != null && _transaction == null)
            {
                _inner.Dispose();
            }
            _inner = null;
            _transaction = null;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The file named by "Data Source" in a SQL CE connection string.
        /// </summary>
        internal static string GetDataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return (string)builder["Data Source"];
        }

        /// <summary>
        /// Commits or rolls back the SQLite transaction when the TransactionScope ends.
        /// </summary>
        private sealed class TransactionEnlistment : IEnlistmentNotification
        {
            private readonly SqlCeConnection _owner;
            private readonly SqliteConnection _connection;
            private readonly SqliteTransaction _transaction;

            public TransactionEnlistment(SqlCeConnection owner, SqliteConnection connection, SqliteTransaction transaction)
            {
                _owner = owner;
                _connection = connection;
                _transaction = transaction;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment)
            {
                preparingEnlistment.Prepared();
            }

            public void Commit(Enlistment enlistment)
            {
                _transaction.Commit();
                End(enlistment);
            }

            public void Rollback(Enlistment enlistment)
            {
                _transaction.Rollback();
                End(enlistment);
            }

            public void InDoubt(Enlistment enlistment)
            {
                Rollback(enlistment);
            }

            /// <summary>
            /// Closes the SQLite connection if its owner was closed during the transaction.
            /// </summary>
            private void End(Enlistment enlistment)
            {
                if (_owner._transaction == _transaction)
                {
                    _owner._transaction = null;
                }
                else
                {
                    _connection.Dispose();
                }
                enlistment.Done();
            }
        }
    }
}
