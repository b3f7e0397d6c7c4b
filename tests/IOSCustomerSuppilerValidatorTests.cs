/*
 * Runs the IOSCustomerSuppilerValidator scenario files and compares the printed lines. Each bill
 * gives at most one warning, which lists every organization pair that lacks a customer or supplier
 * and is followed by an interaction flag line with the same code.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class IOSCustomerSuppilerValidatorTests
    {
        [Fact]
        public void OneWarningNamesTheOrganizationsWithoutACustomerOrSupplier()
        {
            // The one warning holds two message lines, the customer gap under Org C and then the
            // supplier gap under Org A, before the flag line.
            string[] lines = TestScenario.RunFile("IOSCustomerSuppilerValidator", "IOSCustomerSuppilerValidator.json");
            Assert.Equal(new[]
            {
                "IOSCustomerSuppilerValidator001 Warning bill 1001 row 0: 【Org C】组织下找不到对应组织是【Org A】的任何客户资料（未设置或未分配），如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。",
                "【Org A】组织下找不到对应组织是【Org C】的任何供应商资料（未设置或未分配），如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。",
                "interaction flag: IOSCustomerSuppilerValidator001"
            }, lines);
        }

        [Fact]
        public void EntryKeysOnABillWithoutRowsFindNoOrganization()
        {
            // Each pair of strings is an old text and its replacement in the scenario file: both
            // organization keys are moved to the TransferDirectEntry rows, and the one row with Id
            // 5 is removed.
            string[] lines = TestScenario.RunChanged("IOSCustomerSuppilerValidator", "IOSCustomerSuppilerValidator.json",
                "\"CustomerCorrOrg_Key\": \"StockOutOrgId\"", "\"CustomerCorrOrg_Key\": \"TransferDirectEntry;StockOrgId\"",
                "\"SuppilerUseOrg_Key\": \"StockOutOrgId\"", "\"SuppilerUseOrg_Key\": \"TransferDirectEntry;StockOrgId\"",
                "[ { \"Id\": 5, \"StockOrgId\": 3 } ]", "[]");
            // The first rows hold the head's organizations, so the warning is the same; the bill without rows has none.
            Assert.Equal(TestScenario.RunFile("IOSCustomerSuppilerValidator", "IOSCustomerSuppilerValidator.json"), lines);
        }

        [Fact]
        public void SharedCustomersGiveTheOverallMessageOnlyWhenNoneIsFound()
        {
            // With shared customers, bill 1002 gets the general message that names no owning
            // organization.
            string[] lines = TestScenario.RunFile("IOSCustomerSuppilerValidator", "IOSCustomerSuppilerValidatorShared.json");
            Assert.Equal(new[]
            {
                "IOSCustomerSuppilerValidator001 Warning bill 1002 row 0: 找不到对应组织是【Org A】的任何客户资料，如果不正确设置相关基础资料继续保存，后续组织间结算创建结算清单时将不会成功。",
                "interaction flag: IOSCustomerSuppilerValidator001"
            }, lines);
        }
    }
}
