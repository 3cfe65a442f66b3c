// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: creates an empty database file.
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine
    {
        private readonly string _path;

        public SqlCeEngine(string connectionString) => _path = new SqlCeConnection(connectionString).DataSource;

        public void CreateDatabase()
        {
            if (File.Exists(_path))
            {
                throw new SqlCeException("File already exists. Try using a different database name. [ File name = " + _path + " ]");
            }
            SqlCeConnection.OpenSqlite(_path, SqliteOpenMode.ReadWriteCreate, SqlCeDialect.Bookkeeping).Dispose();
        }
    }
}
