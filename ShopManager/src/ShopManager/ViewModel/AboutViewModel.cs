namespace ShopManager.ViewModel
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Provides bindable application version information.
    /// </summary>
    public class AboutViewModel
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AboutViewModel"/> class.
        /// </summary>
        public AboutViewModel()
        {
            Assembly assembly = Assembly.GetEntryAssembly();
            AssemblyName = assembly.GetName().Name;

            Version = assembly.GetName().Version.ToString();
            Description = GetCustomAttributeValue<string, AssemblyDescriptionAttribute>(assembly, x => x.Description);
            Product = GetCustomAttributeValue<string, AssemblyProductAttribute>(assembly, x => x.Product);
            Copyright = GetCustomAttributeValue<string, AssemblyCopyrightAttribute>(assembly, x => x.Copyright);
            Company = GetCustomAttributeValue<string, AssemblyCompanyAttribute>(assembly, x => x.Company);
        }

        /// <summary>
        /// Gets or sets the assembly name.
        /// </summary>
        public string AssemblyName { get; set; }

        /// <summary>
        /// Gets or sets the assembly product.
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// Gets or sets the assembly version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the assembly copyright.
        /// </summary>
        public string Copyright { get; set; }

        /// <summary>
        /// Gets or sets the assembly company.
        /// </summary>
        public string Company { get; set; }

        /// <summary>
        /// Gets or sets the assembly description.
        /// </summary>
        public string Description { get; set; }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Reads one value from the first attribute of type TAttribute on the provider. When the
        /// attribute is absent or the selector throws, the result is default(TReturn), which is
        /// null for the string values read here.
        /// </summary>
        private static TReturn GetCustomAttributeValue<TReturn, TAttribute>(
            ICustomAttributeProvider attributeProvider,
            Func<TAttribute, TReturn> valueSelector)
        {
            // Passing false skips inherited attributes; for an assembly, only attributes declared
            // on it are returned.
            var attributes = attributeProvider.GetCustomAttributes(typeof(TAttribute), false);

            if (attributes.Length > 0)
            {
                try
                {
                    // Only the first matching attribute is used. Any exception from the selector
                    // is swallowed and falls through to the default.
                    return valueSelector((TAttribute)attributes[0]);
                }
                catch
                {
                }
            }

            return default(TReturn);
        }

        #endregion Methods
    }
}
