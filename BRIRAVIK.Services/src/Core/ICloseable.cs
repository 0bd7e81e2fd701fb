using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// A view model that closes its own window: the dialog service closes the window, with the
    /// given dialog result, when the event is raised.
    /// </summary>
    public interface ICloseable
    {
        event EventHandler<bool?> OnCloseDialog;
    }
}
