/*
 * Creates sample company files in a shared temporary folder and runs one SQL statement at a time
 * against such a file. Each SQL helper opens its own connection and disposes it before returning,
 * so no connection stays open between calls.
 */
using System;
using System.Data.SqlServerCe;
using System.IO;
using Huxley.Sync.Samples;
using VALNEVIK.Huxley.Utilities.SQL;

namespace Huxley.Sync.Client.Tests
{
    /// <summary>
    /// Sample company files in a temporary folder, and SQL run on them.
    /// </summary>
    internal static class TestFiles
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "huxley-tests");

        public static string NewCompanyFile(out Guid dataFileGuid)
        {
            // CreateDirectory does nothing when the folder already exists, so every call can
            // safely ensure it.
            Directory.CreateDirectory(Folder);
            // A fresh GUID in N format (32 hex digits, no dashes) names each file, so files from
            // separate calls don't collide.
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".galtarex");
            dataFileGuid = SampleCompanyFile.Create(path);
            return path;
        }

        public static string NewCompanyFile()
        {
            Guid dataFileGuid;
            return NewCompanyFile(out dataFileGuid);
        }

        public static object Scalar(string path, string sql)
        {
            using (var connection = SqlCeFileWrapper.GetSqlCeConnection(path))
            {
                connection.Open();
                using (var command = new SqlCeCommand(sql, connection))
                {
                    // ExecuteScalar returns the first column of the first row, or null when the
                    // query returns no rows.
                    return command.ExecuteScalar();
                }
            }
        }

        public static int Execute(string path, string sql)
        {
            using (var connection = SqlCeFileWrapper.GetSqlCeConnection(path))
            {
                connection.Open();
                using (var command = new SqlCeCommand(sql, connection))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }
    }
}
