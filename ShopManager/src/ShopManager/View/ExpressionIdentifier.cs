/*
 * Implements IExpressionCategory with one settable DisplayName and has no other state or behavior.
 */
using ICSharpCode.AvalonEdit.CodeCompletion;

namespace ShopManager.View
{
    public class ExpressionIdentifier: IExpressionCategory
    {
        #region Properties

        public string DisplayName { get; set; }

        #endregion Properties
    }
}
