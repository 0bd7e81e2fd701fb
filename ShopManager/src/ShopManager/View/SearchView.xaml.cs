/*
 * Code-behind for a search screen whose results area is shown as a list only, split side by side,
 * or split top to bottom, as chosen in SelectedViewComboBox. The mode index is read from
 * MachineSettings on load and written back on unload. In a split mode, the third column's or row's
 * share of LayoutRoot is saved when a splitter drag ends or the mode is left, and restored when
 * the mode is entered.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using ALRATRA;
using ALRATRA.WpfControls;
using ShopManager.ViewModel;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;

namespace ShopManager.View {
	public partial class SearchView:UserControl {
		public SearchView() {
			this.InitializeComponent();
		}
		/// <summary>
		/// Assigns a picked FieldDefinition to the condition the control is bound to and closes the
		/// enclosing PopupButton; any other selection or DataContext is ignored.
		/// </summary>
		private void SearchConditionField_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			var control = sender as Control;
			if(control != null && control.DataContext is PocoSearchCondition) {
				var condition = control.DataContext as PocoSearchCondition;
				if(e.NewValue is FieldDefinition) {
					condition.Field = e.NewValue as FieldDefinition;
					control.GetVisualParent<PopupButton>().IsOpen = false;
				}
			}
		}
		private void SearchView_OnLoaded(object sender, RoutedEventArgs e) {
			// change the view mode accordingly
			var v = this.DataContext;
			// Defaults to 1, the column split; if the index changes, the selection handler applies
			// the layout.
			this.SelectedViewComboBox.SelectedIndex = MachineSettings.GetInt("LastValues\\SearchResultsViewMode", 1);
		}
		private void SearchView_OnUnloaded(object sender, RoutedEventArgs e) {
			MachineSettings.Set("LastValues\\SearchResultsViewMode", this.SelectedViewComboBox.SelectedIndex);
		}
		private void GetColumnSplitterPosition() {
			try {
				// A stored value of 0 or less, or 1 or more, falls back to 0.5. Example: 0.3 gives
				// the first column 0.7* and the third 0.3*, with the auto-sized splitter column
				// between them.
				var pos = MachineSettings.GetFloat("LastValues\\SearchResultsColumnSplitterPosition", 0.5f);
				if(pos <= 0f) pos = 0.5f;
				if(pos >= 1f) pos = 0.5f;
				this.Column1.Width = new GridLength(1f - pos, GridUnitType.Star);
				this.Column2.Width = new GridLength(1, GridUnitType.Auto);
				this.Column3.Width = new GridLength(pos, GridUnitType.Star);
			} catch(System.Exception) {
				// silent
			}
		}
		private void SaveColumnSplitterPosition() {
			try {
				// Saves the third column's share of the root width, the fraction
				// GetColumnSplitterPosition reads back; 300 of 1000 pixels saves 0.3.
				float pos = Convert.ToSingle(this.Column3.ActualWidth/this.LayoutRoot.ActualWidth);
				MachineSettings.Set("LastValues\\SearchResultsColumnSplitterPosition", string.Format("{0}", pos));
			} catch(System.Exception) {
				// silent
			}
		}
		/// <summary>
		/// Same fallback and star split as the column version, applied to rows.
		/// </summary>
		private void GetRowSplitterPosition() {
			try {
				var pos = MachineSettings.GetFloat("LastValues\\SearchResultsRowSplitterPosition", 0.5f);
				if(pos <= 0f) pos = 0.5f;
				if(pos >= 1f) pos = 0.5f;
				this.Row1.Height = new GridLength(1f - pos, GridUnitType.Star);
				this.Row2.Height = new GridLength(1, GridUnitType.Auto);
				this.Row3.Height = new GridLength(pos, GridUnitType.Star);
			} catch(System.Exception) {
				// silent
			}
		}
		private void SaveRowSplitterPosition() {
			try {
				float pos = Convert.ToSingle(this.Row3.ActualHeight/this.LayoutRoot.ActualHeight);
				MachineSettings.Set("LastValues\\SearchResultsRowSplitterPosition", string.Format("{0}", pos));
			} catch(System.Exception) {
				// silent
			}
		}
		private void SelectedViewComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			// deal with the previous ,-> save geometry pos
			try {
				// The mode being left is saved before the new mode overwrites the grid sizes;
				// list-only mode (0) has nothing to save.
				var removedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] as ComboBoxItem : null;
				if(removedItem != null) {
					int removedIndex = (sender as ComboBox).Items.IndexOf(removedItem);
					switch(removedIndex) {
						case 0: break;
						case 1: this.SaveColumnSplitterPosition(); break;
						case 2: this.SaveRowSplitterPosition(); break;
					}
				}
			} catch(System.Exception) {
				// silent
			}
			// deal with the new value
			try {
				// Each mode collapses the unused dimension to one star track with zero-size
				// splitter and second pane, then splits the other from its stored fraction.
				switch(this.SelectedViewComboBox.SelectedIndex) {
					case 0:
						// list only view
						this.Column1.Width = new GridLength(1, GridUnitType.Star);
						this.Column2.Width = new GridLength(0);
						this.Column3.Width = new GridLength(0);
						this.Row1.Height = new GridLength(1, GridUnitType.Star);
						this.Row2.Height = new GridLength(0);
						this.Row3.Height = new GridLength(0);
						break;
					case 1:
						// split in columns-view
						this.Row1.Height = new GridLength(1, GridUnitType.Star);
						this.Row2.Height = new GridLength(0);
						this.Row3.Height = new GridLength(0);
						this.GetColumnSplitterPosition();
						break;
					case 2:
						// split in row - view
						this.Column1.Width = new GridLength(1, GridUnitType.Star);
						this.Column2.Width = new GridLength(0);
						this.Column3.Width = new GridLength(0);
						this.GetRowSplitterPosition();
						break;
				}
			} catch(System.Exception) {
				// silent
			}
		}
		/// <summary>
		/// Stores the new proportion as soon as a drag ends.
		/// </summary>
		private void ColumnGridSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
			this.SaveColumnSplitterPosition();
		}
		private void RowGridSplitter_OnDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
			this.SaveRowSplitterPosition();
		}
	}
}
