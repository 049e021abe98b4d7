/*
 * SQL CLR scalar functions that read one column of a named table over a window and return a
 * statistic as SqlDouble: a max, a sum, a sample standard deviation, a population variance, a
 * slope of value against row position, or a least-squares prediction of Y from X. A window is
 * either a time span ending at a given DateTime, bounded through @from/@to parameters, or a range
 * of a numeric id field ending at or lagging behind a given Id, with the bounds written into the
 * SQL text. Each function calls CheckLicens before its try, so a refused table raises
 * ArgumentException to the caller. It then builds its query with QuoteIdentifier for columns and
 * ResolveTableName for the table. Any later exception, including an unknown table, a NULL
 * aggregate or a zero denominator, is caught and returned as SqlDouble.Null.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;


public partial class UserDefinedFunctions
{

    /// <summary>
    /// Returns the largest value of varName, cast to float, among rows whose time field lies in
    /// [theTime − N minutes, theTime], both ends inclusive. For N = 15 and theTime 10:00, rows from
    /// 09:45 through 10:00 count.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble MaxLastMin(string tableName,  string varName, long N, string TimeFieldName, System.DateTime theTime)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString)==false)
        {

            // Thrown before the try, so a refused license reaches the caller as an error instead
            // of being turned into Null like the failures below.
            throw new System.ArgumentException(errorString);

        }
        

        SqlDouble retVal = 0;

        // Rebuilding from Ticks keeps the same moment but sets Kind to Unspecified.
        var myTime = new System.DateTime(theTime.Ticks);

        var startTime = new System.DateTime();
        // A negative N puts startTime after theTime, so no row can satisfy both bounds.
        startTime = myTime.AddMinutes(0-N);


        string SQLsimple;


        try
        {
            // The context connection runs the query inside the calling session, in its current
            // database.
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                // ResolveTableName needs this open connection and throws for an unknown table;
                // that happens inside the try, so the caller gets Null rather than an error.
                SQLsimple = "Select Max(cast(" + QuoteIdentifier(varName) +" as float))  from " + ResolveTableName(conn, tableName);


                // The bounds are passed as datetime parameters, so the session's date format
                // doesn't change how they are read.
                SQLsimple = SQLsimple + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";


                SQLsimple = SQLsimple + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                cmd.Parameters.AddWithValue("@from", startTime);
                cmd.Parameters.AddWithValue("@to", myTime);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                // MAX without GROUP BY yields exactly one row, so HasRows is true even when
                // nothing matches; the value is then NULL, GetDouble throws, and the catch returns
                // Null.
                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal = 0;
                }
            }

            return retVal;
        }
        catch (Exception)
        {
            return SqlDouble.Null;
        }
       
    }

    /// <summary>
    /// Fits a least-squares line of value against row position 1..n for rows in the last N minutes
    /// and returns its slope, measured in value units per row rather than per minute.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SlopVarLastMin(string tableName, string varName, long N, string TimeFieldName, System.DateTime theTime)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }

        SqlDouble retVal = 0;

        // Running sums for the slope formula, with the row position playing the x role.
        SqlDouble sumPositionY = 0;
        SqlDouble sumY = 0;
        SqlDouble sumPositionSumY = 0;
        SqlDouble sumSquarePosition = 0;
        SqlDouble sumPosition = 0;
        int ctr = 0;
   
        var myTime = new System.DateTime(theTime.Ticks);

        var startTime = new System.DateTime();
        startTime = myTime.AddMinutes(0 - N);


        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                conn.Open();

                SQLsimple = "";
                // The rows are ordered by the time field, so the positions 1..n follow time. The
                // time field is selected but never read.
                SQLsimple = "Select cast("+ QuoteIdentifier(varName)+ " as float)," +QuoteIdentifier(TimeFieldName)+ "  from "+ ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";


                SQLsimple = SQLsimple + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";
                SQLsimple = SQLsimple + " order by " + QuoteIdentifier(TimeFieldName);


                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                cmd.Parameters.AddWithValue("@from", startTime);
                cmd.Parameters.AddWithValue("@to", myTime);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {

                        // ctr is the position of this row.
                        ctr = ctr + 1;

                        // GetDouble throws on a NULL value, so a single NULL in the window makes
                        // the function return Null.
                        sumPositionY = sumPositionY + ctr * sqlReader.GetDouble(0);
                        
                        sumSquarePosition = sumSquarePosition + ctr * ctr;
                        sumPosition = sumPosition + ctr;
                        sumY = sumY + sqlReader.GetDouble(0);

                    }

                    // Σi·Σy, the cross term subtracted in the slope numerator.
                    sumPositionSumY = sumPosition * sumY;

                    if (ctr > 0)
                    {
                        // Slope = (n·Σiy − Σi·Σy) / (n·Σi² − (Σi)²). For values 2, 4, 6: n = 3, Σi
                        // = 6, Σi² = 14, Σy = 12, Σiy = 28, giving (84 − 72) / (42 − 36) = 2. With
                        // one row the denominator is 1 − 1 = 0, SqlDouble division throws, and the
                        // result is Null.
                        retVal = (ctr * sumPositionY - sumPositionSumY) / (ctr * sumSquarePosition - sumPosition * sumPosition);

                    }


                   
                }
                else
                {
                    // An empty window gives 0 here, not Null as in the sum and variance functions.
                    retVal = 0;
                }
            }

            return retVal;
        }
        catch 
         {
            return SqlDouble.Null;
        }
    }


    /// <summary>
    /// Fits Y on X by ordinary least squares over rows whose id lies in [Id − N, Id] and returns
    /// the fitted Y at xVal. No ORDER BY is needed, because only sums are used.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LinearRegXYLastN(string tableName, string varNameX, string varNameY,  int N, string IdFieldName, SqlDouble Id, SqlDouble xVal)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }

        SqlDouble b1 = 0;
        SqlDouble b0 = 0;
        SqlDouble yEst = 0;
        SqlDouble sumXY = 0;
        SqlDouble sumSquareX = 0;
        SqlDouble sumXSumY = 0;
        SqlDouble sumX = 0;
        SqlDouble sumY = 0;
        int ctr = 0;

        string SQLsimple;

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select cast(" + QuoteIdentifier(varNameX) + " as float),cast(" + QuoteIdentifier(varNameY) + " as float) from " + ResolveTableName(conn, tableName);

                // The bound is SqlDouble arithmetic written into the SQL as text, so Id = 100 and
                // N = 5 select ids 95 through 100, six rows if ids are contiguous.
                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - N) + ")";
              
                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + Id + ")";



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {

                        ctr = ctr + 1;

                        sumXY = sumXY + (sqlReader.GetDouble(0) * sqlReader.GetDouble(1));

                        sumSquareX = sumSquareX + (sqlReader.GetDouble(0) * sqlReader.GetDouble(0));
                        sumX = sumX + (sqlReader.GetDouble(0) );
                        sumY = sumY + (sqlReader.GetDouble(1) );

                    }

                    sumXSumY = sumX * sumY;

                    if (ctr > 0)
                    {

                        // b1 = (nΣxy − ΣxΣy) / (nΣx² − (Σx)²). For points (1,2), (2,4), (3,5): Σx
                        // = 6, Σy = 11, Σxy = 25, Σx² = 14, so b1 = (75 − 66) / (42 − 36) = 1.5.
                        b1 = (ctr * sumXY - sumXSumY) / (ctr * sumSquareX - sumX * sumX);
                        
                    }

                    // Intercept b0 = (Σy − b1Σx) / n; the example gives (11 − 9) / 3 ≈ 0.667.
                    b0 = 0 + ((sumY - b1 * sumX) / (ctr));

                    // In the example, xVal = 4 gives about 0.667 + 6 = 6.667. A Null xVal makes
                    // yEst Null through SqlDouble arithmetic.
                    yEst = b0 + b1 * xVal;
                }
                else
                {
                    // An empty window predicts 0.
                    yEst = 0;
                }
            }

            return yEst ;
        }
        catch (Exception)
        {
            return SqlDouble.Null;
        }
    }




    /// <summary>
    /// Sums varName, cast to float, over ids in [Id − N, Id], both ends inclusive.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SumLastN(string tableName,  string varName, int N, string IdFieldName, SqlDouble Id)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }


        SqlDouble retVal = 0;




        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select sum(cast(" + QuoteIdentifier(varName) + " as float))  from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - N)  + ")" ;

                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + Id  + ")";



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                // As with MAX, the single aggregate row holds NULL when no id matches, which
                // GetDouble turns into an exception and the catch into Null.
                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal =  SqlDouble.Null;
                }
            }

            return retVal;

        }
        catch 
         {
            return SqlDouble.Null;
        }
    }




    /// <summary>
    /// Sample standard deviation over ids in [Id − fromN, Id − toN], so fromN is the farther lag.
    /// Id 100, fromN 10 and toN 2 cover ids 90 through 98; fromN below toN gives an empty range.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble StdevLagN(string tableName, string varName, int fromN, int toN, string IdFieldName, SqlDouble Id)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }


        SqlDouble retVal = 0;




        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                // STDEV already returns float, so no cast is applied. It is NULL for fewer than
                // two non-NULL values, which ends as Null here.
                SQLsimple = "Select stdev(" + QuoteIdentifier(varName) + ")  from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - fromN) + ")";

                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + (Id - toN) + ")";



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal = SqlDouble.Null;
                }
            }

            return retVal;

        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// This is the same positional slope as SlopVarLastMin, over ids in [Id − fromN, Id − toN].
    /// The rows are ordered by id, so position follows id.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SlopVarLagN(string tableName,string varName, int fromN, int toN, string IdFieldName, SqlDouble Id)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }

        SqlDouble retVal = 0;

        SqlDouble sumPositionY = 0;
        SqlDouble sumY = 0;

        SqlDouble sumSquarePosition = 0;
        SqlDouble sumPosition = 0;
        SqlDouble sumPositionSumY = 0;
        int ctr = 0;




        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select cast(" + QuoteIdentifier(varName) + " as float) from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - fromN) + ")";

                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + (Id - toN) + ")";
                // The ORDER BY gives the positions their meaning; without it the row order, and so
                // the slope, would be undefined.
                SQLsimple = SQLsimple + " order by " + QuoteIdentifier(IdFieldName);



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {
                        ctr = ctr + 1;

                        sumPositionY = sumPositionY + ctr * sqlReader.GetDouble(0);
                      
                        sumSquarePosition = sumSquarePosition + ctr * ctr;
                        sumPosition = sumPosition + ctr;
                        sumY = sumY + sqlReader.GetDouble(0);

                    }

                    sumPositionSumY = sumPosition * sumY;

                    if (ctr > 0)
                    {
                        retVal = (ctr * sumPositionY - sumPositionSumY) / (ctr * sumSquarePosition - sumPosition * sumPosition);

                    }



                }
                else
                {
                    retVal = 0;
                }
            }

            return retVal;

        }
        catch
        {
            return SqlDouble.Null;
        }


    }


    /// <summary>
    /// Sum of varName, cast to float, over the same lagged id range [Id − fromN, Id − toN] as
    /// StdevLagN.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SumLagN(string tableName, string varName, int fromN, int toN, string IdFieldName, SqlDouble Id)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }


        SqlDouble retVal = 0;




        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select sum(cast(" + QuoteIdentifier(varName) + " as float))  from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - fromN) + ")";

                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + (Id - toN) + ")";



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal = SqlDouble.Null;
                }
            }

            return retVal;

        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Same least-squares prediction as LinearRegXYLastN, but over every row of the table, with no
    /// window filter.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble LinearRegXY(string tableName,  string varNameX, string varNameY, SqlDouble xVal)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }

        SqlDouble b1 =0;
        SqlDouble b0 = 0;
        SqlDouble yEst=0;
        SqlDouble sumXY=0;
        SqlDouble sumSquareX=0;
        SqlDouble sumXSumY=0;
        SqlDouble sumX=0;
        SqlDouble sumY=0;
        int ctr =0;

        string SQLsimple;

        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select cast("+ QuoteIdentifier(varNameX) +" as float),cast(" +QuoteIdentifier(varNameY)+ " as float) from "+ ResolveTableName(conn, tableName);


               


                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                // Every row of the table passes through the loop below, so the cost grows with the
                // table's size.
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {

                        ctr = ctr + 1;

                        // A NULL in either column makes GetDouble throw, so any such row turns the
                        // result into Null.
                        sumXY = sumXY + (sqlReader.GetDouble(0) * sqlReader.GetDouble(1));

                        sumSquareX = sumSquareX + (sqlReader.GetDouble(0) * sqlReader.GetDouble(0));
                        sumX = sumX + (sqlReader.GetDouble(0) );
                        sumY = sumY + (sqlReader.GetDouble(1) );

                    }

                    sumXSumY = sumX * sumY;

                    if (ctr > 0)
                    {

                        // If every X is equal, nΣx² − (Σx)² is 0 and the division throws, giving
                        // Null.
                        b1 = (ctr * sumXY - sumXSumY) / (ctr * sumSquareX - sumX * sumX);
                        
                    }

                    b0 = ((sumY - b1 * sumX) / (ctr));

                     yEst = b0 + b1 * xVal;

                }
                else
                {
                    yEst = 0;

                }
            }

            return yEst;
        }
        catch (Exception)
        {
            return SqlDouble.Null;
        }
    }




    /// <summary>
    /// Returns the population variance over [theTime − fromMinutesAgo, theTime − toMinutesAgo]. The
    /// startTime is the lower bound and endTime the upper. fromMinutesAgo must
    /// be ≥ toMinutesAgo. For example, 60 and 10 cover from one hour ago to ten minutes ago.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble VarPTimeWindow(string tableName, string varName,  long fromMinutesAgo, long toMinutesAgo, string TimeFieldName, System.DateTime theTime)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }


        SqlDouble retVal = 0;

        var myTime = new System.DateTime(theTime.Ticks);

        var startTime = new System.DateTime();
        var endTime = new System.DateTime();
        // The smaller offset sets the later bound, so 60 and 10 at 10:00 give 09:00 to 09:50,
        // inclusive.
        endTime = myTime.AddMinutes(0 - toMinutesAgo);
        startTime = myTime.AddMinutes(0 - fromMinutesAgo);


        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                // VARP divides by n, so a single row yields 0 rather than NULL, unlike STDEV.
                SQLsimple = "Select varP(" + QuoteIdentifier(varName) +")  from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";


                SQLsimple = SQLsimple + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                cmd.Parameters.AddWithValue("@from", startTime);
                cmd.Parameters.AddWithValue("@to", endTime);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal = SqlDouble.Null;
                }
            }

            return retVal;

        }
        catch 
         {
            return SqlDouble.Null;
        }
    }



    /// <summary>
    /// Sums varName, cast to float, over the inclusive time window [theTime − N minutes, theTime],
    /// the same window as MaxLastMin.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SumLastMin(string tableName, string varName,  long N, string TimeFieldName, System.DateTime theTime)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }


        SqlDouble retVal = 0;

        var myTime = new System.DateTime(theTime.Ticks);

        var startTime = new System.DateTime();
        startTime = myTime.AddMinutes(0 - N);


        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {
                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select sum(cast(" + QuoteIdentifier(varName) +" as float))  from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(TimeFieldName) + ">=@from ";


                SQLsimple = SQLsimple + " and " + QuoteIdentifier(TimeFieldName) + "<=@to ";


                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                cmd.Parameters.AddWithValue("@from", startTime);
                cmd.Parameters.AddWithValue("@to", myTime);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    sqlReader.Read();
                    retVal = sqlReader.GetDouble(0);
                }
                else
                {
                    retVal =SqlDouble.Null;
                }
            }

            return retVal;

        }
        catch 
         {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Positional slope as in SlopVarLastMin, over ids in [Id − N, Id] ordered by id. Gaps in the
    /// ids do not affect positions, so ids 95, 97 and 100 become positions 1, 2 and 3.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlDouble SlopVarLastN(string tableName,  string varName, int N, string IdFieldName, SqlDouble Id)
    {

        // checks if the license permits use of current table

        string errorString = "";
        if (CheckLicens(tableName, ref errorString) == false)
        {

            throw new System.ArgumentException(errorString);

        }

        SqlDouble retVal = 0;

        SqlDouble sumPositionY = 0;
        SqlDouble sumY = 0;
        SqlDouble sumSquarePosition = 0;
        SqlDouble sumPosition = 0;
        SqlDouble sumPositionSumY = 0;
        int ctr = 0;




        string SQLsimple;


        try
        {
            using (SqlConnection conn = new SqlConnection("Context connection=true;"))
            {

                conn.Open();

                SQLsimple = "";
                SQLsimple = "Select cast(" + QuoteIdentifier(varName) + " as float) from " + ResolveTableName(conn, tableName);


                SQLsimple = SQLsimple + " where " + QuoteIdentifier(IdFieldName) + ">=(" + (Id - N) + ")";

                SQLsimple = SQLsimple + " and " + QuoteIdentifier(IdFieldName) + "<=(" + Id + ")";
                SQLsimple = SQLsimple + " order by " + QuoteIdentifier(IdFieldName);



                SqlCommand cmd = new SqlCommand(SQLsimple, conn);
                SqlDataReader sqlReader = cmd.ExecuteReader();

                if (sqlReader.HasRows)
                {
                    while (sqlReader.Read())
                    {

                        ctr = ctr + 1;

                        sumPositionY = sumPositionY + ctr * sqlReader.GetDouble(0);
                        
                        sumSquarePosition = sumSquarePosition + ctr * ctr;
                        sumPosition = sumPosition + ctr;
                        sumY = sumY + sqlReader.GetDouble(0);

                    }

                    sumPositionSumY = sumPosition * sumY;

                    if (ctr > 0)
                    {
                        retVal = (ctr * sumPositionY - sumPositionSumY) / (ctr * sumSquarePosition - sumPosition * sumPosition);

                    }



                }
                else
                {
                    retVal = 0;
                }
            }

            return retVal;
        }
        catch
        {
            return SqlDouble.Null;
        }
    }

    /// <summary>
    /// Turns a one-, two- or three-part table name into a bracketed database.schema.object name.
    /// The name is looked up with OBJECT_ID, so a name is returned only for an existing object.
    /// </summary>
    private static string ResolveTableName(SqlConnection conn, string tableName)
    {
        // PARSENAME part 3 is the database, or the current one when absent. OBJECT_SCHEMA_NAME and
        // OBJECT_NAME take that database's id, so a name in another database resolves there.
        using (SqlCommand cmd = new SqlCommand(
            "DECLARE @db sysname, @id int; " +
            "SET @db = ISNULL(PARSENAME(@name, 3), DB_NAME()); " +
            "SET @id = OBJECT_ID(@name); " +
            "SELECT QUOTENAME(@db) + '.' + QUOTENAME(OBJECT_SCHEMA_NAME(@id, DB_ID(@db))) + '.' + QUOTENAME(OBJECT_NAME(@id, DB_ID(@db)));", conn))
        {
            // The name is passed as a parameter value, never as part of the SQL text.
            cmd.Parameters.Add("@name", SqlDbType.NVarChar, 776).Value = tableName;
            object result = cmd.ExecuteScalar();
            // When OBJECT_ID finds nothing, the NULL name parts make the whole concatenation NULL,
            // and ExecuteScalar returns DBNull.
            if (result == null || result == DBNull.Value)
            {
                throw new System.ArgumentException("Unknown table: " + tableName);
            }
            return (string)result;
        }
    }
}
