using System;

namespace BRIRAVIK.Services.Navigation
{
    /// <summary>
    /// A screen of the main window that takes part in navigation: it may refuse to be left, keeps
    /// its own back and forward history, and can be refreshed.
    /// </summary>
    public interface INavigateViewModel
    {
        bool CanNavigateAway(INavigateViewModel newViewModel);

        event EventHandler Navigated;

        bool CanGoBack();

        void Back();

        bool CanGoForward();

        void Forward();

        void Refresh();
    }
}
