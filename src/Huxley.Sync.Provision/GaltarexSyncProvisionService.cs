/*
 * Records a local company file as provisioned for one sync scope by storing a new scope id in its
 * scope_info table, and checks whether that record exists. IsProvisioned first asks
 * INFORMATION_SCHEMA whether the table has any columns, so it never queries a missing table.
 * Provision creates the table when needed and inserts the row inside one transaction. Every call
 * opens its own connection from the stored path.
 */
namespace Huxley.Sync.Provision
{
    #region Using Directives

    using System;
    using System.Data.SqlServerCe;
    using System.IO;

    using VALNEVIK.Huxley.Utilities.SQL;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    #endregion

    /// <summary>
    ///   Provisions a local company file for sync: the scope_info table holds this replica's scope id for the sync scope.
    /// </summary>
    public class GaltarexSyncProvisionService : ISyncClientProvisionService
    {
        private const string ScopeName = "valnevik";

        /// <summary>
        /// Counts the table's columns; zero means scope_info doesn't exist yet.
        /// </summary>
        private const string ScopeInfoExistsQuery = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'scope_info'";

        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();

        private readonly string _galtarexFilePath;

        public GaltarexSyncProvisionService(string galtarexFilePath)
        {
            _galtarexFilePath = galtarexFilePath;
        }

        public bool IsProvisioned()
        {
            using (var connection = SqlCeFileWrapper.GetSqlCeConnection(_galtarexFilePath))
            {
                connection.Open();
                using (var command = new SqlCeCommand(ScopeInfoExistsQuery, connection))
                {
                    if ((int)command.ExecuteScalar() == 0)
                    {
                        return false;
                    }
                }

                // True when at least one row names this scope; several rows still count as
                // provisioned.
                using (var command = new SqlCeCommand("SELECT COUNT(*) FROM scope_info WHERE sync_scope_name = @scope", connection))
                {
                    command.Parameters.Add("scope", ScopeName);
                    return (int)command.ExecuteScalar() > 0;
                }
            }
        }

        /// <summary>
        /// Doesn't check IsProvisioned: each call adds another row with a fresh scope id.
        /// </summary>
        public void Provision()
        {
            var scopeId = Guid.NewGuid();
            _log.Information("Provisioning {0} for scope {1} with scope id {2}", _galtarexFilePath, ScopeName, scopeId);

            using (var connection = SqlCeFileWrapper.GetSqlCeConnection(_galtarexFilePath))
            {
                connection.Open();
                // If anything throws before Commit, the transaction is disposed without being
                // committed.
                using (var transaction = connection.BeginTransaction())
                {
                    using (var command = new SqlCeCommand(ScopeInfoExistsQuery, connection) { Transaction = transaction })
                    {
                        if ((int)command.ExecuteScalar() == 0)
                        {
                            // scope_local_id is an identity key counting from 1; scope_id holds
                            // the Guid made above.
                            command.CommandText = "CREATE TABLE scope_info (scope_local_id INT IDENTITY (1,1) NOT NULL PRIMARY KEY, scope_id UNIQUEIDENTIFIER NOT NULL, sync_scope_name NVARCHAR(100) NOT NULL)";
                            command.ExecuteNonQuery();
                        }
                    }

                    using (var command = new SqlCeCommand("INSERT INTO scope_info (scope_id, sync_scope_name) VALUES (@id, @scope)", connection) { Transaction = transaction })
                    {
                        command.Parameters.Add("id", scopeId);
                        command.Parameters.Add("scope", ScopeName);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
        }

        public void MarkAsCheckedInOutReadOnly()
        {
            _log.Information("Marking {0} as checked in/out and read-only", _galtarexFilePath);
            // ORs in ReadOnly so the file's other attributes stay as they were.
            File.SetAttributes(_galtarexFilePath, File.GetAttributes(_galtarexFilePath) | FileAttributes.ReadOnly);
        }
    }
}
