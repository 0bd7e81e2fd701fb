/*
 * Holds an observable list of dashboards and converts it to and from XML text. IncludeTypes gives
 * both directions one shared list of known types: the built-in widget and layout types plus the
 * type of each widget plugin export. ToXML writes with DataContractSerializer. FromXML reads with
 * DataContractSerializer and a surrogate; if that throws, it retries the same text with
 * XmlSerializer. Other view models pass IncludeTypes to their own serializers, so a widget type
 * missing from it cannot travel through those serializers either.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Xml;
using ALRATRA.Logging;
using BRIRAVIK.Dashboard.ViewModel;
using BRIRAVIK.Dashboard.ViewModel.WorkOrders;
using BRIRAVIK.Dashboard.ViewModel.Widgets;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    public class DashboardList : ObservableCollection<BRIRAVIK.Dashboard.Dashboard>
    {       
        public DashboardList() {}

        public DashboardList(List<Dashboard> list) : base(list) { }

        public DashboardList(IEnumerable<Dashboard> collection) : base(collection) { }

        public int ScrollInterval { get; set; }

        /// <summary>
        /// Built on the first read of IncludeTypes and then kept for the process. Every later read
        /// returns this same list instance, so items that FromXML appends to it are seen by every
        /// serializer created afterwards.
        /// </summary>
        private static List<Type> _includeTypes;

        public static List<Type> IncludeTypes
        {
            get
            {
                if (_includeTypes == null)
                {
                    var includeTypes = new List<Type>
                    {
                        typeof(Widget),
                        typeof(WidgetPosition),
                        typeof(WidgetSize),
                        typeof(Dashboard),
                        typeof(QueryWidget),
                        typeof(QueryCountWidget),
                        typeof(PieChartWidget),
                        typeof(BarChartWidget),
                        typeof(ColumnChartWidget),
                        typeof(PluginWidget),
                        typeof(OeeDashboardWidget),
                        typeof(CountUpDownTimerWidget),
                        typeof(HtmlWidget),
                        typeof(ImageWidget),
                        typeof(StaticTextWidget),
                        typeof(DateTimeOffset),
                        typeof(ProductionTotalsWidget),
                        typeof(ProductionTotalsStation),
                        typeof(ProductionTotalsGroup),
                        typeof(TaktTimeWidget),
                        typeof(DowntimeWidget),
                        typeof(SharedCountUpDownTimerWidget),
                        typeof(SharedMessageWidget),
                        typeof(WorkOrdersWidget),
                        typeof(LocationMapWidget)
                    };

                    // if any plugins load exported types
                    var widgetPlugins = DashboardPluginManager.Instance.DashboardWidgetPlugins;
                    // DashboardWidgetPlugins stays null until the plugin manager has composed. A
                    // first read before LoadPlugins therefore caches the list without any plugin
                    // types.
                    if (widgetPlugins != null)
                    {
                        foreach (var widget in widgetPlugins)
                            includeTypes.Add(widget.Value.GetType());
                    }

                    _includeTypes = includeTypes;
                }

                return _includeTypes;
            }
        }
        
        public string ToXML()
        {
            using (var stream = new MemoryStream())
            {
                // GetType() rather than typeof(DashboardList) keeps a subclass's own contract as
                // the root.
                var serializer = new DataContractSerializer(GetType(), IncludeTypes);
                // CloseOutput = false leaves the MemoryStream open when the writer closes, so the
                // stream can be rewound and read below.
                var xwSettings = new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false };
                using (var w = XmlWriter.Create(stream, xwSettings))
                {
                    serializer.WriteObject(w, this);
                    // Closing flushes the writer's buffered output into the stream. Without it,
                    // the read below could return partial XML.
                    w.Close();
                    stream.Seek(0, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                }
            }
        }

        public static DashboardList FromXML(string xml)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                try
                {
                    var surrogate = new AssemblyConfigurationSurrogate();
                    // The arguments after the known types mean: no limit on object count,
                    // extension data kept, object references not preserved, and the surrogate
                    // applied to each object read.
                    var serializer = new DataContractSerializer(typeof(DashboardList), IncludeTypes, int.MaxValue, false, false, surrogate);
                    stream.Seek(0, SeekOrigin.Begin);
                    return (DashboardList) serializer.ReadObject(stream);
                }
                catch
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    // ok here we got an error so lets use old backup way
                    StringReader reader = new StringReader(xml);

                    // Plugin types are appended to the shared IncludeTypes list itself, so they
                    // also stay in it for every later serializer.
                    var plugins = DashboardPluginManager.Instance.DashboardWidgetPlugins?.Select(p => p.Value.GetType()).ToList();
                    if (plugins != null && plugins.Any())
                        IncludeTypes.AddRange(plugins);

                    // XmlSerializer gets the same types as extra types. If this read also fails,
                    // its exception leaves FromXML uncaught.
                    var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(DashboardList), IncludeTypes.ToArray());
                    return xmlSerializer.Deserialize(reader) as DashboardList;
                }
            }
        }
    }
}
