/*
 * Contract for navigable view models that hold a search context, expose report parameters by name,
 * and raise Search and property-change notifications.
 */
namespace ShopManager.ViewModel {
	using System.Collections.Generic;
	using System.ComponentModel;
	using BRIRAVIK.Services.Navigation;
	using BRIRAVIK.Services.Search;

	public interface ISearchViewModel : INavigateViewModel, INotifyPropertyChanged {
		SearchContext SearchContext { get; set; }

		Dictionary<string, object> ReportParameters { get; }

		event System.EventHandler Search;
	}
}
