namespace ShopManager.ViewModel
{
    /// <summary>
    /// Adds an assembly of a component type by hand (AddAssemblyDialog).
    /// </summary>
    public class AddAssemblyViewModel : DialogViewModelBase
    {
        public string ComponentType { get; set; }
    }
}
