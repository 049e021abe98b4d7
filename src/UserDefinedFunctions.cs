/*
 * Scalar SQL CLR functions that each compute one statistic of a column over a window of rows in
 * the table named by the caller. The statistics are maximum, minimum, average, variance, standard
 * deviation and correlation. A window is either an id range taken relative to a given id or a time
 * range measured back from a given time. Each function first calls CheckLicens with the table name
 * and throws if it returns false, then passes the column names through QuoteName. It then builds a
 * SELECT, runs it on the in-process context connection and reads the first column of the first
 * row. Any exception raised after the license check becomes SQL NULL. No state is shared between
 * calls, and each call opens its own connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;

public partial class UserDefinedFunctions
{
    /// <summary>
    /// Returns the maximum of varName, cast to float, over rows whose id lies in the inclusive
    /// range [Id - fromN, Id - toN]. For the range to hold rows, fromN must be at least toN.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble MaxLagN(string tableName, string varName, int fromN, int toN, String IdFieldName, SqlDouble Id)
    {
        string AllowedTableName = "";
        // This check sits outside the try, so a refusal reaches the caller as an error rather than
        // a NULL result. The exception message is whatever text CheckLicens wrote into
        // AllowedTableName.
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);     
        
        SqlDouble theMax = 0;
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);

        try
        {
            // "Context connection=true" runs the query on the connection of the calling SQL
            // statement, which is why the method needs DataAccessKind.Read. The using block closes
            // the connection on every path, including the early return.
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select Max(cast(" + varName + " as float))  from " + tableName;
                // Id is a SqlDouble, so the bounds are computed and formatted as SqlDouble text.
                // Example: Id = 100, fromN = 10, toN = 1 gives "where [id] >= (90) and [id] <=
                // (99)", which covers nine earlier ids and excludes Id itself.
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN).ToString() + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN).ToString() + ")";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    // An aggregate without GROUP BY returns one row even when no rows match, and
                    // its value is then NULL. GetDouble throws on NULL, so an empty window ends in
                    // the catch below and returns SqlDouble.Null.
                    theMax = Record.GetDouble(0);
                }
                else
                {
                    theMax = 0;
                    return theMax;
                }
            }
            return theMax;
        }
        catch (Exception)
        {
            // Every failure inside the try maps to SQL NULL, including bad column names,
            // conversion errors and NULL aggregates, so callers cannot tell these apart.
            return SqlDouble.Null;
        }


    }


    /// <summary>
    /// Averages varName over the N minutes up to and including theTime, using an inclusive time
    /// range passed as command parameters.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble AvgLastMin(string tableName, string varName, Int64 N, String TimeFieldName, DateTime theTime)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);            
        
        SqlDouble theAvg = 0;
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);


        DateTime TheCurrentTime = new DateTime(theTime.Ticks);
        DateTime TheEarliestTime;
        // N is subtracted in minutes. Example: theTime = 12:30 and N = 15 give @from = 12:15 and
        // @to = 12:30. A negative N puts @from after @to, which empties the window.
        TheEarliestTime = TheCurrentTime.AddMinutes(0 - N);

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select avg(cast(" + varName + " as float))  from " + tableName;
                // Unlike the id-based functions, the time bounds go in as parameters @from and @to
                // rather than as text, so no date formatting is involved.
                Sql = Sql + " where " + TimeFieldName + ">=@from ";
                Sql = Sql + " and " + TimeFieldName + "<=@to ";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                queryGetClosestIndices.Parameters.AddWithValue("@from", TheEarliestTime);
                queryGetClosestIndices.Parameters.AddWithValue("@to", TheCurrentTime);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theAvg = Record.GetDouble(0);
                }
                else
                {
                    theAvg = 0;
                    return theAvg;
                }
            }
            return theAvg;
        }
        catch
        {
            return SqlDouble.Null;
        }


    }

    /// <summary>
    /// Returns the population variance (VarP) of varName over the same inclusive id range [Id -
    /// fromN, Id - toN] that MaxLagN uses. Population variance divides by the row count, so a
    /// single row gives 0, not NULL.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarPLagN(string tableName, string varName, int fromN, int toN, string IdFieldName, SqlDouble Id)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);
                         
        SqlDouble theVar = 0;
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                // No cast to float is applied here; VarP itself returns float, which keeps
                // GetDouble valid for numeric columns.
                Sql = "Select VarP(" + varName + ")  from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN).ToString() + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN).ToString() + ")";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theVar = Record.GetDouble(0);
                }
                else
                {
                    theVar = SqlDouble.Null;
                    return theVar;
                }
            }
            return theVar;
        }
        catch
        {
            return SqlDouble.Null;
        }


    }

    /// <summary>
    /// Returns the population standard deviation of varName over a time range whose two ends are
    /// both given as offsets before theTime.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevPTimeWindow(String tableName, String varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, String TimeFieldName, DateTime theTime)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);      
        
        SqlDouble theStdev = 0;
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);
        DateTime TheCurrentTime = new DateTime(theTime.Ticks);
        DateTime TheEarliestTime;
        DateTime TheLatestTime;
        // Example: theTime = 12:30, fromMinutesAgo = 60 and toMinutesAgo = 10 give the range 11:30
        // to 12:20. If fromMinutesAgo is smaller than toMinutesAgo, @from falls after @to, no rows
        // match, and the result is SqlDouble.Null through the catch.
        TheLatestTime = TheCurrentTime.AddMinutes(0 - toMinutesAgo);
        TheEarliestTime = TheCurrentTime.AddMinutes(0 - fromMinutesAgo);


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select stdevp(" + varName + ")  from " + tableName;
                Sql = Sql + " where " + TimeFieldName + ">=@from ";
                Sql = Sql + " and " + TimeFieldName + "<=@to ";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                queryGetClosestIndices.Parameters.AddWithValue("@from", TheEarliestTime);
                // @to is bound to TheLatestTime, not to theTime, so the newest toMinutesAgo
                // minutes are left out of the window.
                queryGetClosestIndices.Parameters.AddWithValue("@to", TheLatestTime);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theStdev = Record.GetDouble(0);
                }
                else
                {
                    theStdev = SqlDouble.Null;
                    return theStdev;
                }
            }
            return theStdev;
        }
        catch
        {
            return SqlDouble.Null;
        }




    }

    /// <summary>
    /// Returns the minimum of varName, cast to float, over the N minutes up to and including
    /// theTime. It uses the same window as AvgLastMin.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble MinLastMin(string tableName, string varName, Int64 N, String TimeFieldName, DateTime theTime)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);
        
        SqlDouble theMin = 0;
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);


        DateTime TheCurrentTime = new DateTime(theTime.Ticks);
        DateTime TheEarliestTime;
        TheEarliestTime = TheCurrentTime.AddMinutes(0 - N);

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                // The cast to float makes the column readable with GetDouble whatever its numeric
                // type. A value that cannot be converted raises an error, and the catch turns it
                // into NULL.
                Sql = "Select Min(cast(" + varName + " as float))  from " + tableName;
                Sql = Sql + " where " + TimeFieldName + ">=@from ";
                Sql = Sql + " and " + TimeFieldName + "<=@to ";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                queryGetClosestIndices.Parameters.AddWithValue("@from", TheEarliestTime);
                queryGetClosestIndices.Parameters.AddWithValue("@to", TheCurrentTime);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theMin = Record.GetDouble(0);
                }
                else
                {
                    theMin = 0;
                    return theMin;
                }
            }
            return theMin;
        }
        catch
        {
            return SqlDouble.Null;
        }




    }

    /// <summary>
    /// Computes the Pearson correlation of varNameX and varNameY over the inclusive id range [Id -
    /// fromN, Id - toN]. It runs five queries in sequence on one connection: the average of X, the
    /// sample stdev of X, the average of Y, the sample stdev of Y, and finally the paired rows.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble CorrLagN(string tableName, string varNameX, string varNameY, int fromN, int toN, String IdFieldName, Int32 Id)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);  
        
        SqlDouble theAvgX = 0;
        SqlDouble theAvgY = 0;
        SqlDouble theStdevX = 0;
        SqlDouble theStdevY = 0;
        SqlDouble theSum = 0;
        SqlDouble theCorrelation = 0;
        SqlInt32 N=0;
        varNameX = QuoteName(varNameX);
        varNameY = QuoteName(varNameY);
        IdFieldName = QuoteName(IdFieldName);
        SqlConnection conn;
        SqlCommand queryGetClosestIndices;
        SqlDataReader Record;

        try
        {
            using (conn = new SqlConnection("Context connection=true;"))
            {
                String Sql;

                Sql = "";
                Sql = "Select avg(cast(" + varNameX + " as float))  from " + tableName;
                // Id is an Int32 here, so the bounds are plain integers in the SQL text. Example:
                // Id = 50, fromN = 20, toN = 0 gives ids 30 through 50 inclusive.
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN) + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN) + ")";

                conn.Open();
                queryGetClosestIndices = new SqlCommand(Sql, conn);
                Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theAvgX = Record.GetDouble(0);
                }
                else return 0;
                // Each reader is closed before the next ExecuteReader call, because a connection
                // without MARS can have only one open reader at a time.
                Record.Close();


                Sql = "";
                Sql = "Select stdev(" + varNameX + ")  from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN) + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN) + ")";

                queryGetClosestIndices = new SqlCommand(Sql, conn);
                Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theStdevX = Record.GetDouble(0);
                }
                else return 0;
                Record.Close();

                Sql = "Select avg(cast(" + varNameY + " as float))  from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN) + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN) + ")";

                queryGetClosestIndices = new SqlCommand(Sql, conn);
                Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theAvgY = Record.GetDouble(0);
                }
                else return 0;
                Record.Close();

                Sql = "";
                Sql = "Select stdev(" + varNameY + ")  from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN) + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN) + ")";

                queryGetClosestIndices = new SqlCommand(Sql, conn);
                Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theStdevY = Record.GetDouble(0);
                }
                else return 0;
                Record.Close();




                // The averages ignore NULLs, but this query does not. A row with NULL in either
                // column makes GetDouble throw inside the loop, and the whole result becomes
                // SqlDouble.Null.
                Sql = "Select cast(" + varNameX + " as float),cast(" + varNameY + " as float) from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN) + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN) + ")";

                queryGetClosestIndices = new SqlCommand(Sql, conn);
                Record = queryGetClosestIndices.ExecuteReader();
                theSum = 0;
                N = 0;
                if (Record.HasRows)
                {
                    while (Record.Read())
                    {
                        N += 1;
                        // The loop accumulates the sum of the products of deviations from the two
                        // averages, and N counts the paired rows read.
                        theSum += (Record.GetDouble(0) - theAvgX) * (Record.GetDouble(1) - theAvgY);
                    }

                }
                else
                {
                    return 0;
                }
                // Dividing by N - 1 gives the sample covariance, which matches the sample stdev
                // used below. A one-row window has already failed earlier, because stdev of one
                // row is NULL and GetDouble threw on it.
                theSum = theSum / (N - 1);
                // Covariance divided by the product of the two sample stdevs gives r in [-1, 1].
                // Example: perfectly linear X and Y give 1. A constant column has stdev 0, so the
                // SqlDouble division throws DivideByZeroException and the catch returns NULL.
                theCorrelation = theSum / (theStdevX * theStdevY);

            }
            Record.Close();
            queryGetClosestIndices.Dispose();
            conn.Close();
            return theCorrelation;
        }
        catch (Exception)
        {
            return SqlDouble.Null;
        }

    }

    /// <summary>
    /// Averages varName over ids in the half-open range (Id - N, Id], which covers exactly N
    /// consecutive ids that end at Id.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble AvgLastN(string tableName, string varName, int N, String IdFieldName, Int32 Id)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName); 
        
        SqlDouble theAvg = 0;
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select Avg(cast(" + varName + " as float))  from " + tableName;
                // The strict ">" on the lower bound keeps the count at N. Example: Id = 100 and N
                // = 5 select ids 96 through 100.
                Sql = Sql + " where " + IdFieldName + ">(" + (Id - N).ToString() + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + Id.ToString() + ")";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theAvg = Record.GetDouble(0);
                }
                else
                {
                    theAvg = 0;
                    return theAvg;
                }
            }
            return theAvg;
        }
        catch
        {
            return SqlDouble.Null;
        }

    }

    /// <summary>
    /// Returns the sample standard deviation of varName over the N minutes up to and including
    /// theTime. The window is the same as in AvgLastMin.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevLastMin(String tableName, String varName, Int64 N, String TimeFieldName, DateTime theTime)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);        

        
        SqlDouble theStdev = 0;
        varName = QuoteName(varName);
        TimeFieldName = QuoteName(TimeFieldName);
        DateTime TheCurrentTime = new DateTime(theTime.Ticks);
        DateTime TheEarliestTime;
        TheEarliestTime = TheCurrentTime.AddMinutes(0 - N);
     

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                // Stdev is the sample form, so a window with exactly one matching row yields NULL,
                // and the catch returns SqlDouble.Null.
                Sql = "Select Stdev(" + varName + ")  from " + tableName;
                Sql = Sql + " where " + TimeFieldName + ">=@from ";
                Sql = Sql + " and " + TimeFieldName + "<=@to ";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                queryGetClosestIndices.Parameters.AddWithValue("@from", TheEarliestTime);
                queryGetClosestIndices.Parameters.AddWithValue("@to", TheCurrentTime);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theStdev = Record.GetDouble(0);
                }
                else
                {
                    theStdev = SqlDouble.Null;
                    return theStdev;
                }
            }
            return theStdev;
        }
        catch
        {
            return SqlDouble.Null;
        }

    }

    /// <summary>
    /// Returns the sample standard deviation of varName over ids in the inclusive range [Id - N,
    /// Id].
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevLastN(string tableName, string varName, int N, String IdFieldName, SqlDouble Id)
    {
        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);       
        
        SqlDouble theStdev = 0;
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select Stdev(" + varName + ")  from " + tableName;
                // Both bounds are inclusive here, unlike in AvgLastN, so the window spans N + 1
                // ids. Example: Id = 100 and N = 5 select ids 95 through 100.
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - N).ToString() + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + Id.ToString() + ")";

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    theStdev = Record.GetDouble(0);
                }
                else
                {
                    theStdev = SqlDouble.Null;
                    return theStdev;
                }
            }
            return theStdev;
        }
        catch
        {
            return SqlDouble.Null;
        }


    }
    /// <summary>
    /// Averages varName, cast to float, over the inclusive id range [Id - fromN, Id - toN] and
    /// skips rows where varName is NULL.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble AvgLagN(string tableName, string varName, int fromN, int toN, String IdFieldName, Int32 Id)
    {
        SqlDouble theAvg = 0;

        string AllowedTableName = "";
        if (!CheckLicens(tableName, ref AllowedTableName))
            throw new ArgumentException(AllowedTableName);  
        varName = QuoteName(varName);
        IdFieldName = QuoteName(IdFieldName);
        
        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                String Sql;
                Sql = "";
                Sql = "Select avg(cast(" + varName + " as float))  from " + tableName;
                Sql = Sql + " where " + IdFieldName + ">=(" + (Id - fromN).ToString() + ")";
                Sql = Sql + " and " + IdFieldName + "<=(" + (Id - toN).ToString() + ")";

                // The extra filter removes NULL values before aggregation. If every row in the
                // range is NULL, the average is still NULL, GetDouble throws, and the result is
                // SqlDouble.Null.
                Sql = Sql + " and " + varName + " is not null ";
                
                

                conn.Open();
                SqlCommand queryGetClosestIndices = new SqlCommand(Sql, conn);
                SqlDataReader Record = queryGetClosestIndices.ExecuteReader();
                if (Record.HasRows)
                {
                    Record.Read();
                    if (Record.GetValue(0) != null)
                        theAvg = Record.GetDouble(0);
                    
                }
                else
                {
                    theAvg = 0;
                    return theAvg;
                }
            }
            return theAvg;
        }
        catch
        {
            return SqlDouble.Null;
        };

    }
}
