using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Xunit;

// The tests register their own services in the one shared ServiceLocator.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIRAVIK.Dashboard.Tests
{
    /// <summary>
    /// A production totals station holds no WPF types, so its count runs under Mono too.
    /// </summary>
    public class ProductionTotalsStationTests
    {
        [Fact]
        public void AStationCountsItsMachinesProductionOverTheWidgetsRangeAndHasNoCountWhenThatFails()
        {
            var asked = new List<object[]>();
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call =>
            {
                if (((Machine)call.Args[0]).MachineNumber == 9) throw new InvalidOperationException("machine 9 is offline");
                asked.Add(call.Args);
                return 42;
            }));
            var march = new DateSearchContext { SearchStartDate = new DateTime(2024, 3, 1), SearchEndDate = new DateTime(2024, 3, 31) };
            var press = new ProductionTotalsStation { Machine = new Machine("TS", "Test shop", 3, "Press 3", "Wheel Press Recorder") };
            var offline = new ProductionTotalsStation { Machine = new Machine("TS", "Test shop", 9, "Press 9", "Wheel Press Recorder"), Count = 7 };

            press.RefreshCount(march);
            offline.RefreshCount(march);

            Assert.Equal(42, press.Count);
            // The whole of the last day counts.
            Assert.Equal(new object[] { press.Machine, new DateTime(2024, 3, 1), new DateTime(2024, 4, 1) }, asked.Single());
            Assert.Null(offline.Count);
        }
    }
}
