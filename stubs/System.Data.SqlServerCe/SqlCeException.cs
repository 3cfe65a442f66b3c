// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: every SQLite error surfaces as this.
using System.Data.Common;
using System.Runtime.Serialization;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// No Errors collection or NativeError, unlike SQL CE's class; just a message and inner
    /// exception.
    /// </summary>
    [Serializable]
    public class SqlCeException : DbException
    {
        public SqlCeException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        protected SqlCeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        internal static T Guard<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw new SqlCeException(e.Message, e);
            }
        }
    }
}
