/*
 * One customer material code row; FDefCarry is true only when stored FDEFCARRY reads "1".
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.SCM.SAL
{
    public class CustomerMaterialResult
    {
        public string Fid { get; set; }

        public long FMaterialId { get; set; }

        public long FCustId { get; set; }

        public bool FDefCarry { get; set; }
    }
}
