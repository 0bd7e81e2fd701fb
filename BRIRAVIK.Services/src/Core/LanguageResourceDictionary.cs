using System.Windows;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The resource strings of one culture, keyed by upper-case id; merged dictionaries added
    /// later take precedence in lookups.
    /// </summary>
    public class LanguageResourceDictionary : ResourceDictionary
    {
    }
}
