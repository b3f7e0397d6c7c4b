/*
 * Holds a settlement configuration head id and its entries, each carrying one source id text.
 */
using System;
using System.Collections.Generic;

namespace Kingdee.K3.Core.SCM.IOS
{
    public class SettlementConfig
    {
        public long Id { get; set; }

        public List<ConfigEntity> ConfigEntityList { get; set; } = new List<ConfigEntity>();
    }

    public class ConfigEntity
    {
        public string FTsFromID { get; set; }
    }
}
