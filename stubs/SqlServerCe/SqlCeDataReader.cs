// Stand-in for SQL Server Compact: SqlCeDataReader reads SQLite results through Mono.Data.Sqlite
// and gives integer expressions such as count(*) as Int32, like SQL CE.
using System.Collections;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Forward-only reader over a query result. Columns keep the type they were declared with
    /// (int, bigint, nvarchar, datetime); integer values of columns without a declared type,
    /// such as count(*), come back as Int32.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            _inner = inner;
        }

        public override int Depth => _inner.Depth;

        public override int FieldCount => _inner.FieldCount;

        public override bool HasRows => _inner.HasRows;

        public override bool IsClosed => _inner.IsClosed;

        public override int RecordsAffected => _inner.RecordsAffected;

        public override object this[int ordinal] => GetValue(ordinal);

        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read()
        {
            return _inner.Read();
        }

        public override bool NextResult()
        {
            return _inner.NextResult();
        }

        public override void Close()
        {
            _inner.Close();
        }

        public override DataTable GetSchemaTable()
        {
            return _inner.GetSchemaTable();
        }

        /// <summary>
        /// The column value; an Int64 from a column without a declared type becomes Int32.
        /// </summary>
        public override object GetValue(int ordinal)
        {
            var value = _inner.GetValue(ordinal);
            if (value is long && string.IsNullOrEmpty(_inner.GetDataTypeName(ordinal)))
            {
                return checked((int)(long)value);
            }
            return value;
        }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }

        public override int GetInt32(int ordinal)
        {
            return (int)GetValue(ordinal);
        }

        public override long GetInt64(int ordinal)
        {
            return (long)GetValue(ordinal);
        }

        public override string GetString(int ordinal)
        {
            return (string)GetValue(ordinal);
        }

        public override DateTime GetDateTime(int ordinal)
        {
            return (DateTime)GetValue(ordinal);
        }

        public override bool IsDBNull(int ordinal)
        {
            return _inner.IsDBNull(ordinal);
        }

        public override int GetOrdinal(string name)
        {
            return _inner.GetOrdinal(name);
        }

        public override string GetName(int ordinal)
        {
            return _inner.GetName(ordinal);
        }

        public override string GetDataTypeName(int ordinal)
        {
            return _inner.GetDataTypeName(ordinal);
        }

        public override Type GetFieldType(int ordinal)
        {
            return _inner.GetFieldType(ordinal);
        }

        public override bool GetBoolean(int ordinal)
        {
            return _inner.GetBoolean(ordinal);
        }

        public override byte GetByte(int ordinal)
        {
            return _inner.GetByte(ordinal);
        }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override char GetChar(int ordinal)
        {
            return _inner.GetChar(ordinal);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override decimal GetDecimal(int ordinal)
        {
            return _inner.GetDecimal(ordinal);
        }

        public override double GetDouble(int ordinal)
        {
            return _inner.GetDouble(ordinal);
        }

        public override float GetFloat(int ordinal)
        {
            return _inner.GetFloat(ordinal);
        }

        public override Guid GetGuid(int ordinal)
        {
            return _inner.GetGuid(ordinal);
        }

        public override short GetInt16(int ordinal)
        {
            return _inner.GetInt16(ordinal);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }
    }
}
