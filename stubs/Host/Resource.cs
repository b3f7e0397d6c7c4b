// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        // The stand-in has no translated resources: the text given in the code is the text shown.
        public static string LoadKDString(string text, string resourceId, SubSystemType subSystem, params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return text;
            }
            return string.Format(text, args);
        }
    }

    public enum SubSystemType
    {
        SCM,
        SCMC
    }
}
