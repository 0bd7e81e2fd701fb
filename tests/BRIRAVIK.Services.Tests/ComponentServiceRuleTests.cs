using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Tests.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    public class ComponentServiceRuleTests
    {
        [Fact]
        public void A_location_or_search_with_no_components_lists_none()
        {
            // Behind the database's licence: the service's own step that turns what a query found
            // into view models (an empty query stops before the database is opened).
            var service = (DbComponentService)FormatterServices.GetUninitializedObject(typeof(DbComponentService));

            var found = (IEnumerable<ComponentViewModel>)ViewModelTests.Invoke(service, "CreateComponentViewModel", new Component[0].AsQueryable());

            Assert.Empty(found);
        }
    }
}
