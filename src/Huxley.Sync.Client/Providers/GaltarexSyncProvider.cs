/*
 * Extends the SQL Server Compact sync provider for one local file so that each sync session
 * applies changes with its foreign key constraints dropped, then restores them. On an upward sync,
 * BeginSession first compares the file's constraints with those parsed from the embedded
 * CreateFKConstraints script for its schema version and recreates missing ones. The first
 * ProcessChangeBatch runs the matching DeleteFKConstraints script, ChangesApplied events collect
 * the tables that received rows, and EndSession reseeds those tables' identities and reruns the
 * create script in one transaction. The schema version is read lazily from DbVersionInfo on first
 * use.
 */
namespace Huxley.Sync.Client.Providers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlServerCe;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Huxley.Sync.Core.Providers;

    using Microsoft.Synchronization;
    using Microsoft.Synchronization.Data;
    using Microsoft.Synchronization.Data.SqlServerCe;

    using VALNEVIK.Huxley.API;
    using VALNEVIK.Huxley.Utilities;
    using VALNEVIK.Huxley.Utilities.FileSystem;
    using VALNEVIK.Huxley.Utilities.SQL;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    /// <summary>
    /// Two instance fields link the session hooks: _fkConstraintsDisabled ties the first
    /// ProcessChangeBatch to EndSession, and _tablesModified ties ChangesApplied events to the
    /// reseed in EndSession, with BeginSession clearing it.
    /// </summary>
    public class GaltarexSyncProvider : SqlCeSyncProvider
    {
        #region Other Variables

        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// App setting key read by GetBatchSize; a value, when present and not blank, must parse as
        /// an unsigned 32-bit integer.
        /// </summary>
        private const string SyncBatchSizeConfigEntry = "syncBatchSize";

        // Query String: SqlCe
        private const string ForeignKeyConstraintsQuery = "SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS";
        /// <summary>
        /// Multiline, so each match starts at a line beginning with ALTER TABLE and runs to the
        /// first semicolon; the second bracketed name is captured. For example, ALTER TABLE
        /// [Orders] ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ...; captures
        /// FK_Orders_Customers, and group 0 holds the whole statement.
        /// </summary>
        private static readonly Regex FindForeignKeysRegEx = new Regex(
            "^ALTER\\sTABLE\\s\\[[^\\]]+\\][^\\[]+\\[(?<constraint>[^\\]]+)\\][^;]+;",
            RegexOptions.Multiline | RegexOptions.Compiled);

        // this field holds the list of foreign key constraints that should be there.
        // it is lazily populated from the create FK constraints resource script.
        private readonly Lazy<Dictionary<string, string>> _expectedForeignKeyConstraints;

        // we can't retrieve the schema version until we connect,
        // but we can read it lazily at the time of use since we're guaranteed to be connected by then.
        private readonly Lazy<int> _schemaVersion;

        /// <summary>
        /// Table names gathered from ChangesApplied events during the current session; the same
        /// name can be added more than once, so the reseed step deduplicates them.
        /// </summary>
        private readonly List<string> _tablesModified;
        /// <summary>
        /// Set only after the drop script commits and cleared only after EndSession commits the
        /// recreation, so a failed drop leaves it false and a failed EndSession leaves it true for
        /// the next session.
        /// </summary>
        private bool _fkConstraintsDisabled;

        // this helps us know whether we're syncing UP or DOWN.
        private readonly SyncDirection _syncDirection;

        /// <summary>
        /// ThreadStatic, so each thread keeps its own count; BeginSession adds one, EndSession
        /// subtracts one, and the value is only written to debug output.
        /// </summary>
        [ThreadStatic]
        private static int _countOfBatches;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Order matters here: Connection must be assigned before the schema version lazy is built,
        /// because GetSchemaVersion captures it and throws ArgumentNullException at once if it is
        /// null.
        /// </summary>
        public GaltarexSyncProvider(string galtarexFilePath, SyncDirection syncDirection)
        {
            ScopeName = "valnevik";
            _syncDirection = syncDirection;
            // The batch size from configuration, or 10240 by default, becomes the base provider's
            // MemoryDataCacheSize.
            MemoryDataCacheSize = GetBatchSize();
            Connection = SqlCeFileWrapper.GetSqlCeConnection(galtarexFilePath);
            // GetSchemaVersion(Connection) returns a Func<int>, so the DbVersionInfo query does
            // not run here but the first time Value is read.
            _schemaVersion = new Lazy<int>(GetSchemaVersion(Connection));

            // Reading this lazy's Value also forces the schema version, so the first
            // EnsureForeignKeyConstraints call can run both the query and the script parse.
            _expectedForeignKeyConstraints = new Lazy<Dictionary<string, string>>(() => GetForeignKeyConstraintsFromResource(_schemaVersion.Value));
            _tablesModified = new List<string>();
            ChangesApplied += WhenChangesApplied;
            ApplyChangeFailed += WhenApplyFailed;
            ChangesSelected += WhenSelectedChanges;
        }

        /// <summary>
        /// Events whose DataSet is null are ignored; otherwise the selected changes' DataSet is
        /// passed through TransformDateTimeToUnspecified before the base provider sends it on.
        /// </summary>
        private static void WhenSelectedChanges(object sender, Microsoft.Synchronization.Data.DbChangesSelectedEventArgs e)
        {
            if (e.Context.DataSet == null)
            {
                return;
            }

            e.Context.DataSet.TransformDateTimeToUnspecified();
        }

        /// <summary>
        /// Opens the connection if needed and returns scope_id from the first row of scope_info,
        /// leaving the connection open; with no row, ExecuteScalar yields null and the Guid cast
        /// throws.
        /// </summary>
        public Guid GetPeerId()
        {
            using (var cmd = Connection.CreateCommand())
            {
                if (Connection.State != ConnectionState.Open)
                {
                    Connection.Open();
                }

                cmd.CommandText = "SELECT scope_id FROM scope_info";
                var guid = (Guid)cmd.ExecuteScalar();
                Log.Debug("Peer id is {0}", guid);
                return guid;
            }
        }

        /// <summary>
        /// A missing or blank setting gives 10240; a value such as "5000" gives 5000, while
        /// non-numeric or negative text makes Convert.ToUInt32 throw.
        /// </summary>
        private static uint GetBatchSize()
        {
            var batchSizeConfiguration = System.Configuration.ConfigurationManager.AppSettings[SyncBatchSizeConfigEntry];
            if (!string.IsNullOrWhiteSpace(batchSizeConfiguration))
            {
                return Convert.ToUInt32(batchSizeConfiguration);
            }
            return 10240u;
        }

        #endregion

        #region Sync Session

        /// <summary>
        /// On upward syncs the constraint repair runs before the base session starts; the table
        /// list is cleared so EndSession only reseeds tables changed in this session.
        /// </summary>
        public override void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
        {
            if (_syncDirection == SyncDirection.Up)
            {
                EnsureForeignKeyConstraints();
            }

            _countOfBatches++;
            DebugOutputDetails("Count of batches opened {0}", _countOfBatches);
            _tablesModified.Clear();
            base.BeginSession(position, syncSessionContext);
        }

        /// <summary>
        /// The drop script runs at most once per session, in its own committed transaction, before
        /// the first batch reaches the base provider; later batches skip it because the flag is
        /// already set.
        /// </summary>
        public override void ProcessChangeBatch(
            ConflictResolutionPolicy resolutionPolicy,
            ChangeBatch sourceChanges,
            object changeDataRetriever,
            SyncCallbacks syncCallbacks,
            SyncSessionStatistics sessionStatistics)
        {
            if (!_fkConstraintsDisabled)
            {
                try
                {
                    using (var transaction = Connection.BeginTransaction())
                    {
                        DisableFkConstraints(transaction);
                        transaction.Commit();
                    }
                    
                    _fkConstraintsDisabled = true;
                }
                catch (Exception ex)
                {                    
                    // The connection is closed and the flag stays false before the exception
                    // propagates, so a later batch would attempt the drop again.
                    Connection.Close();
                    Log.ErrorException("Failed to disable FK constraints. This file is corrupt.", ex);
                    throw;
                }
            }

            base.ProcessChangeBatch(resolutionPolicy, sourceChanges, changeDataRetriever, syncCallbacks, sessionStatistics);
        }

        /// <summary>
        /// Only counts are compared, so equal counts return without checking names. Otherwise each
        /// expected constraint whose name the file lacks is created inside one transaction; any
        /// failure rolls all of them back and rethrows, and the connection is closed afterwards
        /// either way. For example, 120 expected and 118 actual runs the statements for the names
        /// missing from the file.
        /// </summary>
        private void EnsureForeignKeyConstraints()
        {
            // query the db to get the actual constraints
            var actualConstraints = GetActualForeignKeyConstraints();
            // Parsed from the CreateFKConstraints resource for this file's schema version, keyed
            // by constraint name.
            var expectedConstraints = _expectedForeignKeyConstraints.Value;
            if (actualConstraints.Count == expectedConstraints.Count)
            {
                return;
            }

            Log.Warning(string.Format("File has missing foreign key constraints. Expected = {0}, Actual = {1}", expectedConstraints.Count, actualConstraints.Count));

            // see which constraints are missing and recreate them
            var expectedMissing = expectedConstraints.Keys.Except(actualConstraints);
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            var transaction = Connection.BeginTransaction();
            try
            {
                // Each value is the full text matched by FindForeignKeysRegEx, ending in its
                // semicolon with no line break after it, so ExecuteQuery runs it as a single
                // command.
                foreach (var sql in expectedMissing.Select(key => expectedConstraints[key]))
                {
                    Log.Debug(string.Format("Creating missing FK constraint {0}", sql));
                    ExecuteQuery(sql, transaction);
                }
                transaction.Commit();
            }
            catch (Exception ex)
            {
                Log.ErrorException("Failed to recreate FK constraints. This file is corrupt.", ex);
                transaction.Rollback();
                throw;
            }
            finally
            {
                if (Connection.State == ConnectionState.Open)
                {
                    Connection.Close();
                }
            }
        }

        /// <summary>
        /// Reads every CONSTRAINT_NAME from INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS into a set,
        /// so a repeated name counts once, and closes the connection whether or not it was open on
        /// entry.
        /// </summary>
        private HashSet<string> GetActualForeignKeyConstraints()
        {
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }

            var actualConstraints = new HashSet<string>();

            using (var command = Connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = ForeignKeyConstraintsQuery;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        actualConstraints.Add((string)reader["CONSTRAINT_NAME"]);
                    }
                }
            }

            Connection.Close();
            return actualConstraints;
        }

        #region Sync Closing

        /// <summary>
        /// The base session ends first; only if this session dropped the constraints are identities
        /// reseeded and the create script run, both in one transaction, with the flag cleared only
        /// after the commit.
        /// </summary>
        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            _countOfBatches--;

            DebugOutputDetails("Count of batches opened after close {0}", _countOfBatches);

            base.EndSession(syncSessionContext);
            if (!_fkConstraintsDisabled)
            {
                return;
            }

            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
            var transaction = Connection.BeginTransaction();
            try
            {
                SetIdentityValueForBatch(Connection, transaction);
                EnableFkConstraints(transaction);                
                transaction.Commit();
                _fkConstraintsDisabled = false;
            }
            catch (Exception ex)
            {
                // Rollback undoes both the reseed and the constraint script, and the flag stays
                // true.
                Log.ErrorException("Something weird happened, rolling back operations (reseed and enabling foreign keys).", ex);
                transaction.Rollback();
                throw;
            }
            finally
            {
                Connection.Close();
            }
        }

        /// <summary>
        /// Records tables whose progress shows at least one applied change; tables with zero
        /// applied changes are not reseeded later.
        /// </summary>
        private void WhenChangesApplied(object sender, DbChangesAppliedEventArgs e)
        {
            var context = e.Context;

            var changedTables =
                context.ScopeProgress.TablesProgress
                    .Where(table => table.ChangesApplied > 0)
                    .Select(table => table.TableName)
                    .ToArray();

            _tablesModified.AddRange(changedTables);
        }

        /// <summary>
        /// Every failed change is answered with ApplyAction.Continue, so a failed row does not stop
        /// the session.
        /// </summary>
        private static void WhenApplyFailed(object sender, DbApplyChangeFailedEventArgs e)
        {
            e.Action = ApplyAction.Continue;
        }

        #endregion

        #endregion

        #region Overrides

        /// <summary>
        /// Sealed so no derived class can override it; the constructor assigns it and its value
        /// feeds the schema version query.
        /// </summary>
        public sealed override IDbConnection Connection
        {
            get
            {
                return base.Connection;
            }

            set
            {
                base.Connection = value;
            }
        }

        /// <summary>
        /// Sealed for the same reason as Connection, since the constructor assigns it.
        /// </summary>
        public sealed override string ScopeName
        {
            get
            {
                return base.ScopeName;
            }

            set
            {
                base.ScopeName = value;
            }
        }

        #endregion

        #region Methods

        // This method exists so that it will stay away from the entity framework and any possible caching
        // To differ with other connection please name the connection passed in a object indicating what would it do
        // For example: connection4ReseedIdentity
        // Reseeding isn't like fk constraints it needs to allow new records to be inserted during reseeding.
        // We thus make sure the method is encapsulated within batchsize by calling it per table.
        protected void SetIdentityValueForBatch(IDbConnection connection, IDbTransaction transaction)
        {
            // Runs once per distinct changed table; the primary key list and seeded table list are
            // fetched again inside the loop through the given transaction.
            Log.Debug("Reseeding identity");
            // Distinct is needed because ChangesApplied events can add the same table name several
            // times in one session.
            foreach (var table in _tablesModified.Distinct())
            {
                var primaryKeys = GaltarexSyncProviderHelper.GetPrimaryKeysForTables((SqlCeConnection)connection, (SqlCeTransaction)transaction);
                var tablesWithSeeds = GaltarexSyncProviderHelper.GetTablesWithSeed((SqlCeConnection)connection, (SqlCeTransaction)transaction);
                ReseedIdentityInTable(table, (SqlCeConnection)connection, (SqlCeTransaction)transaction, primaryKeys, tablesWithSeeds);
            }
        }

        /// <summary>
        /// Tables missing from the seed list are skipped. Otherwise the identity is reset to one
        /// past the highest primary key value: a highest id of 41 reseeds the table to 42.
        /// </summary>
        private void ReseedIdentityInTable(string tableName, SqlCeConnection connection, SqlCeTransaction transaction, PrimaryKeyList primaryKeys, SeededTableList seeds)
        {
            if (!seeds.ContainsTable(tableName))
            {
                return;
            }

            var primaryKeyName = primaryKeys.GetPrimaryKeyName(tableName);

            var highestId = GaltarexSyncProviderHelper.GetMaxId(tableName, connection, transaction, primaryKeyName);

            var resetIdTo = highestId + 1;
            GaltarexSyncProviderHelper.ReseedIdentityForTable(tableName, connection, transaction, primaryKeyName, resetIdTo);

            Log.Debug("Reseed table {0} to {1}", tableName, resetIdTo);
        }

        /// <summary>
        /// Runs the DeleteFKConstraints script for the file's schema version inside the caller's
        /// transaction; a schema version of 5 selects
        /// Huxley.Sync.Client.Resources.v5.DeleteFKConstraints.sql.
        /// </summary>
        private void DisableFkConstraints(IDbTransaction transaction)
        {
            var resourceName = GetDeleteFKConstraintsResourceName(GetSchemaVersion());
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new HuxleyApplicationException(ExceptionCodes.GenericException, "Unable to find FK Constraint resources for version.");
            }

            RunResourceScript(resourceName, transaction);

            Log.Debug("Disabling Foreign key constraints");
        }

        /// <summary>
        /// Does nothing unless the constraints were dropped this session; otherwise runs the
        /// CreateFKConstraints script, the same one EnsureForeignKeyConstraints parses, in the
        /// caller's transaction.
        /// </summary>
        private void EnableFkConstraints(IDbTransaction transaction)
        {
            if (!_fkConstraintsDisabled)
            {
                return;
            }

            var resourceName = GetCreateFKConstraintsResourceName(GetSchemaVersion());
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new HuxleyApplicationException(ExceptionCodes.GenericException, "Unable to find FK Constraint resources for version.");
            }

            RunResourceScript(resourceName, transaction);

            Log.Debug("Enabling constraints");
        }

        private void RunResourceScript(string resourceName, IDbTransaction transaction)
        {
            string script = GetManifestResourceAsString(resourceName);

            ExecuteQuery(script, transaction);
        }

        /// <summary>
        /// Opens the connection if needed and runs each statement produced by SanitizeScript as its
        /// own command. For "A;\r\nGO\r\nB;\r\n" the pieces are "A", "GO\r\nB" and an empty tail;
        /// GO\r\n is stripped from the second, giving "B", and the empty tail is skipped.
        /// </summary>
        private void ExecuteQuery(string sqlStmt, IDbTransaction transaction)
        {
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }

            foreach (var statement in SanitizeScript(sqlStmt).Where(statement => !string.IsNullOrWhiteSpace(statement.Replace("GO\r\n", string.Empty))))
            {
                using (var cmd = Connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    // replace GO placed by RedGate (not completely necessary but kept to ensure we get the same script as that created by redgate
                    cmd.CommandText = statement.Replace("GO\r\n", string.Empty);
                    // Each command joins the caller's transaction, so a rollback there undoes
                    // every statement of the script.
                    cmd.Transaction = transaction;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Splits on a semicolon followed by CRLF, dropping the semicolon, and removes CRLF
        /// followed by GO from each piece; a script using bare LF line endings is not split.
        /// </summary>
        private static IEnumerable<string> SanitizeScript(string script)
        {
            return Regex.Split(script, ";\r\n").Select(s => s.Replace("\r\nGO", string.Empty)).ToArray();
        }

        /// <summary>
        /// Picks the first embedded resource whose name contains the given text, throws if none
        /// does, and returns its full content read through a StreamReader.
        /// </summary>
        internal static string GetManifestResourceAsString(string resource)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(r => r.Contains(resource));

            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new HuxleyApplicationException(ExceptionCodes.GenericException);
            }

            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new HuxleyApplicationException(ExceptionCodes.ArgumentExceptionNoParamName, "Unable to find resource: " + resource);
                }

                using (var sr = new StreamReader(stream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// A schema version of 5 gives Huxley.Sync.Client.Resources.v5.CreateFKConstraints.sql; the
        /// delete variant below differs only in the file name.
        /// </summary>
        internal static string GetCreateFKConstraintsResourceName(int schemaVersion)
        {
            return $"Huxley.Sync.Client.Resources.v{schemaVersion}.CreateFKConstraints.sql";
        }

        internal static string GetDeleteFKConstraintsResourceName(int schemaVersion)
        {
            return $"Huxley.Sync.Client.Resources.v{schemaVersion}.DeleteFKConstraints.sql";
        }

        /// <summary>
        /// Returns every manifest resource name embedded in this assembly.
        /// </summary>
        internal static string[] ResourceNames()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceNames();
        }

        /// <summary>
        /// Builds a map from constraint name to its full ALTER TABLE statement; a constraint name
        /// appearing twice in the script makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, string> GetForeignKeyConstraintsFromResource(int schemaVersion)
        {
            var result = new Dictionary<string, string>();
            var sql = GetCreateFKResourceAsString(schemaVersion);
            foreach (Match match in FindForeignKeysRegEx.Matches(sql))
            {
                var script = match.Groups[0].Value;
                var constraintName = match.Groups["constraint"].Value;
                result.Add(constraintName, script);
            }

            return result;
        }

        /// <summary>
        /// Appends the managed thread id and this thread's batch counter; Debug.WriteLine emits
        /// only when the assembly is built with DEBUG defined.
        /// </summary>
        private static void DebugOutputDetails(string message)
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;
            Debug.WriteLine(message + "   -   On Thread: " + threadId +
                             "  :  Opens: " + _countOfBatches + "  :  ");
        }

        private static void DebugOutputDetails(string format, params object[] args)
        {
            DebugOutputDetails(string.Format(format, args));
        }

        internal static string GetCreateFKResourceAsString(int schemaVersion)
        {
            var resourceName = GetCreateFKConstraintsResourceName(schemaVersion);
            return GetManifestResourceAsString(resourceName);
        }

        internal static string GetDeleteFKResourceAsString(int schemaVersion)
        {
            var resourceName = GetDeleteFKConstraintsResourceName(schemaVersion);
            return GetManifestResourceAsString(resourceName);
        }

        /// <summary>
        /// The first call runs the DbVersionInfo query through the Lazy; later calls return the
        /// cached value.
        /// </summary>
        internal int GetSchemaVersion()
        {
            return _schemaVersion.Value;
        }

        /// <summary>
        /// Validates the connection at once but defers the query into the returned delegate, which
        /// opens the connection if needed and leaves it open afterwards.
        /// </summary>
        internal Func<int> GetSchemaVersion(IDbConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            return () =>
                {
                    int schemaVersion;
                    using (var command = connection.CreateCommand())
                    {
                        if (connection.State != ConnectionState.Open)
                        {
                            connection.Open();
                        }

                        // Query String: SqlCe
                        command.CommandText = "SELECT MAX(SchemaMajorVersion) FROM DbVersionInfo";

                        // MAX over no rows, or only null values, returns DBNull; its cast to int
                        // throws InvalidCastException, and that case falls back to
                        // DatabaseSchemaVersion.Current.Major.
                        var version = command.ExecuteScalar();
                        try
                        {
                            schemaVersion = (int)version;
                        }
                        catch (InvalidCastException)
                        {
                            // Older files do not have this version, so it will be null.
                            return DatabaseSchemaVersion.Current.Major;
                        }

                        Log.Debug("SchemaVersion is {0}", schemaVersion);
                    }

                    return schemaVersion;
                };
        }

        #endregion
    }
}
