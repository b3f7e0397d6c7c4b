/*
 * Checks FieldUtils's setters for reference fields on an inbound stock row, along with its
 * reference lookup. Each setter is given an id, loads the referenced record and stores both the
 * object and its id, and for a lot also its text. A zero or empty id clears them again.
 * AddInfoField adds only keys the form actually has.
 */
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.SCM.App.Utils;
using StandIn;
using Xunit;

namespace Enterprise.Tests
{
    public class FieldUtilsTests
    {
        [Fact]
        public void ReferencesAreLoadedWithTheirIdsOrCleared()
        {
            using (TestDatabase database = new TestDatabase("FieldUtils"))
            {
                Context ctx = database.Context;
                DBUtils.Execute(ctx, "INSERT INTO T_BD_MATERIAL (FMATERIALID, FNUMBER) VALUES (11, 'M11')");
                DBUtils.Execute(ctx, "INSERT INTO T_BD_LOTMASTER (FLOTID, FNUMBER) VALUES (21, 'L2024')");
                DBUtils.Execute(ctx, "INSERT INTO T_BD_FLEXSITEMDETAILV (FID, FF100001) VALUES (31, 'Red')");
                DBUtils.Execute(ctx, "INSERT INTO T_BAS_ASSISTANTDATAENTRY (FENTRYID, FNUMBER) VALUES ('g01', 'A')");
                BusinessInfo info = FormFiles.Load("STK_InStock").BusinessInfo;
                List<Field> fields = new List<Field>();
                fields.AddInfoField(info, "FMaterialId");
                // Unknown keys are skipped, so only FMaterialId and FLot end up in the list.
                fields.AddInfoField(info, "FNoSuchField");
                fields.AddInfoField(info, "FLot");
                Assert.Equal(new[] { "FMaterialId", "FLot" }, fields.ConvertAll(f => f.Key).ToArray());
                BaseDataField material = (BaseDataField)info.GetField("FMaterialId");
                LotField lot = (LotField)info.GetField("FLot");
                RelatedFlexGroupField aux = (RelatedFlexGroupField)info.GetField("FAuxPropId");
                AssistantField grade = (AssistantField)info.GetField("FGrade");
                // An empty row of the entity that holds the material field; all four fields are
                // set on it.
                DynamicObject row = new DynamicObject(material.Entity.DynamicObjectType);

                FieldUtils.SetBaseDataFieldValue(ctx, material, row, 11L);
                // Lot is the only field that also writes a _Text value, here the lot number L2024.
                FieldUtils.SetLotFieldValue(ctx, lot, row, 21);
                // The flex group value is loaded from T_BD_FLEXSITEMDETAILV; its F100001 column
                // becomes a property of the AuxPropId object.
                FieldUtils.SetRelatedFieldValue(ctx, aux, row, 31);
                // The assistant id is a string, and Grade_Id keeps it as given.
                FieldUtils.SetAssistantFieldValue(ctx, grade, row, "g01");
                Assert.Equal("M11", ((DynamicObject)row["MaterialId"])["Number"]);
                Assert.Equal(11L, row["MaterialId_Id"]);
                Assert.Equal(21L, ((DynamicObject)row["Lot"])["Id"]);
                Assert.Equal(21L, row["Lot_Id"]);
                Assert.Equal("L2024", row["Lot_Text"]);
                Assert.Equal("Red", ((DynamicObject)row["AuxPropId"])["F100001"]);
                Assert.Equal(31L, row["AuxPropId_Id"]);
                Assert.Equal("A", ((DynamicObject)row["Grade"])["FNumber"]);
                Assert.Equal("g01", row["Grade_Id"]);
                Assert.Equal("M11", FieldUtils.GetReferenceData(ctx, material.RefFormDynamicObjectType, 11L)["Number"]);
                // Both an id with no record (99) and id 0 give null.
                Assert.Null(FieldUtils.GetReferenceData(ctx, material.RefFormDynamicObjectType, 99L));
                Assert.Null(FieldUtils.GetReferenceData(ctx, material.RefFormDynamicObjectType, 0L));

                FieldUtils.SetBaseDataFieldValue(ctx, material, row, 0L);
                FieldUtils.SetLotFieldValue(ctx, lot, row, 0);
                FieldUtils.SetRelatedFieldValue(ctx, aux, row, 0);
                // Clearing uses 0 for numeric ids and "" for the assistant id.
                FieldUtils.SetAssistantFieldValue(ctx, grade, row, "");
                // The material object becomes null and MaterialId_Id becomes 0.
                Assert.Null(row["MaterialId"]);
                Assert.Equal(0L, row["MaterialId_Id"]);
                Assert.Null(row["Lot"]);
                Assert.Equal("", row["Lot_Text"]);
                // AuxPropId is not nulled: its object remains but its F100001 value is cleared.
                Assert.Null(((DynamicObject)row["AuxPropId"])["F100001"]);
                Assert.Null(row["Grade"]);
            }
        }
    }
}
