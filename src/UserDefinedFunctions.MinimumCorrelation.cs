/*
 * SQL Server CLR scalar functions that compute a standard deviation, minimum, covariance or
 * correlation over rows of a caller-named table, where the rows are picked either by a time window
 * counted back from a given instant or by an id range ending at a given id. Each function first
 * calls CheckLicens with the table name and throws its message if the check fails. Each then
 * passes column names through QuoteName and builds aggregate queries by concatenation. The queries
 * run on the caller's context connection, and any failure inside the try returns SQL NULL. Only
 * the license exception reaches the caller.
 */
using System;
using System.Data;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.Data.SqlClient;

public partial class UserDefinedFunctions
{


    //efine a simple standard devation function on all data minutes ago
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    static public System.Data.SqlTypes.SqlDouble StdevPLastMin(string tableName, string varName, Int64 N, string TimeFieldName, DateTime theTime)
    {

        // first test that there is a valid license on this target that allows execution 
        string recstr = "";
        // CheckLicens fills recstr, and that text becomes the exception message; this check sits
        // outside the try, so a refusal is thrown rather than turned into NULL.
        if (!CheckLicens(tableName, ref recstr))
        {
            throw (new System.ArgumentException(recstr));
        }

        System.Data.SqlTypes.SqlDouble rtn = (SqlDouble)(0);
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);

        // The DateTime(long) constructor copies only the tick count, so the window bounds carry an
        // Unspecified kind whatever kind theTime had.
        DateTime nowTicks = new DateTime(theTime.Ticks);
        DateTime loMinTicks;


        loMinTicks = new DateTime();
        // The window runs from N minutes before theTime up to theTime, both ends inclusive; for
        // example theTime 12:00 and N = 15 give 11:45 to 12:00.
        loMinTicks = nowTicks.AddMinutes(0 - N);

