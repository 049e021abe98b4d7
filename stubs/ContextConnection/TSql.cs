// Stand-in for SQL Server's context connection: hands the T-SQL that the functions send to SQLite.
// It rewrites what SQLite reads otherwise (comparisons with date-time parameters, TOP, three-part
// names, ISNULL, + between strings, DECLARE/SET batches) and adds the aggregates and catalog
// functions SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        private const string Identifier = @"\[(?:[^\]]|\]\])*\]";

        // A column compared with a parameter; one whose value is a DateTime is compared as times.
        private static readonly Regex TimeComparison = new Regex(@"(" + Identifier + @"|\w+)\s*(<=|>=|<>|=|<|>)\s*(@\w+)");
        private static readonly Regex Top = new Regex(@"\btop\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex ThreePartName = new Regex("(" + Identifier + @")\." + Identifier + @"\.(" + Identifier + ")");
        private static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex StringConcatenation = new Regex(@"(?<=')\s*\+|\+(?=\s*')");
        private static readonly Regex Declare = new Regex(@"^declare\s", RegexOptions.IgnoreCase);
        private static readonly Regex Set = new Regex(@"^set\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Variable = new Regex(@"@\w+");
        private static readonly Regex DeclaredType = new Regex(@"^\s*(\w+)\s*(?:\(\s*(\d+)\s*\))?");

        private static readonly Dictionary<string, long> TypeLengths = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
        {
            { "bit", 1 }, { "tinyint", 1 }, { "smallint", 2 }, { "int", 4 }, { "real", 4 }, { "date", 3 },
            { "bigint", 8 }, { "integer", 8 }, { "float", 8 }, { "double", 8 }, { "datetime", 8 }
        };

        /// <summary>
        /// Runs the DECLARE and SET statements of a batch in order, each SET as a SELECT of its
        /// expression, and returns the command of its last statement, with the batch's parameters
        /// and variables bound.
        /// </summary>
        internal static SqliteCommand Translate(SqliteConnection connection, string text, SqlParameterCollection parameters)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (SqlParameter parameter in parameters.Items)
            {
                values[parameter.ParameterName] = parameter.Value ?? DBNull.Value;
            }
            string last = "";
            foreach (string part in text.Split(';'))
            {
                string statement = part.Trim();
                Match set = Set.Match(statement);
                if (Declare.IsMatch(statement))
                {
                    // An initial value written in the DECLARE is not assigned: every variable it
                    // names starts as NULL, whereas SQL Server would give it that value.
                    foreach (Match variable in Variable.Matches(statement))
                    {
                        values[variable.Value] = DBNull.Value;
                    }
                }
                else if (set.Success)
                {
                    using (SqliteCommand command = Command(connection, "select " + set.Groups[2].Value, values))
                    {
                        values[set.Groups[1].Value] = command.ExecuteScalar() ?? DBNull.Value;
                    }
                }
                else if (statement.Length > 0)
                {
                    // Only the last statement that is neither DECLARE nor SET is run, and earlier
                    // ones are dropped, while SQL Server runs each statement of a batch.
                    last = statement;
                }
            }
            return Command(connection, last, values);
        }

        private static SqliteCommand Command(SqliteConnection connection, string text, Dictionary<string, object> values)
        {
            SqliteCommand command = connection.CreateCommand();
            text = TimeComparison.Replace(text, match => values.TryGetValue(match.Groups[3].Value, out object value) && value is DateTime
                ? "julianday(" + match.Groups[1].Value + ") " + match.Groups[2].Value + " julianday(" + match.Groups[3].Value + ")"
                : match.Value);
            text = LimitForTop(text);
            text = ThreePartName.Replace(text, "$1.$2");
            // SQLite's ifnull keeps the replacement's own type, whereas SQL Server's ISNULL
            // converts it to the type of the first argument.
            text = IsNull.Replace(text, "ifnull(");
            // Only a + beside a string literal becomes ||. A + between two string columns or
            // variables stays SQLite's numeric addition, where SQL Server would concatenate.
            text = StringConcatenation.Replace(text, " ||");
            foreach (KeyValuePair<string, object> value in values)
            {
                command.Parameters.AddWithValue(value.Key, value.Value);
            }
            command.CommandText = text;
            return command;
        }

        // "select top N ... order by ..." becomes "select ... order by ... limit N", the limit
        // closing the select that TOP stands in.
        private static string LimitForTop(string text)
        {
            Match top = Top.Match(text);
            if (!top.Success)
            {
                return text;
            }
            int end = top.Index + top.Length;
            for (int depth = 0; end < text.Length; end++)
            {
                if (text[end] == '(')
                {
                    depth++;
                }
                else if (text[end] == ')' && depth-- == 0)
                {
                    break;
                }
            }
            return text.Substring(0, top.Index) + text.Substring(top.Index + top.Length, end - top.Index - top.Length)
                + " limit " + top.Groups[1].Value + text.Substring(end);
        }

        internal static void Register(SqliteConnection connection)
        {
            connection.CreateAggregate<double?, Moments, double?>("stdev", Moments.Empty, Moments.Add, m => m.Count > 1 ? Math.Sqrt(m.Squares / (m.Count - 1)) : (double?)null);
            connection.CreateAggregate<double?, Moments, double?>("stdevp", Moments.Empty, Moments.Add, m => m.Count > 0 ? Math.Sqrt(m.Squares / m.Count) : (double?)null);
            connection.CreateAggregate<double?, Moments, double?>("var", Moments.Empty, Moments.Add, m => m.Count > 1 ? m.Squares / (m.Count - 1) : (double?)null);
            connection.CreateAggregate<double?, Moments, double?>("varp", Moments.Empty, Moments.Add, m => m.Count > 0 ? m.Squares / m.Count : (double?)null);
            // AVG of integers is an integer, truncated, as SQL Server gives it.
            connection.CreateAggregate<object, (long Count, double Sum, bool Integers), object>("avg", (0, 0, true),
                (a, value) => value == null || value is DBNull ? a : (a.Count + 1, a.Sum + Convert.ToDouble(value, CultureInfo.InvariantCulture), a.Integers && value is long),
                a => a.Count == 0 ? null : a.Integers ? (long)(a.Sum / a.Count) : (object)(a.Sum / a.Count));

            // Always "main", SQLite's name for the connection's own file, where SQL Server gives
            // the current database's name.
            connection.CreateFunction("db_name", () => "main");
            connection.CreateFunction("db_id", (string name) => DatabaseId(connection, name));
            connection.CreateFunction("parsename", (string name, long part) => NamePart(name, part));
            // Unlike SQL Server's QUOTENAME, names longer than 128 characters are not turned into
            // NULL, and the quote is always a bracket.
            connection.CreateFunction("quotename", (string name) => name == null ? null : "[" + name.Replace("]", "]]") + "]");
            connection.CreateFunction("object_id", (string name) => ObjectId(connection, name));
            connection.CreateFunction("object_name", (long? id, long? databaseId) => ObjectName(connection, id, databaseId));
            connection.CreateFunction("object_schema_name", (long? id, long? databaseId) => ObjectName(connection, id, databaseId) == null ? null : "dbo");
            connection.CreateFunction("col_length", (string table, string column) => ColumnLength(connection, table, column));
        }

        /// <summary>
        /// Count, mean and sum of squared deviations of the non-NULL values, updated one value at
        /// a time.
        /// </summary>
        private readonly struct Moments
        {
            internal static readonly Moments Empty = new Moments(0, 0, 0);

            internal readonly long Count;
            internal readonly double Mean;
            internal readonly double Squares;

            private Moments(long count, double mean, double squares)
            {
                Count = count;
                Mean = mean;
                Squares = squares;
            }

            internal static Moments Add(Moments m, double? value)
            {
                if (value == null)
                {
                    return m;
                }
                double delta = value.Value - m.Mean;
                double mean = m.Mean + delta / (m.Count + 1);
                return new Moments(m.Count + 1, mean, m.Squares + delta * (value.Value - mean));
            }
        }

        // The parts of a name such as [db].dbo.[Data1], unbracketed, from the left; null past four.
        private static List<string> NameParts(string name)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] == '.')
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else if (name[i] != '[')
                {
                    part.Append(name[i]);
                }
                else
                {
                    for (i++; i < name.Length; i++)
                    {
                        if (name[i] == ']')
                        {
                            if (i + 1 == name.Length || name[i + 1] != ']')
                            {
                                break;
                            }
                            i++;
                        }
                        part.Append(name[i]);
                    }
                }
            }
            parts.Add(part.ToString());
            return parts.Count > 4 ? null : parts;
        }

        // PARSENAME: part 1 is the object, 2 the schema, 3 the database, 4 the server.
        private static string NamePart(string name, long part)
        {
            List<string> parts = name == null ? null : NameParts(name);
            int i = parts == null ? -1 : parts.Count - (int)part;
            return i >= 0 && i < parts.Count && parts[i].Length > 0 ? parts[i] : null;
        }

        private static object Scalar(SqliteConnection connection, string text, params object[] values)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = text;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        private static long? DatabaseId(SqliteConnection connection, string name)
        {
            return (long?)Scalar(connection, "select seq from pragma_database_list where name = @p0 collate nocase", name);
        }

        private static string DatabaseName(SqliteConnection connection, long? databaseId)
        {
            return (string)Scalar(connection, "select name from pragma_database_list where seq = @p0", databaseId);
        }

        // The schema table of a database, its name quoted as an identifier.
        private static string SchemaTable(string database)
        {
            return "\"" + database.Replace("\"", "\"\"") + "\".sqlite_schema";
        }

        // Every table and view stands in the schema dbo; its id is its row in sqlite_schema.
        private static long? ObjectId(SqliteConnection connection, string name)
        {
            string database = DatabaseName(connection, DatabaseId(connection, NamePart(name, 3) ?? "main"));
            string schema = NamePart(name, 2);
            if (database == null || NamePart(name, 4) != null || (schema != null && !schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            return (long?)Scalar(connection, "select rowid from " + SchemaTable(database) + " where type in ('table', 'view') and name = @p0 collate nocase", NamePart(name, 1));
        }

        private static string ObjectName(SqliteConnection connection, long? id, long? databaseId)
        {
            string database = DatabaseName(connection, databaseId);
            return database == null ? null : (string)Scalar(connection, "select name from " + SchemaTable(database) + " where rowid = @p0", id);
        }

        // COL_LENGTH: the column's length in bytes as SQL Server gives it for the declared type
        // (-1 where it has no fixed length); NULL where the table or the column isn't there.
        private static long? ColumnLength(SqliteConnection connection, string table, string column)
        {
            if (ObjectId(connection, table) == null)
            {
                return null;
            }
            object type = Scalar(connection, "select type from pragma_table_info(@p0, @p1) where name = @p2 collate nocase", NamePart(table, 1), NamePart(table, 3) ?? "main", column);
            if (type == null)
            {
                return null;
            }
            Match declared = DeclaredType.Match((string)type);
            string name = declared.Groups[1].Value;
            if (declared.Groups[2].Success)
            {
                long length = long.Parse(declared.Groups[2].Value, CultureInfo.InvariantCulture);
                return name.StartsWith("n", StringComparison.OrdinalIgnoreCase) ? 2 * length : length;
            }
            return TypeLengths.TryGetValue(name, out long fixedLength) ? fixedLength : -1;
        }
    }
}
