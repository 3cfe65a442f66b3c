// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: rewrites SQL CE's dialect; its catalog views.
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeDialect
    {
        // In each database file: identity seeds and next values, and named foreign keys (n is kept by the triggers n and n_update on its table).
        internal const string Bookkeeping =
            "CREATE TABLE __SqlCeIdentity (TableName TEXT PRIMARY KEY, ColumnName TEXT, Seed BIGINT, Next BIGINT);" +
            "CREATE TABLE __SqlCeConstraints (ConstraintName TEXT PRIMARY KEY COLLATE NOCASE);";

        private const string UserTables = "m.type = 'table' AND m.name NOT LIKE 'sqlite\\_%' ESCAPE '\\' AND m.name NOT LIKE '\\_\\_SqlCe%' ESCAPE '\\'";

        // Per connection: INFORMATION_SCHEMA.X is read from INFORMATION_SCHEMA_X.
        internal const string Views =
            "CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_COLUMNS AS SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME," +
            " i.Seed AS AUTOINC_SEED FROM main.sqlite_master m JOIN pragma_table_info(m.name) c" +
            " LEFT JOIN main.__SqlCeIdentity i ON i.TableName = m.name AND i.ColumnName = c.name WHERE " + UserTables + " ORDER BY m.rowid, c.cid;" +
            "CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_INDEXES AS SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, 1 AS PRIMARY_KEY" +
            " FROM main.sqlite_master m JOIN pragma_table_info(m.name) c WHERE c.pk > 0 AND " + UserTables + " ORDER BY m.rowid, c.pk;" +
            "CREATE TEMP VIEW IF NOT EXISTS INFORMATION_SCHEMA_REFERENTIAL_CONSTRAINTS AS SELECT ConstraintName AS CONSTRAINT_NAME" +
            " FROM main.__SqlCeConstraints ORDER BY rowid;";

        private const string Id = @"(\[[^\]]+\]|\w+)";
        /// <summary>
        /// The increment of IDENTITY (seed, increment) is matched but dropped, so generated values
        /// always step by one, whereas SQL CE steps by the increment.
        /// </summary>
        private const string Seed = @"\s*\(\s*(-?\d+)\s*,\s*-?\d+\s*\)";
        private const string End = @"\s*;?\s*$";
        private const string Alter = @"^\s*ALTER\s+TABLE\s+" + Id;

        /// <summary>
        /// A foreign key becomes insert and update triggers on the referencing table only, so
        /// deleting or rekeying a referenced row is not blocked, as SQL CE would block it.
        /// </summary>
        private static readonly Regex AddForeignKey = Make(Alter + @"\s+ADD\s+CONSTRAINT\s+" + Id + @"\s+FOREIGN\s+KEY\s*\(\s*" + Id +
            @"\s*\)\s*REFERENCES\s+" + Id + @"\s*\(\s*" + Id + @"\s*\)" + End);
        private static readonly Regex DropConstraint = Make(Alter + @"\s+DROP\s+CONSTRAINT\s+" + Id + End);
        private static readonly Regex Reseed = Make(Alter + @"\s+ALTER\s+COLUMN\s+" + Id + @"\s+IDENTITY" + Seed + End);
        private static readonly Regex CreateTable = Make(@"^\s*CREATE\s+TABLE\s+" + Id + @"\s*\(");
        /// <summary>
        /// Only an INT or INTEGER identity declared inline as the primary key is recognized, though
        /// SQL CE also allows identity on BIGINT and non-key columns.
        /// </summary>
        private static readonly Regex IdentityColumn = Make(Id + @"\s+INT(?:EGER)?\s+IDENTITY" + Seed + @"(?:\s+NOT\s+NULL)?\s+PRIMARY\s+KEY");
        /// <summary>
        /// TOP is rewritten to LIMIT only right after the statement's first SELECT; a TOP in a
        /// subquery reaches SQLite unchanged.
        /// </summary>
        private static readonly Regex Top = Make(@"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?\s*");

        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql ?? "", @"^(\s*--[^\n]*\n)+", "");
            Match m;
            if ((m = AddForeignKey.Match(sql)).Success)
            {
                string table = Q(m, 1), name = Name(m, 2), column = Q(m, 3);
                string check = $" ON {table} FOR EACH ROW WHEN NEW.{column} IS NOT NULL AND NOT EXISTS (SELECT 1 FROM {Q(m, 4)} WHERE {Q(m, 5)} = NEW.{column})" +
                    $" BEGIN SELECT RAISE(ABORT, {L("FOREIGN KEY constraint " + name)}); END;";
                return $"CREATE TRIGGER {Q(name)} BEFORE INSERT{check} CREATE TRIGGER {Q(name + "_update")} BEFORE UPDATE OF {column}{check}" +
                    $" INSERT INTO __SqlCeConstraints VALUES ({L(name)});";
            }
            if ((m = DropConstraint.Match(sql)).Success)
            {
                string name = Name(m, 2);
                return $"DROP TRIGGER {Q(name)}; DROP TRIGGER {Q(name + "_update")}; DELETE FROM __SqlCeConstraints WHERE ConstraintName = {L(name)};";
            }
            if ((m = Reseed.Match(sql)).Success)
            {
                // The next row gets the seed.
                string table = L(Name(m, 1)), seed = m.Groups[3].Value;
                return $"UPDATE __SqlCeIdentity SET Seed = {seed}, Next = {seed} WHERE TableName = {table};";
            }
            if ((m = CreateTable.Match(sql)).Success)
            {
                sql = TranslateCreateTable(sql, Name(m, 1));
            }
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(\w+)", "INFORMATION_SCHEMA_$1", RegexOptions.IgnoreCase);
            if ((m = Top.Match(sql)).Success)
            {
                sql = m.Groups[1].Value + sql.Substring(m.Length).TrimEnd().TrimEnd(';') + " LIMIT " + m.Groups[2].Value;
            }
            return sql;
        }

        // [Id] INT IDENTITY (s, 1) [NOT NULL] PRIMARY KEY becomes INT PRIMARY KEY, and a row inserted without it gets the table's next value (the first
        // row gets s). As in SQL CE, a row inserted with its own value leaves the next value where it was.
        private static string TranslateCreateTable(string sql, string table)
        {
            Match column = IdentityColumn.Match(sql);
            if (!column.Success)
            {
                return sql;
            }
            string seed = column.Groups[2].Value, id = Q(column, 1);
            sql = sql.Substring(0, column.Index) + column.Groups[1].Value + " INT PRIMARY KEY" + sql.Substring(column.Index + column.Length);
            return sql.TrimEnd().TrimEnd(';') + $"; INSERT OR REPLACE INTO __SqlCeIdentity VALUES ({L(table)}, {L(Name(column, 1))}, {seed}, {seed});" +
                $" CREATE TRIGGER {Q("__SqlCeIdentity_" + table)} AFTER INSERT ON {Q(table)} FOR EACH ROW WHEN NEW.{id} IS NULL" +
                $" BEGIN UPDATE {Q(table)} SET {id} = (SELECT Next FROM __SqlCeIdentity WHERE TableName = {L(table)}) WHERE rowid = NEW.rowid;" +
                $" UPDATE __SqlCeIdentity SET Next = Next + 1 WHERE TableName = {L(table)}; END;";
        }

        private static Regex Make(string pattern) => new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static string Name(Match m, int group) => m.Groups[group].Value.Trim('[', ']');

        private static string Q(Match m, int group) => Q(Name(m, group));

        private static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private static string L(string text) => "'" + text.Replace("'", "''") + "'";
    }
}
