using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// View model types registered by key.
    /// </summary>
    public interface INavigationService
    {
        void RegisterViewModel(string key, Type viewModelType);
        Type GetViewModel(string key);
    }
}
