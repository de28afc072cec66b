/*
 * Static helpers forwarding trace output to System.Diagnostics.Trace, encoding text as UTF-8, and
 * turning a name object into text.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace MinoTia.DocumentManagement.Utilities
{
    public static class TraceUtil
    {
        public static void WriteLine(string message)
        {
            Trace.WriteLine(message);
        }

        public static void WriteLine(Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    public static class ConvertUtil
    {
        public static byte[] GetBytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }

    public static class HL7Util
    {
        /// <summary>A participant's name as text; empty when it has none.</summary>
        public static string GetENText(object name)
        {
            // Convert.ToString gives an empty string for null, otherwise the object's ToString
            // result.
            return Convert.ToString(name);
        }
    }
}
