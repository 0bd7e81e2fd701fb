using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Search;
using Xunit;

namespace BRIRAVIK.Services.Tests.Search
{
    /// <summary>
    /// The machine inspection search's own fields, applied as an advanced search condition to
    /// in-memory inspections.
    /// </summary>
    public class MachineInspectionSearchTests
    {
        [Fact]
        public void Machine_inspections_are_found_by_definition_name_and_reviewer()
        {
            // The shop code matches the inspections' AarShopCode below.
            var service = new DbMachineInspectionService("ABCD");
            var inspections = new[] { Inspection("Daily", "ann"), Inspection("Weekly", "bob") }.AsQueryable();

            IQueryable Found(string field, string value) =>
                new PocoSearchCondition { Field = service.GetField(field, null), RelationalOperator = "==", Value = value }.Evaluate(inspections);

            Assert.Equal("Weekly", Found("inspectiondefinition", "Weekly").Cast<MachineInspection>().Single().Definition.Name);
            // The reviewer is found through the ReviewedBy collection, not a single property.
            Assert.Equal("Daily", Found("reviewedby", "ann").Cast<MachineInspection>().Single().Definition.Name);
        }

        private static MachineInspection Inspection(string definition, string reviewer)
        {
            var inspection = new MachineInspection { AarShopCode = "ABCD", Definition = new MachineInspectionDefinition { Name = definition } };
            // Relies on ReviewedBy already existing when a MachineInspection is constructed.
            inspection.ReviewedBy.Add(new MachineInspectionReviewer { Reviewer = reviewer });
            return inspection;
        }
    }
}
