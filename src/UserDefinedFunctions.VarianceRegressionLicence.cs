/*
 * Computes statistics (population and sample variance, population standard deviation, sum,
 * average) and least-squares linear predictions over one table's rows, selected by a time window
 * or an id range, as SQL Server CLR scalar functions. Each data function first passes tableName to
 * CheckLicens and throws its message as an ArgumentException when refused. It then opens the
 * context connection and builds a SELECT whose column names are bracketed by QuoteIdentifier. It
 * reads either one aggregate value or every row into running sums. Inside the try block any
 * exception becomes SQL NULL. No state is shared between calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;


public partial class UserDefinedFunctions
{
    /// <param name="varName">Any variable name from the database to be regressed, must be numeric</param>
    /// <param name="N">Number of minutes back that should be regressed</param>
    /// <param name="TimeFieldName">Name of the time field name</param>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarPLastMin(string tableName, string varName, Int64 N, string TimeFieldName, DateTime theTime)
    {
        // The licence check runs before the try block, so a refused table name reaches the calling
        // SQL statement as an error rather than as a NULL result.
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        // Rebuilding from Ticks keeps the instant but gives DateTimeKind.Unspecified; the window
        // runs from N minutes before theTime up to theTime.
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime FromTime = new DateTime();
        // AddMinutes takes a double, so the Int64 converts implicitly. A negative N puts FromTime
        // after currTime, which leaves the window empty.
        FromTime = currTime.AddMinutes(-N);
        try
        {
            // The context connection is the calling session's own connection inside SQL Server;
            // reading through it needs DataAccess = DataAccessKind.Read on the function attribute.
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                // tableName is inserted as given, not through QuoteIdentifier; CheckLicens has
                // already restricted it to one exact name.
                queryString = "Select VarP(" + QuoteIdentifier(varName) + ")  from " + tableName;//VarP calculates the variance of the population, not the sample
                // The window bounds are passed as datetime parameters, so the session's date
                // settings don't touch them. Both bounds are inclusive. Example: theTime 10:30 and
                // N 15 select rows from 10:15 through 10:30.
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", currTime);
                SqlDataReader reader = cmd.ExecuteReader();
                // An aggregate without GROUP BY returns one row even when no rows match, holding
                // NULL. GetDouble throws on NULL and the catch then returns SQL NULL. VarP over a
                // single matching row gives 0.
                if (reader.HasRows)
                {
                    reader.Read();
                    // GetDouble requires the aggregate to come back as float, as VarP does for
                    // any column.
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                    returnValue = SqlDouble.Null;
                }
            }
            // The return sits after the using block, so the connection, and with it the reader, is
            // already closed.
            return returnValue;
        }catch(Exception e){
            // Any failure inside the try returns SQL NULL instead of an error: a bad column name,
            // a non-numeric column or a NULL aggregate.
            return SqlDouble.Null;
        }
    }
    /// <summary>
    /// Sums varName over rows whose time lies between fromMinutesAgo and toMinutesAgo before
    /// theTime, both bounds inclusive.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SumTimeWindow(string tableName, string varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime ToTime = new DateTime();
        DateTime FromTime = new DateTime();
        // fromMinutesAgo must be the larger offset for FromTime to come before ToTime. Example:
        // theTime 12:00, fromMinutesAgo 60, toMinutesAgo 10 gives 11:00 through 11:50; swapping
        // them selects nothing.
        ToTime = currTime.AddMinutes(-toMinutesAgo);
        FromTime = currTime.AddMinutes(-fromMinutesAgo);
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                // Casting to float lets GetDouble read the sum whatever the column's numeric type;
                // a sum over no rows is NULL and ends as SQL NULL through the catch.
                queryString = "Select sum(cast(" + QuoteIdentifier(varName) + " as float))  from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", ToTime);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                    returnValue = SqlDouble.Null;
                }
            }
            return returnValue;
        }catch(Exception e){
            return SqlDouble.Null;
        }
    }


    /// <summary>
    /// Fits Y on X by least squares over the rows in the last N minutes up to theTime, then returns
    /// the fitted line evaluated at xVal.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LinearRegXYLastMin(String tableName, String varNameX, String varNameY, Int64 N, String TimeFieldName, DateTime theTime, SqlDouble xVal)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime FromTime = new DateTime();
        FromTime = currTime.AddMinutes(-N);
        // The accumulators are SqlDouble, so a NULL xVal carries through the final arithmetic and
        // the function returns SQL NULL.
        SqlDouble a = 0; SqlDouble b = 0;
        SqlDouble sumXY = 0;
        SqlDouble sumSquareX = 0;
        SqlDouble sumX = 0;
        SqlDouble sumY = 0;
        SqlDouble sumXSumY = 0;
        Int32 NCounter = 0;
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                
                
                string queryString = "";
                // This is a plain row query, not an aggregate, so a window with no rows gives
                // HasRows false and the function returns 0, not NULL.
                queryString = "Select cast(" + QuoteIdentifier(varNameX) + " as float),cast(" + QuoteIdentifier(varNameY) + " as float) from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";

                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", currTime);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    // One pass adds each row into the four sums. A NULL in either column makes
                    // GetDouble throw, so a single NULL row turns the whole result into SQL NULL.
                    while (reader.Read())
                    {
                        NCounter = NCounter + 1;
                        sumXY = sumXY + reader.GetDouble(0) * reader.GetDouble(1);
                        sumSquareX = sumSquareX + reader.GetDouble(0) * reader.GetDouble(0);
                        sumX = sumX + reader.GetDouble(0);
                        sumY = sumY + reader.GetDouble(1);
                    }
                    sumXSumY = sumX * sumY;
                    if (NCounter > 0)
                    {
                        // Slope a = (n·Σxy − Σx·Σy) / (n·Σx² − (Σx)²). Example: points (1,2),
                        // (2,4), (3,6) give n 3, Σxy 28, Σx² 14, Σx 6, Σy 12, so a = (84 − 72) /
                        // (42 − 36) = 2.
                        a = (NCounter * sumXY - sumXSumY) / (NCounter * sumSquareX - sumX * sumX);
                    }
                    // Intercept b = (Σy − a·Σx) / n; in the example b = (12 − 12) / 3 = 0, and
                    // xVal 5 returns 10. With one row, or all X equal, the slope's denominator is
                    // 0. SqlDouble division then throws DivideByZeroException, and the result is
                    // SQL NULL.
                    b = (sumY - a * sumX) / NCounter;

                    return b + a * xVal;
                }                
                else
                {
                    return 0;
                }
            }
        }catch(System.Exception e){
            return SqlDouble.Null;
        }
    }
    /// <summary>
    /// Averages varName over the same minutes-ago window as SumTimeWindow, so fromMinutesAgo must
    /// be the larger offset.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble AvgTimeWindow(string tableName, string varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime ToTime = new DateTime();
        DateTime FromTime = new DateTime();
        ToTime = currTime.AddMinutes(-toMinutesAgo);
        FromTime = currTime.AddMinutes(-fromMinutesAgo);
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                // avg over an integer column returns an integer (truncated) type, so the column
                // is cast to float first.
                queryString = "Select avg(cast(" + QuoteIdentifier(varName) + " as float))  from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", ToTime);
                SqlDataReader reader = cmd.ExecuteReader();
                // When no rows match, avg returns one NULL row and the catch yields SQL NULL. The
                // assignment of 0 below applies only when the reader has no row at all.
                if (reader.HasRows)
                {
                    reader.Read();
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                    returnValue = (SqlDouble)0;
                }
            }
            return returnValue;
        }catch(Exception e){
            return SqlDouble.Null;
        }
    }
    /// <summary>
    /// var is the sample variance, dividing by n − 1, so a window with one matching row gives NULL
    /// and the function returns SQL NULL, where VarP would give 0.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarTimeWindow(string tableName, string varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime ToTime = new DateTime();
        DateTime FromTime = new DateTime();
        ToTime = currTime.AddMinutes(-toMinutesAgo);
        FromTime = currTime.AddMinutes(-fromMinutesAgo);
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                queryString = "Select var(" + QuoteIdentifier(varName) + ")  from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", ToTime);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                    returnValue = SqlDouble.Null;
                }
            }
            return returnValue;
        }catch(Exception e)
        {
            return SqlDouble.Null;
        }
    }


    /// <param name="varName">varName of the field assuming int or bigint</param>
    /// <param name="N">Number of records back to be regressed</param>
    /// <param name="IdFieldName">The name of the ID field in the database as a string</param>
    /// <param name="Id">The index on the last record in the regression: normally most variance overlap with present.</param>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarPLastN(string tableName, string varName, Int32 N, string IdFieldName, SqlDouble Id)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                queryString = "Select VarP(" + QuoteIdentifier(varName) + ")  from " + tableName;
                // The id bounds go into the SQL text through SqlDouble.ToString rather than as
                // parameters. Both are inclusive, so Id 100 and N 10 select ids 90 through 100,
                // eleven values when ids are consecutive.
                queryString = queryString + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - N).ToString() + ")";
                queryString = queryString + " and " + QuoteIdentifier(IdFieldName) + "<=(" + Id.ToString() + ")";
                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                   returnValue = SqlDouble.Null;
                }
            }
            return returnValue;
        }catch(Exception e){
            return SqlDouble.Null;
        }
    }
    /// <summary>
    /// Population standard deviation over ids from Id − fromN to Id − toN inclusive. Example: Id
    /// 100, fromN 20, toN 5 select ids 80 through 95; fromN must be the larger lag or the range is
    /// empty and the result is SQL NULL.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevPLagN(string tableName, string varName, Int32 fromN, Int32 toN, string IdFieldName, SqlDouble Id)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble returnValue = 0;
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                string queryString = "";

                queryString = "Select stdevP(" + QuoteIdentifier(varName) + ")  from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - fromN).ToString() + ")";
                queryString = queryString + " and " + QuoteIdentifier(IdFieldName) + "<=(" + (Id - toN).ToString() + ")";
                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    reader.Read();
                    returnValue = (SqlDouble)reader.GetDouble(0);
                }                
                else
                {
                   returnValue = SqlDouble.Null;
                }
            }
            return returnValue;
        }catch(Exception e){
            return SqlDouble.Null;
        }
    }


    /// <summary>
    /// Same least-squares prediction as LinearRegXYLastMin, but over the window from fromMinutesAgo
    /// to toMinutesAgo before theTime, with the larger offset as fromMinutesAgo.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LinearRegXYTimeWindow(String tableName, String varNameX, String varNameY, Int64 fromMinutesAgo, Int64 toMinutesAgo, String TimeFieldName, DateTime theTime, SqlDouble xVal)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        DateTime currTime = new DateTime(theTime.Ticks);
        DateTime ToTime = new DateTime();
        DateTime FromTime = new DateTime();
        ToTime = currTime.AddMinutes(-toMinutesAgo);
        FromTime = currTime.AddMinutes(-fromMinutesAgo);
        SqlDouble a = 0; SqlDouble b = 0;
        SqlDouble sumXY = 0;
        SqlDouble sumSquareX = 0;
        SqlDouble sumX = 0;
        SqlDouble sumY = 0;
        SqlDouble sumXSumY = 0;
        Int32 NCounter = 0;
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {               
                String queryString = "";
                queryString = "Select cast(" + QuoteIdentifier(varNameX) + " as float),cast(" + QuoteIdentifier(varNameY) + " as float) from " + tableName;
                queryString = queryString + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";
                queryString = queryString + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";

                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                cmd.Parameters.AddWithValue("@from", FromTime);
                cmd.Parameters.AddWithValue("@to", ToTime);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    // Reaching this loop means at least one row exists, so NCounter is at least 1
                    // when the intercept divides by it.
                    while (reader.Read())
                    {
                        NCounter = NCounter + 1;
                        sumXY = sumXY + reader.GetDouble(0) * reader.GetDouble(1);
                        sumSquareX = sumSquareX + reader.GetDouble(0) * reader.GetDouble(0);
                        sumX = sumX + reader.GetDouble(0);
                        sumY = sumY + reader.GetDouble(1);
                    }
                    sumXSumY = sumX * sumY;
                    if (NCounter > 0)
                    {
                        a = (NCounter * sumXY - sumXSumY) / (NCounter * sumSquareX - sumX * sumX);
                    }
                    b = (sumY - a * sumX) / NCounter;

                    return b + a * xVal;
                }                
                else
                {
                    return 0;
                }
            }
        }catch(System.Exception e){
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// LinearRegXY....LagN.... XY where Xindependet Y dependent LagN where N is count of records back in time ik Records.Id
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LinearRegXYLagN(String tableName, String varNameX, String varNameY, Int32 fromN, Int32 toN, String IdFieldName, SqlDouble Id, SqlDouble xVal)
    {
        string answer = "";
        if (!CheckLicens(tableName, ref answer))
        {
            throw new System.ArgumentException(answer);
        }
        SqlDouble a = 0; SqlDouble b = 0;
        SqlDouble sumXY = 0;
        SqlDouble sumSquareX = 0;
        SqlDouble sumX = 0;
        SqlDouble sumY = 0;
        SqlDouble sumXSumY = 0;
        Int32 NCounter = 0;
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                
                String queryString = "";
                queryString = "Select cast(" + QuoteIdentifier(varNameX) + " as float),cast(" + QuoteIdentifier(varNameY) + " as float) from " + tableName;
                // The id range matches StdevPLagN: Id 100, fromN 20, toN 5 regress over ids 80
                // through 95, with the bounds written into the SQL text as numbers.
                queryString = queryString + " where " + QuoteIdentifier(IdFieldName) + ">=(" +(Id-fromN).ToString() + ")";
                queryString = queryString + " and " + QuoteIdentifier(IdFieldName) + "<=(" + (Id-toN).ToString()+ ")";

                conn.Open();
                SqlCommand cmd = new SqlCommand(queryString, conn);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        NCounter = NCounter + 1;
                        sumXY = sumXY + reader.GetDouble(0) * reader.GetDouble(1);
                        sumSquareX = sumSquareX + reader.GetDouble(0) * reader.GetDouble(0);
                        sumX = sumX + reader.GetDouble(0);
                        sumY = sumY + reader.GetDouble(1);
                    }
                    sumXSumY = sumX * sumY;
                    if (NCounter > 0)
                    {
                        a = (NCounter * sumXY - sumXSumY) / (NCounter * sumSquareX - sumX * sumX);
                    }
                    b = (sumY - a * sumX) / NCounter;

                    return b + a * xVal;
                }                
                else
                {
                    return 0;
                }
            }
        }catch(System.Exception e){
            return SqlDouble.Null;
        }

    }



    /// <summary>
    /// Needs no data access and skips the licence check, so it can be called for any table setup;
    /// it always returns the same constant string.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction()]
    public static SqlString GetVersion()
    {
        return new SqlString("1.0.0.0 Demo version");
    }

    /// <summary>
    /// Wraps a name in square brackets and doubles every closing bracket so the name stays one
    /// identifier: "a]b" becomes "[a]]b]". A null name throws, and since callers call it inside
    /// their try, that ends as SQL NULL.
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        return "[" + name.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// Compares S with string.Equals, which is exact and case-sensitive, so "data1" is refused. A
    /// null S throws here, outside the callers' try blocks. answer carries the message that callers
    /// throw on refusal.
    /// </summary>
    protected static bool CheckLicens(string S, ref string answer)
    {
        if (S.Equals("Data1"))
        {
            answer = "OK";
            return true;
        }
        answer = "Demo licens process only data table named Data1";
        return false;
    }
    
}    
