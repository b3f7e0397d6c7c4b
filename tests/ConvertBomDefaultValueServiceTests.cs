/*
 * Runs the ConvertBomDefaultValueService scenario and checks that it switches the field mapping
 * events on. The mapped bills' customers, materials, BOMs, quantities and source links come out
 * unchanged, with no errors.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class ConvertBomDefaultValueServiceTests
    {
        [Fact]
        public void TurnsOnTheFieldMappingEventsAndLeavesTheMappedBillsAsTheyAre()
        {
            string[] lines = TestScenario.Run("ConvertBomDefaultValueService");

            // The first line shows the events were switched on; the rest are the bills exactly as
            // mapped.
            Assert.Equal(new[]
            {
                "field mapping events: on",
                "bill 1: FCustomerID=101",
                "  FEntity 1: FMaterialId=11 FBomId=31 FRealQty=5",
                "    link 1001 1 T_SAL_ORDERENTRY",
                "  FEntity 2: FMaterialId=12 FRealQty=2",
                "    link 1001 2 T_SAL_ORDERENTRY",
                "bill 2: FCustomerID=102",
                "  FEntity 1: FMaterialId=12 FRealQty=8",
                "    link 1002 4 T_SAL_ORDERENTRY",
                "no errors"
            }, lines);
        }
    }
}
