/*
 * Lists the components held in one queue and lets the user remove the selected component or move
 * it up or down. The constructor looks up a component type from the query's ComponentTypeName.
 * Whether that type has any sub-component types then decides which details view, which default
 * columns and which row styles are used. Each command shows the wait cursor and passes the query
 * ID as the queue ID and the selected result key as the component ID to IQueueService. It then
 * logs and refreshes. In its finally block it re-raises CanExecuteChanged on all three commands
 * and clears the wait cursor.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Search
{
    /// <summary>
    /// Search view model for queue results.
    /// </summary>
    public class QueueSearchViewModelSM : SearchViewModel
    {
        #region Fields
        /// <summary>
        /// Resolved from the query's ComponentTypeName. It may be null, and every use below goes
        /// through null-conditional access, so a null type falls back to the plain component
        /// behaviour.
        /// </summary>
        private ComponentTypeViewModel ComponentType;
        /// <summary>
        /// These three fields back the lazily created commands. Each DelegateCommand is built on
        /// the first read of its property and reused afterwards, so CanExecuteChanged is raised on
        /// the same instance the view is bound to.
        /// </summary>
        private DelegateCommand _removeCommand;
        private DelegateCommand _moveItemUpCommand;
        private DelegateCommand _moveItemDownCommand;
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="QueueSearchViewModelSM"/> class.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="key">The semantic key as the search result has been unserialized.</param>
        public QueueSearchViewModelSM(IQuery query = null, object key = null)
        {
            // Set before Initialize, although the Initialize override repeats the same lookup, so
            // the component type is current whenever Initialize runs with a query.
            ComponentType = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(query?.ComponentTypeName);
            // Assigned before Initialize so that the base class has the queue service when it sets
            // up the search.
            Service = ServiceLocator.Instance.GetService<IQueueService>();
            // Written to the backing field directly, unlike the machine inspection view, which
            // reads a saved preference. int.MaxValue leaves no practical cap on the number of
            // queue rows shown.
            _numberToShow = int.MaxValue;
            // No search context is passed. CreateSearchContext below supplies a NullSearchContext
            // named "All".
            Initialize(query, null);
            // Runs only after the service and the component type are in place.
            Refresh();
        }


        /// <summary>
        /// Refreshes ComponentType from the new query before the base initialization, so the detail
        /// view, columns and styles chosen afterwards match this query's component type.
        /// </summary>
        public override void Initialize(IQuery query, SearchContext searchContext)
        {
            ComponentType = ServiceLocator.Instance.GetService<IComponentService>().GetComponentType(query?.ComponentTypeName);
            base.Initialize(query, searchContext);
        }

        /// <summary>
        /// Selection changes the key and index that the three CanExecute methods read, so each
        /// command is told to re-evaluate once the base class has handled the selection.
        /// </summary>
        public override void SearchResultSelected(object key)
        {
            base.SearchResultSelected(key);
            RemoveCommand.RaiseCanExecuteChanged();
            MoveItemUpCommand.RaiseCanExecuteChanged();
            MoveItemDownCommand.RaiseCanExecuteChanged();
        }

        #endregion
        /// <summary>
        /// Queues are not filtered by date or by field, so the only context is an empty one that
        /// matches the single "All" entry in UpdateSearchContexts.
        /// </summary>
        protected override SearchContext CreateSearchContext()
        {
            return new NullSearchContext { Name = "All" };
        }

        /// <summary>
        /// Gets the report parameters.
        /// </summary>
        /// <value>The report parameters.</value>
        public override Dictionary<string, object> ReportParameters { get; }


        /// <summary>
        /// Assemblies, meaning types with at least one sub-component type, get the assembly detail
        /// view. Simple components, or a null component type, get the component detail view.
        /// </summary>
        public override SearchResultDetailViewModel CreateDetailsViewModel()
        {
            if (ComponentType?.SubComponentTypes?.Any() == true)
                return new AssemblySearchResultDetailViewModel();
            return new ComponentSearchResultDetailViewModel();
        }

        protected override void UpdateSearchContexts()
        {
            // Only one context type is offered, and unlike the machine inspection view, no
            // SelectedSearchContext is set here.
            AvailableSearchContexts = new List<SearchContextType>
            {
                new SearchContextType("All", typeof(NullSearchContext)),
            };
        }

        /// <summary>
        /// Gets the remove command.
        /// </summary>
        /// <value>
        /// The remove command.
        /// </value>
        public DelegateCommand RemoveCommand => _removeCommand ?? (_removeCommand = new DelegateCommand(RemoveCommandExecute, RemoveCommandCanExecute));

        /// <summary>
        /// Executes the remove command.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void RemoveCommandExecute(object obj)
        {
            // A return inside try still runs the finally block, so cancelling the confirmation
            // also clears the wait cursor and refreshes the command states.
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // The dialog returns the text of the button that was pressed. Only a match with
                // ResourceStrings.Cancel aborts, so any other result goes ahead with the removal.
                if (ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Please confirm you want to remove this component from the Queue", "Remove Component", "Confirm", ResourceStrings.Cancel) == ResourceStrings.Cancel)
                    return; //cancel removal
                // The queue is identified by the query's ID, so the query being shown must be the
                // queue itself.
                Guid queueID = SearchResultsViewModel.Query.ID;
                // This cast throws if the selected key is null or is not a boxed Guid. The catch
                // block below turns that into a logged error and a message box.
                Guid componentID = (Guid)SearchResultsViewModel.SelectedItemKey;
                ServiceLocator.Instance.GetService<IQueueService>().RemoveComponent(queueID, componentID);
                Logger.LogInfo("Componment ID:" + componentID.ToString() + " Remove from QueueID: " + queueID.ToString());
                // Reloads the results so the removed row disappears. This also changes the
                // selection, which the finally block accounts for.
                Refresh();
            }
            catch (Exception ex)
            {
                // The user sees only a generic message. The exception details go to the log
                // through LogException.
                Logger.LogError("Unable to remove component from queue.");
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox($"Unable to Remove componenet from Queue.  See log file for details.");
                return;
            }
            finally
            {
                // Runs on success, on cancel and on failure, so the button states always match the
                // current selection and the refreshed list.
                RemoveCommand.RaiseCanExecuteChanged();
                MoveItemUpCommand.RaiseCanExecuteChanged();
                MoveItemDownCommand.RaiseCanExecuteChanged();
                Messenger.Send(new ShowWaitCursorMessage(false));

            }
        }

        /// <summary>
        /// Determines whether this instance can execute the specified object.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute the specified object; otherwise, <c>false</c>.
        /// </returns>
        private bool RemoveCommandCanExecute(object obj)
        {
            // Removal needs only a selected row. Its position in the queue does not matter.
            return SearchResultsViewModel.SelectedItemKey != null;
        }
        /// <summary>
        /// Gets the move item up command.
        /// </summary>
        /// <value>
        /// The move item up command.
        /// </value>
        public DelegateCommand MoveItemUpCommand => _moveItemUpCommand ?? (_moveItemUpCommand = new DelegateCommand(MoveItemUpCommandExecute, MoveItemUpCommandCanExecute));
        /// <summary>
        /// Determines whether this instance can execute the specified object.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute the specified object; otherwise, <c>false</c>.
        /// </returns>
        private bool MoveItemUpCommandCanExecute(object obj)
        {
            // Requires ItemIndex greater than 1. With ItemIndex 1 the command is disabled; with
            // ItemIndex 2 it is enabled. Unlike move down, it does not check SelectedItemKey.
            return SearchResultsViewModel.ItemIndex > 1;
        }

        /// <summary>
        /// Executes the move item up command.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void MoveItemUpCommandExecute(object obj)
        {
            // Read outside the try block so that the catch block can include both IDs in its log
            // message, even when either one is null.
            Guid? queueId = SearchResultsViewModel?.Query?.ID;
            // The as Guid? pattern yields null rather than throwing when the key is missing or is
            // not a Guid.
            Guid? selectedWsId = SearchResultsViewModel?.SelectedItemKey as Guid?;
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // The .Value reads throw InvalidOperationException when either ID is null. The
                // catch block reports this, and its message reaches the dialog.
                ServiceLocator.Instance.GetService<IQueueService>().MoveUp(queueId.Value, selectedWsId.Value);
                Logger.LogInfo("Componment ID:" + selectedWsId.ToString() + " jump in QueueID: " + queueId.ToString());
                Refresh();
            }
            catch (Exception ex)
            {
                // The interpolated nullable Guids print as empty text when null, so the log line
                // still names whichever ID is known.
                Logger.LogError($"Failed to move item {selectedWsId} up in queue {queueId}");
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to move item up in queue: \n\n" + ex.Message);
                return;
            }
            finally
            {
                // This mirrors RemoveCommandExecute's finally block: all three commands
                // re-evaluate after the queue order changes.
                RemoveCommand.RaiseCanExecuteChanged();
                MoveItemUpCommand.RaiseCanExecuteChanged();
                MoveItemDownCommand.RaiseCanExecuteChanged();
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }
        /// <summary>
        /// Gets the move item down command.
        /// </summary>
        /// <value>
        /// The move item down command.
        /// </value>
        public DelegateCommand MoveItemDownCommand => _moveItemDownCommand ?? (_moveItemDownCommand = new DelegateCommand(MoveItemDownCommandExecute, MoveItemDownCommandCanExecute));
        /// <summary>
        /// Determines whether this instance can execute the specified object.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute the specified object; otherwise, <c>false</c>.
        /// </returns>
        private bool MoveItemDownCommandCanExecute(object obj)
        {
            // Enabled only with a selection whose ItemIndex lies strictly between 0 and EndIndex.
            // For example, with EndIndex 5, ItemIndex 4 is enabled, while ItemIndex 5 or 0 is
            // disabled.
            return SearchResultsViewModel.SelectedItemKey != null
                && SearchResultsViewModel.ItemIndex > 0
                && SearchResultsViewModel.ItemIndex < SearchResultsViewModel.EndIndex;
        }

        /// <summary>
        /// Executes the move item down command.
        /// </summary>
        /// <param name="obj">The command parameter.</param>
        private void MoveItemDownCommandExecute(object obj)
        {
            // Captured before the try block for the same reason as in MoveItemUpCommandExecute, so
            // failures can be logged with whatever IDs were found.
            Guid? queueId = SearchResultsViewModel?.Query?.ID;
            Guid? selectedWsId = SearchResultsViewModel?.SelectedItemKey as Guid?;
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // MoveDown is called on a freshly resolved IQueueService. The same .Value reads
                // throw if there is no query or no Guid selection.
                ServiceLocator.Instance.GetService<IQueueService>().MoveDown(queueId.Value, selectedWsId.Value);
                Logger.LogInfo("Componment ID:" + selectedWsId.ToString() + " jump in QueueID: " + queueId.ToString());
                Refresh();
            }
            catch (Exception ex)
            {
                // The failure is logged with both IDs, and the exception message is shown to the
                // user below.
                Logger.LogError($"Failed to move item {selectedWsId} down in queue {queueId}");
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to move item down in queue: \n\n" + ex.Message);
                return;
            }
            finally
            {
                // Re-raised even on failure, because the move may or may not have happened before
                // the exception.
                RemoveCommand.RaiseCanExecuteChanged();
                MoveItemUpCommand.RaiseCanExecuteChanged();
                MoveItemDownCommand.RaiseCanExecuteChanged();
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }


        /// <summary>
        /// Gets the type of the query.
        /// </summary>
        /// <value>
        /// The type of the query.
        /// </value>
        protected override QueryType QueryType => QueryType.Queue;

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public override string Title => "Queues";

        /// <summary>
        /// Gets the default list of columns.
        /// </summary>
        /// <value>
        /// The default columns.
        /// </value>
        public override FieldDefinitionList GetDefaultFieldDefinitions()
        {
            // Assemblies get four columns that read through Component and AssemblyConfiguration
            // paths, with their Order values set inline. This branch returns early, so the
            // renumbering loop below does not apply to it.
            if (ComponentType?.SubComponentTypes?.Any() == true)
                return new FieldDefinitionList(new List<FieldDefinition>
                {
                    new FieldDefinition("Timestamp", "Timestamp", "Timestamp", "Timestamp", typeof (DateTimeOffset), false, "g") {Order = 0},
                    new FieldDefinition("cid", "CID", "CID", "Component.CID", typeof(string), false) {Order = 1},
                    new FieldDefinition("config", "Configuration", "Configuration", "AssemblyConfiguration.Name", typeof(string), false) {Order = 2},
                    new FieldDefinition("disposition", "Disposition", "Disposition", "Component.Disposition.Value", typeof (string), false) {Order = 3},
                });

            // Each FieldDefinition takes an ID, two display names, a property path and a type. The
            // cid entry has no Order, and the other entries start at 0. The loop below overwrites
            // every Order anyway.
            var fields = new FieldDefinitionList(new List<FieldDefinition>
            {
                new FieldDefinition("cid", "CID", "CID", "CID", typeof(string), false),
                new FieldDefinition("wipid", "WIP ID", "WIP ID", "WipIds.FirstOrDefault().WipId", typeof(string), false) {Order = 0},
                new FieldDefinition("lastmodified", "Last Modified", "Last Modified", "LastModified", typeof(DateTimeOffset), false) {Order = 1},
                new FieldDefinition("creationDate", "Date Created", "Creation Date", "CreationDate", typeof (DateTimeOffset), false) {Order = 2},
                new FieldDefinition("disposition", "Disposition", "Disposition", "Disposition.Value", typeof (string), false) {Order = 3},
            });

            // Sets Order to the list position, giving cid 0, wipid 1, lastmodified 2, creationDate
            // 3 and disposition 4.
            for (int i = 0; i < fields.Count; i++)
            {
                fields[i].Order = i;
            }

            return fields;
        }

        /// <summary>
        /// Gets the default list of styles.
        /// </summary>
        /// <returns>A list of styles.</returns>
        public override SearchResultStyleList GetDefaultStyles(string componentType = null)
        {
            // Row styles apply only to assembly types. Simple components fall through to the empty
            // list at the end.
            if (ComponentType?.SubComponentTypes?.Any() == true)
            {
                SearchResultStyleList styles = new SearchResultStyleList();
                // The comparison is exact and case-sensitive. Only "WHEELSET" adds the Misfits,
                // Remounts and Registered styles, with Orders 0 to 2. Every other assembly type
                // gets only Recalled, On Hold, Scrap and Demounted.
                if (componentType == "WHEELSET")
                {
                    // A red background with white text marks rows whose hadMisfit field equals
                    // true.
                    styles.Add(new SearchResultStyle
                    {
                        Name = "Misfits",
                        Order = 0,
                        Background = Colors.Red,
                        Enabled = true,
                        Foreground = Colors.White,
                        Opacity = 1,
                        FontFamilyType = "Segoe UI",
                        FontSize = 12,
                        FontStyleType = "Normal",
                        FontWeightType = "Normal",
                        Conditions = new List<StyleCondition>
                        {
                            new StyleCondition
                            {
                                // If ComponentType or its Fields is null, the null-conditional
                                // access makes Field null rather than throwing here.
                                Field = ComponentType?.Fields?["hadMisfit"],
                                RelationalOperator = "==",
                                Value = true,
                                JoinType = JoinType.Or
                            }
                        }
                    });
                    // Blue text with no background change marks rows whose hadRemount field equals
                    // true.
                    styles.Add(new SearchResultStyle
                    {
                        Name = "Remounts",
                        Order = 1,
                        Background = Colors.Transparent,
                        Enabled = true,
                        Foreground = Colors.Blue,
                        Opacity = 1,
                        FontFamilyType = "Segoe UI",
                        FontSize = 12,
                        FontStyleType = "Normal",
                        FontWeightType = "Normal",
                        Conditions = new List<StyleCondition>
                        {
                            new StyleCondition
                            {
                                // The field name is looked up in ComponentType.Fields by exactly
                                // this string.
                                Field = ComponentType?.Fields?["hadRemount"],
                                RelationalOperator = "==",
                                Value = true,
                                JoinType = JoinType.Or
                            }
                        }
                    });
                    // Lime green text marks rows whose registrationstatus equals the string
                    // "Success".
                    styles.Add(new SearchResultStyle
                    {
                        Name = "Registered",
                        Order = 2,
                        Background = Colors.Transparent,
                        Enabled = true,
                        Foreground = Colors.LimeGreen,
                        Opacity = 1,
                        FontFamilyType = "Segoe UI",
                        FontSize = 12,
                        FontStyleType = "Normal",
                        FontWeightType = "Normal",
                        Conditions = new List<StyleCondition>
                        {
                            new StyleCondition
                            {
                                // The value compared is the text "Success", not a boolean.
                                Field = ComponentType?.Fields?["registrationstatus"],
                                RelationalOperator = "==",
                                Value = "Success",
                                JoinType = JoinType.And
                            }
                        }
                    });
                }
                // This is added for every assembly type, wheelset or not. Red text on black marks
                // rows whose HasRecall field is true.
                styles.Add(new SearchResultStyle
                {
                    Name = "Recalled",
                    Order = 3,
                    Background = Colors.Black,
                    Enabled = true,
                    Foreground = Colors.Red,
                    Opacity = 1,
                    FontFamilyType = "Segoe UI",
                    FontSize = 12,
                    FontStyleType = "Normal",
                    FontWeightType = "Normal",
                    Conditions = new List<StyleCondition>
                    {
                        new StyleCondition
                        {
                            // The key here is "HasRecall", written exactly in this casing.
                            Field = ComponentType?.Fields?["HasRecall"],
                            RelationalOperator = "==",
                            Value = true,
                            JoinType = JoinType.And
                        }
                    }
                });
                // Yellow text on black marks rows whose disposition equals "Hold".
                styles.Add(new SearchResultStyle
                {
                    Name = "On Hold",
                    Order = 4,
                    Background = Colors.Black,
                    Enabled = true,
                    Foreground = Colors.Yellow,
                    Opacity = 1,
                    FontFamilyType = "Segoe UI",
                    FontSize = 12,
                    FontStyleType = "Normal",
                    FontWeightType = "Normal",
                    Conditions = new List<StyleCondition>
                    {
                        new StyleCondition
                        {
                            // On Hold and Scrap both test the disposition field, each against a
                            // different value.
                            Field = ComponentType?.Fields?["disposition"],
                            RelationalOperator = "==",
                            Value = "Hold",
                            JoinType = JoinType.And
                        }
                    }
                });
                // Italic red text marks rows whose disposition equals "Scrap".
                styles.Add(new SearchResultStyle
                {
                    Name = "Scrap",
                    Order = 5,
                    Background = Colors.Transparent,
                    Enabled = true,
                    Foreground = Colors.Red,
                    Opacity = 1,
                    FontFamilyType = "Segoe UI",
                    FontSize = 12,
                    FontStyleType = "Italic",
                    FontWeightType = "Normal",
                    Conditions = new List<StyleCondition>
                    {
                        new StyleCondition
                        {
                            // Compared with the string "Scrap".
                            Field = ComponentType?.Fields?["disposition"],
                            RelationalOperator = "==",
                            Value = "Scrap",
                            JoinType = JoinType.And
                        }
                    }
                });
                // Orange-red text marks rows whose lastdemountdate is not equal to the value given
                // here, which is the four-character string "null" rather than a null reference.
                styles.Add(new SearchResultStyle
                {
                    Name = "Demounted",
                    Order = 5,
                    Background = Colors.Transparent,
                    Enabled = true,
                    Foreground = Colors.OrangeRed,
                    Opacity = 1,
                    FontFamilyType = "Segoe UI",
                    FontSize = 12,
                    FontStyleType = "Normal",
                    FontWeightType = "Normal",
                    Conditions = new List<StyleCondition> { new StyleCondition { Field = ComponentType?.Fields?["lastdemountdate"],RelationalOperator = "!=", Value = "null",JoinType = JoinType.And } }
                });
                // Returns three styles for a non-wheelset assembly, or seven for a wheelset.
                return styles;
            }

            // Non-assembly types, and a null component type, get an empty style list.
            return new SearchResultStyleList();
        }
    }
}
