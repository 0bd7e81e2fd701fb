namespace BRIRAVIK.Common
{
	public class AboutViewModel
	{
		public string AssemblyName { get; set; }
		public string Product { get; set; }
		public string Version { get; set; }
		public string Copyright { get; set; }
		public string Company { get; set; }
		public string Description { get; set; }
		public AboutViewModel()
		{
			var assembly = System.Reflection.Assembly.GetEntryAssembly();

			AssemblyName = assembly.GetName().Name;
			Version = assembly.GetName().Version.ToString();
			Description = GetCustomAttributeValue(assembly, (System.Reflection.AssemblyDescriptionAttribute x) => x.Description);
			Product = GetCustomAttributeValue(assembly, (System.Reflection.AssemblyProductAttribute x) => x.Product);
			Copyright = GetCustomAttributeValue(assembly, (System.Reflection.AssemblyCopyrightAttribute x) => x.Copyright);
			Company = GetCustomAttributeValue(assembly, (System.Reflection.AssemblyCompanyAttribute x) => x.Company);
		}

		/// <summary>
		/// Returns the selector's value for the first TAttribute declared directly on the provider,
		/// without searching inherited attributes. It yields default (null for strings) when the
		/// attribute is absent or the selector throws.
		/// </summary>
		private static TReturn GetCustomAttributeValue<TReturn, TAttribute>(
			System.Reflection.ICustomAttributeProvider attributeProvider,
			System.Func<TAttribute, TReturn> valueSelector)
		{
			object[] attributeArray = attributeProvider.GetCustomAttributes(typeof(TAttribute), false);

			if (attributeArray.Length > 0)
			{
				try { return valueSelector((TAttribute)attributeArray[0]); }
				catch { }
			}

			return default(TReturn);
		}
	}
}
