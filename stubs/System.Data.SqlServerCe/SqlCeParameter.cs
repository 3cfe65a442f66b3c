// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: a parameter, named with or without '@'.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeParameter : DbParameter
    {
        public SqlCeParameter() { }

        public SqlCeParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// DbType is stored but never used when binding, unlike SQL CE, which converts the value to
        /// it.
        /// </summary>
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        public override void ResetDbType() => DbType = default;

        internal static string Bare(string name) => (name ?? "").TrimStart('@');

        // A Guid is bound as upper-case "D" text, a bool as 0/1.
        internal SqliteParameter ToSqlite() => new SqliteParameter("@" + Bare(ParameterName),
            Value is Guid guid ? guid.ToString("D").ToUpperInvariant() : Value is bool flag ? (flag ? 1 : 0) : Value ?? DBNull.Value);
    }
}
