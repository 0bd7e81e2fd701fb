using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Edits an assembly (EditAssemblyDialog) as a component is edited, with the CIDs and elements
    /// of its subcomponents, and saves it as an assembly.
    /// </summary>
    public class EditAssemblyViewModel : EditComponentViewModel
    {
        public EditAssemblyViewModel(AssemblyViewModel assembly)
            : base(assembly)
        {
        }

        protected override void Save()
        {
            ServiceLocator.Instance.GetService<IAssemblyService>().Save((AssemblyViewModel)Component);
        }
    }
}
