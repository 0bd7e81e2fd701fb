/*
 * Contract for objects that carry a settable DisplayName.
 */
namespace ShopManager.View {
	public interface IExpressionCategory {
		string DisplayName { get; set; }
	}
}
