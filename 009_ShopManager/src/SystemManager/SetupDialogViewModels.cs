using System;

namespace SystemManager
{
    /// <summary>
    /// The view model of TemplateGeneratorDialog, which closes when CloseWindow is raised with the
    /// dialog's result.
    /// </summary>
    public class TemplateGeneratorViewModel
    {
        public event EventHandler<bool> CloseWindow;

        public void Close(bool result)
        {
            CloseWindow?.Invoke(this, result);
        }
    }

    /// <summary>
    /// The view model of ManageLookupWindow, which closes when CloseWindow is raised with the
    /// dialog's result.
    /// </summary>
    public class ManageLookupViewModel
    {
        public event EventHandler<bool> CloseWindow;

        public void Close(bool result)
        {
            CloseWindow?.Invoke(this, result);
        }
    }
}
