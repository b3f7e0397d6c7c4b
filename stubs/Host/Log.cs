// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Kingdee.BOS.Log
{
    public static class Logger
    {
        public static void Error(string subSystem, string message, Exception ex)
        {
            Trace.TraceError("[{0}] {1}{2}{3}", subSystem, message, Environment.NewLine, ex);
        }
    }
}
