/*
 * Reads an inbound stock bill from JSON and checks how FormDataReadUtil finds fields, their rows,
 * values, ids and source links through the form's entities. Values can be read from the whole
 * extended set or from a single row. Filter expressions are evaluated against the bill, and an
 * unknown field key throws.
 */
using System;
using System.Linq;
using System.Text.Json;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Utils;
using StandIn;
using Xunit;

namespace Enterprise.Tests
{
    public class FormDataReadUtilTests
    {
        [Fact]
        public void FieldsAreReadThroughTheirEntitiesAndAnUnknownKeyThrows()
        {
            using (TestDatabase database = new TestDatabase("FormDataReadUtil"))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER) VALUES (11, 'M11'), (12, 'M12')");
                BusinessInfo info = FormFiles.Load("STK_InStock").BusinessInfo;
                string json = "{\"Id\": 5, \"BillNo\": \"IN5\", \"DocumentStatus\": \"A\", \"InStockEntry\": ["
                    + "{\"Id\": 51, \"Seq\": 1, \"MaterialId\": 11, \"RealQty\": 3, \"FInStockEntry_Link\": [{\"Id\": 1, \"SBillId\": 9, \"SId\": 91, \"STableName\": \"T_PUR_POORDERENTRY\"}]},"
                    + "{\"Id\": 52, \"Seq\": 2, \"MaterialId\": 12, \"RealQty\": 4}]}";
                DynamicObject bill;
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    // BillReader turns the JSON into the bill object; MaterialId 11 and 12 are
                    // resolved against the materials inserted above.
                    bill = BillReader.Read(ctx, info, document.RootElement);
                }

                ExtendedDataEntitySet set = FormDataReadUtil.LoadExtendedData(info, bill);
                // FRealQty lives on the entry, so both entry rows 51 and 52 come back in order.
                ExtendedDataEntity[] rows = FormDataReadUtil.GetFieldDataEntities(info, set, "FRealQty");
                Assert.Equal(new[] { 51L, 52L }, rows.Select(r => Convert.ToInt64(r["Id"])).ToArray());
                Assert.Equal("FInStockEntry", FormDataReadUtil.GetFieldDataEntitiesId(info, "FMaterialId"));
                Assert.Equal("IN5", FormDataReadUtil.GetValue(info, "FBillNo", set));
                // Read from the whole set, the entry field gives the first row's value, 3; read
                // from rows[1] below, it gives 4.
                Assert.Equal(3m, Convert.ToDecimal(FormDataReadUtil.GetValue(info, "FRealQty", set)));
                Assert.Equal(4m, Convert.ToDecimal(FormDataReadUtil.GetValue(info, "FRealQty", rows[1])));
                DynamicObject material = (DynamicObject)FormDataReadUtil.GetValue(info, "FMaterialId", rows[1]);
                Assert.Equal("M12", material["Number"]);
                Assert.Equal(12L, FormDataReadUtil.GetDynamicObjectId(material, "Id"));
                // A null object gives 0 as its id.
                Assert.Equal(0L, FormDataReadUtil.GetDynamicObjectId(null, "Id"));

                // Any field of the entry leads to that row's link rows; only row 51 has one,
                // pointing to source entry 91.
                DynamicObjectCollection links = FormDataReadUtil.GetLinkTable(info, rows[0], "FMaterialId");
                Assert.Equal(91L, Convert.ToInt64(Assert.Single(links)["SId"]));
                Assert.Empty(FormDataReadUtil.GetLinkTable(info, rows[1], "FRealQty"));
                // Row 52 has no links and gives an empty collection, while a blank field key gives
                // null.
                Assert.Null(FormDataReadUtil.GetLinkTable(info, rows[0], " "));

                Assert.True(FormDataReadUtil.ValidateFilterExpression(ctx, info, bill, "FDocumentStatus = 'A'"));
                // DocumentStatus is "A", so only the first expression holds.
                Assert.False(FormDataReadUtil.ValidateFilterExpression(ctx, info, bill, "FDocumentStatus = 'C'"));

                KDException unknown = Assert.Throws<KDException>(() => FormDataReadUtil.GetValue(info, "FNoSuchField", set));
                Assert.Equal("找不到字段对应关系实体键", unknown.Message);
            }
        }
    }
}
