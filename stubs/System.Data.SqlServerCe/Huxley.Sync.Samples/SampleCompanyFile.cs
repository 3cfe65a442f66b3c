// Stand-in for a company file of the desktop accounting program, made with the SQL Server Compact stand-in over SQLite.
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Text.RegularExpressions;

namespace Huxley.Sync.Samples
{
    public static class SampleCompanyFile
    {
        // Creates the file (which must not exist) from SampleCompanyFile.sql; returns its new data file guid.
        public static Guid Create(string path)
        {
            var dataFileGuid = Guid.NewGuid();
            string script;
            using (var stream = typeof(SampleCompanyFile).Assembly.GetManifestResourceStream("Huxley.Sync.Samples.SampleCompanyFile.sql"))
            using (var reader = new StreamReader(stream))
            {
                script = reader.ReadToEnd();
            }
            new SqlCeEngine("Data Source=" + path).CreateDatabase();
            using (var connection = new SqlCeConnection("Data Source=" + path))
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var statement in Regex.Split(script, @";[ \t]*\r?$", RegexOptions.Multiline))
                    {
                        if (string.IsNullOrWhiteSpace(statement)) continue;
                        using (var command = new SqlCeCommand(statement, connection) { Transaction = transaction })
                        {
                            command.Parameters.Add("DataFileGuid", dataFileGuid);
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            return dataFileGuid;
        }
    }
}
