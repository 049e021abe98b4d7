using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// Does SQL Server's part: calls the function of UserDefinedFunctions named by the first argument,
/// as SELECT dbo.Fn(...) would, with the other arguments, and prints its result.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        MethodInfo function = args.Length == 0 ? null : typeof(UserDefinedFunctions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
        if (function == null || function.GetParameters().Length != args.Length - 1)
        {
            Console.Error.WriteLine("usage: CONTEXT_DATABASE=<sqlite file> dotnet run --project example -- <FunctionName> <argument>...");
            return 2;
        }
        object[] arguments = function.GetParameters().Select((parameter, i) => Argument(args[i + 1], parameter.ParameterType)).ToArray();
        try
        {
            Console.WriteLine(function.Invoke(null, arguments));
            return 0;
        }
        catch (TargetInvocationException e)
        {
            // SQL Server hands the function's error to its caller.
            Console.Error.WriteLine(e.InnerException.Message);
            return 1;
        }
    }

    private static object Argument(string text, Type type)
    {
        if (type == typeof(DateTime))
        {
            return DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        if (type == typeof(SqlDouble))
        {
            return new SqlDouble(double.Parse(text, CultureInfo.InvariantCulture));
        }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
