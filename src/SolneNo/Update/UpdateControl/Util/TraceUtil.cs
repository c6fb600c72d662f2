/*
 * Takes a format string and arguments and discards them, writing nothing.
 */
using System;

namespace SolneNo.Update.UpdateControl.Util
{
    internal class TraceUtil
    {
        public static void OutLine(String format, params Object[] args)
        {
        }
    }
}
