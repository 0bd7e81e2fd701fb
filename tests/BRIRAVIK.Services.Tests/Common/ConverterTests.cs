using System;
using BRIRAVIK.Common.Converters;
using BRIRAVIK.Common.Converters.Json;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;
using Newtonsoft.Json;
using Xunit;

namespace BRIRAVIK.Services.Tests.Common
{
    public class ConverterTests
    {
        [Fact]
        public void ComponentsReadFromJsonAreAssembliesWhenTheyHoldSubComponents()
        {
            var converter = new JsonComponentViewModelConverter();

            // An empty SubComponents array is enough to make an assembly: its presence decides,
            // not its count.
            var assembly = JsonConvert.DeserializeObject<ComponentViewModel>("{\"Name\":\"Wheelset\",\"SubComponents\":[]}", converter);
            var component = JsonConvert.DeserializeObject<ComponentViewModel>("{\"Name\":\"Axle\"}", converter);

            Assert.Equal("Wheelset", Assert.IsType<AssemblyViewModel>(assembly).Name);
            Assert.Equal("Axle", Assert.IsType<ComponentViewModel>(component).Name);
            // JSON null reads as null rather than as an empty view model.
            Assert.Null(JsonConvert.DeserializeObject<ComponentViewModel>("null", converter));
        }

        [Fact]
        public void AnEnumBindingSourceListsTheValuesOfItsEnum()
        {
            var values = (Array)new EnumBindingSourceExtension(typeof(WorkOrderStatus)).ProvideValue(null);
            // For a nullable enum, one extra entry comes first, shifting every value up by one.
            var withNull = (Array)new EnumBindingSourceExtension(typeof(WorkOrderStatus?)).ProvideValue(null);

            Assert.Equal(Enum.GetValues(typeof(WorkOrderStatus)), values);
            Assert.Equal(values.Length + 1, withNull.Length);
            Assert.Equal(values.GetValue(0), withNull.GetValue(1));
            // A type that isn't an enum is refused at construction, while a missing type only
            // fails when the value is asked for.
            Assert.Throws<ArgumentException>(() => new EnumBindingSourceExtension(typeof(string)));
            Assert.Throws<InvalidOperationException>(() => new EnumBindingSourceExtension().ProvideValue(null));
        }
    }
}
