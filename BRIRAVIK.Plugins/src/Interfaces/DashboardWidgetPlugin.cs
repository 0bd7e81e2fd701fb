/*
 * Abstract base that declares every IDashboardWidgetPlugin member as abstract, so each derived
 * widget must supply its title, description, refresh logic and both templates.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace BRIRAVIK.Plugins.Interfaces
{
    public abstract class DashboardWidgetPlugin : IDashboardWidgetPlugin
    {
        public abstract String Title { get; set; }
        public abstract String Description { get; set; }

        public abstract void Refresh();

        /// <summary>
        /// Both DataTemplate properties are marked to be skipped by XmlSerializer and by
        /// data-contract serialization.
        /// </summary>
        [XmlIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public abstract DataTemplate WidgetDataTemplate { get; set; }

        [XmlIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        public abstract DataTemplate WidgetConfigurationTemplate { get; set; }

    }
}
