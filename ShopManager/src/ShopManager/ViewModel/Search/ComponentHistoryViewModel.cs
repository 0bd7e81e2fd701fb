/*
 * Shows the full history of one component, identified by the id given at construction. It fetches
 * that history only once, and only after the view first becomes selected. A navigation command
 * turns a history row into a NavigationMessage that opens a search view. For a row with a child,
 * that view is for the child: an assembly search if the child's type has sub-component types,
 * otherwise a component search. For a row without a child, it is an assembly search for the
 * parent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Search
{
    public class ComponentHistoryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed for the life of the view model; there is no way to point it at another component.
        /// </summary>
        private Guid _componentId;
        private bool _isSelected;

        private MountHistoryItem _selectedMountItem;
        private DelegateCommand _navigateToAssemblyCommand;
        /// <summary>
        /// Null until the first load. Once set, RefreshHistory never fetches again, even if the
        /// result was empty.
        /// </summary>
        private List<ComponentHistoryItem> _historyItems;

        public ComponentHistoryViewModel(Guid componentId)
        {
            _componentId = componentId;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Selecting starts the first load; deselecting returns early inside
                // RefreshHistory.
                RefreshHistory();
            }
        }

        public List<ComponentHistoryItem> HistoryItems
        {
            get
            {
                // Reading the property can trigger the load, which goes through the setter and
                // raises PropertyChanged during the get. While not selected it returns null.
                RefreshHistory();
                return _historyItems;
            }
            set
            {
                // List compares by reference, so only a different list instance raises the
                // notification.
                if (Equals(value, _historyItems))
                {
                    return;
                }
                _historyItems = value;
                OnPropertyChanged(nameof(HistoryItems));
            }
        }

        public MountHistoryItem SelectedMountItem
        {
            get { return _selectedMountItem; }
            set
            {
                if (Equals(value, _selectedMountItem))
                {
                    return;
                }
                _selectedMountItem = value;
                OnPropertyChanged(nameof(SelectedMountItem));
            }
        }



        private void RefreshHistory()
        {
            // only search when selected
            if (!IsSelected)
            {
                return;
            }

            // This cache check makes every read of HistoryItems after the first load a no-op.
            if (_historyItems != null)
            {
                return;
            }

            Stopwatch sw1 = Stopwatch.StartNew();
            // ToList materializes the result once, so later reads do not call the service again.
            HistoryItems = ServiceLocator.Instance.GetService<IComponentService>().GetCompleteHistory(_componentId).ToList();
        }

        public DelegateCommand NavigateToAssemblyCommand
        {
            get { return _navigateToAssemblyCommand ?? (_navigateToAssemblyCommand = new DelegateCommand(NavigateToAssemblyExecute, CanNavigateToAssembly)); }
        }

        /// <summary>
        /// False for null or any other type, which disables the command for such parameters.
        /// </summary>
        private bool CanNavigateToAssembly(object obj)
        {
            if (!(obj is ComponentHistoryItem))
            {
                return false;
            }
            return true;
        }

        private void NavigateToAssemblyExecute(object obj)
        {
            var item = obj as ComponentHistoryItem;
            if (item == null)
            {
                return;
            }

            // Rows with a child navigate to the child. Rows without one navigate to the parent
            // assembly.
            if (item.ChildId != null)
            {
                if (ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(item.ChildType).SubComponentTypes.Any())
                {
                    // Picks the first top-level query (Parent == null) of type Assemblies for the
                    // child's type. It is null if no such query exists, and is passed on as is.
                    var query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.ComponentTypeName == item.ChildType && q.QueryType == QueryType.Assemblies && q.Parent == null);
                    // Inside this branch ChildId always has a value, so Cid is always its string
                    // form.
                    Messenger.Send(new NavigationMessage
                    {
                        ViewModel = new AssemblySearchViewModel(new CidSearchContext { Cid = !item.ChildId.HasValue ? null : item.ChildId.Value.ToString() }, query, item.ChildId)
                    });
                }
                else
                {
                    var query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.ComponentTypeName == item.ChildType && q.QueryType == QueryType.Components && q.Parent == null);
                    Messenger.Send(new NavigationMessage
                    {
                        ViewModel = new ComponentSearchViewModel(new CidSearchContext { Cid = !item.ChildId.HasValue ? null : item.ChildId.Value.ToString() }, query, item.ChildId)
                    });
                }
            }
            else
            {
                // ParentId may be null here, in which case Cid is null and a null id is passed as
                // well.
                var query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.ComponentTypeName == item.ParentType && q.QueryType == QueryType.Assemblies && q.Parent == null);
                Messenger.Send(new NavigationMessage
                {
                    ViewModel = new AssemblySearchViewModel(new CidSearchContext { Cid = !item.ParentId.HasValue ? null : item.ParentId.Value.ToString() }, query, item.ParentId)
                });
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler first means a subscriber removed between the check and the call
            // cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        #endregion
    }
}
