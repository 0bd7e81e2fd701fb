/*
 * Contract for a dashboard widget: a settable title and description, a Refresh method, and two
 * DataTemplate properties, one for display and one for configuration.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace BRIRAVIK.Plugins.Interfaces
{
    public interface IDashboardWidgetPlugin
    {

        /// <summary>
        /// Both templates are marked to be skipped by XML and data-contract serialization.
        /// </summary>
        [XmlIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        DataTemplate WidgetDataTemplate { get; set; }

        [XmlIgnore]
        [System.Runtime.Serialization.IgnoreDataMember]
        DataTemplate WidgetConfigurationTemplate { get; set; }
        String Title { get; set; }
        String Description { get; set; }

        void Refresh();

    }
}
