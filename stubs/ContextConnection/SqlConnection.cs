// Stand-in for SQL Server's context connection: the calling session's database is the SQLite file
// named by the environment variable CONTEXT_DATABASE, and T-SQL is handed to SQLite through TSql.
using System;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        // "Context connection=true;" is the only connection string the functions use.
        public SqlConnection(string connectionString)
        {
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = Environment.GetEnvironmentVariable("CONTEXT_DATABASE"),
                Mode = SqliteOpenMode.ReadWrite
            }.ToString());
        }

        public void Open()
        {
            Sqlite.Open();
            TSql.Register(Sqlite);
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }
}
