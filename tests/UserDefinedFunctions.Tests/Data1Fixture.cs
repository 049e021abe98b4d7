using System;
using System.IO;
using Microsoft.Data.Sqlite;

/// <summary>
/// The calling session's database: a SQLite file with table Data1, named by CONTEXT_DATABASE.
/// The licence allows only Data1, so the tests share this one data set.
/// </summary>
public sealed class Data1Fixture : IDisposable
{
    // Ids 1 to 6, one row a minute from 10:00 to 10:05.
    private static readonly double[] X = { 2, 4, 6, 8, 10, 12 };
    private static readonly double[] Y = { 1, 5, 4, 9, 8, 14 };

    public readonly string Path = Create(X.Length, i => new DateTime(2026, 1, 1, 10, i, 0), i => X[i], i => Y[i]);

    public Data1Fixture()
    {
        Environment.SetEnvironmentVariable("CONTEXT_DATABASE", Path);
    }

    /// <summary>
    /// Writes rows 1..count of Data1 to a new SQLite file, last row first, and returns its path.
    /// y is an integer column, and "y value" holds y again under a name that needs brackets.
    /// </summary>
    public static string Create(int count, Func<int, DateTime> time, Func<int, double> x, Func<int, double> y)
    {
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".db");
        using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
        {
            connection.Open();
            using (SqliteTransaction transaction = connection.BeginTransaction())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "create table Data1 (id int, time datetime, x float, y int, [y value] int)";
                command.ExecuteNonQuery();
                command.CommandText = "insert into Data1 values (@id, @time, @x, @y, @y)";
                for (int i = count - 1; i >= 0; i--)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@id", i + 1);
                    command.Parameters.AddWithValue("@time", time(i).ToString("yyyy-MM-dd HH:mm:ss.FFF"));
                    command.Parameters.AddWithValue("@x", x(i));
                    command.Parameters.AddWithValue("@y", y(i));
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
        return path;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
    }
}
