/*
 * Builds SQL Server Compact connections to a company file from its path, one read-write and one in
 * read-only mode. They are returned unopened, and the caller opens and disposes them.
 */
namespace VALNEVIK.Huxley.Utilities.SQL
{
    using System.Data.SqlServerCe;

    /// <summary>
    ///   Makes connections to company files.
    /// </summary>
    public static class SqlCeFileWrapper
    {
        public static SqlCeConnection GetSqlCeConnection(string filePath)
        {
            return new SqlCeConnection(string.Format("Data Source={0}", filePath));
        }

        public static SqlCeConnection GetSqlCeReadOnlyConnection(string filePath)
        {
            return new SqlCeConnection(string.Format("Data Source={0};Mode=Read Only", filePath));
        }
    }
}
