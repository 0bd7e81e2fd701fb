using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using ALRATRA.Extensions;
using Xunit;

namespace ALRATRA.Extensions.Tests
{
    public class ExtensionsTests
    {
        /// <summary>
        /// A site that only reports the DesignMode the test sets.
        /// </summary>
        private class DesignSite : ISite
        {
            public IComponent Component => null;
            public IContainer Container => null;
            public bool DesignMode { get; set; }
            public string Name { get; set; }
            public object GetService(Type serviceType) => null;
        }

        [Fact]
        public void A_control_inside_a_designed_parent_is_in_design_mode()
        {
            var parent = new Panel { Site = new DesignSite { DesignMode = true } };
            var child = new Button();
            parent.Controls.Add(child);
            // A control with no site of its own takes design mode from its parent's site. A lone
            // control with no site is not in design mode.
            Assert.True(Designer.IsDesignMode(child));
            Assert.False(Designer.IsDesignMode(new Button()));
        }

        [Fact]
        public void An_enum_lists_its_values_and_names()
        {
            Assert.Equal(new Enum[] { DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday },
                DayOfWeek.Monday.GetValues().ToArray());
            Assert.Equal(Enum.GetNames(typeof(DayOfWeek)), DayOfWeek.Monday.GetNameList(typeof(DayOfWeek)));
            Assert.Equal("Friday", DayOfWeek.Monday.GetName(typeof(DayOfWeek), DayOfWeek.Friday));
            // A value with no name gives null, not the number's text.
            Assert.Null(DayOfWeek.Monday.GetName(typeof(DayOfWeek), 42));
        }
    }
}
