/*
 * Hosts a dashboard plugin chosen by name. Setting PluginName looks the name up among the plugins
 * known to DashboardPluginManager and creates a fresh instance of the matching type. Title is
 * copied into that instance whenever either one changes, and Refresh is passed on to it. The
 * plugin instance itself is excluded from serialization, so only the name and title are stored.
 */
namespace BRIRAVIK.Dashboard
{
	using System;
	using System.Linq;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	using BRIRAVIK.Plugins.Interfaces;

	public class PluginWidget : Widget
	{
		private string _title;
		private DashboardWidgetPlugin _plugin;
		private string _pluginName;
		private string _description;


		/// <summary>
		/// Protected rather than private, so derived widgets can also be built without a dashboard.
		/// </summary>
		protected PluginWidget()
		{

		}
		public PluginWidget(BRIRAVIK.Dashboard.Dashboard dashboard) : base(dashboard)
		{
			this.Size = new WidgetSize(1, 1);

		}

		public override string Title
		{
			get
			{
				return this._title;
			}
			set
			{
				if (value == this._title) return;
				this._title = value;
				this.OnPropertyChanged("Title");
				// Keeps the plugin's own title in step with the widget's title.
				if (this.Plugin != null) this.Plugin.Title = value;
			}
		}

		public virtual string Description
		{
			get => this._description;
			set
			{
				if (value == this._description) return;
				this._description = value;
				this.OnPropertyChanged("Description");
			}
		}

		[IgnoreDataMember]
		[XmlIgnore]
		public DashboardWidgetPlugin Plugin
		{
			get
			{
				return this._plugin;
			}
			set
			{
				if (Equals(value, this._plugin)) return;
				this._plugin = value;
				this.OnPropertyChanged("Plugin");
			}
		}

		public string PluginName
		{
			get
			{
				return this._pluginName;
			}
			set
			{
				if (value == this._pluginName) return;
				this._pluginName = value;
				this.OnPropertyChanged("PluginName");


				// Matches the metadata "Name" entry and takes the first match. Only its runtime
				// type is used, so the created instance needs a public parameterless constructor.
				var t = DashboardPluginManager.Instance.DashboardWidgetPlugins?
					.FirstOrDefault(p=>(string)p.Metadata["Name"] == this._pluginName)
					?.Value?.GetType();

				// A new instance is made only when none exists or the type differs, so setting the
				// same name again keeps the current instance. If no plugin matches, t is null and
				// no instance is created.
				if (t != null && (this.Plugin == null || this.Plugin.GetType() != t))
				{
					this.Plugin = (DashboardWidgetPlugin) Activator.CreateInstance(t);
					// The title may already be set before the plugin exists, so it is copied over
					// here.
					this.Plugin.Title = this.Title;
				}

			}
		}

		private System.Windows.DataTemplate _widgetDataTemplate;
		private System.Windows.DataTemplate _widgetConfigurationTemplate;

		/// <summary>
		/// Shows the plugin with its own template.
		/// </summary>
		[IgnoreDataMember]
		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetDisplayTemplate
		{
			get { return this._widgetDataTemplate ?? (this._widgetDataTemplate = new System.Windows.DataTemplate { VisualTree = new System.Windows.FrameworkElementFactory(typeof(PluginWidgetView)) }); }
			set { this._widgetDataTemplate = value; }
		}

		/// <summary>
		/// Picks the plugin by name, then shows the plugin's own configuration.
		/// </summary>
		[IgnoreDataMember]
		[XmlIgnore]
		public override System.Windows.DataTemplate WidgetConfigurationTemplate
		{
			get { return this._widgetConfigurationTemplate ?? (this._widgetConfigurationTemplate = new System.Windows.DataTemplate { VisualTree = new System.Windows.FrameworkElementFactory(typeof(PluginWidgetConfigurationView)) }); }
			set { this._widgetConfigurationTemplate = value; }
		}

		public override void AfterDeserialized()
		{
		}

		public override void Dispose()
		{
		}

		public override void Refresh()
		{
			// With no plugin resolved, Refresh does nothing.
			if (this.Plugin != null)
			{
				this.Plugin.Refresh();

			}
		}
	}
}
