/*
 * Builds a StringResourcesViewModel filled with fixed sample data: two cultures (en-US as default,
 * es-MX as current) and two string resources, each with an English default value and a Spanish
 * current value, after passing "en-US" and the workspace to the base constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BRIRAVIK.Services;

namespace SystemManager
{
    public class DesignStringResourcesViewModel : StringResourcesViewModel
    {
        public DesignStringResourcesViewModel(SystemManagerViewModel workspace) : base("en-US", workspace)
        {
            try
            {
                // These assignments run after the base constructor, so they replace any values it
                // gave these four properties.
                Cultures = new List<Culture>
                {
                    new Culture {Description = "English - United States", Name = "en-US"},
                    new Culture {Description = "Spanish - Mexico", Name = "es-MX"},
                };

                DefaultCulture = "en-US";
                CurrentCulture = "es-MX";

                Strings = new ObservableCollection<StringResource>
                {
                    new StringResource {Id = "RESOURCE_1", DefaultValue = "A string in english", CurrentValue = "Una cadena en español"},
                    new StringResource {Id = "RESOURCE_2", DefaultValue = "Hello World", CurrentValue = "¡Hola mundo"}
                };
            }
            catch (Exception)
            {
            }
        }
    }
}
