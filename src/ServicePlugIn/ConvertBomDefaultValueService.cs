/*
 * A conversion plug-in that only switches on field-mapping events. Before field mapping, it tells
 * the conversion to raise those events, so that formulas and default values for entry fields are
 * produced during mapping. The after-mapping handler is empty and does not call the base class.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using System.ComponentModel;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;

namespace Kingdee.K3.SCM.App.ServicePlugIn
{
    /// <summary>
    /// 单据转换默认BOM携带插件
    /// 适用场景：物料使用组织为主业务组织且在单据头，物料和BOM字段都在同一单据体上，且字段FKey在限定范围内
    /// </summary>
    [Description("单据转换默认BOM携带插件，适用场景：物料使用组织为主业务组织且在单据头，物料和BOM字段都在同一单据体上，且字段FKey在限定范围内")]
    public class ConvertBomDefaultValueService : AbstractConvertPlugIn
    {
        /// <summary>
        /// 字段映射前，调用字段生成相关公式，由公式触发单据体并带出默认值
        /// </summary>
        /// <param name="e"></param>
        public override void OnBeforeFieldMapping(BeforeFieldMappingEventArgs e)
        {
            // This flag must be set before base runs and before mapping starts. Without it, the
            // per-field mapping events are not raised.
            e.FireFieldMappingEvent = true;
            base.OnBeforeFieldMapping(e);
        }
        public override void OnAfterFieldMapping(AfterFieldMappingEventArgs e)
        {
        }
    }
}
