/*
 * Computes the covariance and Pearson correlation of two numeric columns over a window of rows, as
 * SQL Server CLR scalar functions that query through the calling session's context connection.
 * CovLastN bounds the window by an inclusive range of a numeric id column, and CorrLastMin by an
 * inclusive span of minutes ending at a given time. Each one first passes the raw table name to
 * CheckLicens and throws its message on refusal. It then bracket-quotes every name with QuoteName
 * before splicing it into the query text. Means, and for correlation STDEV values, come from
 * aggregate queries, after which a row-by-row pass sums the cross products of deviations.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public partial class UserDefinedFunctions
{
    /// <summary>
    /// Read access is declared because the body runs SELECTs over the context connection. The
    /// window is Id-N through Id inclusive, and the sum is divided by the number of rows read.
    /// Example: Id=10, N=3 takes ids 7..10; X=1,2,3,4 and Y=2,4,6,8 give means 2.5 and 5, cross
    /// products 4.5, 0.5, 0.5, 4.5 summing to 10, and 10/4 = 2.5.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble CovLastN(
        string tableName, //буде виконинаний запит у цю таблицю
        string varNameX, //змінна з цієї таблиці для аналізу,
        string varNameY, //друга змінна з цієї таблиці для аналізу
        int N, //К-сть записів, яку враховуємо
        string IdFieldName, //Назва стовпчика з порядковим номером
        SqlDouble Id
    )
    {
        String msg="";
        // The check runs before quoting, so CheckLicens sees the table name exactly as passed, and
        // its exception is raised outside the try block, reaching the caller instead of becoming
        // NULL.
        if (!CheckLicens(tableName, ref msg))
        {
            throw new ArgumentException(msg);
        }

        SqlDouble cov = 0;
        SqlDouble meanx = 0;
        SqlDouble meany = 0;
        SqlDouble result=0;
        tableName = QuoteName(tableName);
        varNameX = QuoteName(varNameX);
        varNameY = QuoteName(varNameY);
        IdFieldName = QuoteName(IdFieldName);
        SqlInt32 countR = 0;
        
        try
        {
        using (SqlConnection conn = new SqlConnection("Context connection=true;"))
        {
            string query = "";

            query = "Select avg(cast(" + varNameX + " as float))  from " + tableName;
            // Id - N is SqlDouble arithmetic, so both bounds are rendered as text through
            // SqlDouble.ToString.
            query += " where " + IdFieldName + ">=(" + (Id - N) + ")"+" and "+IdFieldName+"<=("+Id+")"; 
			SqlCommand cmd = new SqlCommand(query, conn);
            conn.Open();
            SqlDataReader reader = cmd.ExecuteReader();
            // An aggregate SELECT without GROUP BY returns one row even when nothing matches, so
            // this branch is normally taken; an empty window yields a NULL average, which
            // GetDouble rejects and the catch turns into NULL.
            if (reader.HasRows)
            {
                reader.Read();
                meanx= reader.GetDouble(0);
            }
            else
            {
                // Returning inside the using block still disposes the connection.
                return (SqlDouble)0;
            }

            reader.Close();

            // The filter must match the X query so that both means describe the same rows the
            // deviations are taken over.
            query = "Select avg(cast(" + varNameY + " as float))  from " + tableName;
            query += " where " + IdFieldName + ">=(" + (Id - N) + ")" + " and " + IdFieldName + "<=(" + Id + ")"; 
             cmd = new SqlCommand(query, conn);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                reader.Read();
                meany = reader.GetDouble(0);
            }
            else
            {
                return (SqlDouble)0;
            }

            reader.Close();

            //знайдемо коваріацію
            query = "Select cast(" + varNameX + " as float),cast("+ varNameY + " as float) from " + tableName;
            // Casting to float lets GetDouble read integer or decimal columns; a NULL in either
            // column makes GetDouble throw, so the whole result becomes NULL.
            query += " where " + IdFieldName + ">=(" + (Id - N) + ")" + " and " + IdFieldName + "<=(" + Id + ")"; 
             cmd = new SqlCommand(query, conn);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                while(reader.Read())
                {
                    countR += 1;
                    cov+=(reader.GetDouble(0)-meanx)*(reader.GetDouble(1)-meany);
                }
                    
            }
            else
            {
                return (SqlDouble)0;
            }
            // The count is converted to SqlDouble for the division; it is at least one here
            // because HasRows was true.
            result = cov / countR;
        }
         return result;
        }
		catch (Exception ex)
		{
			// Any failure inside the query block is turned into a SQL NULL result. This includes a
			// NULL aggregate.
			return SqlDouble.Null;
		}
    }
    
    /// <summary>
    /// The window runs from theTime minus N minutes to theTime, both ends inclusive. Example:
    /// X=1,2,3 and Y=2,4,6 give means 2 and 4, cross products 2, 0, 2 summing to 4, 4/(3-1)=2,
    /// STDEV values 1 and 2, so r = 2/(1*2) = 1.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble CorrLastMin(
        string tableName, //буде виконинаний запит у цю таблицю
        string varNameX, //змінна з цієї таблиці для аналізу,
        string varNameY, //друга змінна з цієї таблиці для аналізу
        long N, //К-сть хв, яку враховуємо
        string TimeFieldName, //Назва стовпчика  з датою та часом запису
        DateTime theTime //остання дата до якої вираховуємо
    )
    {
        String msg="";
        if (!CheckLicens(tableName, ref msg))
        {
            throw new ArgumentException(msg);
        }
        SqlDouble cov = 0;
        SqlDouble meanx = 0;
        SqlDouble meany = 0;
        SqlDouble stdevx=0;
        SqlDouble stdevy=0;
        SqlDouble result=0;
        SqlInt32 countR = 0;
        // The copy keeps the clock value but not the Kind, which becomes Unspecified.
        DateTime toTime = new DateTime(theTime.Ticks); //Копіюємо
        DateTime fromTime = new DateTime();
        // AddMinutes takes a double, so the long N is converted; a span reaching before
        // DateTime.MinValue throws here, outside the try, to the caller.
        fromTime = toTime.AddMinutes(0 - N);
        tableName = QuoteName(tableName);
        varNameX = QuoteName(varNameX);
        varNameY = QuoteName(varNameY);
        TimeFieldName = QuoteName(TimeFieldName);
        
        try
        {
        using (SqlConnection conn = new SqlConnection("Context connection=true;"))
        {
            string query = "";

            query = "Select avg(cast(" + varNameX + " as float))  from " + tableName;
            // The bounds are passed as datetime parameters, so no date text is parsed.
            query += " where " + TimeFieldName + ">=@from ";
            query += " and " + TimeFieldName + "<=@to ";

			SqlCommand cmd = new SqlCommand(query, conn);
            // Each new SqlCommand starts with an empty parameter collection, so @from and @to are
            // added again for every query below.
            cmd.Parameters.AddWithValue("@from", fromTime);
            cmd.Parameters.AddWithValue("@to", toTime);
            conn.Open();
            SqlDataReader reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                reader.Read();
                meanx= reader.GetDouble(0);
            }
            else
            {
                return (SqlDouble)0;
            }

            reader.Close();

            query = "";
            // STDEV returns float whatever the column type, matching GetDouble; with a single row
            // in the window it returns NULL, so the result becomes NULL.
            query = "Select stdev(" + varNameX + ")  from " + tableName;
            query += " where " + TimeFieldName + ">=@from ";
            query += " and " + TimeFieldName + "<=@to ";
			cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@from", fromTime);
            cmd.Parameters.AddWithValue("@to", toTime);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                reader.Read();
                stdevx= reader.GetDouble(0);
            }
            else
            {
                return (SqlDouble)0;
            }

            reader.Close();

            query = "Select avg(cast(" + varNameY + " as float))  from " + tableName;
            query += " where " + TimeFieldName + ">=@from ";
            query += " and " + TimeFieldName + "<=@to ";
             cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@from", fromTime);
            cmd.Parameters.AddWithValue("@to", toTime);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                reader.Read();
                meany = reader.GetDouble(0);
            }
            else
            {
                return (SqlDouble)0;
            }

            reader.Close();

            query = "";
            query = "Select stdev(" + varNameY + ")  from " + tableName;
            query += " where " + TimeFieldName + ">=@from ";
            query += " and " + TimeFieldName + "<=@to ";
             cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@from", fromTime);
            cmd.Parameters.AddWithValue("@to", toTime);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                reader.Read();
                stdevy= reader.GetDouble(0);
            }
            else
            {
                return (SqlDouble)0;
            }

            reader.Close();

            //знайдемо коваріацію
            query = "Select cast(" + varNameX + " as float),cast(" + varNameY + " as float) from " + tableName;
            query += " where " + TimeFieldName + ">=@from ";
            query += " and " + TimeFieldName + "<=@to ";
            cmd = new SqlCommand(query, conn);
            cmd.Parameters.AddWithValue("@from", fromTime);
            cmd.Parameters.AddWithValue("@to", toTime);
            reader = cmd.ExecuteReader();
            if (reader.HasRows)
            {
                while(reader.Read())
                {
                    countR += 1;
                    cov+=(reader.GetDouble(0)-meanx)*(reader.GetDouble(1)-meany);
                }
                    
            }
            else
            {
                return (SqlDouble)0;
            }
            // The stdev figures come from SQL Server STDEV, which divides by n-1, so the cross
            // products are divided by n-1 too, giving the Pearson r.
            result = cov / (countR - 1);
            // If either column is constant in the window its STDEV is 0, and SqlDouble division by
            // zero throws, which the catch turns into NULL.
            result = result / (stdevx * stdevy);
            reader.Close();
            cmd.Dispose();
            conn.Close();
        }
         return result;
        }
		catch (Exception ex)
		{
			return SqlDouble.Null;
		}
    }

    /// <summary>
    /// Each part of a possibly dotted name is trimmed. A part already wrapped in brackets is
    /// unwrapped and its doubled ]] undone, then it is rewrapped with every ] doubled, so quoting
    /// twice gives the same text. Example: "dbo.[My]]Tab]" becomes "[dbo].[My]]Tab]".
    /// </summary>
    private static string QuoteName(string name)
    {
        // A null name passes through, and string concatenation then adds nothing for it to the
        // query text.
        if (name == null)
        {
            return name;
        }
        // Every dot splits, including one inside brackets, so "[a.b]" is handled as the two parts
        // "[a" and "b]".
        string[] parts = name.Split('.');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            // Blank parts, as in "db..table", keep their original text, so the empty schema slot
            // survives the join.
            if (part.Length == 0)
            {
                continue;
            }
            // The length test stops a lone "[" from counting as both the opening and the closing
            // bracket.
            if (part.Length >= 2 && part.StartsWith("[") && part.EndsWith("]"))
            {
                part = part.Substring(1, part.Length - 2).Replace("]]", "]");
            }
            parts[i] = "[" + part.Replace("]", "]]") + "]";
        }
        return string.Join(".", parts);
    }
};
