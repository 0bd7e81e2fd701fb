using System;
using System.Collections.Generic;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The program's texts in each culture, with the default culture's as fallback.
    /// </summary>
    public interface IResourceService
    {
        string GetValue(LanguageResource res);
        /// <summary>
        /// LanguageTranslator passes the id itself as defaultValue, so an untranslated id shows as
        /// its own text.
        /// </summary>
        string GetValue(string id, string defaultValue = null);
        /// <summary>
        /// Returns a bool rather than throwing.
        /// </summary>
        bool LoadCulture(string cultureName);
        IEnumerable<Culture> GetAvailableCultures();
        Dictionary<string, string> GetResourcesForCulture(string cultureName);
        IEnumerable<string> GetResourceIds();
        void SaveResource(List<StringResource> resourceToAdd);
        void SaveResource(string culture, string id, string value);
        void DeleteResource(string id);
        void AddCultures(IEnumerable<Culture> cultures);
        string DefaultCulture { get; }
        event EventHandler LanguageUpdated;
    }
}
