/*
 * SQL Server CLR scalar functions that compute counts, extremes, variances, standard deviations,
 * covariance, a lagged value and a regression slope over a caller-named table. Some select rows by
 * a numeric id range measured back from a given id; others by a time window measured in minutes
 * back from a given time. Each function checks CheckLicens first, opens the in-process context
 * connection, validates its column names through QuoteColumn, runs one or more queries and maps
 * the result. Exceptions raised after the license check are caught and returned as SQL NULL.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;


public partial class UserDefinedFunctions
{
    /// <summary>
    /// Minimum of the cast-to-float column over ids from Id - fromN to Id - toN inclusive, so fromN
    /// must be at least toN for a non-empty range; e.g. Id = 100, fromN = 5, toN = 1 covers ids 95
    /// to 99. DataAccessKind.Read is what lets the function read data through the context
    /// connection.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble MinLagN(string tableName, string varName, int fromN, int toN, string IdFieldName, SqlDouble Id)
    {
        //MINLAGN returns the minimum value of lagged dataset.
        string errMsg = "";
        // The license check sits outside the try block, so its ArgumentException reaches the
        // caller as an error instead of being turned into NULL like the query failures below.
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        try
        {
            // The context connection runs on the calling session rather than opening a new network
            // connection; it must be open before QuoteColumn uses it.
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                // QuoteColumn throws if the column does not exist in the table, which the catch
                // below turns into NULL, and otherwise returns the name bracket-quoted for
                // splicing into the SQL text.
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string idColumn = QuoteColumn(myConnection, tableName, IdFieldName);
                //execute SQL.
                string s = "";
                s = "Select Min(cast(" + varColumn + " as float))  from " + tableName;
                // The id bounds are written into the SQL text as numbers rather than passed as
                // parameters.
                s += " where " + idColumn + ">=(" + (Id - fromN).ToString() + ")";
                s += " and " + idColumn + "<=(" + (Id - toN).ToString() + ")";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    // An aggregate with no GROUP BY always returns one row; when no id falls in
                    // the range that row holds NULL, GetDouble throws, and the result is NULL
                    // through the catch.
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        _ret = reader.GetDouble(0);
                    }
                    else
                    {
                        _ret = 0.0;
                    }
                }
            }
            return _ret;
        }
        catch
        {
            // Any failure, including an unknown column or an empty range, is reported to SQL as
            // NULL rather than as an error.
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Population covariance of X and Y over the N minutes up to and including theTime, computed in
    /// three passes: average of X, average of Y, then the mean of the products of deviations. E.g.
    /// X = 1, 2, 3 and Y = 2, 4, 6 give averages 2 and 4, products 2, 0, 2, and 4 / 3 ≈ 1.333.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble CovLastMin(string tableName, string varNameX, string varNameY, long N, string TimeFieldName, DateTime theTime)
    {
        //COVLASTMIN returns the covariance of value X and Y in N minekd
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        SqlDouble xave = 0.0;
        SqlDouble yave = 0.0;
        SqlDouble cv = 0.0;
        SqlInt32 ct = 0;
        // Rebuilding from Ticks copies the instant but leaves the DateTime kind unspecified.
        DateTime theTime1 = new DateTime(theTime.Ticks);
        DateTime fromtime = new DateTime();
        // The window runs from N minutes before theTime to theTime itself, both ends inclusive in
        // the queries below.
        fromtime = theTime1.AddMinutes(-N);

        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string xColumn = QuoteColumn(myConnection, tableName, varNameX);
                string yColumn = QuoteColumn(myConnection, tableName, varNameY);
                string timeColumn = QuoteColumn(myConnection, tableName, TimeFieldName);
                //execute SQL for count X average.
                string s = "";
                // The time bounds are passed as parameters, and each of the three queries uses the
                // same window, so the averages and the product sum cover the same rows.
                s = "Select avg(cast(" + xColumn + " as float))  from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromtime);
                myCommand.Parameters.AddWithValue("@to", theTime1);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        xave = reader.GetDouble(0);
                    }
                    else
                    {
                        return 0.0;
                    }
                }
                // The reader must be closed before the next command runs, because the context
                // connection allows only one open reader at a time.
                reader.Close();
                //execute SQL for count Y avergge.
                s = "Select avg(cast(" + yColumn + " as float))  from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromtime);
                myCommand.Parameters.AddWithValue("@to", theTime1);
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        yave = reader.GetDouble(0);
                    }
                    else
                    {
                        return 0.0;
                    }
                }
                reader.Close();
                //execute SQL.
                s = "Select cast(" + xColumn + " as float),cast(" + yColumn + " as float) from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                // The third query reads every row in the window so the deviation products can be
                // summed here in C#.
                myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromtime);
                myCommand.Parameters.AddWithValue("@to", theTime1);
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        while (reader.Read() == true)
                        {
                            ct += 1;
                            // Deviations are taken from the averages computed by the first two
                            // queries, so a row added between the queries could make the sum cover
                            // different rows.
                            cv += (reader.GetDouble(0) - xave) * (reader.GetDouble(1) - yave);
                        }
                    }
                    else
                    {
                        return 0.0;
                    }
                }
                // Dividing by the row count rather than count minus one gives the population form
                // of covariance.
                _ret = cv / ct;
            }
            return _ret;
        }
        catch(System.Exception )
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Sample variance (SQL VAR) over ids Id - N to Id inclusive, that is N + 1 id values; with
    /// gaps in the ids fewer rows fall in the range. A single row makes VAR return NULL, which
    /// GetDouble turns into an exception and so into a NULL result.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarLastN(string tableName, string varName, int N, string IdFieldName, SqlDouble Id)
    {
        //VARLASTN returns the variance of lagged dataset. !!Warning!! Not id-contigous data is not correct.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string idColumn = QuoteColumn(myConnection, tableName, IdFieldName);
                //execute SQL.
                string s = "";
                // Unlike MinLagN, the column is passed to VAR without a cast to float.
                s = "Select Var(" + varColumn + ")  from " + tableName;
                s += " where " + idColumn + ">=(" + (Id - N).ToString() + ")";
                s += " and " + idColumn + "<=(" + (Id).ToString() + ")";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        _ret = reader.GetDouble(0);
                    }
                    else
                    {
                        // Returning NULL when no row comes back keeps this function's empty case
                        // the same as its exception case.
                        return SqlDouble.Null;
                    }
                }
            }
            return _ret;
        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Sample standard deviation (SQL STDEV) over a time window; both offsets count minutes back
    /// from theTime, so fromMinutesAgo must be the larger one. E.g. theTime 12:00, fromMinutesAgo
    /// 60, toMinutesAgo 10 covers 11:00 to 11:50 inclusive.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevTimeWindow(string tableName, string varName, long fromMinutesAgo, long toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        //STDEVTIMEWINDOW returns the standard deviation (standard devitation) of dataset by time-window.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        DateTime theTime1 = new DateTime(theTime.Ticks);
        DateTime totime = new DateTime();
        DateTime fromtime = new DateTime();
        // Subtracting each offset from theTime turns "minutes ago" into absolute bounds; a larger
        // offset gives an earlier time.
        totime = theTime1.AddMinutes(-toMinutesAgo);
        fromtime = theTime1.AddMinutes(-fromMinutesAgo);


        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string timeColumn = QuoteColumn(myConnection, tableName, TimeFieldName);
                //execute SQL.
                string s = "";
                // An empty window or a single row makes STDEV return NULL, and the function then
                // returns NULL through the GetDouble exception.
                s = "Select stdev(" + varColumn + ")  from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromtime);
                myCommand.Parameters.AddWithValue("@to", totime);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        _ret = reader.GetDouble(0);
                    }
                    else
                    {
                        // Returning NULL when no row comes back keeps this function's empty case
                        // the same as its exception case.
                        return SqlDouble.Null;
                    }
                }
            }
            return _ret;
        }
        catch
        {
            return SqlDouble.Null;
        }
    }


    /// <summary>
    /// Population standard deviation (SQL STDEVP) over ids Id - N to Id inclusive, selected in the
    /// same way as VarLastN; a single row gives 0 rather than NULL.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevPLastN(string tableName, string varName, int N, string IdFieldName, SqlDouble Id)
    {
        //STDVPLASTN returns standard deviation of lagged dataset by basing on population. !!Warning!! Not id-conitgous data is not correct.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string idColumn = QuoteColumn(myConnection, tableName, IdFieldName);
                //execute SQL.
                string s = "";
                // STDEVP divides by the row count, the population form, where STDEV in
                // StdevTimeWindow divides by the count minus one.
                s = "Select Stdevp(" + varColumn + ")  from " + tableName;
                s += " where " + idColumn + ">=(" + (Id - N).ToString() + ")";
                s += " and " + idColumn + "<=(" + (Id).ToString() + ")";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        _ret = reader.GetDouble(0);
                    }
                    else
                    {
                        return SqlDouble.Null;
                    }
                }
            }
            return _ret;
        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Least-squares slope of the value against its row position within a time window, with rows
    /// numbered 1, 2, 3 in time order, so the slope is per row and not per minute.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SlopVarTimeWindow(string tableName, string varName, long fromMinutesAgo, long toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        //SLOPVARTIMEWINDOW returns the slope of variable by linear regressionby time-window.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0; //slope
        SqlDouble sumPositionSumY = 0.0;
        SqlDouble sumY = 0.0;
        SqlDouble sumSquarePosition = 0.0;
        SqlDouble sumPosition = 0.0;
        SqlDouble sumPositionY = 0.0;
        // Counter doubles as the x coordinate of each row and, after the loop, as the row count n.
        int counter = 0;
        DateTime theTime1 = new DateTime(theTime.Ticks);
        DateTime totime = new DateTime();
        DateTime fromtime = new DateTime();
        totime = theTime1.AddMinutes(-toMinutesAgo);
        fromtime = theTime1.AddMinutes(-fromMinutesAgo);

        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string timeColumn = QuoteColumn(myConnection, tableName, TimeFieldName);
                //execute SQL.
                string s = "";
                // Ordering by time is required because the position assigned to each row depends
                // on its place in that order.
                s = "Select cast(" + varColumn + " as float)," + timeColumn + " from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                s += " order by " + timeColumn;
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromtime);
                myCommand.Parameters.AddWithValue("@to", totime);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader(); //execute SQL
                if (reader.HasRows == true)
                {
                    //loop for calculation.
                    while (reader.Read() == true)
                    {
                        counter += 1;
                        // The loop keeps running sums of x·y, x², x and y for the closed-form
                        // slope (n·Σxy − Σx·Σy) / (n·Σx² − (Σx)²).
                        sumPositionY += counter * reader.GetDouble(0);
                        sumSquarePosition += counter * counter;
                        sumPosition += counter;
                        sumY += reader.GetDouble(0);
                    }
                    sumPositionSumY = sumPosition * sumY;
                    // Worked example: values 2, 4, 6 give n = 3, Σx = 6, Σx² = 14, Σxy = 28 and Σy
                    // = 12, so (84 − 72) / (42 − 36) = 2. With one row the denominator is 1 − 1 =
                    // 0, the SqlDouble division throws, and the catch returns NULL.
                    if (counter > 0)
                        _ret = ((counter * sumPositionY) - sumPositionSumY) / ((counter * sumSquarePosition) - (sumPosition * sumPosition));
                }
                else
                {
                    return 0.0;
                }
            }
            return _ret;
        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Value of the row N rows back by id, looked up among rows with id strictly below Id, or NULL
    /// when fewer rows are available than the lag needs.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LagVar(string tableName, string varName, int N, string IdFieldName, SqlDouble Id)
    {
        //LAGVAR returns the result of lag operator.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlDouble _ret = 0.0;
        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string varColumn = QuoteColumn(myConnection, tableName, varName);
                string idColumn = QuoteColumn(myConnection, tableName, IdFieldName);
                //execute SQL.
                string s = "";
                // The inner query takes the N highest ids below Id in descending order; the outer
                // query re-sorts them ascending, so the first row read is the oldest of them, the
                // one N rows back.
                s = "Select " + idColumn + ",cast(" + varColumn + " as float) from " + "(select top ";
                s += N.ToString() + " " + idColumn + "," + varColumn + "  From " + tableName + " where "; 
                s += idColumn + "<" + Id.ToString() + " Order by " + idColumn + " desc ";
                s += ")" + " x order by " + idColumn + " asc";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                if(reader.HasRows==true)
                {
                    reader.Read();
                    // E.g. Id = 100, N = 3 with ids 97, 98 and 99 present: the first row is 97,
                    // and 97 < 97 is false, so its value is returned. If only ids 98 and 99 exist,
                    // 97 < 98 holds and the result is NULL. With a gap, such as ids 96, 97 and 99,
                    // the first row is 96 and its value is returned.
                    if (Id - N < Convert.ToDouble(reader.GetValue(0)))
                        //if X is under sampling, return Null.
                        _ret = SqlDouble.Null;
                    else
                        _ret = (SqlDouble)reader.GetDouble(1);
                }
                else
                {
                    // No earlier row at all also yields NULL, matching the under-sampled case
                    // above.
                    _ret = SqlDouble.Null;
                }
            }
            return _ret;
        }
        catch (System.Exception )
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Row count in a time window given as two minute offsets back from theTime, both bounds
    /// inclusive.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlInt32 CountTimeWindow(string tableName, long fromMinAgo, long toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        //COUNTWINDOW returns Count of dataset by time-window.
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        SqlInt32 _ret = 0;
        DateTime theTime1 = new DateTime(theTime.Ticks);
        DateTime fromTime = new DateTime();
        DateTime toTime = new DateTime();
        // As in StdevTimeWindow, fromMinAgo must be the larger offset for the window to contain
        // any rows.
        fromTime = theTime1.AddMinutes(-fromMinAgo);
        toTime = theTime1.AddMinutes(-toMinutesAgo);
        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string timeColumn = QuoteColumn(myConnection, tableName, TimeFieldName);
                //execute SQL for count.
                string s = "";
                // COUNT(*) always returns exactly one non-NULL row, so an empty window yields 0
                // rather than NULL.
                s = "Select Count(*)  from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", fromTime);
                myCommand.Parameters.AddWithValue("@to", toTime);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        _ret = (SqlInt32)reader.GetInt32(0);
                    }
                    else
                    {
                        _ret = 0;
                    }
                }
            }
            return _ret;
        }
        catch (System.Exception )
        {
            return SqlInt32.Null;
        }
    }

    /// <summary>
    /// Row count over the N minutes up to and including theTime; the same as CountTimeWindow called
    /// with offsets N and 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlInt32 CountLastMin(string tableName, long N, string TimeFieldName, DateTime theTime)
    {
        //COUNTLASTMIN returns Count of dataset by sorting DATETIME
        string errMsg = "";
        if (!CheckLicens(tableName, ref errMsg))
        {
            throw new System.ArgumentException(errMsg);
        }
        Int32 _ret = 0;
        DateTime theTime1 = new DateTime(theTime.Ticks);
        DateTime FromTime = new DateTime();
        // A negative N would move the start after theTime, leaving an empty window and a count of
        // 0.
        FromTime = theTime1.AddMinutes(-N);
        try
        {
            using (SqlConnection myConnection = new SqlConnection("Context connection=true;"))
            {
                myConnection.Open();
                string timeColumn = QuoteColumn(myConnection, tableName, TimeFieldName);
                //execute SQL for count.
                string s = "";
                s = "Select Count(*) from " + tableName;
                s += " where " + timeColumn + ">=@from ";
                s += " and " + timeColumn + "<=@to ";
                SqlCommand myCommand = new SqlCommand(s, myConnection);
                myCommand.Parameters.AddWithValue("@from", FromTime);
                myCommand.Parameters.AddWithValue("@to", theTime1);
                SqlDataReader reader;
                reader = myCommand.ExecuteReader();
                {
                    if (reader.HasRows == true)
                    {
                        reader.Read();
                        // COUNT(*) returns an int, so the boxed value is unboxed with a direct
                        // cast; a database NULL comes back as DBNull, not null.
                        if (reader.GetValue(0) != null)
                        {
                            // The Int32 result converts implicitly to SqlInt32 on return.
                            _ret = (int)reader.GetValue(0);
                        }
                        else
                        {
                            _ret = 0;
                        }
                    }
                    else
                    {
                        _ret = 0;
                    }
                }
            }
            return _ret;
        }
        catch (System.Exception )
        {
            return SqlInt32.Null;
        }
    }

    /// <summary>
    /// Validates that the column exists in the table and returns it bracket-quoted for use in
    /// dynamic SQL. It must be called on an open connection, and throws ArgumentException when the
    /// column is not found.
    /// </summary>
    private static string QuoteColumn(SqlConnection connection, string tableName, string columnName)
    {
        // COL_LENGTH returns NULL when either the table or the column cannot be resolved, which
        // makes it usable as an existence check; the names travel as parameters, so they are never
        // spliced into this query.
        SqlCommand command = new SqlCommand("Select COL_LENGTH(@tableName, @columnName)", connection);
        command.Parameters.AddWithValue("@tableName", (object)tableName ?? DBNull.Value);
        command.Parameters.AddWithValue("@columnName", (object)columnName ?? DBNull.Value);
        object length = command.ExecuteScalar();
        // A NULL scalar arrives as DBNull and an empty result as null, so both cases count as "not
        // found".
        if (length == null || length is DBNull)
        {
            throw new System.ArgumentException("Column " + columnName + " was not found in " + tableName + ".");
        }
        // Doubling each closing bracket keeps a name containing ] inside a single quoted
        // identifier; e.g. a]b becomes [a]]b].
        return "[" + columnName.Replace("]", "]]") + "]";
    }
};
