/*
 * Runs the ConvertCustMatCodeService scenarios and compares the printed bills. In the sales order
 * case only the bill of the organization with a mapping gets code values. In the receivable case
 * codes are found through the materials master, a row that already has a code keeps it, and rows
 * with no material record or no material stay empty.
 */
using Xunit;

namespace Enterprise.Tests
{
    public class ConvertCustMatCodeServiceTests
    {
        [Fact]
        public void TheOrderOfTheOrganizationWithMappingGetsCodesAndTheOtherIsUnchanged()
        {
            // All four rows of bill 1 (organization 1) get FMapId, while bill 2 of organization 2,
            // with the same customer, gets none.
            Assert.Equal(new[]
            {
                "bill 1: FSaleOrgId=1 FCustId=7",
                "  FSaleOrderEntry 1: FMaterialId=31 FMapId=31&0&1",
                "  FSaleOrderEntry 2: FMaterialId=32 FMapId=32&7&1",
                "  FSaleOrderEntry 3: FMaterialId=33 FMapId=33&0&1",
                "  FSaleOrderEntry 4: FMaterialId=34 FMapId=34&7&1",
                "bill 2: FSaleOrgId=2 FCustId=7",
                "  FSaleOrderEntry 1: FMaterialId=31",
                "no errors"
            }, Lines("ConvertCustMatCodeService.json"));
        }

        [Fact]
        public void TheReceivableFindsTheCodeThroughTheMaterialsMasterAndKeepsAnExistingCode()
        {
            // Material 42 has no material record in organization 1 and row 4 has no material: neither gets a code.
            Assert.Equal(new[]
            {
                "bill 1: FSALEORGID=1 FCUSTOMERID=7",
                "  FEntityDetail 1: FMaterialId=41 FCustMatID=31&7&1",
                "  FEntityDetail 2: FMaterialId=32 FCustMatID=32&8&1",
                "  FEntityDetail 3: FMaterialId=42",
                "  FEntityDetail 4:",
                "no errors"
            }, Lines("ConvertCustMatCodeService.Receivable.json"));
        }

        /// <summary>
        /// Each file is a variant of the same ConvertCustMatCodeService scenario.
        /// </summary>
        private static string[] Lines(string file)
        {
            return TestScenario.RunFile("ConvertCustMatCodeService", file);
        }
    }
}
