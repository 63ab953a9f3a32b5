// Stand-in for SQL Server Compact: SqlCeEngine creates the database file, handing on to SQLite
// through Mono.Data.Sqlite.
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Creates the database named by a SQL CE connection string.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        /// <summary>
        /// Takes a SQL CE connection string such as "Data Source=file.sdf;".
        /// </summary>
        public SqlCeEngine(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Creates an empty database file; like SQL CE, throws if the file already exists.
        /// </summary>
        public void CreateDatabase()
        {
            var fileName = SqlCeConnection.GetDataSource(_connectionString);
            if (File.Exists(fileName))
            {
                throw new SqliteException(string.Format("The database file already exists. [ File name = {0} ]", fileName));
            }
            SqliteConnection.CreateFile(fileName);
        }

        /// <summary>
        /// Nothing to release; kept for the using pattern of SQL CE.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
