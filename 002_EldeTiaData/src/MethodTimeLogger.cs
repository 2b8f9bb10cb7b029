/*
 * MethodTimer's woven [Time] code calls this with each method's elapsed milliseconds, and each
 * timing is written as a Catel debug message.
 */
using System;
using System.Reflection;
using Catel.Logging;

public static class MethodTimeLogger
{
    public static void Log(MethodBase methodBase, long milliseconds)
    {
        Log(methodBase.DeclaringType, methodBase.Name, milliseconds);
    }

    public static void Log(Type type, string methodName, long milliseconds)
    {
        // The logger is looked up by type, so timings without one are skipped.
        if (type == null)
        {
            return;
        }
        LogManager.GetLogger(type).Debug("[METHODTIMER] {0}.{1} took '{2}' ms", type.Name, methodName, milliseconds);
    }
}
