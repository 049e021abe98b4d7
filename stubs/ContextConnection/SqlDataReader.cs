// Stand-in for SQL Server's context connection: the rows of a query on the SQLite file.
using System;
using System.Data.SqlTypes;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows => reader.HasRows;

        public bool Read()
        {
            return reader.Read();
        }

        // Like SqlDataReader, the typed getters throw on NULL, and GetDouble converts nothing: an
        // integer throws too.
        public double GetDouble(int i)
        {
            ThrowIfNull(i);
            if (reader.GetFieldType(i) != typeof(double))
            {
                throw new InvalidCastException();
            }
            return reader.GetDouble(i);
        }

        public int GetInt32(int i)
        {
            ThrowIfNull(i);
            return reader.GetInt32(i);
        }

        public object GetValue(int i)
        {
            return AsInt32(reader.GetValue(i));
        }

        public void Close()
        {
            reader.Dispose();
        }

        // SQLite gives every integer as Int64; SQL Server's int and COUNT(*) come back as Int32.
        internal static object AsInt32(object value)
        {
            return value is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : value;
        }

        private void ThrowIfNull(int i)
        {
            if (reader.IsDBNull(i))
            {
                throw new SqlNullValueException();
            }
        }
    }
}
