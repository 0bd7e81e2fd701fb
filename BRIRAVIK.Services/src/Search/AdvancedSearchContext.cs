using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by conditions on any of the query's fields. The services apply the conditions in
    /// turn, so every condition must hold.
    /// </summary>
    public class AdvancedSearchContext : SearchContext
    {
        private DelegateCommand _addConditionCommand;
        private DelegateCommand _removeConditionCommand;

        public AdvancedSearchContext(ISearchService service) : this(service, null)
        {
        }

        public AdvancedSearchContext(ISearchService service, string componentType)
        {
            AvailableFields = service.GetAvailableFields(componentType);
        }

        /// <summary>
        /// The field tree the conditions pick their fields from.
        /// </summary>
        public List<FieldDefinitionGroup> AvailableFields { get; }

        public ObservableCollection<PocoSearchCondition> SearchConditions { get; private set; } = new ObservableCollection<PocoSearchCondition>();

        public DelegateCommand AddConditionCommand => _addConditionCommand ?? (_addConditionCommand = new DelegateCommand(o => SearchConditions.Add(new PocoSearchCondition())));

        /// <summary>
        /// Removes the condition given as the command parameter.
        /// </summary>
        public DelegateCommand RemoveConditionCommand => _removeConditionCommand ?? (_removeConditionCommand = new DelegateCommand(o => SearchConditions.Remove(o as PocoSearchCondition)));

        public override string AsString => $"{Name}: {string.Join(" && ", SearchConditions.Select(c => $"{c.Field?.DisplayName} {c.RelationalOperator} {c.Value}"))}";

        public override SearchContext Clone()
        {
            var clone = (AdvancedSearchContext)base.Clone();
            clone.SearchConditions = new ObservableCollection<PocoSearchCondition>(SearchConditions.Select(c => new PocoSearchCondition { Field = c.Field, RelationalOperator = c.RelationalOperator, Value = c.Value }));
            clone._addConditionCommand = null;
            clone._removeConditionCommand = null;
            return clone;
        }
    }
}
