/*
 * Checks that DynamicTextParseAppUtils fills a text template with values from sales orders read
 * from the test database. A head line followed by an entry line is written once per bill, with the
 * entry line repeated for each of its rows, and a block between ## markers is written once per
 * bill after all of them. Line breaks do not survive, unknown placeholders stay as written, and a
 * blank template gives an empty string. A line mixing fields of two entities throws.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.K3.SCM.App;
using StandIn;
using Xunit;

namespace Enterprise.Tests
{
    public class DynamicTextParseAppUtilsTests
    {
        [Fact]
        public void TheTemplateIsFilledWithTheBillsValues()
        {
            using (TestDatabase database = new TestDatabase("DynamicTextParseAppUtils"))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_BD_CUSTOMER (FCUSTID, FNAME) VALUES (7, 'Acme'), (8, 'Beta')");
                DBUtils.Execute(ctx, "INSERT INTO T_SAL_ORDER (FID, FBILLNO, FCUSTID) VALUES (1, 'SO1', 7), (2, 'SO2', 8)");
                DBUtils.Execute(ctx, "INSERT INTO T_SAL_ORDERENTRY (FENTRYID, FID, FMATERIALNAME, FQTY) VALUES (11, 1, 'Bolt', 2), (12, 1, 'Nut', 3.5), (21, 2, 'Screw', 1.23456)");
                BusinessInfo info = FormFiles.Load("SAL_SaleOrder").BusinessInfo;
                DynamicTextParseAppUtils utils = new DynamicTextParseAppUtils();

                // The head line is written once per bill with its entry line under it; the ## block once per bill.
                string text = utils.ConvetToRunTimeValueContent(ctx, info,
                    "Order {Bill no} of {Customer} {Unknown}\n{Material}: {Qty}\n##\nEnd {Bill no}\n##", new[] { "1", "2", "3" });
                // Quantity 1.23456 prints as 1.235 and 3.5 as 3.5, so the value is rounded but
                // trailing zeros are not added.
                Assert.Equal("Order SO1 of Acme {Unknown}Bolt: 2Nut: 3.5Order SO2 of Beta {Unknown}Screw: 1.235End SO1End SO2", text);

                // A template saved with CRLF line endings pairs its head and entry lines the same way.
                Assert.Equal("Order SO1Bolt: 2Nut: 3.5Order SO2Screw: 1.235",
                    utils.ConvetToRunTimeValueContent(ctx, info, "Order {Bill no}\r\n{Material}: {Qty}", new[] { "1", "2" }));

                Assert.Equal(string.Empty, utils.ConvetToRunTimeValueContent(ctx, info, " ", new[] { "1" }));
                KDException mixed = Assert.Throws<KDException>(() => utils.ConvetToRunTimeValueContent(ctx, info, "{Material} {Plan note}", new[] { "1" }));
                Assert.Equal("变量不是同一个单据体的字段！行号：1", mixed.Message.Trim());
            }
        }
    }
}
