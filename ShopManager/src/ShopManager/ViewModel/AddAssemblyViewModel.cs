using ALRATRA;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Adds an assembly of a component type by hand (AddAssemblyDialog); Ok makes the assembly,
    /// which the caller hands to the assembly editor to fill in and save.
    /// </summary>
    public class AddAssemblyViewModel : DialogViewModelBase
    {
        public string ComponentType { get; set; }

        /// <summary>
        /// The new assembly, laid out by the shop's configuration of its type; set on Ok.
        /// </summary>
        public AssemblyViewModel Assembly { get; private set; }

        protected override void Save()
        {
            var configuration = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().GetAssemblyConfigurationByComponentType(CurrentUser.AARShopCode, ComponentType);
            Assembly = new AssemblyViewModel(CurrentUser.AARShopCode, MachineSettings.MachineNumber, ComponentType, configuration);
        }
    }
}
