/*
 * Contract for a menu item with a display name and parameterless CanExecute and Execute methods.
 */
using System;

namespace BRIRAVIK.Plugins.Interfaces
{
    public interface IShopManagerMenuItem
    {
        String DisplayName { get; }
        Boolean CanExecute();
        void Execute();
    }
}
