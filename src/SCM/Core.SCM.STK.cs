/*
 * Plain holder of three field keys: material, secondary unit and secondary quantity.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.SCM.STK
{
    public class SecQtyFieldInfo
    {
        public string MaterialFieldKey { get; set; }

        public string SecUnitFieldKey { get; set; }

        public string SecQtyFieldKey { get; set; }
    }
}
