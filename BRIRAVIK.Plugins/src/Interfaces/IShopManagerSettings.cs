namespace BRIRAVIK.Plugins.Interfaces
{
    /// <summary>
    /// A plug-in entry of the shop manager's settings menu.
    /// </summary>
    public interface IShopManagerSettings : IShopManagerMenuItem
    {
    }
}
