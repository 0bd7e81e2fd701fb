/*
 * Types for an options tree. OptionsGroup holds child tree items, OptionViewModel is an abstract
 * item with SaveChanges and a HasChanged flag, and OptionsViewModelState records a selected group
 * and can be chained through Previous and Next.
 */
using System.Collections.ObjectModel;

namespace ShopManager.ViewModel
{
    public class OptionsGroup : OptionsTreeItem
    {
        public ObservableCollection<OptionsTreeItem> Options { get; set; }
    }

    public class OptionsViewModelState
    {
        public OptionsViewModelState Previous { get; set; }

        public OptionsViewModelState Next { get; set; }

        public OptionsGroup SelectedGroup { get; set; }
    }

    public abstract class OptionViewModel : OptionsTreeItem
    {
        public abstract void SaveChanges();

        public bool HasChanged { get; set; }
    }
}
