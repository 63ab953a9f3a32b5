// Stand-in for SQL Server Compact: SqlCeCommand strips SQL CE table hints and hands the SQL on to
// SQLite through Mono.Data.Sqlite.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// SQL statement with @name parameters, run on a SqlCeConnection.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        /// <summary>
        /// Table hints such as "with (updlock)", which SQLite does not know.
        /// </summary>
        private static readonly Regex TableHint = new Regex(@"\s+with\s*\(\s*\w+(\s*,\s*\w+)*\s*\)", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _inner = new SqliteCommand();

        public override string CommandText { get; set; }

        public override int CommandTimeout
        {
            get => _inner.CommandTimeout;
            set => _inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => _inner.CommandType;
            set => _inner.CommandType = value;
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => null;
            set => throw new NotSupportedException();
        }

        public override void Cancel()
        {
            _inner.Cancel();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            return GetInner().ExecuteNonQuery();
        }

        /// <summary>
        /// First column of the first row, converted as the reader does; null when no row comes
        /// back.
        /// </summary>
        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(GetInner().ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The SQLite command with the SQL rewritten and the connection's SQLite connection set.
        /// </summary>
        private SqliteCommand GetInner()
        {
            _inner.Connection = ((SqlCeConnection)DbConnection).Inner;
            _inner.CommandText = TableHint.Replace(CommandText, string.Empty);
            return _inner;
        }
    }
}
