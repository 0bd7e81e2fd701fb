namespace BRIRAVIK.Plugins.Interfaces
{
    /// <summary>
    /// A plug-in entry of the shop manager's tools menu.
    /// </summary>
    public interface IShopManagerTools : IShopManagerMenuItem
    {
    }
}
