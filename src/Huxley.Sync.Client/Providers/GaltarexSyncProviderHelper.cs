/*
 * Reads schema metadata from a SQL Server Compact database through INFORMATION_SCHEMA and changes
 * identity columns. Each call runs on the connection and transaction the caller passes in. The
 * single-table helpers return a primary key column name, whether a table has an auto-increment
 * seed, and the current maximum of a column, and they can restart an identity at a chosen value.
 * Two bulk queries read the same metadata for all tables at once into PrimaryKeyList and
 * SeededTableList, which then answer per-table lookups in memory without further queries.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace Huxley.Sync.Client.Providers
{
	public class GaltarexSyncProviderHelper
	{
		/// <summary>
		/// ExecuteScalar returns only the first matching row, so a key over several columns yields
		/// one column name, and a table without a primary key yields null.
		/// </summary>
		public static string GetPrimaryKeyName(string tableName, SqlCeConnection connection, SqlCeTransaction transaction)
		{
			const string Query = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.INDEXES WHERE PRIMARY_KEY = 1 AND TABLE_NAME = @table";
			using (var pkNameCommand = new SqlCeCommand(Query, connection) {Transaction = transaction})
			{
				pkNameCommand.Parameters.Add("table", tableName);
				return (string) pkNameCommand.ExecuteScalar();
			}
		}

		/// <summary>
		/// Returns true when any column of the table has a non-null AUTOINC_SEED; ExecuteScalar
		/// gives null when no row matches.
		/// </summary>
		public static bool NeedReseed(string tableName, SqlCeConnection connection, SqlCeTransaction transaction)
		{
			const string Query = "SELECT AUTOINC_SEED FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND AUTOINC_SEED IS NOT NULL";
			using (var command = new SqlCeCommand(Query, connection) { Transaction = transaction })
			{
				command.Parameters.Add("table", tableName);
				var seed = command.ExecuteScalar();
				return seed != null;
			}
		}

        public static int GetMaxId(string tableName, SqlCeConnection connection, SqlCeTransaction transaction, string columnName)
		{
            // Identifiers can't be passed as parameters, so they are escaped and placed inside
            // brackets.
            var query = string.Format("SELECT MAX([{1}]) FROM [{0}]", EscapeIdentifier(tableName), EscapeIdentifier(columnName));
			using (var command = new SqlCeCommand(query, connection) { Transaction = transaction })
			{
                var result = command.ExecuteScalar();
                // MAX over an empty table gives DBNull, which is reported as 0.
                return DBNull.Value.Equals(result) ? 0 : (int)result;
            }
		}

		public static void ReseedIdentityForTable(string tableName, SqlCeConnection connection, SqlCeTransaction transaction, string columnName, int nextId)
		{
			// For example, nextId 42 produces IDENTITY (42, 1), so the next inserted row gets 42
			// and later rows count up by one.
			string query = string.Format("ALTER TABLE [{0}] ALTER COLUMN [{2}] IDENTITY ({1}, 1)", EscapeIdentifier(tableName), nextId, EscapeIdentifier(columnName));
			using (var command = new SqlCeCommand(query, connection) { Transaction = transaction })
			{
				command.ExecuteNonQuery();
			}
		}

		private static string EscapeIdentifier(string name)
		{
			// Doubling each closing bracket keeps a name such as a]b inside its quotes as [a]]b].
			return name == null ? null : name.Replace("]", "]]");
		}

		public static PrimaryKeyList GetPrimaryKeysForTables(SqlCeConnection connection, SqlCeTransaction transaction)
		{
			const string Query = "SELECT TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.INDEXES WHERE PRIMARY_KEY = 1";
			using (var command = new SqlCeCommand(Query, connection) { Transaction = transaction })
			{
				using (var reader = command.ExecuteReader())
				{
					// The PrimaryKeyList constructor enumerates every record, so all rows are read
					// before the reader is disposed.
					return new PrimaryKeyList(reader.DataRecords());
				}
			}
		}

		public static SeededTableList GetTablesWithSeed(SqlCeConnection connection, SqlCeTransaction transaction)
		{
			const string Query = "SELECT TABLE_NAME, AUTOINC_SEED FROM INFORMATION_SCHEMA.COLUMNS WHERE AUTOINC_SEED IS NOT NULL";
			using (var command = new SqlCeCommand(Query, connection) { Transaction = transaction })
			{
				using (var reader = command.ExecuteReader())
				{
					return new SeededTableList(reader.DataRecords());
				}
			}
		}
	}

	public class PrimaryKeyList
	{
		private readonly List<PrimaryKey> _innerList = new List<PrimaryKey>();

		public PrimaryKeyList(IEnumerable<object[]> keys)
		{
			foreach (var obj in keys)
			{
				// Column 0 is TABLE_NAME and column 1 is COLUMN_NAME, as in the query above, while
				// the PrimaryKey constructor takes the column name first.
				_innerList.Add(new PrimaryKey(obj[1].ToString(), obj[0].ToString()));
			}
		}

		public string GetPrimaryKeyName(string tableName)
		{
			// A composite key adds several entries for one table, and only the first one's column
			// is returned; an unknown table gives null.
			return _innerList.FirstOrDefault(s => s.TableName == tableName)?.PrimaryKeyName;
		}
	}

	public class SeededTableList
	{
		private readonly List<SeededTable> _innerList = new List<SeededTable>();
		public SeededTableList(IEnumerable<object[]> seeds)
		{
			foreach (var obj in seeds)
			{
				int seedNumber;
				// A seed that doesn't parse leaves seedNumber at 0, and the table is still
				// recorded because ContainsTable checks names only.
				int.TryParse(obj[1].ToString(), out seedNumber);
				_innerList.Add(new SeededTable(obj[0].ToString(), seedNumber));
			}
		}

		public bool ContainsTable(string tableName)
		{
			return _innerList.Any(s => s.TableName == tableName);
		}
	}

	public class PrimaryKey
	{
		public PrimaryKey(string primaryKeyName, string tableName)
		{
			TableName = tableName;
			PrimaryKeyName = primaryKeyName;
		}

		public string PrimaryKeyName { get; private set; }

		public string TableName { get; private set; }
	}
	public class SeededTable
	{
		public SeededTable(string tableName, int seedNumber)
		{
			TableName = tableName;
			Seed = seedNumber;
		}

		public int Seed { get; private set; }
		public string TableName { get; private set; }
	}
}