        string cmd;
        try
        {
            using (SqlConnection con = new SqlConnection("Context connection=true;"))
            {

                cmd = "";
                cmd = "Select Stdevp(" + varName + ")  from " + tableName;
                cmd = cmd + " where " + TimeFieldName + ">=@from ";
                cmd = cmd + " and " + TimeFieldName + "<=@to ";
                con.Open();
                SqlCommand theCmd = new SqlCommand(cmd, con);
                // The bounds go in as parameters, while the table and column names are spliced
                // into the command text.
                theCmd.Parameters.AddWithValue("@from", loMinTicks);
                theCmd.Parameters.AddWithValue("@to", nowTicks);
                SqlDataReader theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    // STDEVP returns float, so GetDouble can read it directly; when no row falls
                    // in the window the aggregate is NULL, GetDouble throws, and the catch below
                    // returns NULL.
                    rtn = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    rtn = SqlDouble.Null;
                }
            }
            return rtn;
        }
        catch
        {
            // Every failure after the license check ends here, including connection or query
            // errors and a NULL aggregate, so callers cannot tell an empty window from a bad
            // column name.
            return SqlDouble.Null;
        }
    }


    //real simple min value over a particular time bracket

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    static public System.Data.SqlTypes.SqlDouble MinTimeWindow(string tableName, string varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        string recstr = "";
        if (!CheckLicens(tableName, ref recstr))
        {
            throw (new System.ArgumentException(recstr));
        }

        System.Data.SqlTypes.SqlDouble rtn = (SqlDouble)(0);
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);

        DateTime nowTicks = new DateTime(theTime.Ticks);
        DateTime upMinTicks;
        DateTime loMinTicks;


        upMinTicks = new DateTime();
        loMinTicks = new DateTime();
        // The upper bound comes from toMinutesAgo and the lower from fromMinutesAgo, so
        // fromMinutesAgo must be the larger; at 12:00 the values 60 and 10 give 11:00 to 11:50. If
        // they are swapped, no row matches and the result is NULL.
        upMinTicks = nowTicks.AddMinutes(0 - toMinutesAgo);
        loMinTicks = nowTicks.AddMinutes(0 - fromMinutesAgo);

        string cmd;
        try
        {
            using (SqlConnection con = new SqlConnection("Context connection=true;"))
            {

                cmd = "";
                // The column is cast to float so that MIN yields a type GetDouble can read,
                // whatever the column's own numeric type.
                cmd = "Select min(cast(" + varName + " as float))  from " + tableName;
                cmd = cmd + " where " + TimeFieldName + ">=@from ";
                cmd = cmd + " and " + TimeFieldName + "<=@to ";
                con.Open();
                SqlCommand theCmd = new SqlCommand(cmd, con);
                theCmd.Parameters.AddWithValue("@from", loMinTicks);
                theCmd.Parameters.AddWithValue("@to", upMinTicks);
                SqlDataReader theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    rtn = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    rtn = (SqlDouble)(0);
                }

            }
            return rtn;
        }
        catch (System.Exception e)
        {
            // A NULL minimum from an empty window lands here too, because GetDouble throws on a
            // NULL value.
            return SqlDouble.Null;
        }
    }
    // simple min value based on "ticks"

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    static public System.Data.SqlTypes.SqlDouble MinLastN(string tableName, string varName, int N, string IdFieldName, System.Data.SqlTypes.SqlDouble Id)
    {
        string recstr = "";
        if (!CheckLicens(tableName, ref recstr))
        {
            throw (new System.ArgumentException(recstr));
        }

        System.Data.SqlTypes.SqlDouble rtn = (SqlDouble)(0);
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);

        string cmd;
        try
        {
            using (SqlConnection con = new SqlConnection("Context connection=true;"))
            {

                cmd = "";
                cmd = "Select Min(cast(" + varName + " as float))  from " + tableName;
                // The id range is written into the SQL as text from SqlDouble.ToString rather than
                // bound as a parameter. It covers Id - N through Id inclusive; Id = 500 and N = 20
                // select ids 480 to 500, which is 21 rows when ids are consecutive integers.
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                // If Id is SqlDouble.Null, both bounds print as Null, no comparison is true, MIN
                // is NULL, and the function returns NULL through the catch.
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                con.Open();
                SqlCommand theCmd = new SqlCommand(cmd, con);
                SqlDataReader theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    rtn = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    rtn = (SqlDouble)(0);
                }

            }
            return rtn;
        }
        catch
        {
            return System.Data.SqlTypes.SqlDouble.Null;
        }
    }


    // simple covariance taken by base time against underlying observation chrome

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    static public System.Data.SqlTypes.SqlDouble CovTimeWindow(string tableName, string varNameX, string varNameY, Int64 fromMinAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        // first test that there is a valid license on this target that allows execution 
        string recstr = "";
        if (!CheckLicens(tableName, ref recstr))
        {
            throw (new System.ArgumentException(recstr));
        }

        System.Data.SqlTypes.SqlDouble rtn = (SqlDouble)(0);
        // The averages, the running sum of cross products and the row count persist across the
        // three queries; the last pass uses the first two results.
        System.Data.SqlTypes.SqlDouble AvgX = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble AvgY = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble SumXY = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble Cov = (SqlDouble)(0);
        System.Data.SqlTypes.SqlInt32 cnt = (SqlInt32)(0);
        varNameX = QuoteName(varNameX);
        varNameY = QuoteName(varNameY);
        TimeFieldName = QuoteName(TimeFieldName);

        DateTime nowTicks = new DateTime(theTime.Ticks);
        DateTime upMinTicks;
        DateTime loMinTicks;
        upMinTicks = new DateTime();
        loMinTicks = new DateTime();
        // The window has the same shape as in MinTimeWindow: from fromMinAgo minutes before
        // theTime up to toMinutesAgo minutes before it.
        upMinTicks = nowTicks.AddMinutes(0 - toMinutesAgo);
        loMinTicks = nowTicks.AddMinutes(0 - fromMinAgo);


        string cmd;
        try
        {
            using (SqlConnection con = new SqlConnection("Context connection=true;"))
            {

                cmd = "";
                // First pass: the mean of X over the window, cast to float so GetDouble can read
                // it.
                cmd = "Select avg(cast(" + varNameX + " as float))  from " + tableName;
                cmd = cmd + " where " + TimeFieldName + ">=@from ";
                cmd = cmd + " and " + TimeFieldName + "<=@to ";
                con.Open();
                SqlCommand theCmd = new SqlCommand(cmd, con);
                theCmd.Parameters.AddWithValue("@from", loMinTicks);
                theCmd.Parameters.AddWithValue("@to", upMinTicks);
                SqlDataReader theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    AvgX = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }

                // The reader has to be closed before the next ExecuteReader, since the connection
                // can hold only one open reader at a time.
                theReader.Close();

                cmd = "";
                // Second pass: the mean of Y over the same window, with fresh parameters on a new
                // command.
                cmd = "Select avg(cast(" + varNameY + " as float))  from " + tableName;
                cmd = cmd + " where " + TimeFieldName + ">=@from ";
                cmd = cmd + " and " + TimeFieldName + "<=@to ";
                theCmd = new SqlCommand(cmd, con);
                theCmd.Parameters.AddWithValue("@from", loMinTicks);
                theCmd.Parameters.AddWithValue("@to", upMinTicks);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    AvgY = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }
                theReader.Close();

                // Third pass streams every (X, Y) pair in the window, so the deviations can be
                // taken from the means found above.
                cmd = "Select cast(" + varNameX + " as float),cast(" + varNameY + " as float) from " + tableName;
                cmd = cmd + " where " + TimeFieldName + ">=@from ";
                cmd = cmd + " and " + TimeFieldName + "<=@to ";
                theCmd = new SqlCommand(cmd, con);
                theCmd.Parameters.AddWithValue("@from", loMinTicks);
                theCmd.Parameters.AddWithValue("@to", upMinTicks);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    while (theReader.Read() == true)
                    {
                        cnt += (SqlInt32)1;
                        // The deviations use the averages from the earlier passes. A row with NULL
                        // in either column makes GetDouble throw, so the whole result becomes
                        // NULL, while AVG above ignored such rows.
                        SumXY = SumXY + (((System.Data.SqlTypes.SqlDouble)(theReader.GetDouble(0)) - AvgX) * ((System.Data.SqlTypes.SqlDouble)(theReader.GetDouble(1)) - AvgY));
                    }

                }
                else
                {
                    return (SqlDouble)(0);
                }
                // The sum is divided by the row count, which gives the population covariance; for
                // X = {1,2,3} and Y = {2,4,6} the means are 2 and 4, the products sum to 2 + 0 + 2
                // = 4, and 4 / 3 ≈ 1.333.
                Cov = SumXY / (SqlDouble)cnt;
                rtn = Cov;
            }
            return rtn;
        }
        catch (System.Exception e)
        {
            return SqlDouble.Null;
        }
    }


    // simple correlation taken based on "ticks"

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    static public System.Data.SqlTypes.SqlDouble CorrLastN(string tableName, string varNameX, string varNameY, int N, string IdFieldName, System.Data.SqlTypes.SqlDouble Id)
    {
        // first test that there is a valid license on this target that allows execution 
        string recstr = "";
        if (!CheckLicens(tableName, ref recstr))
        {
            throw (new System.ArgumentException(recstr));
        }

        // Five queries share these values over the same id range Id - N to Id: the mean and
        // standard deviation of X, the same pair for Y, then a streamed pass over the pairs.
        System.Data.SqlTypes.SqlDouble rtn = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble AvgX = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble StdevX = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble AvgY = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble StdevY = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble SumXY = (SqlDouble)(0);
        System.Data.SqlTypes.SqlDouble Cov = (SqlDouble)(0);
        System.Data.SqlTypes.SqlInt32 cnt = (SqlInt32)(0);
        varNameX = QuoteName(varNameX);
        varNameY = QuoteName(varNameY);
        IdFieldName = QuoteName(IdFieldName);

        string cmd;
        try
        {
            using (SqlConnection con = new SqlConnection("Context connection=true;"))
            {

                cmd = "";
                cmd = "Select avg(cast(" + varNameX + " as float))  from " + tableName;
                // The range is rebuilt as text in each query, so each of the five statements
                // selects the same rows.
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                con.Open();
                SqlCommand theCmd = new SqlCommand(cmd, con);
                SqlDataReader theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    AvgX = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }

                theReader.Close();

                cmd = "";
                // T-SQL STDEV is the sample standard deviation with an n - 1 divisor, which
                // matches the cnt - 1 divisor used for the covariance below; with a single row it
                // is NULL, GetDouble throws, and the result is NULL.
                cmd = "Select stdev(" + varNameX + ")  from " + tableName;
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                theCmd = new SqlCommand(cmd, con);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    StdevX = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }

                theReader.Close();

                cmd = "";
                // The mean of Y, computed the same way as the mean of X above.
                cmd = "Select avg(cast(" + varNameY + " as float))  from " + tableName;
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                theCmd = new SqlCommand(cmd, con);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    AvgY = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }

                theReader.Close();

                cmd = "";
                // The sample standard deviation of Y, paired with StdevX in the final division.
                cmd = "Select stdev(" + varNameY + ")  from " + tableName;
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                theCmd = new SqlCommand(cmd, con);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    theReader.Read();
                    StdevY = (System.Data.SqlTypes.SqlDouble)theReader.GetDouble(0);
                }
                else
                {
                    return (SqlDouble)(0);
                }

                theReader.Close();

                // Final pass: the raw pairs, from which the cross products of deviations are
                // summed.
                cmd = "Select cast(" + varNameX + " as float),cast(" + varNameY + " as float) from " + tableName;
                cmd = cmd + " where " + IdFieldName + ">=(" + System.Data.SqlTypes.SqlDouble.Subtract(Id, (double)N).ToString() + ")";
                cmd = cmd + " and " + IdFieldName + "<=(" + Id.ToString() + ")";
                theCmd = new SqlCommand(cmd, con);
                theReader = theCmd.ExecuteReader();
                if (theReader.HasRows == true)
                {
                    while (theReader.Read() == true)
                    {
                        cnt += (SqlInt32)1;
                        // Same accumulation as in CovTimeWindow; cnt counts the rows actually
                        // read, which the divisor below relies on.
                        SumXY = SumXY + (((System.Data.SqlTypes.SqlDouble)(theReader.GetDouble(0)) - AvgX) * ((System.Data.SqlTypes.SqlDouble)(theReader.GetDouble(1)) - AvgY));
                    }

                }
                else
                {
                    return (SqlDouble)(0);
                }
                // Dividing by cnt - 1 gives the sample covariance, and dividing that by StdevX *
                // StdevY gives Pearson's r. For X = {1,2,3} and Y = {2,4,6}: 4 / 2 = 2, the
                // deviations are 1 and 2, so r = 2 / 2 = 1.
                Cov = SumXY / (SqlDouble)(cnt - 1);
                // A constant column has a standard deviation of 0, so SqlDouble division throws
                // DivideByZeroException and the catch returns NULL.
                Cov = Cov / (StdevX * StdevY);
                theReader.Close();
                theCmd.Dispose();
                // Closing here happens before the using block disposes the connection, which
                // closes it in any case.
                con.Close();
                rtn = Cov;
            }
            return rtn;
        }
        catch (System.Exception e)
        {
            // Any failure in the five queries or the arithmetic, such as a NULL standard deviation
            // or a division by zero, returns NULL instead of an error.
            return SqlDouble.Null;
        }
    }
}
