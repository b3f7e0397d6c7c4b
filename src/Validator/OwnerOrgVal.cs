/*
 * Declares the delegate type that validators use to narrow a batch of extended data entities
 * before checking them.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Resource;
using System.Collections.Generic;

namespace Kingdee.K3.SCM.App.Validator
{
    /// <summary>
    /// StockLocValueValidator calls one of these, when it is set, to pick which entities it checks.
    /// </summary>
    public delegate IEnumerable<ExtendedDataEntity> FiltDataEntities(IEnumerable<ExtendedDataEntity> dataEntities);
}
