using System.ComponentModel;
using System.Windows.Data;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The resource strings of the loaded culture by id, for bindings (Translator[Id]); it tells
    /// them to read again when the culture changes.
    /// </summary>
    public class LanguageTranslator : INotifyPropertyChanged
    {
        public static LanguageTranslator Instance { get; } = new LanguageTranslator();

        public string this[string id] => ServiceLocator.Instance.GetService<IResourceService>()?.GetValue(id, id);

        public void CultureChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Binding.IndexerName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
