/*
 * Exercises a push plug-in built on BaseBillConvertServicePlugIn through the full conversion. The
 * plug-in remembers the rows selected on the source list and registers a BOM validator on the
 * sales order entry. It queries the source data filtered by the selected keys and positive
 * quantity, then clears material-dependent fields on every new FEntity row. One scenario shows a
 * validator error stopping the conversion, and the other shows the filter and the field clearing
 * on a successful push.
 */
using System.Collections.Generic;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.K3.SCM.App.ConvertPlugIn;
using Kingdee.K3.SCM.App.Validator;
using Xunit;

namespace Enterprise.Tests
{
    // A push plug-in derived as the application's bill plug-ins are: a BOM check on the selected source rows,
    // a source filter built from the selection's keys, and the material-dependent fields cleared on the new rows.
    public class PushCheckConvertPlugIn : BaseBillConvertServicePlugIn
    {
        /// <summary>
        /// Set in OnInSelectedRow and read later in OnGetSourceData, so the selection event must
        /// come before the source query.
        /// </summary>
        private IEnumerable<ListSelectedRow> selectedRows;

        public override void OnInSelectedRow(InSelectedRowEventArgs e)
        {
            this.selectedRows = e.SelectedRows;
            base.OnInSelectedRow(e);
        }

        protected override void OnAddPushValidators(ConvertContext e)
        {
            // Adds the validator that checks MaterialId and BomId on FSaleOrderEntry rows; its
            // message names the entry by EntryName.
            e.Validators.Add(new MaterialBomValueValidator { EntityKey = "FSaleOrderEntry", MaterialName = "MaterialId", BomPtyName = "BomId", EntryName = "Details" });
        }

        protected override void OnPrepareProperty(ConvertContext e)
        {
            // Adds these keys so the source query also loads the material and BOM the validator
            // reads.
            e.FieldKeys.AddRange(new[] { "FMaterialId", "FBomId" });
        }

        // Rows without quantity are left out.
        public override void OnGetSourceData(GetSourceDataEventArgs e)
        {
            List<long> ids;
            // When GetSelectRowsKeyList returns true the ids are entry ids and the filter is on
            // FSaleOrderEntry_FENTRYID; otherwise they are bill ids and the filter is on FID.
            string key = this.GetSelectRowsKeyList(this.selectedRows, out ids) ? "FSaleOrderEntry_FENTRYID" : "FID";
            // SqlAppendAnd joins the key filter with FQty > 0, so a selected row with zero
            // quantity never reaches the conversion.
            e.QueryBuilderParemeter.FilterClauseWihtKey = this.SqlAppendAnd(key + " IN (" + string.Join(",", ids) + ")", "FQty > 0");
            e.SourceData = ServiceFactory.GetService<IQueryService>(this.Context).GetDynamicObjectCollection(this.Context, e.QueryBuilderParemeter, null);
        }

        public override void AfterConvert(AfterConvertEventArgs e)
        {
            foreach (ExtendedDataEntity row in e.Result.FindByEntityKey("FEntity"))
            {
                // Which of the listed fields are cleared depends on each row's material and stock.
                // In the second test, row 2 keeps only FMaterialId and FStockId, while row 1 keeps
                // all of its fields.
                ClearBillConditionField(row.DataEntity, "MaterialId", "Lot", "ProduceDate", "ExpiryDate", "BomId", "AuxPropId", "StockId", "StockLocId");
            }
        }
    }

    public class BaseBillConvertServicePlugInTests
    {
        [Fact]
        public void PushValidatorsCheckOnlyTheSelectedEntryRowsAndTheirErrorsStopTheConversion()
        {
            string[] lines = TestScenario.Run("BaseBillConvertServicePlugIn");

            // The only line is the validator's error for row 2 of bill 2, and no bills are
            // printed, so the conversion stopped.
            Assert.Equal(new[] { "BOM001 Error bill 2 row 2: Sales orderDetails第2行物料【M11】【Bike】的BOM版本维度不能为空" }, lines);
        }

        [Fact]
        public void TheSelectionFilterDropsEmptyRowsAndTheSwitchesOfMaterialAndStockClearTheirFields()
        {
            string[] lines = TestScenario.RunFile("BaseBillConvertServicePlugIn", "BaseBillConvertServicePlugIn.Clear.json");
            // Only entry rows 4 and 5 of order 1002 come through; the empty rows were dropped by
            // the FQty filter.
            Assert.Equal(new[]
            {
                "bill 1:",
                "  FEntity 1: FMaterialId=11 FBomId=31 FRealQty=3 FLot=7 FProduceDate=2024-01-05 FExpiryDate=2025-01-05 FAuxPropId=8 FStockId=1 FStockLocId=9",
                "    link 1002 4 T_SAL_ORDERENTRY",
                "  FEntity 2: FMaterialId=12 FRealQty=4 FStockId=2",
                "    link 1002 5 T_SAL_ORDERENTRY",
                "no errors"
            }, lines);
        }
    }
}
