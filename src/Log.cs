/*
 * Sends messages and exception details to Trace, reaching whichever listeners were registered at
 * startup.
 */
using System;
using System.Diagnostics;

namespace Daz_to_VAR_Converter;
public static class Log
{
    public static void Write(string message)
    {
        Trace.WriteLine(message);
    }

    public static void Write(string name, Exception e)
    {
        Trace.WriteLine("Exception in " + name);
        Trace.WriteLine(e.Message);
        Trace.WriteLine(e.StackTrace);
    }
}
