// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: a transaction.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeTransaction : DbTransaction
    {
        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            Connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }
        public new SqlCeConnection Connection { get; }
        protected override DbConnection DbConnection => Connection;
        /// <summary>
        /// This is always Serializable here, whatever was asked for, unlike SQL CE, which reports
        /// the level the transaction began with (ReadCommitted by default).
        /// </summary>
        public override IsolationLevel IsolationLevel => IsolationLevel.Serializable;

        public override void Commit() => End(true);

        public override void Rollback() => End(false);

        protected override void Dispose(bool disposing)
        {
            if (disposing && Inner != null) End(false);
            base.Dispose(disposing);
        }

        private void End(bool commit)
        {
            if (Inner == null)
            {
                throw new InvalidOperationException("This SqlCeTransaction has completed; it is no longer usable.");
            }
            SqlCeException.Guard(() =>
            {
                if (commit) Inner.Commit(); else Inner.Rollback();
                return 0;
            });
            Inner.Dispose();
            Inner = null;
            if (Connection.CurrentTransaction == this) Connection.CurrentTransaction = null;
        }
    }
}
