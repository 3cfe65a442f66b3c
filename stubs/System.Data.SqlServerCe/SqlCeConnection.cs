// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: a connection ("Data Source=path[;Mode=Read Only]").
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString, _path;
        private bool _readOnly;

        static SqlCeConnection() => SQLitePCL.Batteries.Init();

        public SqlCeConnection(string connectionString) => ConnectionString = connectionString;

        internal SqliteConnection Inner { get; private set; }
        internal SqlCeTransaction CurrentTransaction { get; set; }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                // Only Data Source and Mode are read, and only Mode=Read Only changes anything;
                // SQL CE also honors other keywords such as Password, and other modes.
                var builder = new DbConnectionStringBuilder { ConnectionString = value };
                _path = builder.TryGetValue("Data Source", out var path) ? (string)path : "";
                _readOnly = builder.TryGetValue("Mode", out var mode) && "Read Only".Equals((string)mode, StringComparison.OrdinalIgnoreCase);
                _connectionString = value;
            }
        }

        public override string Database => "";
        public override string DataSource => _path;
        public override string ServerVersion => "4.0.8876.1";
        public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;

        // Unlike SQLite, SQL CE creates no file on open, and opens a read-only file only in Read Only mode.
        public override void Open()
        {
            if (!File.Exists(_path))
            {
                throw new SqlCeException("The database file cannot be found. Check the path to the database. [ Data Source = " + _path + " ]");
            }
            if (!_readOnly && File.GetAttributes(_path).HasFlag(FileAttributes.ReadOnly))
            {
                throw new SqlCeException("Access to the database file is not allowed. [ File name = " + _path + " ]");
            }
            Inner = OpenSqlite(_path, _readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite, SqlCeDialect.Views);
        }

        public override void Close()
        {
            CurrentTransaction?.Dispose();
            Inner?.Dispose();
            Inner = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        public new SqlCeTransaction BeginTransaction() => (SqlCeTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

        /// <summary>
        /// The isolation level is ignored and SQLite's default transaction is begun, whereas SQL CE
        /// applies the requested level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            CurrentTransaction = new SqlCeTransaction(this, SqlCeException.Guard(() => Inner.BeginTransaction()));

        public new SqlCeCommand CreateCommand() => new SqlCeCommand(null, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        // Without pooling: a pooled handle would outlive a deleted file.
        internal static SqliteConnection OpenSqlite(string path, SqliteOpenMode mode, string sql)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                SqlCeException.Guard(() =>
                {
                    connection.Open();
                    return command.ExecuteNonQuery();
                });
            }
            return connection;
        }
    }
}
