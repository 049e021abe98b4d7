/*
 * Runs the functions of UserDefinedFunctions directly with xUnit, against a SQLite file that the
 * stub SqlConnection opens through CONTEXT_DATABASE. Data1Fixture is built once for the class and
 * points that variable at its six-row Data1. Most tests read those rows and compare each result
 * with a value worked out by hand. Tests that need other rows write their own file with
 * Data1Fixture.Create and run through OnOwnData1, which points CONTEXT_DATABASE at that file only
 * for the calls. Besides values, the tests fix the licence error, NULL or zero on empty windows
 * and missing columns, and the version string.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Xunit;

/// <summary>
/// Calls the functions as SQL Server does. The windows: the last 2 minutes before 10:05 hold ids
/// 4 to 6 (x 8, 10, 12; y 9, 8, 14), from 4 to 2 minutes ago ids 2 to 4 (x 4, 6, 8; y 5, 4, 9);
/// the last 2 ids before id 6 are ids 4 to 6, and from 4 to 2 ids back ids 2 to 4. Both ends of
/// every window count.
/// </summary>
public class UserDefinedFunctionsTests : IClassFixture<Data1Fixture>
{
    /// <summary>
    /// 10:05 is the time of id 6, the fixture's last row, so windows counted back from Now end on
    /// the newest row.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2026, 1, 1, 10, 5, 0);

    /// <summary>
    /// Compares after rounding both values to 9 decimal places. Reading Value of a NULL SqlDouble
    /// throws SqlNullValueException, so a NULL result fails the test instead of matching.
    /// </summary>
    private static void Near(double expected, SqlDouble actual)
    {
        Assert.Equal(expected, actual.Value, 9);
    }

    /// <summary>Runs the calls on the Data1 of the SQLite file at path, then deletes it.</summary>
    private static void OnOwnData1(string path, Action calls)
    {
        // The fixture's path is kept so it can be restored. The stub SqlConnection reads
        // CONTEXT_DATABASE each time one is created, so the swap must last exactly as long as the
        // calls.
        string shared = Environment.GetEnvironmentVariable("CONTEXT_DATABASE");
        Environment.SetEnvironmentVariable("CONTEXT_DATABASE", path);
        try
        {
            calls();
        }
        finally
        {
            // Restored in finally, so a failing call still leaves the shared Data1 for later
            // tests. xUnit runs one class's tests one at a time, so none of this class's other
            // tests sees the swapped value.
            Environment.SetEnvironmentVariable("CONTEXT_DATABASE", shared);
            File.Delete(path);
        }
    }

    [Fact]
    public void Average()
    {
        // Ids 4 to 6 have y 9, 8 and 14, sum 31. y is stored as int, yet the expected mean keeps
        // its fraction: 31/3, not a truncated 10.
        Near(31.0 / 3, UserDefinedFunctions.AvgLastMin("Data1", "y", 2, "time", Now));
        // Ids 2 to 4: (5 + 4 + 9) / 3 = 6.
        Near(6, UserDefinedFunctions.AvgTimeWindow("Data1", "y", 4, 2, "time", Now));
        // AvgLastN takes the N ids up to Id: ids 5 and 6.
        Near(11, UserDefinedFunctions.AvgLastN("Data1", "y", 2, "id", 6));
        // Ids 2 to 4 again, the same 6 as the time window four to two minutes back.
        Near(6, UserDefinedFunctions.AvgLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void Sum()
    {
        Near(31, UserDefinedFunctions.SumLastMin("Data1", "y", 2, "time", Now));
        Near(18, UserDefinedFunctions.SumTimeWindow("Data1", "y", 4, 2, "time", Now));
        // SumLastN with N 2 still sums three rows, ids 4 to 6, giving 31, unlike AvgLastN above,
        // whose 11 comes from two rows.
        Near(31, UserDefinedFunctions.SumLastN("Data1", "y", 2, "id", 6));
        Near(18, UserDefinedFunctions.SumLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void Minimum()
    {
        // 8 is the least of 9, 8, 14 (ids 4 to 6), and 4 the least of 5, 4, 9 (ids 2 to 4).
        Near(8, UserDefinedFunctions.MinLastMin("Data1", "y", 2, "time", Now));
        Near(4, UserDefinedFunctions.MinTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(8, UserDefinedFunctions.MinLastN("Data1", "y", 2, "id", 6));
        Near(4, UserDefinedFunctions.MinLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void Maximum()
    {
        // 14 and 9 are the largest y of ids 4 to 6 and of ids 2 to 4.
        Near(14, UserDefinedFunctions.MaxLastMin("Data1", "y", 2, "time", Now));
        Near(9, UserDefinedFunctions.MaxTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(14, UserDefinedFunctions.MaxLastN("Data1", "y", 2, "id", 6));
        Near(9, UserDefinedFunctions.MaxLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void SampleVariance()
    {
        // Ids 4 to 6 deviate from 31/3 by -4/3, -7/3 and 11/3, squares summing to 62/3; over n - 1
        // = 2 this gives 31/3. Ids 2 to 4 deviate from 6 by -1, -2 and 3, squares 14; over 2 this
        // gives 7.
        Near(31.0 / 3, UserDefinedFunctions.VarLastMin("Data1", "y", 2, "time", Now));
        Near(7, UserDefinedFunctions.VarTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(31.0 / 3, UserDefinedFunctions.VarLastN("Data1", "y", 2, "id", 6));
        Near(7, UserDefinedFunctions.VarLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void PopulationVariance()
    {
        // The same sums of squares, 62/3 and 14, divided by n = 3 instead of 2.
        Near(62.0 / 9, UserDefinedFunctions.VarPLastMin("Data1", "y", 2, "time", Now));
        Near(14.0 / 3, UserDefinedFunctions.VarPTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(62.0 / 9, UserDefinedFunctions.VarPLastN("Data1", "y", 2, "id", 6));
        Near(14.0 / 3, UserDefinedFunctions.VarPLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void SampleStandardDeviation()
    {
        Near(Math.Sqrt(31.0 / 3), UserDefinedFunctions.StdevLastMin("Data1", "y", 2, "time", Now));
        Near(Math.Sqrt(7), UserDefinedFunctions.StdevTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(Math.Sqrt(31.0 / 3), UserDefinedFunctions.StdevLastN("Data1", "y", 2, "id", 6));
        Near(Math.Sqrt(7), UserDefinedFunctions.StdevLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void PopulationStandardDeviation()
    {
        // Square roots of the population variances 62/9 and 14/3.
        Near(Math.Sqrt(62.0 / 9), UserDefinedFunctions.StdevPLastMin("Data1", "y", 2, "time", Now));
        Near(Math.Sqrt(14.0 / 3), UserDefinedFunctions.StdevPTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(Math.Sqrt(62.0 / 9), UserDefinedFunctions.StdevPLastN("Data1", "y", 2, "id", 6));
        Near(Math.Sqrt(14.0 / 3), UserDefinedFunctions.StdevPLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void Covariance()
    {
        // Sum of the products of deviations over n: (-2)(-4/3) + 0 + 2(11/3) = 10 over 3 rows;
        // (-2)(-1) + 0 + 2(3) = 8 over 3 rows.
        Near(10.0 / 3, UserDefinedFunctions.CovLastMin("Data1", "x", "y", 2, "time", Now));
        Near(8.0 / 3, UserDefinedFunctions.CovTimeWindow("Data1", "x", "y", 4, 2, "time", Now));
        // The N-row forms cover the same ids as the minute forms here, so they expect the same two
        // values.
        Near(10.0 / 3, UserDefinedFunctions.CovLastN("Data1", "x", "y", 2, "id", 6));
        Near(8.0 / 3, UserDefinedFunctions.CovLagN("Data1", "x", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void Correlation()
    {
        // Pearson's r, Sxy / sqrt(Sxx * Syy): ids 4 to 6 have Sxy 10, Sxx 8 and Syy 62/3; ids 2
        // to 4 have Sxy 8, Sxx 8 and Syy 14.
        double last = 10 / Math.Sqrt(8 * 62.0 / 3);
        // About 0.756 for ids 2 to 4, against about 0.778 for ids 4 to 6.
        double earlier = 8 / Math.Sqrt(8 * 14);
        Near(last, UserDefinedFunctions.CorrLastMin("Data1", "x", "y", 2, "time", Now));
        Near(earlier, UserDefinedFunctions.CorrTimeWindow("Data1", "x", "y", 4, 2, "time", Now));
        Near(last, UserDefinedFunctions.CorrLastN("Data1", "x", "y", 2, "id", 6));
        Near(earlier, UserDefinedFunctions.CorrLagN("Data1", "x", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void ColumnNamesAreBracketed()
    {
        // "y value" holds y under a name that SQL reads only in brackets.
        Near(9, UserDefinedFunctions.MaxLagN("Data1", "y value", 4, 2, "id", 6));
        // Each expected value here repeats one already checked for y above, since Data1Fixture
        // writes y into both columns.
        Near(31.0 / 3, UserDefinedFunctions.AvgLastMin("Data1", "y value", 2, "time", Now));
        Near(14.0 / 3, UserDefinedFunctions.VarPLagN("Data1", "y value", 4, 2, "id", 6));
        Near(Math.Sqrt(14.0 / 3), UserDefinedFunctions.StdevPTimeWindow("Data1", "y value", 4, 2, "time", Now));
        Near(8, UserDefinedFunctions.MinLastMin("Data1", "y value", 2, "time", Now));
        Near(8 / Math.Sqrt(8 * 14), UserDefinedFunctions.CorrLagN("Data1", "x", "y value", 4, 2, "id", 6));
        Near(11, UserDefinedFunctions.AvgLastN("Data1", "y value", 2, "id", 6));
        Near(Math.Sqrt(31.0 / 3), UserDefinedFunctions.StdevLastMin("Data1", "y value", 2, "time", Now));
        Near(Math.Sqrt(31.0 / 3), UserDefinedFunctions.StdevLastN("Data1", "y value", 2, "id", 6));
        Near(6, UserDefinedFunctions.AvgLagN("Data1", "y value", 4, 2, "id", 6));
        Near(Math.Sqrt(62.0 / 9), UserDefinedFunctions.StdevPLastMin("Data1", "y value", 2, "time", Now));
        Near(4, UserDefinedFunctions.MinTimeWindow("Data1", "y value", 4, 2, "time", Now));
        Near(8, UserDefinedFunctions.MinLastN("Data1", "y value", 2, "id", 6));
        Near(8.0 / 3, UserDefinedFunctions.CovTimeWindow("Data1", "x", "y value", 4, 2, "time", Now));
        Near(10 / Math.Sqrt(8 * 62.0 / 3), UserDefinedFunctions.CorrLastN("Data1", "x", "y value", 2, "id", 6));
    }

    [Fact]
    public void CovarianceCountsPast32767Rows()
    {
        // x = y = id for ids 1 to 40000: the covariance is the population variance (n^2 - 1) / 12.
        string path = Data1Fixture.Create(40000, i => new DateTime(2026, 1, 1).AddSeconds(i), i => i + 1, i => i + 1);
        // N 39999 back from id 40000 takes all 40000 rows, as N 2 from id 6 takes three in
        // SumLastN: (40000^2 - 1) / 12 = 133333333.25.
        OnOwnData1(path, () =>
            Near((40000.0 * 40000 - 1) / 12, UserDefinedFunctions.CovLastN("Data1", "x", "y", 39999, "id", 40000)));
    }

    [Fact]
    public void TimeWindowBoundsKeepTheirMilliseconds()
    {
        // The last 2 minutes before 10:05:00.040 run from 10:03:00.040: they hold y 10, 20, 40
        // and not 80 at 10:05:00.300; x equals y on them. Read as .400, the bounds would take
        // the last three rows instead.
        DateTime[] times =
        {
            new DateTime(2026, 1, 1, 10, 3, 0, 200), new DateTime(2026, 1, 1, 10, 4, 0),
            new DateTime(2026, 1, 1, 10, 5, 0), new DateTime(2026, 1, 1, 10, 5, 0, 300)
        };
        double[] y = { 10, 20, 40, 80 };
        // x is 0 on the 80 row, so taking that row would break x = y and pull the correlation
        // checked below under 1.
        double[] x = { 10, 20, 40, 0 };
        string path = Data1Fixture.Create(4, i => times[i], i => x[i], i => y[i]);
        OnOwnData1(path, () =>
        {
            DateTime now = new DateTime(2026, 1, 1, 10, 5, 0, 40);
            // y 10, 20 and 40 lie in the window: mean 70/3.
            Near(70.0 / 3, UserDefinedFunctions.AvgLastMin("Data1", "y", 2, "time", now));
            // A window from 2 to 0 minutes back covers the same three rows: sum 70.
            Near(70, UserDefinedFunctions.SumTimeWindow("Data1", "y", 2, 0, "time", now));
            Near(1, UserDefinedFunctions.CorrLastMin("Data1", "x", "y", 2, "time", now));
            // Deviations from 70/3 are -40/3, -10/3 and 50/3, squares 4200/9 = 1400/3; over 2 this
            // gives 700/3.
            Near(700.0 / 3, UserDefinedFunctions.VarLastMin("Data1", "y", 2, "time", now));
            // Since x equals y on these rows, the covariance is the same 1400/3, this time over n
            // = 3.
            Near(1400.0 / 9, UserDefinedFunctions.CovLastMin("Data1", "x", "y", 2, "time", now));
        });
    }

    [Fact]
    public void SlopeAgainstRowPosition()
    {
        // y 9, 8, 14 at positions 1, 2, 3: (14 - 9) / 2; y 5, 4, 9: (9 - 5) / 2.
        Near(2.5, UserDefinedFunctions.SlopVarLastMin("Data1", "y", 2, "time", Now));
        // For three evenly spaced positions the least-squares slope reduces to (last - first) / 2,
        // the middle value dropping out, and both expected values match that.
        Near(2, UserDefinedFunctions.SlopVarTimeWindow("Data1", "y", 4, 2, "time", Now));
        Near(2.5, UserDefinedFunctions.SlopVarLastN("Data1", "y", 2, "id", 6));
        Near(2, UserDefinedFunctions.SlopVarLagN("Data1", "y", 4, 2, "id", 6));
    }

    [Fact]
    public void RegressionEstimate()
    {
        // All rows: slope 79/70, intercept 41/6 - 7 * 79/70, at x 14: 221/15.
        Near(221.0 / 15, UserDefinedFunctions.LinearRegXY("Data1", "x", "y", 14));
        // Ids 4 to 6: slope 10/8, intercept 31/3 - 12.5, at x 14: 46/3. Ids 2 to 4: y = x.
        Near(46.0 / 3, UserDefinedFunctions.LinearRegXYLastMin("Data1", "x", "y", 2, "time", Now, 14));
        // Ids 2 to 4: Sxy 8 over Sxx 8 gives slope 1, and both means are 6, so the intercept is 0
        // and the estimate at x 14 is 14.
        Near(14, UserDefinedFunctions.LinearRegXYTimeWindow("Data1", "x", "y", 4, 2, "time", Now, 14));
        Near(46.0 / 3, UserDefinedFunctions.LinearRegXYLastN("Data1", "x", "y", 2, "id", 6, 14));
        Near(14, UserDefinedFunctions.LinearRegXYLagN("Data1", "x", "y", 4, 2, "id", 6, 14));
    }

    [Fact]
    public void RowCount()
    {
        // Ids 4 to 6, from 10:03 to 10:05 with both ends counted: 3 rows.
        Assert.Equal(3, UserDefinedFunctions.CountLastMin("Data1", 2, "time", Now).Value);
        // 5 to 2 minutes back is 10:00 to 10:03: ids 1 to 4, so 4 rows.
        Assert.Equal(4, UserDefinedFunctions.CountTimeWindow("Data1", 5, 2, "time", Now).Value);
    }

    [Fact]
    public void LaggedValue()
    {
        // Two rows back from id 6 is id 4, whose y is 9.
        Near(9, UserDefinedFunctions.LagVar("Data1", "y", 2, "id", 6));
    }

    [Fact]
    public void Version()
    {
        Assert.Equal("1.0.0.0 Demo version", UserDefinedFunctions.GetVersion().Value);
    }

    [Fact]
    public void LicenceRefusesEveryTableButData1()
    {
        // The list mixes families of functions, and "data1" and "dbo.Data1" are refused too: only
        // the name written exactly as Data1 passes.
        Action[] calls =
        {
            () => UserDefinedFunctions.AvgLastMin("Data2", "y", 2, "time", Now),
            () => UserDefinedFunctions.VarPLastMin("Data2", "y", 2, "time", Now),
            () => UserDefinedFunctions.CovLastN("data1", "x", "y", 2, "id", 6),
            () => UserDefinedFunctions.CorrTimeWindow("Data2", "x", "y", 4, 2, "time", Now),
            () => UserDefinedFunctions.MaxLastMin("dbo.Data1", "y", 2, "time", Now),
            () => UserDefinedFunctions.LagVar("Data2", "y", 2, "id", 6),
            () => UserDefinedFunctions.StdevPLastMin("Data2", "y", 2, "time", Now)
        };
        foreach (Action call in calls)
        {
            // Assert.Throws wants exactly ArgumentException, not a subclass, and the message must
            // match character for character.
            Assert.Equal("Demo licens process only data table named Data1", Assert.Throws<ArgumentException>(call).Message);
        }
    }

    [Fact]
    public void EmptyWindowGivesNullForAggregatesAndZeroForCountsSlopesAndEstimates()
    {
        // Earlier than every row, so no time window can hold one; id 100 likewise lies past the
        // last id, 6.
        DateTime before = new DateTime(2025, 1, 1);
        Assert.True(UserDefinedFunctions.AvgLastMin("Data1", "y", 2, "time", before).IsNull);
        Assert.True(UserDefinedFunctions.CovLagN("Data1", "x", "y", 4, 2, "id", 100).IsNull);
        Assert.True(UserDefinedFunctions.CorrLastN("Data1", "x", "y", 2, "id", 100).IsNull);
        // Counts, slopes and estimates come back as 0 rather than NULL, while the aggregates above
        // are NULL.
        Assert.Equal(0, UserDefinedFunctions.CountTimeWindow("Data1", 4, 2, "time", before).Value);
        Assert.Equal(0, UserDefinedFunctions.SlopVarLastN("Data1", "y", 2, "id", 100).Value);
        Assert.Equal(0, UserDefinedFunctions.LinearRegXYLastMin("Data1", "x", "y", 2, "time", before, 14).Value);
    }

    [Fact]
    public void MissingColumnGivesNull()
    {
        // Data1 has no column z or when; the functions are expected to give NULL rather than
        // throw.
        Assert.True(UserDefinedFunctions.MinLagN("Data1", "z", 4, 2, "id", 6).IsNull);
        Assert.True(UserDefinedFunctions.CountLastMin("Data1", 2, "when", Now).IsNull);
        Assert.True(UserDefinedFunctions.SumLastN("Data1", "z", 2, "id", 6).IsNull);
    }

    [Fact]
    public void LaggedValueWithTooLittleHistoryIsNull()
    {
        // Five rows back from id 3 would fall before id 1, so there is no row to return.
        Assert.True(UserDefinedFunctions.LagVar("Data1", "y", 5, "id", 3).IsNull);
    }
}
