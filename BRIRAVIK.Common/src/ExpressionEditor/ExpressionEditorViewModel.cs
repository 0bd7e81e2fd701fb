/*
 * Builds the token palette for a WPF expression editor dialog: a fixed set of operators, functions
 * and conversions grouped into categories, plus tokens read by reflection from the object being
 * edited. The constructor seeds the built-in tokens. When the object's class carries
 * ExpressionBuilderIncludeToken, it also adds one token per marked property and calls
 * FindSubOperations, which walks property values recursively and attaches child tokens.
 * GetPropertyFromDictionary and GetPropertyValue turn an item instance or a PropertyInfo into a
 * display name and a path text, using _typeDictionary to choose a per-type rule.
 * FormatIncreaseStringValue then prefixes that text with the Ids of every ancestor token.
 * SelectedCategory filters the top-level tokens for display, and the Save and Cancel commands
 * close the active window with a dialog result and then raise OnCloseDialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ExpressionEditor
{
    /// <summary>
    /// Holds the expression text in BuildExpression and exposes tokens grouped by category. All
    /// token discovery happens once, inside the constructor. Nothing here reads the edited object
    /// again afterwards, so changes made to that object after construction never show up in the
    /// token tree. The ICloseable side is served by the OnCloseDialog event, which the two commands
    /// raise after closing the active window.
    /// </summary>
    public class ExpressionEditorViewModel : INotifyPropertyChanged, ICloseable
    {
        #region Type Dictionary
        /// <summary>
        /// Maps an exact runtime type to the case number that the switch in
        /// GetPropertyFromDictionary dispatches on. Keys match by Type equality, so a subclass of a
        /// listed type has no entry and is treated as unmapped. Values run from 1 to 90 with no
        /// gaps or repeats. Zero stays unused because TryGetValue yields 0 for a missing key, and
        /// the lookup reads 0 as not found. Adding a type needs both an entry here and a case in
        /// the switch. Without the case, the switch matches nothing and the method returns null.
        /// </summary>
        readonly Dictionary<Type, int> _typeDictionary = new Dictionary<Type, int>
            {
                { typeof(AccountLocationViewModel), 1 },
                { typeof(AccountViewModel), 2 },
                { typeof(AssemblyConfiguration), 3 },
                { typeof(AssemblyConfigurationName), 4 },                                   
                { typeof(AssemblyInspectionDefinitionViewModel), 5 },
                { typeof(AssemblyInspectionViewModel), 6 },
                { typeof(AssemblyViewModel), 7 },
                { typeof(AssociationPosition), 8 },
                { typeof(AssociationViewModel), 9 },
                { typeof(AttachmentViewModel), 10 },
                { typeof(AuditTransaction), 11 },
                { typeof(BusinessRule), 12 },
                { typeof(BusinessRuleList), 13 },
                { typeof(Calibration), 14 },
                { typeof(CalibrationInstruction), 15 },
                { typeof(ComponentConfiguration), 16 },
                { typeof(ComponentConfigurationDefault), 17 },
                { typeof(ComponentConfigurationSetting), 18 },
                { typeof(ComponentConfigurationSettingList), 19 },                         
                { typeof(ComponentDisposition), 20 },
                { typeof(ComponentElementDescriptionViewModel), 21 },
                { typeof(ComponentElementViewModel), 22 },
                { typeof(ComponentHistoryItem), 23 },
                { typeof(ComponentImageViewModel), 24 },
                { typeof(ComponentInspectionDefinitionViewModel), 25 },
                { typeof(ComponentInspectionElementViewModel), 26 },
                { typeof(ComponentInspectionList), 27 },
                { typeof(ComponentInspectionViewModel), 28 },
                { typeof(ComponentMachineConfigurationSetting), 29 },
                { typeof(RecallDefinitionViewModel), 30},
                { typeof(ComponentShipmentDetails), 31 },                               
                { typeof(ComponentTypeViewModel), 32 },
                { typeof(ComponentViewModel), 33 },
                { typeof(CustomViewViewModel), 34},
                { typeof(DemountData), 35 },
                { typeof(DemountDisposition), 36 },
                { typeof(DemountLogItem), 37 },
                { typeof(DocumentViewModel), 38 },
                { typeof(Downtime), 39 },
                { typeof(ElementDescriptionViewModel), 40 },
                { typeof(ElementList), 41 },                                            
                { typeof(ElementLookupViewModel), 42 },
                { typeof(ElementMachineSetting), 43 },
                { typeof(ElementRequirementViewModel), 44 },
                { typeof(ElementValidationViewModel), 45 },
                { typeof(ElementViewModel), 46 },
                { typeof(MisfitCode), 47 },
                { typeof(GroupDetailsViewModel), 48 },
                { typeof(HistoryInspection), 49 },
                { typeof(ImageViewModel), 50 },
                { typeof(ShipmentDetailsComponent), 51 },
                { typeof(ShipmentDetailsComponentElement), 52 },
                { typeof(InspectionDefinitionViewModel), 53 },
                { typeof(InspectionElementDescriptionViewModel), 54 },
                { typeof(InspectionElementViewModel), 55 },
                { typeof(InspectionViewModel), 56 },
                { typeof(LicenseViewModel), 57 },
                { typeof(LocationViewModel), 58 },
                { typeof(LookupItem), 59 },
                { typeof(Machine), 60 },
                { typeof(MachineDocumentViewModel), 61 },
                { typeof(MachineInspectionDefinitionViewModel), 62 },
                { typeof(MachineInspectionOption), 63 },
                { typeof(MachineInspectionViewModel), 64 },
                { typeof(MountData), 65 },
                { typeof(MountedComponentViewModel), 66 },
                { typeof(MountHistoryItem), 67 },
                { typeof(NoteViewModel), 68 },
                { typeof(PermissionViewModel), 69 },
                { typeof(PocoShop), 70 },
                { typeof(PressLogItem), 71 },
                { typeof(ProgressViewModel), 72 },
                { typeof(QueueViewModel), 73},
                { typeof(RecallModel), 74 },
                { typeof(RecentAssemblyItem), 75 },
                { typeof(RegistrationViewModel), 76 },
                { typeof(ScrapReason), 77 },
                { typeof(ShiftSchedulingViewModel), 78 },
                { typeof(ShipmentTypeViewModel), 79 },
                { typeof(ShipmentViewModel), 80 },
                { typeof(ShippingCarrier), 81 },
                { typeof(ShopViewModel), 82 },
                { typeof(SubcomponentPosition), 83 },
                { typeof(SubcomponentType), 84 },
                { typeof(BRIRAVIK.ViewModels.UserViewModel), 85 },
                { typeof(WorkOrder), 86 },
                { typeof(Lorrania5Wheelset), 87 },
                { typeof(Customer), 88 },
                { typeof(ComponentLocationViewModel), 89 },
                { typeof(ComponentGroup), 90 },
            };

        #endregion

        /// <summary>
        /// component must not be null, because its GetType is called right away. text seeds
        /// BuildExpression and is empty by default. Order matters here. AvailableOperations must
        /// hold the built-in tokens before AvailableCategories is derived from it. The reflected
        /// tokens are appended afterwards so that FindSubOperations can look them up by description
        /// and category.
        /// </summary>
        public ExpressionEditorViewModel(object component, string text = "")
        {
            // Goes through the setter. With the default empty text, "" differs from the field's
            // initial null, so the value is stored. Passing null matches the initial null, so the
            // setter returns early and the field stays null.
            BuildExpression = text;
            // Built-in tokens, each with a description, a category and the operator or call text.
            // The category string alone decides grouping. Compare is listed after the conversions
            // but is tagged Functions, so it joins the existing Functions group instead of
            // starting a new one.
            AvailableOperations = new List<TokenDescription>
            {
                new TokenDescription("Add", "Math", "+"),
                new TokenDescription("Subtraction", "Math", "-"),
                new TokenDescription("Multiply", "Math", "*"),
                new TokenDescription("Divide", "Math", "/"),
                new TokenDescription("Module", "Math", "%"),

                new TokenDescription("Not", "Logic", "!"),
                new TokenDescription("And", "Logic", "&&"),
                new TokenDescription("Or", "Logic", "||"),

                new TokenDescription("Equal", "Comparison", "=="),
                new TokenDescription("Not Equal", "Comparison", "!="),
                new TokenDescription("Less Than", "Comparison", "<"),
                new TokenDescription("Less or Equal Than", "Comparison", "<="),
                new TokenDescription("Greater Than", "Comparison", ">"),
                new TokenDescription("Greater or Equal Than", "Comparison", ">="),

                new TokenDescription("Absolute", "Functions", "Abs(@)"),
                new TokenDescription("Pow", "Functions", "Pow(@)"),
                new TokenDescription("Min", "Functions", "Min(@)"),
                new TokenDescription("Max", "Functions", "Max(@)"),
                new TokenDescription("Is Null Or Empty", "Functions", "IsNullOrEmpty(@)"),

                new TokenDescription("Boolean", "Conversions", "Boolean(@)"),
                new TokenDescription("Byte", "Conversions", "Byte(@)"),
                new TokenDescription("Char", "Conversions", "Char(@)"),
                new TokenDescription("DateTime", "Conversions", "DateTime(@)"),
                new TokenDescription("DateTimeOffset", "Conversions", "DateTimeOffset(@)"),
                new TokenDescription("Double", "Conversions", "Double(@)"),
                new TokenDescription("Guid", "Conversions", "Guid(@)"),
                new TokenDescription("Int16", "Conversions", "Int16(@)"),
                new TokenDescription("Int32", "Conversions", "Int32(@)"),
                new TokenDescription("Int64", "Conversions", "Int64(@)"),
                new TokenDescription("TimeSpan", "Conversions", "TimeSpan(@)"),

                new TokenDescription("Compare", "Functions", "Compare(@)"),
                new TokenDescription("Starts With", "Text", "StartsWith(@)"),
                new TokenDescription("Ends With", "Text", "EndsWith(@)"),
                new TokenDescription("Contains", "Text", "Contains(@)"),
                new TokenDescription("Format", "Text", "Format(@)")
            };
            // Distinct keeps the first occurrence of each category in list order, so the built-ins
            // give six categories: Math, Logic, Comparison, Functions, Conversions and Text. This
            // is a separate list built from the projection, so adding the component's category to
            // it below leaves AvailableOperations unchanged.
            AvailableCategories = new List<string>(AvailableOperations.Select(s => s.Category).Distinct());   

            // Reflected tokens are added only when the component's class carries
            // ExpressionBuilderIncludeToken. inherit is passed as false, so the attribute is not
            // searched for on base classes. Without the attribute, the dialog offers only the
            // built-in tokens.
            if (component.GetType().GetCustomAttributes(typeof(ExpressionBuilderIncludeToken), false).FirstOrDefault() is ExpressionBuilderIncludeToken)
            {
                // Only public properties that carry the attribute themselves become top-level
                // tokens. Any other property of the component is never offered at this level,
                // although FindSubOperations may still reach it further down.
                List<PropertyInfo> fields = component.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(ExpressionBuilderIncludeToken), false).FirstOrDefault() is ExpressionBuilderIncludeToken).ToList();
                // The category name is the type name with every "ViewModel" removed, so
                // ComponentViewModel becomes Component. FindSubOperations rebuilds the same string
                // to find these tokens again, so the two expressions must stay in step.
                AvailableCategories.Add(component.GetType().Name.Replace("ViewModel", ""));
                // Each marked property becomes a token whose description and last argument are the
                // property name. Its token text comes from GetPropertyFromDictionary, called with
                // the PropertyInfo. A PropertyInfo's own runtime type is never a dictionary key,
                // so the property's declared type picks the case. Cases that read "Name" then get
                // the property's own name. For a property Owner of type Customer, case 88 gives
                // Owner.Name. For an unmapped type the format is empty and the text falls back to
                // Owner. The new tokens are sorted by description and appended after the
                // built-ins.
                AvailableOperations.AddRange(fields.Select(s => new TokenDescription(s.Name, component.GetType().Name.Replace("ViewModel", ""), string.IsNullOrWhiteSpace(GetPropertyFromDictionary(s, TokenIdType.Id)?.Format)?s.Name:GetPropertyFromDictionary(s, TokenIdType.Id).Format, s.Name)).OrderBy(n => n.Description));

                // Each marked property is explored with no parent, so FindSubOperations looks its
                // token up among the top-level tokens that were just added.
                foreach (PropertyInfo field in fields)
                {
                    FindSubOperations(field, component, null);
                }
            }    
        }

        /// <summary>
        /// Attaches child tokens to the token that stands for field on componentValues, and
        /// recurses into collection items. parent is null for top-level properties; otherwise it is
        /// the token created for the enclosing collection item. The walk stops in several cases: no
        /// matching token exists, a collection is empty or is not a sequence of reference values,
        /// or the property type is Nullable. A non-collection property gets one level of children
        /// and no further recursion.
        /// </summary>
        private void FindSubOperations(PropertyInfo field, object componentValues, TokenDescription parent)
        {
            //Find Parent Category
            TokenDescription subCategory;
            if (parent == null)
            {
                // Matching both description and category keeps a component property named like a
                // built-in, such as Max, from attaching to the Max function, whose category is
                // Functions. If several tokens still match, FirstOrDefault takes the earliest in
                // list order.
                subCategory = AvailableOperations.FirstOrDefault(o => o.Description.Equals(field.Name) && o.Category.Equals(componentValues.GetType().Name.Replace("ViewModel", "")));
            }
            else
            {                      
                // Nested lookups go through TokenDescription.Find with the parent token, the field
                // name and the parent's description. When it returns null, this property gets no
                // children and its own properties are not explored.
                TokenDescription category = TokenDescription.Find(parent, field.Name, parent?.Description);
                if (category == null) return;
                subCategory = category;
            }
            // Stops the walk when no token stands for this property, so nothing is attached and no
            // deeper recursion happens for it.
            if (subCategory == null) return;

            //Find Subcategories
            PropertyInfoFormatString displayNameValue;
            // IsCollection is also true for string, because string implements IEnumerable. Such a
            // value then fails the IEnumerable<object> test below and returns with no children.
            if (IsCollection(field))
            {
                // Reads the current value by property name from componentValues. A missing
                // property and a null value both give null here.
                object val = componentValues.GetType().GetProperty(field.Name)?.GetValue(componentValues, null);
                // IEnumerable<object> matches through covariance only for sequences of reference
                // types. A List<int>, a string or a null value therefore ends here, as does an
                // empty sequence. Any() starts one enumeration, and the foreach below enumerates
                // again from the start.
                if (!(val is IEnumerable<object> values) || !values.Any()) return;
                // The list is created only when absent. If the same token is visited again, its
                // existing children are kept and new ones are appended. The non-collection branch
                // below replaces the list instead.
                if (subCategory.SubOperations == null) subCategory.SubOperations = new List<TokenDescription>();
                    
                // Each item is looked up by its exact runtime type. An item whose class is not in
                // _typeDictionary gets an empty format and is skipped by the check below.
                foreach (object value in values)
                {                                   
                    displayNameValue = GetPropertyFromDictionary(value, TokenIdType.Name);
                    PropertyInfoFormatString idValue = GetPropertyFromDictionary(value, TokenIdType.Id);
                    // An item is kept only when both its display name and its id text are
                    // non-blank. Unmapped types return an empty format. Mapped types return a null
                    // format when the chosen property is blank. Either way the item is skipped.
                    // The ElementList and ComponentGroup cases always return an empty id, so items
                    // of those two types are never listed here.
                    if (displayNameValue?.Format == null || string.IsNullOrWhiteSpace(displayNameValue?.Format) || idValue == null || idValue.Format == null || string.IsNullOrWhiteSpace(idValue?.Format)) continue;
                    // The child's description is the item's display name, and its category is the
                    // parent token's description. When OnlyValue is set, which only the LookupItem
                    // case does, the id format is used as it is. Otherwise the ancestor Ids are
                    // prefixed. Example: a ComponentElementViewModel with ElementId 12 gives the
                    // format [12].Value. Under a parent whose Id is Elements and which has no
                    // parent itself, this becomes Elements[12].Value. No dot is added because the
                    // format starts with a bracket.
                    TokenDescription newSubOperation = new TokenDescription(displayNameValue.Format, subCategory.Description, idValue.OnlyValue?idValue.Format:FormatIncreaseStringValue(idValue.Format, subCategory), idValue.Format, subCategory);
                    // The item's own marked properties become its children. They are categorised
                    // under the item's display name and linked to newSubOperation as parent, so
                    // their text can be prefixed with the full chain of Ids.
                    newSubOperation.SubOperations = new List<TokenDescription>(value.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(ExpressionBuilderIncludeToken), false).FirstOrDefault() is ExpressionBuilderIncludeToken).Select(s =>
                    {
                        // Called with a PropertyInfo, so the case is chosen by the property's
                        // declared type. Unmapped types give an empty format, and the property
                        // name is used in its place.
                        PropertyInfoFormatString formatName = GetPropertyFromDictionary(s, TokenIdType.Id);
                        // Non-value children get a leading dot plus the format or the property
                        // name, then the ancestor Ids, then every ".Value" removed. Example:
                        // ancestors with Ids [12].Value and Elements, and an unmapped child
                        // property Diameter. The text grows from .Diameter to [12].Value.Diameter
                        // to Elements[12].Value.Diameter, and the removal leaves
                        // Elements[12].Diameter. A child named Value ends up as the bare path
                        // Elements[12].
                        return formatName.OnlyValue ? new TokenDescription(s.Name, displayNameValue.Format, formatName.Format, s.Name, newSubOperation) : new TokenDescription(s.Name, displayNameValue.Format, FormatIncreaseStringValue("."+(string.IsNullOrWhiteSpace(formatName.Format)?s.Name:formatName.Format), newSubOperation).Replace(".Value", ""), s.Name, newSubOperation);
                    }));

                    // The child joins the parent's list before its own properties are explored, so
                    // it is already attached when the nested calls below run.
                    subCategory.SubOperations.Add(newSubOperation);
                    // Recurses into every public property of the item, marked or not, with the new
                    // child as parent. Nested calls stop wherever TokenDescription.Find returns
                    // null. Depth therefore follows the object graph: collections of mapped items
                    // inside items keep producing deeper levels.
                    foreach (PropertyInfo itemField in value.GetType().GetProperties().ToList())
                    {
                        FindSubOperations(itemField, value, newSubOperation);
                    }
                }
            }
            else
            {
                // Nullable value properties, such as an int? property, get no children and keep
                // whatever SubOperations they already had.
                if (Nullable.GetUnderlyingType(field.PropertyType) != null) return;

                // Children come from the declared property type, not from the runtime value, and
                // they replace any existing list. Their category is the raw type name with
                // "ViewModel" kept, unlike the top-level categories. There is no recursion here,
                // so a plain object property contributes exactly one level of children.
                subCategory.SubOperations = new List<TokenDescription>(field.PropertyType.GetProperties().Where(p => p.GetCustomAttributes(typeof(ExpressionBuilderIncludeToken), false).FirstOrDefault() is ExpressionBuilderIncludeToken).Select(s =>
                {
                    PropertyInfoFormatString formatName = GetPropertyFromDictionary(s, TokenIdType.Id);
                    // Uses the same text rule as the collection branch, but the prefix chain
                    // starts at subCategory. Example: a token whose Id is Owner has a child
                    // property Code that is unmapped in the dictionary. The text .Code becomes
                    // Owner.Code, and with OnlyValue set the format would be used untouched.
                    return formatName.OnlyValue ? new TokenDescription(s.Name, field.PropertyType.Name, formatName.Format, s.Name, subCategory) : new TokenDescription(s.Name, field.PropertyType.Name, FormatIncreaseStringValue("."+(string.IsNullOrWhiteSpace(formatName.Format)?s.Name:formatName.Format), subCategory).Replace(".Value", ""), s.Name, subCategory);
                }));
            }
        }

        /// <summary>
        /// Prefixes stringValue with the Id of each ancestor, nearest first and root last, so the
        /// result reads from root to leaf. A dot is inserted only when the current text does not
        /// already start with [ or . so that indexers and member paths join without a doubled
        /// separator. Example: .Name under parent Owner under root Root becomes Owner.Name, then
        /// Root.Owner.Name. A null parent returns the text unchanged. A null Id adds nothing of its
        /// own, though a dot may still be inserted.
        /// </summary>
        private string FormatIncreaseStringValue(string stringValue, TokenDescription parent)
        {
            while (parent != null)
            {
                stringValue = parent.Id + (stringValue.StartsWith("[") || stringValue.StartsWith(".") ? "" : ".") + stringValue; 
                parent = parent.Parent;
            }
            return stringValue;
        }      
        
        /// <summary>
        /// Picks a per-type rule and returns either a display name (TokenIdType.Name) or a path
        /// text (TokenIdType.Id). The argument may be an item instance or a PropertyInfo, and must
        /// not be null. A null Format means the chosen value was blank. An empty Format with
        /// OnlyValue false means the type is unmapped. Null is returned only when the matched case
        /// handles neither value of nameToLookFor.
        /// </summary>
        private PropertyInfoFormatString GetPropertyFromDictionary(object propertyInfo, TokenIdType nameToLookFor)
        {
            // Tries the argument's own runtime type first, which matches when an item instance
            // from a collection was passed in.
            _typeDictionary.TryGetValue(propertyInfo.GetType(), out int index);
            // TryGetValue leaves index at 0 when the type is absent. No key maps to 0, so 0 means
            // not found.
            if (index == 0)
            {
                // Otherwise the argument is cast to PropertyInfo, and the cast throws
                // InvalidCastException for any other unmapped object. The property's declared type
                // picks the case. That case then reads properties of the PropertyInfo object
                // itself, not of any instance, so a read of "Name" yields the property's own name.
                _typeDictionary.TryGetValue(((PropertyInfo)propertyInfo).PropertyType, out index);
                if (index == 0)
                {
                    // Unmapped type: the empty format makes callers fall back to the property
                    // name, or skip the item when walking a collection.
                    return new PropertyInfoFormatString {Format = string.Empty, OnlyValue = false};
                }
            }
        
            // Each case reads one property for the display name and one for the path.
            // GetPropertyValue never returns null, so every ToString call has a value to work on,
            // and a blank result turns into a null Format. Some Id cases append a member such as
            // .Name, .Status or .LoadNumber. Others wrap the value in brackets.
            switch (index)
            {
                case 1: //AccountLocationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // For an item this reads AccountId. For a PropertyInfo, which has no
                        // AccountId, GetPropertyValue searches the PropertyInfo's own properties
                        // whose names contain Id and, failing that, returns an empty string, which
                        // becomes a null Format.
                        object idProperty = GetPropertyValue(propertyInfo, "AccountId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 2: //AccountViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The id is the bare account number text, so under a parent the path joins
                        // with a dot. For example, 4711 under a parent whose Id is Accounts gives
                        // Accounts.4711.
                        object idProperty = GetPropertyValue(propertyInfo, "AccountNumber", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 3: //AssemblyConfiguration
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Both the display name and the id read Name, and the id appends .Name. An
                        // item named Rack gives Rack.Name. Through a PropertyInfo, a property
                        // Config of this type gives Config.Name.
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Name", OnlyValue = false };
                    }
                    break;
                case 4: //AssemblyConfigurationName
                    switch (nameToLookFor)
                    {
                        case TokenIdType.Name:
                            object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                        case TokenIdType.Id:
                            object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Name", OnlyValue = false };
                    }
                    break;
                case 5: //AssemblyInspectionDefinitionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false};
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 6: //AssemblyInspectionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // The display name is the inspection definition's name, while the id uses
                        // Id. This way the label and the path come from different properties of
                        // the same item.
                        object name = GetPropertyValue(propertyInfo, "InspectionDefinitionName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 7: //AssemblyViewModel   
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // This case does no blank check. If ComponentType and ComponentIndex are
                        // both missing, GetPropertyValue returns empty strings and the format
                        // becomes [,].Name, which is still non-blank, so the item is kept.
                        object idProperty = GetPropertyValue(propertyInfo, "ComponentType", TokenIdType.Id);
                        object indexProperty = GetPropertyValue(propertyInfo, "ComponentIndex", TokenIdType.Id);
                        // With ComponentType Wheel and ComponentIndex 2, the format is
                        // [Wheel,2].Name. Because it starts with a bracket, it joins its parent's
                        // Id without a dot.
                        return new PropertyInfoFormatString { Format = "["+idProperty+","+indexProperty+"].Name", OnlyValue = false };
                    }
                    break;
                case 8: //AssociationPosition
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ComponentType", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The display name comes from ComponentType, and the id is just the Index
                        // value as text, for example 3.
                        object idProperty = GetPropertyValue(propertyInfo, "Index", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 9: //AssociationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Appends .Status to the name. An association named Left gives
                        // Left.Status, and a blank name gives a null format.
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Status", OnlyValue = false };
                    }
                    break;
                case 10: //AttachmentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "FileName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Reads ID in capitals. If that property is missing or null, the fallback
                        // search for names containing Id is case-sensitive and does not match ID.
                        object idProperty = GetPropertyValue(propertyInfo, "ID", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 11: //AuditTransaction
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ObjectId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 12: //BusinessRule
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ErrorMessage", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 13: //BusinessRuleList
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ErrorMessage", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 14: //Calibration
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DeviceName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 15: //CalibrationInstruction
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The id is the transducer type's text, while the display name reads Name.
                        object idProperty = GetPropertyValue(propertyInfo, "TransducerType", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 16: //ComponentConfiguration
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Name", OnlyValue = false };
                    }
                    break;
                case 17: //ComponentConfigurationDefault
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The id is the configured Value as text. A blank value gives a null
                        // format, so the item is skipped when listed as part of a collection.
                        object idProperty = GetPropertyValue(propertyInfo, "Value", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 18: //ComponentConfigurationSetting
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Value", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 19: //ComponentConfigurationSettingList
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Value", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 20: //ComponentDisposition
                    switch (nameToLookFor)
                    {
                        case TokenIdType.Name:
                            object name = GetPropertyValue(propertyInfo, "Value", TokenIdType.Name);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                        case TokenIdType.Id:
                            object idProperty = GetPropertyValue(propertyInfo, "Code", TokenIdType.Id);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 21: //ComponentElementDescriptionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 22: //ComponentElementViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Element ids become indexer paths with .Value, so ElementId 12 gives
                        // [12].Value. Child paths built under it drop every .Value later on.
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : "["+idProperty+"].Value", OnlyValue = false };
                    }
                    break;
                case 23: //ComponentHistoryItem
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 24: //ComponentImageViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Image", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Image", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 25: //ComponentInspectionDefinitionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // Both branches read Elements. Unless the value's type overrides ToString,
                        // the text is the value's type name.
                        object name = GetPropertyValue(propertyInfo, "Elements", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Elements", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 26: //ComponentInspectionElementViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ComponentId", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ComponentId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 27: //ComponentInspectionList
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "InspectionDefinitionName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 28: //ComponentInspectionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "InspectionDefinitionName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 29: //ComponentMachineConfigurationSetting
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // Both branches read Settings. The same ToString rule as for Elements
                        // applies to whatever that property holds.
                        object name = GetPropertyValue(propertyInfo, "Settings", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Settings", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 30:    //RecallDefinitionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Criteria", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 31: //ComponentShipmentDetails
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        // A shipment named Load7 gives the id Load7.LoadNumber. Through a
                        // PropertyInfo, the property's own name is used in place of Load7.
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty+ ".LoadNumber", OnlyValue = false };
                    }
                    break;
                case 32: //ComponentTypeViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 33: //ComponentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Like the AssemblyViewModel case but with no trailing .Name.
                        // ComponentType Wheel and ComponentIndex 2 give [Wheel,2].
                        object typeProperty = GetPropertyValue(propertyInfo, "ComponentType", TokenIdType.Id);
                        object indexProperty = GetPropertyValue(propertyInfo, "ComponentIndex", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = "[" + typeProperty + "," + indexProperty + "]", OnlyValue = false };
                    }
                    break;
                case 34: //CustomViewViewModel 
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The id reads InspectionDefinitionName. When that property is missing or
                        // null, the fallback search for names containing Id takes over.
                        object idProperty = GetPropertyValue(propertyInfo, "InspectionDefinitionName", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 35: //DemountData
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        // A demount item named D1 gives D1.Timestamp, joined to its parent's Id
                        // with a dot.
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Timestamp", OnlyValue = false };
                    }
                    break;
                case 36: //DemountDisposition
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DemountDisposition", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "DemountDisposition", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 37: //DemountLogItem
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "SerialNumber", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "AssemblyId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 38: //DocumentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 39: //Downtime
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Reason", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // If StartTime is a DateTime, ToString uses the current culture. The same
                        // record can therefore give different id text under different regional
                        // settings.
                        object idProperty = GetPropertyValue(propertyInfo, "StartTime", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 40: //ElementDescriptionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 41: //ElementList
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {                    
                        // The id is always empty, so ElementList items are never listed as
                        // collection children. Through a PropertyInfo, the token text falls back
                        // to the property name.
                        return new PropertyInfoFormatString { Format = "", OnlyValue = false };
                    }
                    break;
                case 42: //ElementLookupViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // The id is the Index value as text. Indexes are not bracketed here, so
                        // they join their parent's Id with a dot, as in Lookups.3.
                        object idProperty = GetPropertyValue(propertyInfo, "Index", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 43: //ElementMachineSetting
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 44: //ElementRequirementViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ErrorMessage", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Condition", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 45: //ElementValidationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Lookup", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Lookup", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 46: //ElementViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 47: //MisfitCode
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "EnumerationDescription", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Reads a property named MisfitCode on the MisfitCode type. The display
                        // name comes from EnumerationDescription.
                        object idProperty = GetPropertyValue(propertyInfo, "MisfitCode", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 48: //GroupDetailsViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 49: //HistoryInspection
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "InspectionName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 50: //ImageViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 51: //ShipmentDetailsComponent
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // The display name comes from Cid, and the id from Id.
                        object name = GetPropertyValue(propertyInfo, "Cid", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 52: //ShipmentDetailsComponentElement
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 53: //InspectionDefinitionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 54: //InspectionElementDescriptionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 55: //InspectionElementViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "DisplayName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ElementId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 56: //InspectionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "InspectionDefinitionName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 57: //LicenseViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "LicenseType", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "LicenseType", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 58: //LocationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 59: //LookupItem
                    switch (nameToLookFor)
                    {
                        case TokenIdType.Name:
                            object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                        case TokenIdType.Id:
                            // The only case that sets OnlyValue. Callers then use this text as it
                            // is, with no ancestor prefix and no .Value removal.
                            object idProperty = GetPropertyValue(propertyInfo, "Value", TokenIdType.Id);
                            // The value is wrapped in double quotes with no blank check. Value 5
                            // gives "5", and an empty value still gives two quote characters, so
                            // the item is kept as long as its name is non-blank.
                            return new PropertyInfoFormatString { Format = "\"" + idProperty + "\"", OnlyValue = true };
                    }
                    break;
                case 60: //Machine
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "MachineName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "MachineNumber", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 61: //MachineDocumentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "MachineName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "MachineNumber", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 62: //MachineInspectionDefinitionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ApplicationType", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 63: //MachineInspectionOption
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "DefinitionId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 64: //MachineInspectionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ReviewedBy", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 65: //MountData
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        // A mount item named M1 gives M1.PeakForce.
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".PeakForce", OnlyValue = false }; ;
                    }
                    break;
                case 66: //MountedComponentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Same bracket form as ComponentViewModel. The format is never null,
                        // because no blank check is made.
                        object typeProperty = GetPropertyValue(propertyInfo, "ComponentType", TokenIdType.Id);
                        object indexProperty = GetPropertyValue(propertyInfo, "ComponentIndex", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = "[" + typeProperty + "," + indexProperty + "]", OnlyValue = false };
                    }
                    break;
                case 67: //MountHistoryItem
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "MountTimestamp", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 68: //NoteViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Note", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Note", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 69: //PermissionViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Permission", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 70: //PocoShop
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ShopCode", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 71: //PressLogItem
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // The display name is the MountTime value as text, and the id is the
                        // MountId value as text.
                        object name = GetPropertyValue(propertyInfo, "MountTime", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "MountId", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 72: //ProgressViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Message", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Message", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 73: //QueueViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 74: //RecallModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        // A recall named R2 gives R2.Reference.
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Reference", OnlyValue = false };
                    }
                    break;
                case 75: //RecentAssemblyItem
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ConfigurationType", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 76: //RegistrationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        // A registration named Site gives Site.DateRegistered.
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".DateRegistered", OnlyValue = false }; ;
                    }
                    break;
                case 77: //ScrapReason
                    switch (nameToLookFor)
                    {
                        case TokenIdType.Name:
                            object name = GetPropertyValue(propertyInfo, "Reason", TokenIdType.Name);
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                        case TokenIdType.Id:
                            object idProperty = GetPropertyValue(propertyInfo, "Code", TokenIdType.Id);
                            // Code 7 gives [7]. Because it starts with a bracket, it joins its
                            // parent's Id without a dot, so under Reasons it becomes Reasons[7].
                            return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : "["+idProperty+"]", OnlyValue = false };
                    }
                    break;
                case 78: //ShiftSchedulingViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Description", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 79: //ShipmentTypeViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 80: //ShipmentViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "LoadNumber", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 81: //ShippingCarrier
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 82: //ShopViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "ShopName", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ShopCode", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 83: //SubcomponentPosition
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ComponentPosition", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 84: //SubcomponentType
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Description", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ComponentTypeName", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 85: //UserViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 86: //WorkOrder
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Description", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false }; ;
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "Id", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false }; ;
                    }
                    break;
                case 87: //Lorrania5Wheelset
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        // The display name reads ComponentID in capitals and the id reads ID.
                        // Neither name is found by the case-sensitive fallback search for Name or
                        // Id, so a missing value gives an empty string and then a null format.
                        object name = GetPropertyValue(propertyInfo, "ComponentID", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        object idProperty = GetPropertyValue(propertyInfo, "ID", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty.ToString(), OnlyValue = false };
                    }
                    break;
                case 88: //Customer
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Same pattern as AssemblyConfiguration: a customer named Acme gives
                        // Acme.Name, and a PropertyInfo named Buyer gives Buyer.Name.
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Name", OnlyValue = false };
                    }
                    break;
                case 89: //ComponentLocationViewModel
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // A location named Bay1 gives Bay1.Status.
                        object idProperty = GetPropertyValue(propertyInfo, "Name", TokenIdType.Id);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(idProperty.ToString()) ? null : idProperty + ".Status", OnlyValue = false };
                    }
                    break;
                case 90: //ComponentGroup
                    if (nameToLookFor == TokenIdType.Name)
                    {
                        object name = GetPropertyValue(propertyInfo, "Name", TokenIdType.Name);
                        return new PropertyInfoFormatString { Format = string.IsNullOrWhiteSpace(name.ToString()) ? null : name.ToString(), OnlyValue = false };
                    }
                    if (nameToLookFor == TokenIdType.Id)
                    {
                        // Always empty, so ComponentGroup items are skipped in collections.
                        // Through a PropertyInfo, the property name becomes the token text.
                        return new PropertyInfoFormatString { Format = "", OnlyValue = false };
                    }
                    break;
            }
            // Reached only when the chosen case handles neither value of nameToLookFor.
            return null;
        }

        /// <summary>
        /// Reads propertyName from component. Failing that, it tries any property whose name
        /// contains the text "Name" or "Id", which is the enum member's name as given by ToString.
        /// Failing that too, it returns string.Empty, so the result is never null.
        /// </summary>
        private object GetPropertyValue(object component, string propertyName, TokenIdType nameToLookFor)
        {
            // GetProperty gives null for a missing name, and the ?. turns that into a null value.
            // A present property whose value is null is treated the same way, and both lead to the
            // fallback search.
            object value = component.GetType().GetProperty(propertyName)?.GetValue(component, null);
            if (value != null) return value;

            // Contains compares case-sensitively. For Id it matches OwnerId or Identifier but not
            // ID; for Name it matches DisplayName or FileName. With several candidates, the first
            // non-null one in reflection order wins.
            IEnumerable<PropertyInfo> properties = component.GetType().GetProperties().Where(p => p.Name.Contains(nameToLookFor.ToString()));
            foreach (PropertyInfo prop in properties)
            {
                // Looks each candidate up again by name and returns its current value as soon as
                // one is non-null.
                value = component.GetType().GetProperty(prop.Name)?.GetValue(component, null);
                if (value != null) return value;
            }
            // An empty string instead of null lets callers call ToString without a check, and they
            // read the result as blank.
            return string.Empty;
        }

        /// <summary>
        /// Decides whether FindSubOperations treats a property as a sequence of items or as a
        /// single object whose type supplies children.
        /// </summary>
        private bool IsCollection(PropertyInfo field)
        {
            // Returns true if any of the checks passes. The InheritsOrImplements checks walk the
            // property type and its base chain looking for the non-generic interface. List<T> and
            // arrays implement IList, so they pass at the first of those checks. The
            // HasAnyInterfaces checks run the other way round: they ask whether the interface
            // named second itself extends the property type. A property declared as ICollection or
            // IEnumerable therefore matches, because IList extends both. String also counts,
            // because it implements IEnumerable.
            return typeof(IList<ElementViewModel>).IsAssignableFrom(field.PropertyType) ||
                   InheritsOrImplements(field.PropertyType, typeof(IList)) ||
                   InheritsOrImplements(field.PropertyType, typeof(IDictionary)) ||
                   InheritsOrImplements(field.PropertyType, typeof(IEnumerable)) ||
                   InheritsOrImplements(field.PropertyType, typeof(ICollection)) ||
                   HasAnyInterfaces(field.PropertyType, typeof(IList)) ||
                   HasAnyInterfaces(field.PropertyType, typeof(IEnumerable)) ||
                   HasAnyInterfaces(field.PropertyType, typeof(IDictionary)) ||
                   HasAnyInterfaces(field.PropertyType, typeof(ICollection));
        }

        /// <summary>
        /// True when child, after reducing generic types to their definitions, is parent, or when
        /// any type on its base chain is parent or implements it. Example: List&lt;Foo&gt; becomes
        /// List&lt;&gt;, which implements IList, so the first pass returns true. An interface has
        /// no base type, so only the interface itself and the interfaces it extends are checked
        /// before the method returns false.
        /// </summary>
        public static bool InheritsOrImplements(Type child, Type parent)
        {
            // Every call in this class passes a non-generic interface, so parent comes back
            // unchanged.
            parent = ResolveGenericTypeDefinition(parent);

            // Closed generics become their definitions, so List<Foo> and List<Bar> are both tested
            // as List<>.
            Type currentChild = child.IsGenericType
                ? child.GetGenericTypeDefinition()
                : child;

            // object itself is never tested. A child that is typeof(object) skips the loop and
            // gets false.
            while (currentChild != typeof(object))
            {
                if (parent == currentChild || HasAnyInterfaces(parent, currentChild)) return true;

                // Base types are reduced the same way, so a class deriving from Collection<Foo> is
                // tested as Collection<>.
                currentChild = currentChild.BaseType != null && currentChild.BaseType.IsGenericType
                    ? currentChild.BaseType.GetGenericTypeDefinition()
                    : currentChild.BaseType;

                // Interfaces have a null BaseType, so their walk ends here after a single pass.
                if (currentChild == null) return false;
            }

            return false;
        }

        /// <summary>
        /// True when any interface that child implements or extends, reduced to its generic
        /// definition, equals parent. The type searched is the second argument. child itself is not
        /// compared, only its interfaces, so HasAnyInterfaces(IList, IList) is false.
        /// </summary>
        private static bool HasAnyInterfaces(Type parent, Type child)
        {
            return child.GetInterfaces().Any(childInterface =>
            {
                // IList<Foo> is compared as IList<>, so an open generic parent matches any closed
                // form of that interface.
                Type currentInterface = childInterface.IsGenericType
                    ? childInterface.GetGenericTypeDefinition()
                    : childInterface;

                return currentInterface == parent;
            });
        }

        /// <summary>
        /// Keeps a closed generic such as IList&lt;int&gt; as it is. An open definition such as
        /// IList&lt;&gt; maps to its own definition, which is itself. Non-generic types pass
        /// through untouched.
        /// </summary>
        private static Type ResolveGenericTypeDefinition(Type parent)
        {
            bool shouldUseGenericType = true;
            // A closed generic's definition differs from the type itself, and that marks it as one
            // not to convert.
            if (parent.IsGenericType && parent.GetGenericTypeDefinition() != parent) shouldUseGenericType = false;

            if (parent.IsGenericType && shouldUseGenericType)
                parent = parent.GetGenericTypeDefinition();
            return parent;
        }

        /// <summary>
        /// The full token list: built-ins first, then the component's tokens sorted by name. Only
        /// assigning a new list raises PropertyChanged. The AddRange in the constructor and any
        /// later edits to SubOperations notify nothing.
        /// </summary>
        private List<TokenDescription> _availableOperations;
        public List<TokenDescription> AvailableOperations
        {
            get => _availableOperations;
            set
            {
                // Equals on two lists compares references. Reassigning the same instance is
                // ignored, while a new list with equal contents still notifies.
                if (Equals(value, _availableOperations)) return;
                _availableOperations = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A snapshot of the top-level tokens whose Category equals SelectedCategory, rebuilt only
        /// by that setter. Child tokens are reachable only through SubOperations.
        /// </summary>
        private ObservableCollection<TokenDescription> _selectedCategoryOperations;
        public ObservableCollection<TokenDescription> SelectedCategoryOperations
        {
            get => _selectedCategoryOperations;
            set
            {
                if (Equals(value, _selectedCategoryOperations)) return;
                _selectedCategoryOperations = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Category names in first-appearance order. When the component's class is marked, its
        /// stripped type name is appended last.
        /// </summary>
        private List<string> _availableCategories;
        public List<string> AvailableCategories
        {
            get => _availableCategories;
            set
            {
                // Reference comparison again, so adding a name to the existing list raises no
                // notification.
                if (Equals(value, _availableCategories)) return;
                _availableCategories = value;
                OnPropertyChanged();
            }
        }

        private string _selectedCategory;
        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // Setting the same category again returns early. The operations list is then not
                // rebuilt, even if AvailableOperations has changed in the meantime.
                if (Equals(value, _selectedCategory)) return;
                _selectedCategory = value;
                OnPropertyChanged();
                // Filtered after PropertyChanged has fired for SelectedCategory, so a handler
                // reacting to that change still sees the previous operations. A second
                // notification follows from the SelectedCategoryOperations setter. A null category
                // selects tokens with a null Category, and no built-in or component token has one.
                SelectedCategoryOperations = new ObservableCollection<TokenDescription>(AvailableOperations.Where(o => o.Category == _selectedCategory));
            }
        }

        /// <summary>
        /// The expression text bound to the editor. This class seeds it from the constructor's text
        /// and never changes it afterwards.
        /// </summary>
        private string _buildExpression;
        public string BuildExpression
        {
            get => _buildExpression;
            set
            {
                // String Equals compares contents, so assigning an equal string raises no
                // notification.
                if (Equals(value, _buildExpression)) return;
                _buildExpression = value;
                OnPropertyChanged();
            }
        }

        #region Commands
        /// <summary>
        /// Backing field for SaveCommand, filled on the first read of that property.
        /// </summary>
        private DelegateCommand _saveCommand;
        /// <summary>
        /// Created on first access and cached in _cancelCommand, so every binding gets the same
        /// instance.
        /// </summary>
        public DelegateCommand CancelCommand
        {
            get
            {
                return _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelExecute, CanCancel));
            }
        }

        /// <summary>
        /// Cancel is always enabled.
        /// </summary>
        private bool CanCancel(object obj)
        {
            return true;
        }

        /// <summary>
        /// Closes the active window with a false result and then raises OnCloseDialog with false.
        /// SingleOrDefault throws InvalidOperationException if more than one window reports
        /// IsActive. With no active window the method returns, and the event is not raised.
        /// </summary>
        private void CancelExecute(object obj)
        {
            Window current = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            if (current == null) return;
            // WPF accepts DialogResult only on a window opened with ShowDialog and throws
            // InvalidOperationException for any other window.
            current.DialogResult = false;
            current.Close();
            // Raised after the window has been told to close, so handlers react to the outcome and
            // cannot keep the window open.
            OnCloseDialog?.Invoke(this, false);
        }

        /// <summary>
        /// Backing field for CancelCommand, filled on the first read of that property.
        /// </summary>
        private DelegateCommand _cancelCommand;
        /// <summary>
        /// Created on first access and cached in _saveCommand, so every binding gets the same
        /// instance.
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new DelegateCommand(SaveExecute, CanSave));
            }
        }

        /// <summary>
        /// Save is always enabled, whatever BuildExpression holds.
        /// </summary>
        private bool CanSave(object obj)
        {
            return true;
        }

        /// <summary>
        /// Closes the active window with a true result and then raises OnCloseDialog with true. The
        /// same rules apply as for cancel: more than one active window throws, and none means no
        /// close and no event.
        /// </summary>
        private void SaveExecute(object obj)
        {
            Window current = Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            if (current == null) return;
            current.DialogResult = true;
            current.Close();
            // Handlers read the result from the argument and the text from BuildExpression on the
            // sender.
            OnCloseDialog?.Invoke(this, true);
        }

        #endregion

        #region Interface
        /// <summary>
        /// Raised with true after save and with false after cancel. This class never raises it with
        /// null.
        /// </summary>
        public event EventHandler<bool?> OnCloseDialog;

        #region Implementing INotifyPropertyChanged

        /// <summary>
        /// Raised by each property setter after the backing field changes, and not raised for
        /// in-place edits to the lists.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this without
        /// arguments. Handlers run synchronously on the caller's thread.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #endregion
    }
}
