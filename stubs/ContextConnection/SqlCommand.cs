// Stand-in for SQL Server's context connection: a command whose T-SQL runs on the SQLite file.
using System;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Any integer that fits in Int32 comes back as Int32, even from a bigint column, where
    /// SqlClient would return Int64.
    /// </summary>
    public sealed class SqlCommand : IDisposable
    {
        private readonly string commandText;
        private readonly SqlConnection connection;
        private SqliteCommand command;

        public SqlCommand(string cmdText, SqlConnection connection)
        {
            commandText = cmdText;
            this.connection = connection;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        public SqlDataReader ExecuteReader()
        {
            command = TSql.Translate(connection.Sqlite, commandText, Parameters);
            return new SqlDataReader(command.ExecuteReader());
        }

        public object ExecuteScalar()
        {
            command = TSql.Translate(connection.Sqlite, commandText, Parameters);
            return SqlDataReader.AsInt32(command.ExecuteScalar());
        }

        public void Dispose()
        {
            command?.Dispose();
        }
    }
}
