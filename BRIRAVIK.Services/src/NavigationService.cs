/*
 * Maps string keys to view model types: registering stores a type under a key, and lookup returns
 * it, or null for an unknown key.
 */
namespace BRIRAVIK.Services
{
    using System;
    using System.Collections.Generic;

    public class NavigationService : INavigationService
    {
        private readonly Dictionary<string, Type> ViewModels = new Dictionary<string, Type>();

        public void RegisterViewModel(string key, Type viewModelType)
        {
            // Overwrites any type already stored under the key rather than throwing.
            this.ViewModels[key] = viewModelType;
        }

        public Type GetViewModel(string key)
        {
            Type value = null;
            if (this.ViewModels.TryGetValue(key, out value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
    }
}
