// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.App
{
    public static class ServiceHelper
    {
        public static T GetService<T>()
        {
            return StandIn.Services.Get<T>();
        }
    }
}
