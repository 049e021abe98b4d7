/*
 * Computes windowed statistics over a caller-named table as SQL Server CLR scalar functions:
 * correlation, variance, covariance and maximum. Rows are chosen either by a time range counted
 * back from a given moment or by an id range counted back from a given id. Every function first
 * calls CheckLicens, then runs QuoteName on the table and column names and builds query text for
 * the context connection. The correlation and covariance functions run their queries in a fixed
 * order: means and standard deviations first, then a row scan that uses them. Each catch block
 * returns SQL NULL.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

public partial class UserDefinedFunctions
{
    /// <summary>
    /// Returns the sample Pearson correlation of two columns over rows whose time field lies
    /// between theTime minus fromMinutesAgo and theTime minus toMinutesAgo, inclusive.
    /// DataAccess=Read is what lets the function query through the context connection.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble CorrTimeWindow (string tableName, string varNameX, string varNameY, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {
        string errStr="";
        // The check runs before the try, so its ArgumentException reaches the caller instead of
        // being turned into NULL by the catch below.
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }


        SqlDouble corr=0.0;
        SqlDouble xmean=0.0;
        SqlDouble ymean=0.0;
        SqlDouble xstd=0.0;
        SqlDouble ystd=0.0;
        SqlInt32 Counter=0;
        // The names go into the query text itself after passing through QuoteName; only the two
        // time bounds are sent as parameters.
        tableName=QuoteName(tableName);
        varNameX=QuoteName(varNameX);
        varNameY=QuoteName(varNameY);
        TimeFieldName=QuoteName(TimeFieldName);
        // Copying only the ticks gives a DateTime with an unspecified Kind. The bounds are passed
        // as they are, so no time zone conversion applies.
        DateTime time2=new DateTime(theTime.Ticks);

        // fromMinutesAgo gives the older edge and toMinutesAgo the newer one. With theTime 12:00,
        // from 60 and to 10, rows from 11:00 to 11:50 are used. If from is smaller than to, no row
        // matches and the result is NULL.
        DateTime upperBoundTime=time2.AddMinutes(-toMinutesAgo);

        DateTime lowerBoundTime=time2.AddMinutes(-fromMinutesAgo);


        try{

        // The context connection runs the queries in the calling session and allows only one open
        // reader, so each reader is closed before the next ExecuteReader.
        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
            commandStr="Select avg(cast(" + varNameX +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        


            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                // An aggregate without GROUP BY returns one row, so HasRows is true even for an
                // empty window. AVG is then NULL, GetDouble throws, and the catch returns NULL.
                reader.Read();
                // GetDouble does not convert types, so the column is cast to float in the query.
                xmean=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }
            reader.Close();


            commandStr="";
       
            // STDEV already returns float, so no cast is needed. It is the sample standard
            // deviation, and a window with a single row gives NULL, which ends as NULL through the
            // catch.
            commandStr="Select stdev(" + varNameX +")  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        
            command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                reader.Read();
                xstd=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }
            
            reader.Close();//end std 1

            commandStr="Select avg(cast(" + varNameY +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        

            command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                ymean=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }
            reader.Close();


            commandStr="";
       
            commandStr="Select stdev(" + varNameY +")  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        
            command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                reader.Read();
                ystd=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }
            
            reader.Close();//end std 2

        // Scans the window again, this time as raw pairs, to sum the products of each value's
        // distance from the means found above.
        commandStr="Select cast("+varNameX+" as float),cast("+varNameY+" as float) from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        

            command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Counter=Counter+1;
                    // AVG and STDEV skip NULLs, but here a NULL in either column makes GetDouble
                    // throw, so one such row makes the whole result NULL.
                    corr=corr+( ((SqlDouble)reader.GetDouble(0))-xmean )*( ((SqlDouble)reader.GetDouble(1))-ymean );
                    
                }
            }
            else
            {
                return 0;
            }
            
            // Divides by the row count less one, as STDEV does. With 4 rows and a product sum of
            // 9, this step gives 3.
            corr=corr/(SqlDouble)(Counter-1);
            // Dividing the sample covariance by the product of the two sample standard deviations
            // gives the correlation, between −1 and 1 up to rounding. If either column is constant
            // in the window, its STDEV is 0, the SqlDouble division throws, and the result is
            // NULL.
            corr=corr/(xstd*ystd);
            
            reader.Close();
            command.Dispose();
            outerConnection.Close();
        
        }

    return corr;
    }
    catch (Exception e)
    {
        // Any failure in the query phase, including NULL aggregates and division by zero, is
        // reported as SQL NULL, and the exception itself is dropped.
        return SqlDouble.Null;
    }



    }








    /// <summary>
    /// Returns the sample variance of one column over rows whose id lies between Id minus fromN and
    /// Id minus toN, inclusive. For Id 100, fromN 10 and toN 1, that is ids 90 to 99, which leaves
    /// out the row at Id itself.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble VarLagN (string tableName, string varName, int fromN,int toN, string IdFieldName, SqlDouble Id)
    {
        string errStr="";
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }

        SqlDouble var=0.0;
        tableName=QuoteName(tableName);
        varName=QuoteName(varName);
        IdFieldName=QuoteName(IdFieldName);

        try{
        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
        commandStr="Select Var("+varName+")  from "+tableName;
        // The id bounds are computed as SqlDouble and written into the query as text through
        // ToString, so this query has no parameters. fromN must be at least toN or no row matches.
        commandStr=commandStr+ " where " + IdFieldName + ">=("+(Id-fromN).ToString()+")";
        commandStr=commandStr+ " and " + IdFieldName + "<=("+(Id-toN).ToString()+")";


            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                // VAR over fewer than two rows is NULL, so GetDouble throws and the catch returns
                // NULL.
                var=(SqlDouble)reader.GetDouble(0);
            }else{
                return SqlDouble.Null;
            }
        }

    return var;
    }
    catch
    {
        return SqlDouble.Null;
    }


    }







        /// <summary>
        /// Returns the largest value of one column, as float, within the same kind of time window
        /// as CorrTimeWindow: theTime minus fromMinutesAgo up to theTime minus toMinutesAgo.
        /// </summary>
        [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble MaxTimeWindow (string tableName, string varName, Int64 fromMinutesAgo, Int64 toMinutesAgo, string TimeFieldName, DateTime theTime)
    {

        string errStr="";
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }





        SqlDouble max=0.0;
        tableName=QuoteName(tableName);
        varName=QuoteName(varName);
        TimeFieldName=QuoteName(TimeFieldName);
        DateTime time2=new DateTime(theTime.Ticks);

        DateTime upperBoundTime=time2.AddMinutes(-toMinutesAgo);

        DateTime lowerBoundTime=time2.AddMinutes(-fromMinutesAgo);

        try{

        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
            commandStr="Select max(cast(" + varName +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";
        



            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", upperBoundTime);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                // An empty window yields one row holding NULL, so GetDouble throws and the catch
                // returns NULL.
                max=(SqlDouble)reader.GetDouble(0);
            }else{
                max=0;
            }
        }

    return max;
    }
    catch
    {
        return SqlDouble.Null;
    }




    }








    /// <summary>
    /// Returns the sample variance of one column over the last N minutes up to and including
    /// theTime. Unlike the other time-window functions, it takes a single offset and uses theTime
    /// itself as the upper bound.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble VarLastMin (string tableName, string varName, Int64 N,string TimeFieldName, DateTime theTime)
    {
        string errStr="";
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }

        SqlDouble var=0.0;
        tableName=QuoteName(tableName);
        varName=QuoteName(varName);
        TimeFieldName=QuoteName(TimeFieldName);
        DateTime time2=new DateTime(theTime.Ticks);

        // With theTime 10:30 and N 15, the window is 10:15 to 10:30. A negative N puts the lower
        // bound after theTime, so no row matches and the result is NULL.
        DateTime lowerBoundTime=time2.AddMinutes(-N);
        try{
        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
        commandStr="Select Var("+varName+")  from "+tableName;
        commandStr=commandStr+ " where " + TimeFieldName + ">=@from ";        
        commandStr=commandStr+ " and " + TimeFieldName + "<=@to ";


            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            command.Parameters.AddWithValue("@from", lowerBoundTime);
            command.Parameters.AddWithValue("@to", time2);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                var=(SqlDouble)reader.GetDouble(0);
            }else{
                return SqlDouble.Null;
            }
        }

    return var;
    }
    catch
    {
        return SqlDouble.Null;
    }


    }

    






    /// <summary>
    /// Returns the covariance of two columns over ids from Id minus fromN to Id minus toN,
    /// inclusive. It runs three queries in order: the mean of X, the mean of Y, then a scan of the
    /// raw pairs.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble CovLagN (string tableName, string varNameX,string varNameY, int fromN,int toN, string IdFieldName, SqlDouble Id)
    {
        string errStr="";
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }

        SqlDouble cov=0.0;
        SqlDouble xmean=0.0;
        SqlDouble ymean=0.0;
        SqlInt32 Counter=0;
        tableName=QuoteName(tableName);
        varNameX=QuoteName(varNameX);
        varNameY=QuoteName(varNameY);
        IdFieldName=QuoteName(IdFieldName);

        try{

        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
            commandStr="Select avg(cast(" + varNameX +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + IdFieldName + ">=("+(Id-fromN).ToString()+")";
        commandStr=commandStr+ " and " + IdFieldName + "<=("+(Id-toN).ToString()+")";


            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                xmean=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }
            reader.Close();

        commandStr="Select avg(cast(" + varNameY +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + IdFieldName + ">=("+(Id-fromN).ToString()+")";
        commandStr=commandStr+ " and " + IdFieldName + "<=("+(Id-toN).ToString()+")";


            command = new SqlCommand(commandStr, outerConnection);
            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                ymean=(SqlDouble)reader.GetDouble(0);
            }else{
                return 0;
            }

        reader.Close();

        commandStr="Select cast("+varNameX+" as float),cast("+varNameY+" as float) from "+tableName;
        commandStr=commandStr+ " where " + IdFieldName + ">=("+(Id-fromN).ToString()+")";
        commandStr=commandStr+ " and " + IdFieldName + "<=("+(Id-toN).ToString()+")";


            command = new SqlCommand(commandStr, outerConnection);
            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Counter=Counter+1;
                    // GetDouble gives a plain double, which converts to SqlDouble before the mean
                    // is subtracted. A NULL in either column throws and makes the result NULL.
                    cov=cov+(reader.GetDouble(0)-xmean)*(reader.GetDouble(1)-ymean);
                }
            }
            else
            {
                return 0;
            }
            
            // Divides by the row count rather than the count less one, giving the population
            // covariance. For pairs (1,2) and (3,6), the means are 2 and 4, both products are 2,
            // and 4 divided by 2 gives 2. Counter is at least 1 here because HasRows was true.
            cov=cov/Counter;
        }

    return cov;
    }
    catch (Exception e)
    {
        return SqlDouble.Null;
    }
    }






    /// <summary>
    /// Returns the largest value of one column, as float, over ids from Id minus N to Id,
    /// inclusive, so the row at Id is counted. With Id 50 and N 5, that is ids 45 to 50, which is
    /// six rows when ids are consecutive integers.
    /// </summary>
    [Microsoft.SqlServer.Server.SqlFunction(DataAccess=DataAccessKind.Read)]
    public static SqlDouble MaxLastN (string tableName, string varName,int N, string IdFieldName, SqlDouble Id)
    {
        string errStr="";
        if (! CheckLicens(tableName,ref errStr))
        {
            throw new ArgumentException(errStr);
        }

        SqlDouble max=0.0;
        tableName=QuoteName(tableName);
        varName=QuoteName(varName);
        IdFieldName=QuoteName(IdFieldName);

        try{

        using (SqlConnection outerConnection = new SqlConnection("Context connection=true;"))
        {
            string commandStr="";
       
        commandStr="Select Max(cast(" + varName +" as float))  from "+tableName;
        commandStr=commandStr+ " where " + IdFieldName + ">=("+(Id-N).ToString()+")";
        commandStr=commandStr+ " and " + IdFieldName + "<=("+Id.ToString()+")";


            outerConnection.Open();

            SqlCommand command = new SqlCommand(commandStr, outerConnection);
            SqlDataReader reader;

            reader = command.ExecuteReader();


            if (reader.HasRows)
            {
                reader.Read();
                // As in MaxTimeWindow, an empty id range yields a NULL maximum, so GetDouble
                // throws and the catch returns NULL.
                max=(SqlDouble)reader.GetDouble(0);
            }else{
                max=0;
            }
        }

    return max;
    }
    catch (Exception e)
    {
        return SqlDouble.Null;
    }

    }







}
