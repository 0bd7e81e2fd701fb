using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services.Search;
using Xunit;

namespace BRIRAVIK.Services.Tests.ViewModels
{
    /// <summary>
    /// Rules of the view models and search types that their callers rest on.
    /// </summary>
    public class ReviewedRuleTests
    {
        [Fact]
        public void A_result_style_on_a_date_field_passes_over_rows_without_a_date()
        {
            var overdue = new StyleCondition { Field = new WorkOrderSearchService().GetField("dueDate"), RelationalOperator = "<", Value = "2024-03-12" };
            bool Styled(DateTimeOffset? due) => overdue.Evaluate(new List<Field> { new Field("dueDate", due, "g") }.AsQueryable());

            Assert.True(Styled(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero)));
            Assert.False(Styled(new DateTimeOffset(2024, 3, 20, 0, 0, 0, TimeSpan.Zero)));
            // The next style is tried for such a row, instead of the row's styling failing.
            Assert.False(Styled(null));
        }
    }
}
