// Stand-in for Microsoft Sync Framework 2.1: a provider over a SQL CE database; every row of every keyed table is a change.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    public class SqlCeSyncProvider : KnowledgeSyncProvider
    {
        private static readonly SyncIdFormatGroup Formats = new SyncIdFormatGroup();

        private readonly Queue<string> _pendingBatchFiles = new Queue<string>();
        private readonly List<string> _writtenBatchFiles = new List<string>();

        public virtual IDbConnection Connection { get; set; }

        public virtual string ScopeName { get; set; }

        // In KB; 0 means never batch.
        public uint MemoryDataCacheSize { get; set; }

        public string BatchingDirectory { get; set; }

        public bool CleanupBatchingDirectory { get; set; }

        public override SyncIdFormatGroup IdFormats => Formats;

        public event EventHandler<DbChangesSelectedEventArgs> ChangesSelected;

        public event EventHandler<DbChangesAppliedEventArgs> ChangesApplied;

        public event EventHandler<DbApplyChangeFailedEventArgs> ApplyChangeFailed;

        public override void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
        {
            _pendingBatchFiles.Clear();
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }
        }

        /// <summary>
        /// The knowledge handed out here is always empty, unlike the real provider, which returns
        /// the stored knowledge of its replica.
        /// </summary>
        public override void GetSyncBatchParameters(out uint batchSize, out SyncKnowledge knowledge)
        {
            batchSize = MemoryDataCacheSize;
            knowledge = new SyncKnowledge();
        }

        /// <summary>
        /// The destination's knowledge is ignored, so every session selects every row again, unlike
        /// the real provider, which enumerates only the changes that the destination's knowledge
        /// lacks.
        /// </summary>
        public override ChangeBatch GetChangeBatch(uint batchSize, SyncKnowledge destinationKnowledge, out object changeDataRetriever)
        {
            // Like the real provider, batching follows this provider's own MemoryDataCacheSize (KB).
            var batch = new ChangeBatch();
            if (_pendingBatchFiles.Count == 0)
            {
                var selected = new DbSyncContext { DataSet = SelectChanges() };
                ChangesSelected?.Invoke(this, new DbChangesSelectedEventArgs(selected));
                byte[] data = Serialize(selected.DataSet);
                if (MemoryDataCacheSize == 0 || data.Length <= MemoryDataCacheSize * 1024L)
                {
                    selected.IsLastBatch = true;
                    batch.SetLastBatch();
                    changeDataRetriever = selected;
                    return batch;
                }

                WriteBatchFiles(selected.DataSet, MemoryDataCacheSize * 1024L, data.Length);
            }

            var context = new DbSyncContext { IsDataBatched = true, BatchFileName = _pendingBatchFiles.Dequeue() };
            if (_pendingBatchFiles.Count == 0)
            {
                context.IsLastBatch = true;
                batch.SetLastBatch();
            }

            changeDataRetriever = context;
            return batch;
        }

        /// <summary>
        /// The resolutionPolicy and syncCallbacks arguments are ignored and no conflicts are
        /// detected, so an existing row is simply overwritten and only an exception raises
        /// ApplyChangeFailed; the real provider detects update and delete conflicts and reports
        /// them through that event.
        /// </summary>
        public override void ProcessChangeBatch(ConflictResolutionPolicy resolutionPolicy, ChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics)
        {
            var source = (DbSyncContext)changeDataRetriever;
            DataSet data = source.DataSet;
            if (source.IsDataBatched)
            {
                using (var stream = File.OpenRead(source.BatchFileName))
                {
                    data = (DataSet)new BinaryFormatter().Deserialize(stream);
                }
            }

            var applied = new DbSyncContext { DataSet = data, BatchFileName = source.BatchFileName, IsDataBatched = source.IsDataBatched, IsLastBatch = source.IsLastBatch };
            if (Connection.State != ConnectionState.Open)
            {
                Connection.Open();
            }

            using (var transaction = Connection.BeginTransaction())
            {
                foreach (DataTable table in data.Tables)
                {
                    var progress = new DbSyncTableProgress(table.TableName);
                    applied.ScopeProgress.TablesProgress.Add(progress);
                    foreach (DataRow row in table.Rows)
                    {
                        try
                        {
                            ApplyRow(table, row, transaction);
                            progress.ChangesApplied++;
                        }
                        catch (Exception ex)
                        {
                            var failed = new DbApplyChangeFailedEventArgs(table.TableName, ex);
                            ApplyChangeFailed?.Invoke(this, failed);
                            if (failed.Action != ApplyAction.Continue)
                            {
                                throw;
                            }

                            progress.ChangesFailed++;
                        }
                    }
                }

                transaction.Commit();
            }

            ChangesApplied?.Invoke(this, new DbChangesAppliedEventArgs(applied));
            if (sessionStatistics != null)
            {
                sessionStatistics.ChangesApplied += (uint)applied.ScopeProgress.TablesProgress.Sum(t => t.ChangesApplied);
                sessionStatistics.ChangesFailed += (uint)applied.ScopeProgress.TablesProgress.Sum(t => t.ChangesFailed);
            }
        }

        public override FullEnumerationChangeBatch GetFullEnumerationChangeBatch(uint batchSize, SyncId lowerEnumerationBound, SyncKnowledge knowledgeForDataRetrieval, out object changeDataRetriever)
        {
            throw new NotSupportedException();
        }

        public override void ProcessFullEnumerationChangeBatch(ConflictResolutionPolicy resolutionPolicy, FullEnumerationChangeBatch sourceChanges, object changeDataRetriever, SyncCallbacks syncCallbacks, SyncSessionStatistics sessionStatistics)
        {
            throw new NotSupportedException();
        }

        public override void EndSession(SyncSessionContext syncSessionContext)
        {
            _pendingBatchFiles.Clear();
            if (Connection.State != ConnectionState.Closed)
            {
                Connection.Close();
            }

            if (CleanupBatchingDirectory)
            {
                _writtenBatchFiles.ForEach(File.Delete);
                _writtenBatchFiles.Clear();
            }
        }

        // All rows of every table with a primary key (except scope_info), tables in the order the database lists them.
        private DataSet SelectChanges()
        {
            var dataSet = new DataSet();
            var keys = new List<string[]>();
            using (var command = Connection.CreateCommand())
            {
                command.CommandText = "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.INDEXES WHERE PRIMARY_KEY = 1";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        keys.Add(new[] { reader.GetString(0), reader.GetString(1) });
                    }
                }
            }

            foreach (var name in keys.Select(k => k[0]).Distinct().Where(n => !n.Equals("scope_info", StringComparison.OrdinalIgnoreCase)))
            {
                var table = dataSet.Tables.Add(name);
                using (var command = Connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM [" + name + "]";
                    using (var reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            table.Columns.Add(reader.GetName(i), reader.GetFieldType(i) ?? typeof(object));
                        }

                        var values = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(values);
                            table.Rows.Add(values);
                        }
                    }
                }

                table.PrimaryKey = keys.Where(k => k[0] == name).Select(k => table.Columns[k[1]]).ToArray();
                table.AcceptChanges();
            }

            return dataSet;
        }

        // Splits the rows, in order, into batch files of about maxBytes each (estimated from the sizes of the whole and the empty DataSet).
        private void WriteBatchFiles(DataSet dataSet, long maxBytes, long totalBytes)
        {
            var rows = dataSet.Tables.Cast<DataTable>().SelectMany(t => t.Rows.Cast<DataRow>()).ToList();
            long schemaBytes = Serialize(dataSet.Clone()).Length;
            int perBatch = (int)Math.Max(1, (maxBytes - schemaBytes) * rows.Count / Math.Max(1, totalBytes - schemaBytes));
            var directory = string.IsNullOrEmpty(BatchingDirectory) ? Path.GetTempPath() : BatchingDirectory;
            Directory.CreateDirectory(directory);
            for (int start = 0; start == 0 || start < rows.Count; start += perBatch)
            {
                var part = dataSet.Clone();
                foreach (var row in rows.GetRange(start, Math.Min(perBatch, rows.Count - start)))
                {
                    part.Tables[row.Table.TableName].ImportRow(row);
                }

                var path = Path.Combine(directory, "sync-" + Guid.NewGuid().ToString("N") + ".batch");
                File.WriteAllBytes(path, Serialize(part));
                _pendingBatchFiles.Enqueue(path);
                _writtenBatchFiles.Add(path);
            }
        }

        // UPDATE by primary key; INSERT with all values when no row was updated.
        private void ApplyRow(DataTable table, DataRow row, IDbTransaction transaction)
        {
            // Rows are only updated or inserted here, so a row deleted on one side is never
            // deleted on the other, unlike the real provider, which sends deletes from its
            // tombstone tracking.
            var columns = table.Columns.Cast<DataColumn>().ToList();
            var set = columns.Except(table.PrimaryKey).DefaultIfEmpty(table.PrimaryKey[0]);
            using (var update = Connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = "UPDATE [" + table.TableName + "] SET "
                    + string.Join(", ", set.Select(c => "[" + c.ColumnName + "] = " + AddParameter(update, row[c])))
                    + " WHERE " + string.Join(" AND ", table.PrimaryKey.Select(c => "[" + c.ColumnName + "] = " + AddParameter(update, row[c])));
                if (update.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            using (var insert = Connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO [" + table.TableName + "] (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]"))
                    + ") VALUES (" + string.Join(", ", columns.Select(c => AddParameter(insert, row[c]))) + ")";
                insert.ExecuteNonQuery();
            }
        }

        private static string AddParameter(IDbCommand command, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@p" + command.Parameters.Count;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter.ParameterName;
        }

        private static byte[] Serialize(DataSet dataSet)
        {
            dataSet.RemotingFormat = SerializationFormat.Binary;
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, dataSet);
                return stream.ToArray();
            }
        }
    }
}
