// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe), over SQLite: rows typed as SQL CE types them.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeDataReader : DbDataReader
    {
        // By declared column type; an expression column's is SQLite's for its value (INTEGER, REAL, TEXT, BLOB). Others: string.
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["INT"] = typeof(int), ["INTEGER"] = typeof(int), ["SMALLINT"] = typeof(int), ["TINYINT"] = typeof(int),
            ["BIGINT"] = typeof(long), ["UNIQUEIDENTIFIER"] = typeof(Guid), ["BIT"] = typeof(bool), ["DATETIME"] = typeof(DateTime),
            ["MONEY"] = typeof(decimal), ["NUMERIC"] = typeof(decimal), ["DECIMAL"] = typeof(decimal), ["FLOAT"] = typeof(double),
            ["REAL"] = typeof(double), ["IMAGE"] = typeof(byte[]), ["VARBINARY"] = typeof(byte[]), ["BLOB"] = typeof(byte[]),
        };

        private readonly SqliteDataReader _reader;
        private readonly SqliteCommand _command;

        internal SqlCeDataReader(SqliteDataReader reader, SqliteCommand command)
        {
            _reader = reader;
            _command = command;
        }

        public override int Depth => 0;
        public override int FieldCount => _reader.FieldCount;
        public override bool HasRows => _reader.HasRows;
        public override bool IsClosed => _reader.IsClosed;
        public override int RecordsAffected => _reader.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read() => SqlCeException.Guard(_reader.Read);

        public override bool NextResult() => SqlCeException.Guard(_reader.NextResult);

        public override void Close()
        {
            _reader.Close();
            _command.Dispose();
        }

        /// <summary>
        /// This returns null in this stub, whereas SQL CE returns a DataTable describing the
        /// columns; GetBytes and GetChars likewise throw here but read chunks in SQL CE.
        /// </summary>
        public override DataTable GetSchemaTable() => null;
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override string GetName(int ordinal) => _reader.GetName(ordinal);
        public override int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => _reader.GetDataTypeName(ordinal);
        /// <summary>
        /// SMALLINT and TINYINT give int and REAL gives double here, unlike SQL CE, which gives
        /// short, byte and float (Single); GetValue also returns a long when a value in an INT
        /// column does not fit in int.
        /// </summary>
        public override Type GetFieldType(int ordinal) => Types.TryGetValue(GetDataTypeName(ordinal), out var type) ? type : typeof(string);
        public override bool IsDBNull(int ordinal) => _reader.IsDBNull(ordinal);

        public override object GetValue(int ordinal)
        {
            if (_reader.IsDBNull(ordinal)) return DBNull.Value;
            Type type = GetFieldType(ordinal);
            if (type == typeof(int) || type == typeof(long))
            {
                long n = _reader.GetInt64(ordinal);
                return type == typeof(int) && n == (int)n ? (object)(int)n : n;
            }
            if (type == typeof(Guid)) return _reader.GetGuid(ordinal);
            if (type == typeof(bool)) return _reader.GetBoolean(ordinal);
            if (type == typeof(DateTime)) return _reader.GetDateTime(ordinal);
            if (type == typeof(decimal)) return _reader.GetDecimal(ordinal);
            if (type == typeof(double)) return _reader.GetDouble(ordinal);
            if (type == typeof(byte[])) return _reader.GetFieldValue<byte[]>(ordinal);
            return _reader.GetString(ordinal);
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal));
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
        public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => throw new NotSupportedException();
    }
}
