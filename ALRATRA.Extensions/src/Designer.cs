/*
 * Walks a control and its parent chain to report whether any of them is sited in design mode.
 */
using System.Windows.Forms;

namespace ALRATRA.Extensions
{
    public static class Designer
    {
        public static bool IsDesignMode(Control caller)
        {
            while (caller != null)
            {
                // A null Site means not hosted, so keep climbing.
                if (caller.Site != null && caller.Site.DesignMode)
                    return true;
                caller = caller.Parent;
            }
            return false;
        }
    }

}
