// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: a command in SQL CE's dialect.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlCeConnection Connection { get; set; }
        public new SqlCeTransaction Transaction { get; set; }
        public new SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        protected override DbConnection DbConnection { get => Connection; set => Connection = (SqlCeConnection)value; }
        protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (SqlCeTransaction)value; }
        protected override DbParameterCollection DbParameterCollection => Parameters;

        /// <summary>
        /// Cancel and Prepare do nothing in this stub; in SQL CE, Prepare compiles the command for
        /// reuse, while here every execution translates and builds it anew.
        /// </summary>
        public override void Cancel() { }

        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        public override int ExecuteNonQuery()
        {
            using (var command = Build())
            {
                return SqlCeException.Guard(command.ExecuteNonQuery);
            }
        }

        // Null when there is no row.
        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public new SqlCeDataReader ExecuteReader() => (SqlCeDataReader)ExecuteDbDataReader(CommandBehavior.Default);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var command = Build();
            return new SqlCeDataReader(SqlCeException.Guard(() => command.ExecuteReader(behavior)), command);
        }

        // Without a Transaction of its own the command joins the connection's open one, as SQL CE allows.
        private SqliteCommand Build()
        {
            if (Connection?.Inner == null)
            {
                throw new InvalidOperationException("The command requires an open connection.");
            }
            var command = Connection.Inner.CreateCommand();
            command.CommandText = SqlCeDialect.Translate(CommandText);
            command.Transaction = Transaction?.Inner ?? Connection.CurrentTransaction?.Inner;
            foreach (SqlCeParameter parameter in Parameters)
            {
                command.Parameters.Add(parameter.ToSqlite());
            }
            return command;
        }
    }
}
