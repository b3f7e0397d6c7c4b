// Stand-in for the host platform: only the members the project calls.
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.JSON
{
    public class JSONArray : List<object>
    {
    }
}
