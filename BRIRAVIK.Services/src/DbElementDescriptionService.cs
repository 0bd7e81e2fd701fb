/*
 * Reads, caches, converts and saves element descriptions (configurable fields on components and
 * inspections) through an Entity Framework context. The private GetElements loads descriptions and
 * their lookups, validations, requirements, defaults and images in separate queries on first use.
 * It caches the result for every shop in AllElements and then filters it by shop. Most read
 * methods start from that cache and turn each entry into a per-call view model with
 * GetComponentElement or GetInspectionElement, parsing condition strings with ConditionParser
 * against the caller's context. Other reads (display values, inspection definitions, lookup usage,
 * machine requirements) query the database directly. Save methods map view models onto entities
 * through SetElementDescription and then set AllElements to null so the next read reloads; Delete
 * removes just the one cached entry.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Data.Entity.Core;
using BRIRAVIK.Data;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using Image = BRIRAVIK.Data.Image;
using BRIRAVIK.Security;
using System.Diagnostics;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The element cache lives in an instance property, so each instance of this service keeps its
    /// own copy. That copy stays as loaded until a save or delete on the same instance changes or
    /// resets it.
    /// </summary>
    public class DbElementDescriptionService : IElementDescriptionService
    {
        #region Private Members

        /// <summary>
        /// Null until the first GetElements call, then a list of view models covering all shops.
        /// The save methods set it back to null. Delete removes a single entry from it.
        /// GetComponentInspectionElement reads it directly rather than through GetElements, so the
        /// cache must already have been filled when that method runs.
        /// </summary>
        private List<ElementDescriptionViewModel> AllElements { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns cached view models for one shop, or for all shops when aarShopCode is null. For
        /// example, with an empty cache and shop "X", the first call loads every shop's elements,
        /// stores them all, then returns only those whose AarShopCode is "X". A later call for shop
        /// "Y" reuses the same cache without querying.
        /// </summary>
        private List<ElementDescriptionViewModel> GetElements(string aarShopCode)
        {
            // The database is read only when the cache is empty; any shop argument is served from
            // the same all-shop list afterwards.
            if (AllElements == null)
            {
                // The context is disposed when the block ends, so every related value the view
                // models need is copied out inside it.
                using (var context = Database.getEntities())
                {
                    // The resource service turns the stored DisplayName and Description keys into
                    // display text below.
                    var resource = ServiceLocator.Instance.GetService<IResourceService>();

                    // Each table is read in full with AsNoTracking, so the context does not track
                    // these rows. The lists are joined in memory per element instead of being
                    // queried once per element.
                    var elements = context.ElementDescriptions.AsNoTracking().ToList();
                    var lookups = context.ElementLookups.AsNoTracking().ToList();
                    var validations = context.ElementValidations.AsNoTracking().ToList();
                    //Using an Include will cause a Cartesian product which can cause performance issues
                    //and cause the query to return repeated results--could turn off tracking to prevent the latter
                    //see post: http://stackoverflow.com/a/5422654/5470032
                    var requirements = context.ElementRequirements.AsNoTracking().Include("Machines").ToList();
                    // Defaults for every shop are loaded; the per-element match below uses only
                    // the element ID.
                    var defaults = context.ElementDefaults.AsNoTracking().ToList();

                    // The new list is assigned to AllElements only after the loop finishes, so an
                    // exception during loading leaves the cache null and the next call tries
                    // again.
                    var allElements = new List<ElementDescriptionViewModel>();

                    //query only images we need
                    var imageIds = lookups.Select(el => el.ImageID).Distinct();
                    // Only images referenced by some lookup are fetched; the local ID list is used
                    // as a Contains filter in the query. Only the ID, image data, name and format
                    // columns are projected.
                    var images = context.Images.Where(i => imageIds.Contains(i.ID)).Select(i => new ImageViewModel()
                    {
                        Id = i.ID,
                        Image = i.Image1,
                        Name = i.Name,
                        Format = i.Format
                    }).ToList();

                    // Each description becomes one view model whose subclass follows the entity's
                    // runtime type.
                    foreach (var e in elements)
                    {
                        ElementDescriptionViewModel vm;

                        // The component type is tested first; an entity matching neither pattern
                        // is handled by the else branch.
                        if (e is ComponentElementDescription c)
                        {
                            vm = new ComponentElementDescriptionViewModel
                            {
                                ComponentType = c.ComponentTypeName,
                                PropertyName = c.PropertyName,
                                RequiredForUniqueness = c.RequiredForUniqueness
                            };
                        }
                        else if (e is InspectionElementDescription ie)
                        {
                            vm = new InspectionElementDescriptionViewModel
                            {
                                IsStatusElement = ie.IsStatusElement,
                                ScrapReasonCode = ie.ScrapReasonCode
                            };
                        }
                        else
                        {
                            // Descriptions of any other derived type are left out of the cache, so
                            // no cached read method can return them.
                            continue;
                        }

                        vm.AarShopCode = e.AARShopCode;
                        vm.DataType = e.DataType;
                        // When the resource service has no text for the key, the element ID is
                        // shown instead. For example, an element "Weight" with no resource for its
                        // DisplayName key displays as "Weight".
                        vm.DisplayName = resource.GetValue(e.DisplayName) ?? e.ElementID;
                        vm.Description = resource.GetValue(e.Description) ?? e.ElementID;
                        vm.ElementId = e.ElementID;
                        vm.GroupBy = e.GroupBy;
                        vm.OrderBy = e.OrderBy; 
                        vm.Format = e.Format;
                        // Because the match is on element ID alone, this list can hold defaults
                        // from several shops; GetComponentElement and GetDefaultValue later pick
                        // one by shop and machine number.
                        vm.DefaultValues = defaults.Where(ed => ed.ElementID == e.ElementID)
                            .Select(d => new ElementDefaultValue
                            {
                                AarShopCode = d.AARShopCode,
                                MachineNumber = d.MachineNumber,
                                ElementId = d.ElementID,
                                Value = d.Value
                            })
                            .ToList();
                        // The element's own validation row (same ID and shop) is used, and an empty
                        // validation object stands in when none exists, so callers can read it
                        // without a null check.
                        vm.Validation = validations.Where(ev => ev.ElementID == e.ElementID && ev.AARShopCode == e.AARShopCode)
                            .Select(ev => new ElementValidationViewModel
                            {
                                MaxValue = ev.MaxValue,
                                MinValue = ev.MinValue,
                                Lookup = ev.Lookup,
                                MaxLength = ev.MaxLength,
                                MinLength = ev.MinLength,
                                RegularExpression = ev.RegularExpression
                            })
                            .FirstOrDefault() ?? new ElementValidationViewModel();
                        // Conditions are parsed here with a null context just to store their
                        // expressions. Callers re-parse the Expression against their own context.
                        // A null column yields an empty Condition rather than null.
                        vm.Condition = e.Condition == null ? new Condition() : ConditionParser.Parse(null, e.Condition);
                        vm.Hidden = e.Hidden == null ? new Condition() : ConditionParser.Parse(null, e.Hidden);
                        // Lookups match on element ID and the element's own shop code, ordered by
                        // index and then by name for ties.
                        vm.Lookups = new ObservableCollection<ElementLookupViewModel>(lookups.Where(el => el.ElementID == e.ElementID && el.AARShopCode == e.AARShopCode).OrderBy(el => el.Index).ThenBy(el => el.Name).Select(el => new ElementLookupViewModel
                        {
                            Condition = el.Condition,
                            Name = el.Name,
                            Index = el.Index,
                            Image = images.FirstOrDefault(i => i.Id == el.ImageID),
                            Value = el.Value
                        }));
                        // Requirements match on element ID and the element's own shop code.
                        var requirement = requirements.FirstOrDefault(er => er.ElementID == e.ElementID && er.AARShopCode == e.AARShopCode);

                        // A requirement view model is created for every element, even without a
                        // matching row. In that case its Condition, ErrorMessage and Machines are
                        // null, which is why readers test Requirement?.Condition rather than
                        // Requirement.
                        vm.Requirement = new ElementRequirementViewModel
                        {
                            Condition = requirement?.Condition,
                            ErrorMessage = requirement?.ErrorMessage,
                            Machines = requirement != null
                                ? requirement.Machines.Select(m => new ViewModels.Machine
                                {
                                    ShopCode = m.AARShopCode,
                                    MachineNumber = m.MachineNumber
                                }).ToList()
                                : null
                        }; 

                        // Only component and inspection descriptions reach this point, since other
                        // types were skipped by the continue above.
                        allElements.Add(vm);
                    }

                    AllElements = allElements;
                }
            }

            // The cache holds every shop's elements; a null shop code returns all shops.
            var retval = AllElements.Where(e => aarShopCode == null || e.AarShopCode == aarShopCode).ToList();

            return retval;
        }
        #endregion
        
        

        /// <summary>
        /// Copies one shop's configuration to another shop in a single SaveChanges call. It copies
        /// element descriptions with their lookups, requirement text and validation, and component
        /// inspection definitions not used by any assembly. It also copies assembly inspection
        /// definitions with nested component definitions, custom views, machine number 0 and that
        /// machine's settings. Element defaults and requirement machine links are not part of the
        /// copy. Every copied row gets newShopCode.
        /// </summary>
        public void CopyElementsToShop(string originalShopCode, string newShopCode)
        {
            using (var context = Database.getEntities())
            {
                // The Include calls load the related lookups, images, defaults, requirement,
                // machines and validation together with the descriptions, so the projection below
                // reads them from memory.
                var originalElements = context.ElementDescriptions
                    .Include("ElementLookups")
                    .Include("ElementLookups.Image")
                    .Include("ElementDefaults")
                    .Include("ElementRequirement")
                    .Include("ElementRequirement.Machines")
                    .Include("ElementValidation")
                    .Where(ed => ed.AARShopCode == originalShopCode).ToList();

                // New entity objects are built rather than changing the loaded ones, so the source
                // shop's rows are left as they are and only the copies carry the new shop code.
                var newEls = originalElements.Select(e =>
                {
                    ElementDescription vm;

                    if (e is ComponentElementDescription c)
                    {
                        vm = new ComponentElementDescription
                        {
                            ComponentTypeName = c.ComponentTypeName,
                            PropertyName = c.PropertyName,
                            RequiredForUniqueness = c.RequiredForUniqueness,
                            IsUserDefined = c.IsUserDefined,
                            SearchableByDefault = c.SearchableByDefault
                        };
                    }
                    else if (e is InspectionElementDescription ie)
                    {
                        vm = new InspectionElementDescription
                        {
                            IsStatusElement = ie.IsStatusElement,
                            ScrapReasonCode = ie.ScrapReasonCode
                        };
                    }
                    else
                    {
                        return null;
                    }

                    vm.ElementID = e.ElementID;
                    vm.AARShopCode = newShopCode;
                    vm.Condition = e.Condition;
                    vm.DataType = e.DataType;
                    vm.Description = e.Description;
                    vm.DisplayName = e.DisplayName;
                    vm.GroupBy = e.GroupBy;
                    vm.OrderBy = e.OrderBy;
                    vm.Hidden = e.Hidden;
                    vm.Format = e.Format;

                    // Copied lookups keep the original ImageID, so both shops point at the same
                    // image rows rather than duplicating them.
                    vm.ElementLookups = e.ElementLookups.Select(l => new ElementLookup
                    {
                        AARShopCode = newShopCode,
                        ElementID = l.ElementID,
                        Name = l.Name,
                        Value = l.Value,
                        Condition = l.Condition,
                        ImageID = l.ImageID,
                        Index = l.Index
                    }).ToList();

                    // A requirement row and a validation row are created for every copied element.
                    // When the source had none, the null-conditional reads leave their fields
                    // null.
                    vm.ElementRequirement = new ElementRequirement
                    {
                        AARShopCode = newShopCode,
                        ElementID = e.ElementID,
                        Condition = e.ElementRequirement?.Condition,
                        ErrorMessage = e.ElementRequirement?.ErrorMessage
                    };

                    vm.ElementValidation = new ElementValidation
                    {
                        AARShopCode = newShopCode,
                        ElementID = e.ElementID,
                        Lookup = e.ElementValidation?.Lookup,
                        MaxLength = e.ElementValidation?.MaxLength,
                        MaxValue = e.ElementValidation?.MaxValue,
                        MinLength = e.ElementValidation?.MinLength,
                        MinValue = e.ElementValidation?.MinValue,
                        RegularExpression = e.ElementValidation?.RegularExpression
                    };

                    return vm;
                }).ToList();

                // Definitions that an assembly references are excluded here because they are
                // copied below as children of each assembly copy. A definition used by two
                // assemblies is therefore copied once per assembly.
                var component = context.ComponentInspectionDefinitions
                    .Where(l => l.AARShopCode == originalShopCode && !l.AssemblyInspectionDefinition_ComponentInspections.Any())
                    .ToList();
                // A local function so that standalone and nested definitions copy their element
                // links the same way. Each link gets the new shop code and keeps the element ID,
                // EnforceRequirement and LoadPreviousValue.
                List<ComponentInspectionDefinition_Elements> CopyElements(ComponentInspectionDefinition d) => d.ComponentInspectionDefinition_Elements.ToList().Select(c =>
                    new ComponentInspectionDefinition_Elements
                    {
                        AARShopCode = newShopCode,
                        ElementID = c.ElementID,
                        EnforceRequirement = c.EnforceRequirement,
                        LoadPreviousValue = c.LoadPreviousValue
                    }).ToList();
                // Copies keep the source Id. The Select is deferred and runs when AddRange
                // enumerates it, while the context is still open for the lazy reads of the element
                // links.
                var newComponent = component.Select(e => new ComponentInspectionDefinition
                {
                    AARShopCode = newShopCode,
                    ComponentTypeName = e.ComponentTypeName,
                    Description = e.Description,
                    Id = e.Id,
                    Name = e.Name,
                    ComponentInspectionDefinition_Elements = CopyElements(e)
                });

                var assembly = context.AssemblyInspectionDefinitions.Where(l => l.AARShopCode == originalShopCode)
                    .ToList();
                // The join rows copy the original AssemblyInspectionDefinitionId and
                // ComponentInspectionDefinitionId values. Each also holds a new nested
                // ComponentInspectionDefinition whose Id is not set.
                var newAssembly = assembly.Select(e => new AssemblyInspectionDefinition
                {
                    AARShopCode = newShopCode,
                    AssemblyType = e.AssemblyType,
                    Description = e.Description,
                    Id = e.Id,
                    Name = e.Name,
                    AssemblyInspectionDefinition_ComponentInspections =
                        e.AssemblyInspectionDefinition_ComponentInspections.ToList().Select(a =>
                            new AssemblyInspectionDefinition_ComponentInspections
                            {
                                ComponentTypeName = a.ComponentTypeName,
                                AssemblyInspectionDefinitionId = a.AssemblyInspectionDefinitionId,
                                ComponentInspectionDefinitionId = a.ComponentInspectionDefinitionId,
                                ComponentInspectionDefinition = new ComponentInspectionDefinition
                                {
                                    Description = a.ComponentInspectionDefinition.Description,
                                    AARShopCode = newShopCode,
                                    ComponentTypeName = a.ComponentInspectionDefinition.ComponentTypeName,
                                    Name = a.ComponentInspectionDefinition.Name,
                                    ComponentInspectionDefinition_Elements = CopyElements(a.ComponentInspectionDefinition)
                                }
                            }).ToList()
                });

                // Custom views are copied with their creator, creation date, modifier and XAML
                // data unchanged; only the shop code differs.
                var customView = context.CustomViews.Where(c => c.AARShopCode == originalShopCode).ToList();
                var newCustomView = customView.Select(c => new CustomView
                {
                    AARShopCode = newShopCode,
                    Name = c.Name,
                    Application = c.Application,
                    CreatedBy = c.CreatedBy,
                    CreationDate = c.CreationDate,
                    InspectionDefinitionName = c.InspectionDefinitionName,
                    ModifiedBy = c.ModifiedBy,
                    XamlData = c.XamlData
                });

                // Only the shop's machine number 0 is copied, and the copy keeps number 0.
                var originalMachine =
                    context.Machines.FirstOrDefault(m => m.MachineNumber == 0 && m.AARShopCode == originalShopCode);
                var newMachine = new Data.Machine()
                {
                    AARShopCode = newShopCode,
                    ApplicationType = originalMachine.ApplicationType,
                    MachineName = originalMachine.MachineName,
                    MachineNumber = originalMachine.MachineNumber
                };

                // Settings are copied only for machine number 0, matching the single machine
                // copied above.
                var originalSetting = context.Settings.Where(m => m.MachineNumber == 0 && m.AARShopCode == originalShopCode).ToList();
                var newSetting = originalSetting.Select(s => new Data.Setting
                {
                    AARShopCode = newShopCode,
                    SettingName = s.SettingName,
                    MachineNumber = s.MachineNumber,
                    SettingValue = s.SettingValue
                });

                // Every insert is staged first and then written by one SaveChanges call that also
                // receives the current user's name.
                context.ElementDescriptions.AddRange(newEls);
                context.ComponentInspectionDefinitions.AddRange(newComponent);
                context.AssemblyInspectionDefinitions.AddRange(newAssembly);
                context.CustomViews.AddRange(newCustomView);
                context.Machines.Add(newMachine);
                context.Settings.AddRange(newSetting);

                context.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Returns an element's lookup items ordered by how often each value appears in stored
        /// component element values, most used first, followed by unused lookups in name order. For
        /// example, take lookups A="1", B="2", C="3" and usage counts "2"→5, "9"→3, "1"→1. B gets
        /// 0, "9" is skipped because it has no lookup, A gets 2, and C gets 3, giving B, A, C.
        /// </summary>
        public List<LookupItem> GetLookupsOrderedByUsage(string aarShopCode, string elementId)
        {
            using (var context = Database.getEntities())
            {
                // Index -1 marks a lookup whose value has not been matched to a usage yet.
                var initialList = context.ElementLookups.Where(el => el.ElementID == elementId && el.AARShopCode == aarShopCode).Select(el => new LookupItem
                {
                    Name = el.Name,
                    Value = el.Value,
                    Index = -1
                }).ToList();

                // A null shop code counts usages from every shop. The grouping and count ordering
                // run in the database, and only the distinct values come back, most used first.
                var usages = context.ComponentElements.Where(e => e.ElementID == elementId && (aarShopCode == null || e.AARShopCode == aarShopCode))
                    .GroupBy(e => e.Value).Select(l => new { usage = l.Key, count = l.Count() }).OrderByDescending(l => l.count)
                    .Select(l => l.usage).ToList();

                var i = 0;

                foreach (var value in usages)
                {
                    var lookup = initialList.FirstOrDefault(l1 => l1.Value == value);
                    if (lookup == null) continue;
                    // The index is the value's position in the usage list, so values without a
                    // lookup leave gaps. Because the list is walked in order, i ends at the
                    // position of the last matched value.
                    lookup.Index = usages.IndexOf(value);
                    i = lookup.Index;
                }

                // Unused lookups are numbered after the last used position, alphabetically. When
                // nothing matched, i is still 0, so the first unused lookup gets 1.
                foreach (var lookup in initialList.Where(l => l.Index == -1).OrderBy(l => l.Name))
                {
                    lookup.Index = ++i;
                }

                return initialList.OrderBy(l => l.Index).ToList();
            }
        }

        /// <summary>
        /// Searches the cache across all shops and takes the first component element with this ID.
        /// It converts it with a null context, null shop and null machine, so DefaultValue is set
        /// only from a default whose shop code and machine number both equal null.
        /// </summary>
        public ElementViewModel GetElement(string elementId)
        {
            var retval = GetElements(null).OfType<ComponentElementDescriptionViewModel>().FirstOrDefault(e => e.ElementId == elementId);

            return GetComponentElement(retval, null, null);
        }
        
        /// <summary>
        /// Formats a stored value for display, reading the description straight from the database
        /// by ID across all shops. Rules apply in this order: a matching lookup's name, then a
        /// status element's index into its comma list, then the raw value when there is no format.
        /// After that come the BIT, NUM and DAT formatting rules. Any parse failure falls back to
        /// the raw value. Returns null when the ID is unknown.
        /// </summary>
        public DisplayOnlyElement GetDisplayOnlyElement(string elementId, string value, string groupBy, short? orderBy)
        {
            using (var context = Database.getEntities())
            {
                var retval = context.ElementDescriptions.FirstOrDefault(e => e.ElementID == elementId);

                if (retval == null)
                {
                    return null;
                }

                var resource = ServiceLocator.Instance.GetService<IResourceService>();

                var v = new DisplayOnlyElement()
                {
                    DataType = retval.DataType,
                    DisplayName = resource.GetValue(retval.DisplayName) ?? retval.ElementID,
                    ElementId = retval.ElementID,
                    GroupBy = retval.GroupBy,
                    OrderBy = retval.OrderBy,
                    Format = retval.Format
                };

                // The lookups are not included in the query and are read through the navigation
                // property while the context is still open.
                if (retval.ElementLookups.Any())
                {
                    var lookup = retval.ElementLookups.FirstOrDefault(l => l.Value == value);

                    if (lookup != null)
                    {
                        v.Value = lookup.Name;
                        return v;
                    }
                }

                // For a numeric status element the value is an index into Format, or into
                // "Pass,Fail,Scrap" when Format is empty. For example, "2" gives "Scrap". A
                // non-number or an index past the end, such as "5", is caught and the raw value is
                // shown.
                if (retval is InspectionElementDescription ie && ie.IsStatusElement && retval.DataType == "NUM")
                {
                    try
                    {
                        var index = int.Parse(value);
                        var text = (string.IsNullOrEmpty(retval.Format) ? "Pass,Fail,Scrap" : retval.Format).Split(',');

                        v.Value = text[index];
                        return v;
                    }
                    catch
                    {
                        v.Value = value;
                        return v;
                    }
                }

                // Without a format string no conversion is attempted, so BIT, NUM and DAT values
                // are shown as stored.
                if (string.IsNullOrEmpty(retval.Format))
                {
                    v.Value = value;
                    return v;
                }

                try
                {
                    if (retval.DataType == "BIT")
                    {
                        try
                        {
                            var b = bool.Parse(value);
                            // The format holds the false text and then the true text. For example,
                            // Format "No,Yes" with value "True" gives "Yes". A value bool.Parse
                            // rejects is shown raw.
                            var text =
                                (retval.Format ?? (bool.FalseString + "," + bool.TrueString)).Split(',');
                            v.Value = b ? text[1] : text[0];
                            return v;
                        }
                        catch
                        {
                            v.Value = value;
                            return v;
                        }
                    }

                    if (retval.DataType == "NUM")
                    {
                        // A comma in a numeric format means a list of names indexed by the value.
                        // For example, Format "Open,Closed" with value "1" gives "Closed".
                        if (retval.Format?.Contains(",") ?? false)
                        {
                            try
                            {
                                var index = int.Parse(value);
                                var text =
                                    (retval.Format ?? "Pass,Fail,Scrap").Split(
                                        ',');
                                v.Value = text[index];
                                return v;
                            }
                            catch
                            {
                                v.Value = value;
                                return v;
                            }
                        }

                        // Otherwise Format is a .NET numeric format string. For example, "0.00"
                        // turns "3.14159" into "3.14". double.Parse uses the current culture, and
                        // a parse failure is caught by the outer catch.
                        v.Value = double.Parse(value).ToString(retval.Format);
                        return v;
                    }

                    if (retval.DataType == "DAT")
                    {
                        // The date is parsed with the current culture and re-formatted with
                        // Format, for example "yyyy-MM-dd".
                        v.Value = DateTime.Parse(value).ToString(retval.Format);
                        return v;
                    }
                }
                catch { }

                // Reached after a caught parse failure or for any other data type: the stored
                // value is shown unchanged.
                v.Value = value;

                return v;
            }
        }

        #region Component Element Stuff
        /// <summary>
        /// GetElements has already filtered by shop, so the shop test in the predicate only repeats
        /// that filter. A null shop code searches every shop and takes the first match.
        /// </summary>
        public ElementViewModel GetComponentElementDescription(string elementId, IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>()
                .FirstOrDefault(ed => (aarShopCode == null || ed.AarShopCode == aarShopCode) && ed.ElementId == elementId);

            return GetComponentElement(retval, context, aarShopCode, machineNumber);
        }

        /// <summary>
        /// Elements are sorted by GroupBy and then OrderBy, with a null OrderBy treated as
        /// short.MaxValue so those elements come last in their group. Each is converted with no
        /// machine number.
        /// </summary>
        public IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(IConditionContext context, string aarShopCode, string propertyName)
        {
            var v = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>().Where(e=>e.PropertyName == propertyName).OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).Select(e => GetComponentElement(e, context, aarShopCode)).ToList();

            return v;
        }
        
        /// <summary>
        /// The component type comparison ignores case using invariant culture rules, unlike
        /// GetComponentProperties, which compares exactly.
        /// </summary>
        public IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(string componentType, IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>().Where(ed => ed.ComponentType.Equals(componentType, StringComparison.InvariantCultureIgnoreCase)).OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue)
                .Select(e => GetComponentElement(e, context, aarShopCode, machineNumber)).ToList();

            return retval;
        }

        public IEnumerable<ComponentElementViewModel> GetComponentElementDescriptions(IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>().OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue)
                .Select(e => GetComponentElement(e, context, aarShopCode, machineNumber)).ToList();

            return retval;
        }

        /// <summary>
        /// A null or empty componentType means all types. Elements without a property name are
        /// skipped. The names come back in display order and may repeat when several elements share
        /// one.
        /// </summary>
        public IEnumerable<string> GetComponentProperties(string aarShopCode, string componentType)
        {
            var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>()
                .Where(ed => (string.IsNullOrEmpty(componentType) || ed.ComponentType == componentType) && !string.IsNullOrEmpty(ed.PropertyName))
                .OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).Select(ed => ed.PropertyName).ToList();

            return retval;
        }
        /// <summary>
        /// Turns a cached component view model into a view model bound to the caller's condition
        /// context, parsing Condition, Hidden, lookup conditions and Requirement again. A failed
        /// Condition parse becomes an empty Condition, a failed Hidden parse becomes "true", and a
        /// failed Requirement parse becomes "false"; each failure is logged. Returns null for a
        /// null input.
        /// </summary>
        private ComponentElementViewModel GetComponentElement(ComponentElementDescriptionViewModel e, IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            try
            {
                if (e == null) return null;

                var v = new ComponentElementViewModel()
                {
                    AarShopCode = e.AarShopCode,
                    ComponentTypeName = e.ComponentType,
                    DataType = e.DataType,
                    DisplayName = e.DisplayName,
                    Description = e.Description,
                    ElementId = e.ElementId,
                    PropertyName = e.PropertyName,
                    Validations = e.Validation
                };

                try
                {
                    // The cached Condition holds only the expression text; parsing it against the
                    // real context here is what lets it refer to the caller's values.
                    v.Condition = e.Condition?.Expression == null ? new Condition() : ConditionParser.Parse(context, e.Condition.Expression);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    v.Condition = new Condition();
                }

                try
                {
                    v.Hidden = e.Hidden?.Expression == null ? new Condition() : ConditionParser.Parse(context, e.Hidden.Expression);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // Falling back to "true" hides the element when its hide rule cannot be
                    // parsed.
                    v.Hidden = ConditionParser.Parse(context, "true");
                }
                v.Format = e.Format;
                // Lookup conditions are parsed without their own try block, so a failure here
                // reaches the outer catch, is written to the console and is rethrown.
                v.Lookups = new ObservableCollection<LookupItem>(e.Lookups.Select(el => new LookupItem
                {
                    Condition = string.IsNullOrWhiteSpace(el.Condition) ? null : ConditionParser.Parse(context, el.Condition),
                    Name = el.Name,
                    Index = el.Index,
                    Image = el.Image,
                    Value = el.Value
                }));
                v.RequiredForUniqueness = e.RequiredForUniqueness;
                v.RequirementCondition = e.Requirement?.Condition;
                // The stored condition applies when machineNumber is 0 or when the element's
                // requirement lists this shop and machine; otherwise the requirement becomes
                // "false". For example, with condition "X > 0" and machines [(A, 3)], shop A
                // machine 3 gets "X > 0" and machine 4 gets "false".
                var requirementValue = (e.Requirement?.Condition != null && (machineNumber == 0 || (e.Requirement.Machines.Any(m => m.ShopCode == aarShopCode && m.MachineNumber == machineNumber))))
                    ? e.Requirement.Condition
                    : "false";
                try
                {
                    // Requirement stays null only when the element has no requirement condition at
                    // all. Otherwise it is a parsed condition, possibly the literal "false" chosen
                    // above.
                    v.Requirement = e.Requirement?.Condition == null ? null : ConditionParser.Parse(context, requirementValue);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    v.Requirement = ConditionParser.Parse(context, "false");
                }

                // The default must match shop, machine number and element ID exactly. The cached
                // list may hold other shops' defaults because it was built by element ID alone.
                v.DefaultValue = e.DefaultValues.FirstOrDefault(d =>
                {
                    return d.AarShopCode == aarShopCode &&
                           d.MachineNumber == machineNumber && d.ElementId == e.ElementId;
                })?.Value;

                return v;
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc);
                // throw; rethrows the same exception object with its original stack trace after
                // the console write.
                throw;
            }
        }

        #endregion

        #region Inspection Element Stuff

        /// <summary>
        /// Every element is built with enforceRequirement false, so each Requirement that is
        /// created parses the literal "false".
        /// </summary>
        public IEnumerable<InspectionElementViewModel> GetInspectionElementDescriptions(IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            var retval = GetElements(aarShopCode).OfType<InspectionElementDescriptionViewModel>().OrderBy(e=>e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue)
                .Select(e => GetInspectionElement(e, context, false)).ToList();

            return retval;
        }

        /// <summary>
        /// Loads a component inspection definition by name and shop straight from the database. It
        /// converts each linked element with the entity-based GetInspectionElement, then sorts by
        /// GroupBy and OrderBy. Returns null when no definition matches.
        /// </summary>
        public IEnumerable<InspectionElementViewModel> GetComponentInspectionElementDescriptions(string definitionName, IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            using (var cntx = Database.getEntities())
            {
                // The Include paths load each linked element's lookups, defaults, requirement
                // machines and validation with the definition, so the conversion reads them
                // without separate queries.
                var def = cntx.ComponentInspectionDefinitions
                    .Include("ComponentInspectionDefinition_Elements.ElementDescription.ElementLookups")
                    .Include("ComponentInspectionDefinition_Elements.ElementDescription.ElementDefaults")
                    .Include("ComponentInspectionDefinition_Elements.ElementDescription.ElementRequirement.Machines")
                    .Include("ComponentInspectionDefinition_Elements.ElementDescription.ElementValidation")
                    .Where(ed => ed.AARShopCode == aarShopCode)
                    .FirstOrDefault(it => it.AARShopCode == aarShopCode && it.Name == definitionName);

                var retval = def?.ComponentInspectionDefinition_Elements
                    .Select(ed =>
                    {
                        var e = ed.ElementDescription;
                        // && binds tighter than ||, so the requirement is enforced when the link
                        // says so, or when a machine number is given and that machine appears in
                        // the element's requirement machines. For example, EnforceRequirement
                        // false with machine 7 listed gives true. The machine test compares only
                        // numbers, not shop codes.
                        var requirement = ed.EnforceRequirement ||
                                          machineNumber != null && (ed.ElementDescription.ElementRequirement?.Machines
                                                                        .Any(m => m.MachineNumber == machineNumber.Value) ??
                                                                    false);
                        // This calls the public overload that takes the entity, so display text is
                        // resolved from resources here rather than taken from the cache.
                        return GetInspectionElement(e, context, requirement);
                    })
                    .OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).ToList();

                return retval;
            }
        }

        /// <summary>
        /// Returns the newest inspection value per element ID across all given components, each
        /// built through GetComponentInspectionElement with no condition context.
        /// </summary>
        public IEnumerable<ComponentInspectionElementViewModel> GetComponentInspectionElements(params ComponentViewModel[] components)
        {
            using (var cntx = Database.getEntities())
            {
                // The ID sequence is deferred and used as a Contains filter inside the query
                // below.
                var componentIds = components.Select(c => c.Id);

                // get the most recent inspection values for all registered components
                var ces = cntx.ComponentInspectionElements
                    .AsNoTracking()
                    .Where(ce => componentIds.Contains(ce.ComponentInspection.ComponentID))
                    .OrderByDescending(ce => ce.ComponentInspection.Timestamp)
                    .GroupBy(ce => ce.ElementID)
                    .Select(g => g.FirstOrDefault())
                    .Select(ce => new {ce.ElementID, ce.ComponentInspection.ComponentID, ce.Value}).ToList();

                var retval = new List<ComponentInspectionElementViewModel>();

                foreach (var ce in ces)
                {
                    // A null context means conditions are parsed without any values to refer to.
                    retval.Add(GetComponentInspectionElement(ce.ElementID, ce.ComponentID, ce.Value, null));
                }

                return retval;
            }
        }

        /// <summary>
        /// Builds an inspection element view model carrying a component's ID and value. It looks
        /// the description up in the cached list across all shops by element ID. Condition is null
        /// when there is no expression, while Hidden falls back to an empty Condition. Requirement
        /// parses the stored condition whenever it is not blank, with no machine check.
        /// </summary>
        private ComponentInspectionElementViewModel GetComponentInspectionElement(string elementId, Guid componentId, string value, IConditionContext context)
        {
            var ie = AllElements.OfType<InspectionElementDescriptionViewModel>().FirstOrDefault(d => d.ElementId == elementId);

            var retval = new ComponentInspectionElementViewModel()
            {
                AarShopCode = ie.AarShopCode,
                DataType = ie.DataType,
                DisplayName = ie.DisplayName,
                ElementId = ie.ElementId,
                IsStatusElement = ie.IsStatusElement,
                ScrapCode = ie.ScrapReasonCode,
                GroupBy = ie.GroupBy,
                OrderBy = ie.OrderBy,
                Format = ie.Format,
                Condition = ie.Condition?.Expression == null ? null : ConditionParser.Parse(context, ie.Condition.Expression),
                Hidden = ie.Hidden?.Expression == null ? new Condition() : ConditionParser.Parse(context, ie.Hidden.Expression),
                Lookups = new ObservableCollection<LookupItem>(ie.Lookups.Select(el => new LookupItem
                {
                    Condition = string.IsNullOrEmpty(el.Condition) ? null : ConditionParser.Parse(context, el.Condition),
                    Name = el.Name,
                    Index = el.Index,
                    Image = el.Image == null
                        ? null
                        : new ImageViewModel
                        {
                            Name = el.Image.Name,
                            Format = el.Image.Format,
                            Source = el.Image.Source,
                            Id = el.Image.Id,
                            Image = el.Image.Image
                        },
                    Value = el.Value
                })),
                Validations = ie.Validation,
                RequirementCondition = ie.Requirement?.Condition,
                Requirement = string.IsNullOrWhiteSpace(ie.Requirement?.Condition) ? null : ConditionParser.Parse(context, ie.Requirement.Condition),
                ComponentId = componentId,
                Value = value
            };

            return retval;
        }

        /// <summary>
        /// Loads a machine inspection definition by Guid and shop and converts its elements the
        /// same way as GetComponentInspectionElementDescriptions. It returns null when no
        /// definition matches. A query failure of type EntityCommandExecutionException is rethrown
        /// with a fixed message and without the original as inner exception. Any other exception is
        /// written to debug output and also gives null.
        /// </summary>
        public IEnumerable<InspectionElementViewModel> GetMachineInspectionElementDescriptions(Guid definition, IConditionContext context, string aarShopCode, short? machineNumber = null)
        {
            try
            {
                using (var cntx = Database.getEntities())
                {
                    var def = cntx.MachineInspectionDefinitions
                        .Include("MachineInspectionDefinition_Elements.InspectionElementDescription.ElementLookups")
                        .Include("MachineInspectionDefinition_Elements.InspectionElementDescription.ElementDefaults")
                        .Include("MachineInspectionDefinition_Elements.InspectionElementDescription.ElementRequirement.Machines")
                        .Include("MachineInspectionDefinition_Elements.InspectionElementDescription.ElementValidation")
                        .Where(ed => ed.AarShopCode == aarShopCode)
                        .FirstOrDefault(x => x.AarShopCode == aarShopCode && x.Id == definition);

                    var retval = def?.MachineInspectionDefinition_Elements
                        .Select(ed =>
                        {
                            var e = ed.InspectionElementDescription;
                            // The requirement is enforced when the definition link says so, or
                            // when the given machine number appears among the element's
                            // requirement machines, comparing numbers only.
                            var requirement = ed.EnforceRequirement ||
                                              machineNumber != null && (ed.InspectionElementDescription.ElementRequirement?.Machines
                                                                            .Any(m => m.MachineNumber == machineNumber.Value) ??
                                                                        false);
                            return GetInspectionElement(e, context, requirement);
                        })
                        .OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).ToList();

                    return retval;
                }
            }
            catch (EntityCommandExecutionException)
            {
                throw new EntityCommandExecutionException("Wrong version of MachineInspections");
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Converts a cached inspection view model with the caller's context. DisplayName was
        /// resolved when the cache was built, and Description is not set here. The requirement's
        /// own condition is parsed only when enforceRequirement is true; otherwise the literal
        /// "false" is parsed. Cached entries always carry a Requirement object from GetElements.
        /// </summary>
        private InspectionElementViewModel GetInspectionElement(InspectionElementDescriptionViewModel e, IConditionContext context, bool enforceRequirement)
        {
            var resource = ServiceLocator.Instance.GetService<IResourceService>();

            var v = new InspectionElementViewModel()
            {
                AarShopCode = e.AarShopCode,
                DataType = e.DataType,
                DisplayName = e.DisplayName,
                ElementId = e.ElementId,
                IsStatusElement = e.IsStatusElement,
                ScrapCode = e.ScrapReasonCode,
                GroupBy = e.GroupBy,
                OrderBy = e.OrderBy,
                Format = e.Format,
                Condition = e.Condition?.Expression == null ? null : ConditionParser.Parse(context, e.Condition.Expression),
                Hidden = e.Hidden?.Expression == null ? new Condition() : ConditionParser.Parse(context, e.Hidden.Expression),
                Lookups = new ObservableCollection<LookupItem>(e.Lookups.Select(el => new LookupItem
                {
                    Condition = string.IsNullOrEmpty(el.Condition) ? null : ConditionParser.Parse(context, el.Condition),
                    Name = el.Name,
                    Index = el.Index,
                    Image = el.Image == null
                        ? null
                        : new ImageViewModel
                        {
                            Name = el.Image.Name,
                            Format = el.Image.Format,
                            Source = el.Image.Source,
                            Id = el.Image.Id,
                            Image = el.Image.Image
                        },
                    Value = el.Value
                })),
                Validations = e.Validation,
                RequirementCondition = e.Requirement?.Condition,
                Requirement =
                    e.Requirement == null
                        ? null
                        : ConditionParser.Parse(context,
                            e.Requirement != null && enforceRequirement ? e.Requirement.Condition : "false"),
            };

            return v;
        }

        /// <summary>
        /// Converts an inspection description entity directly, resolving DisplayName and
        /// Description through the resource service with the element ID as fallback. Unlike the
        /// cached path, Validations is null when the entity has no validation row. Lookup images
        /// are read through the entity's Image navigation. The requirement uses the same
        /// enforce-or-"false" rule as the private overload.
        /// </summary>
        public InspectionElementViewModel GetInspectionElement(Data.InspectionElementDescription e,
            IConditionContext context, bool enforceRequirement)
        {
            var resource = ServiceLocator.Instance.GetService<IResourceService>();

            var v = new InspectionElementViewModel()
            {
                AarShopCode = e.AARShopCode,
                DataType = e.DataType,
                DisplayName = resource.GetValue(e.DisplayName) ?? e.ElementID,
                Description = resource.GetValue(e.Description) ?? e.ElementID,
                ElementId = e.ElementID,
                IsStatusElement = e.IsStatusElement,
                ScrapCode = e.ScrapReasonCode,
                GroupBy = e.GroupBy,
                OrderBy = e.OrderBy,
                Format = e.Format,
                Condition = e.Condition == null ? null : ConditionParser.Parse(context, e.Condition),
                Hidden = e.Hidden == null ? new Condition() : ConditionParser.Parse(context, e.Hidden),
                Lookups = new ObservableCollection<LookupItem>(e.ElementLookups.Select(el => new LookupItem
                {
                    Condition = string.IsNullOrEmpty(el.Condition) ? null : ConditionParser.Parse(context, el.Condition),
                    Name = el.Name,
                    Index = el.Index,
                    Image = el.Image == null
                        ? null
                        : new ImageViewModel
                        {
                            Id = el.ImageID,
                            Name = el.Image.Name,
                            Format = el.Image.Format,
                            Image = el.Image.Image1,
                            Source = el.Image.Source
                        },
                    Value = el.Value
                })),
                Validations = e.ElementValidation == null
                    ? null
                    : new ElementValidationViewModel()
                    {
                        MinLength = e.ElementValidation.MinLength,
                        MaxLength = e.ElementValidation.MaxLength,
                        MinValue = e.ElementValidation.MinValue,
                        MaxValue = e.ElementValidation.MaxValue,
                        Lookup = e.ElementValidation.Lookup,
                        RegularExpression = e.ElementValidation.RegularExpression
                    },
                RequirementCondition = e.ElementRequirement?.Condition,
                Requirement = e.ElementRequirement == null ? null : ConditionParser.Parse(context,
                    e.ElementRequirement != null && enforceRequirement
                        ? e.ElementRequirement.Condition
                        : "false"),
            };

            return v;
        }

        #endregion
        
        
        /// <summary>
        /// Given an element ID, returns the default value for this element, as defined
        /// on the ElementDescription table (see Form Editor).  If there is not a default value for this
        /// element, this method will return null
        /// </summary>
        /// <param name="elementId"></param>
        /// <returns></returns>
        public string GetDefaultValue(string elementId, string aarShopCode, short machineNumber)
        {
            // GetElements has already filtered by shop; the first element with this ID of either
            // type is used.
            var elem = GetElements(aarShopCode).FirstOrDefault(e => e.ElementId == elementId);
            if (elem == null) return null;

            // Only a default with exactly this shop, machine and element ID counts. For example, a
            // default stored for machine 0 is not returned when machine 5 is asked for.
            var retval = elem.DefaultValues.FirstOrDefault(d =>
            
                    (d.AarShopCode == aarShopCode)
                    && (d.MachineNumber == machineNumber)
                    && (d.ElementId == elem.ElementId)
            )?.Value;

            return retval;
        }

        

        /// <summary>
        /// Sets a list of machine specific settings for elements.
        /// </summary>
        /// <param name="settings"></param>
        public void SetElementMachineSettings(IEnumerable<ElementMachineSetting> settings)
        {
            // One context serves the whole batch. Every element of every shop is loaded with
            // defaults and requirement machines, and all changes are written by one SaveChanges at
            // the end. AllElements is not reset here, so cached defaults and machines keep their
            // earlier state until a save method clears the cache.
            using (var context = Database.getEntities())
            {
                var elements = context.ElementDescriptions
                    .Include("ElementDefaults")
                    .Include("ElementRequirement.Machines")
                    .ToList();

                foreach (var s in settings)
                {
                    // Find the element that needs to be changed
                    var e = elements.FirstOrDefault(ed => ed.AARShopCode == s.AarShopCode && ed.ElementID == s.ElementId);

                    // An unknown element is skipped; the other settings in the list are still saved.
                    if (e == null) continue;

                    // Deal with the requirement...
                    if (e.ElementRequirement != null)
                    {
                        // Machine links are changed only when the element already has a
                        // requirement row; without one, the Required flag of the setting has no
                        // effect.
                        var machine =
                            e.ElementRequirement.Machines.FirstOrDefault(m =>
                                m.AARShopCode == s.AarShopCode && m.MachineNumber == s.MachineNumber);
                        // If the value is not required, but it's been stored in the DB then delete it.
                        if (!s.Required && machine != null)
                        {
                            e.ElementRequirement.Machines.Remove(machine);
                        }
                        else if (s.Required && machine == null)
                        {
                            // Otherwise, is it required, but not in the database--needs to be added.
                            e.ElementRequirement.Machines.Add(new ElementRequirement_Machines
                            {
                                AARShopCode = s.AarShopCode,
                                MachineNumber = s.MachineNumber,
                                ElementID = s.ElementId
                            });
                        }
                    }

                    // Deal with the default
                    if (e.ElementDefaults != null)
                    {
                        // Four cases follow. With a null new value and an existing row, the row is
                        // removed. With a new value and no row, a row is added. With both present,
                        // the value is overwritten even if equal. With neither, nothing happens.
                        var defaultValue = e.ElementDefaults.FirstOrDefault(d =>
                            d.AARShopCode == s.AarShopCode && d.MachineNumber == s.MachineNumber);

                        // No default set and there is a something in the DB, delete the one in the DB
                        if (s.DefaultValue == null && defaultValue != null)
                        {
                            e.ElementDefaults.Remove(defaultValue);
                        }
                        else if (s.DefaultValue != null && defaultValue == null)
                        {
                            // Default is set, but we don't have one in the database, so add it here.
                            e.ElementDefaults.Add(new ElementDefault
                            {
                                AARShopCode = e.AARShopCode,
                                ElementID = e.ElementID,
                                MachineNumber = s.MachineNumber,
                                Value = s.DefaultValue
                            });
                        }
                        else if (defaultValue != null)
                        {
                            // Default is different, so update it
                            defaultValue.Value = s.DefaultValue;
                        }
                    }
                }

                context.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Same per-element rules as the batch overload, but it queries only the one element and
        /// saves immediately. It returns without saving when the element is not found.
        /// </summary>
        public void SetElementMachineSettings(ElementMachineSetting s)
        {
            using (var context = Database.getEntities())
            {
                // Find the element that needs to be changed
                var e = context.ElementDescriptions
                    .Include("ElementDefaults")
                    .Include("ElementRequirement.Machines")
                    .FirstOrDefault(ed => ed.AARShopCode == s.AarShopCode && ed.ElementID == s.ElementId);

                // An unknown shop and element pair is ignored without an error.
                if (e == null) return;

                // Deal with the requirement...
                if (e.ElementRequirement != null)
                {
                    var machine =
                        e.ElementRequirement.Machines.FirstOrDefault(m =>
                            m.AARShopCode == s.AarShopCode && m.MachineNumber == s.MachineNumber);

                    // If the value is not required, but it's been stored in the DB then delete it.
                    if (!s.Required && machine != null)
                    {
                        e.ElementRequirement.Machines.Remove(machine);
                    }
                    else if (s.Required && machine == null)
                    {
                        // Otherwise, is it required, but not in the database--needs to be added.
                        e.ElementRequirement.Machines.Add(new ElementRequirement_Machines
                        {
                            AARShopCode = s.AarShopCode,
                            MachineNumber = s.MachineNumber,
                            ElementID = s.ElementId
                        });
                    }
                }

                // Deal with the default
                if (e.ElementDefaults != null)
                {
                    // The default is matched by shop and machine within this element's defaults;
                    // the element ID is implied by the navigation.
                    var defaultValue =
                        e.ElementDefaults.FirstOrDefault(d =>
                            d.AARShopCode == s.AarShopCode && d.MachineNumber == s.MachineNumber);

                    // No default set and there is a something in the DB, delete the one in the DB
                    if (s.DefaultValue == null && defaultValue != null)
                    {
                        e.ElementDefaults.Remove(defaultValue);
                    }
                    else if (s.DefaultValue != null && defaultValue == null)
                    {
                        // Default is set, but we don't have one in the database, so add it here.
                        e.ElementDefaults.Add(new ElementDefault
                        {
                            AARShopCode = e.AARShopCode,
                            ElementID = e.ElementID,
                            MachineNumber = s.MachineNumber,
                            Value = s.DefaultValue
                        });
                    }
                    else if (defaultValue != null)
                    {
                        // Default is different, so update it
                        defaultValue.Value = s.DefaultValue;
                    }
                }

                // This write also leaves AllElements unchanged, so cached defaults and machine
                // links can differ from the database until the cache is cleared.
                context.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Gets a list of element IDs that are explicitly required for this machine.  Note that this
        /// method does NOT return elements that are required on machine zero.  If an elementId is the
        /// list, that means that this machine must be configured to populate the element when data is
        /// recorded.
        /// </summary>
        /// <param name="aarShopCode"></param>
        /// <param name="machineNumber"></param>
        /// <returns></returns>
        public IEnumerable<string> GetMachineRequiredElements(string aarShopCode, short machineNumber)
        {
            // Reads the link table directly, so only machines explicitly listed for an element
            // appear. A machine is not treated as inheriting machine 0's requirements here.
            using (var context = Database.getEntities())
            {
                var retval = context.ElementRequirement_Machines.Where(erm =>
                        erm.AARShopCode == aarShopCode
                        && erm.MachineNumber == machineNumber)
                    .Select(erm => erm.ElementID)
                    .ToList();

                return retval;
            }
        }

        /// <summary>
        /// Checks stored component values, component inspection values and assembly component
        /// defaults in that order, stopping at the first hit. The last check matches on element ID
        /// alone, across all shops.
        /// </summary>
        public bool InUse(string elementId, string aarShopcode)
        {
            using (var ctx = Database.getEntities())
            {
                var exists = ctx.ComponentElements.Any(ce => ce.AARShopCode == aarShopcode && ce.ElementID == elementId);
                if (exists) return true;

                exists = ctx.ComponentInspectionElements.Any(cie => cie.AARShopCode == aarShopcode && cie.ElementID == elementId);
                if (exists) return true;

                exists = ctx.AssemblyConfiguration_ComponentDefaults.Any(d => d.ElementId == elementId);
                if (exists) return true;

                return false;
            }
        }

        /// <summary>
        /// Returns the cached view model objects themselves in a new list, so changes a caller
        /// makes to them also change the cache entries. Any exception is written to the console and
        /// gives null.
        /// </summary>
        public IEnumerable<ElementDescriptionViewModel> GetEditableComponentElementDescriptions(string aarShopCode, string componentTypeName = null)
        {
            try
            {
                var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>()
                    .Where(e => componentTypeName == null || e.ComponentType == componentTypeName)
                    .OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).ToList();
                return retval;
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }
        /// <summary>
        /// Same pattern as the component version: cached inspection view models in display order,
        /// or null after a console-logged exception.
        /// </summary>
        public IEnumerable<ElementDescriptionViewModel> GetEditableInspectionElementDescriptions(string aarShopCode)
        {
            try
            {
                var retval = GetElements(aarShopCode).OfType<InspectionElementDescriptionViewModel>().OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue).ToList();

                return retval;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }
        /// <summary>
        /// Returns the first cached component element with this ID for the shop, or null when there
        /// is none or an exception occurs.
        /// </summary>
        public ElementDescriptionViewModel GetEditableComponentElementDescription(string elementId, string aarShopCode)
        {
            try
            {
                var retval = GetElements(aarShopCode).OfType<ComponentElementDescriptionViewModel>().Where(ed => ed.ElementId == elementId).OrderBy(e => e.GroupBy).ThenBy(e => e.OrderBy ?? short.MaxValue)
                    .FirstOrDefault();

                return retval;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return null;
            }
        }
        /// <summary>
        /// Inserts or updates one element for a shop. isNew must agree with whether the element
        /// exists, otherwise FailedToSaveElementException is thrown. The entity type follows the
        /// view model type. Fields are mapped by SetElementDescription, which replaces the lookup
        /// list. Display texts are saved as resources under the current culture, and afterwards the
        /// cache is cleared so the next read reloads.
        /// </summary>
        public void SaveEditableElementDescription(ElementDescriptionViewModel e, bool isNew, string shopCode)
        {
            using (var context = Database.getEntities())
            {
                // This overwrites the shop code on the caller's view model object, so it also
                // carries the new shop afterwards.
                e.AarShopCode = shopCode;

                // The related collections are loaded because SetElementDescription reads and
                // replaces lookups, requirement and validation on the entity.
                var elem = context.ElementDescriptions.Include("ElementLookups").Include("ElementLookups.Image")
                    .Include("ElementDefaults").Include("ElementRequirement").Include("ElementRequirement.Machines")
                    .Include("ElementValidation").Where(ed => ed.ElementID == e.ElementId && ed.AARShopCode == shopCode).ToList();

                if (isNew && elem.Any())
                {
                    throw new FailedToSaveElementException("An element already exists with that ID.");
                }
                
                if (!isNew && !elem.Any())
                {
                    throw new FailedToSaveElementException("That element was not found in the database.");
                }

                if (!elem.Any())
                {
                    // Only component and inspection view models create an entity here; for any
                    // other type the list stays empty and the loop below does nothing.
                    switch (e)
                    {
                        case ComponentElementDescriptionViewModel _:
                            elem.Add(new ComponentElementDescription());
                            break;
                        case InspectionElementDescriptionViewModel _:
                            elem.Add(new InspectionElementDescription());
                            break;
                    }
                }

                foreach (var element in elem)
                {
                    var dbDescription = element;
                    dbDescription.AARShopCode = e.AarShopCode;

                    // Set Element Type information here
                    switch (e)
                    {
                        case ComponentElementDescriptionViewModel ce:
                            ((ComponentElementDescription)dbDescription).ComponentTypeName = ce.ComponentType;
                            ((ComponentElementDescription)dbDescription).PropertyName = ce.PropertyName;
                            ((ComponentElementDescription)dbDescription).RequiredForUniqueness = ce.RequiredForUniqueness;
                            ((ComponentElementDescription)dbDescription).IsUserDefined = true;
                            ((ComponentElementDescription)dbDescription).SearchableByDefault = false;
                            ((ComponentElementDescription)dbDescription).AARShopCode = shopCode;
                            break;
                        case InspectionElementDescriptionViewModel ie:
                            ((InspectionElementDescription)dbDescription).IsStatusElement = ie.IsStatusElement;
                            ((InspectionElementDescription)dbDescription).ScrapReasonCode = ie.ScrapReasonCode;
                            ((InspectionElementDescription)dbDescription).AARShopCode = shopCode;
                            break;
                        default:
                            throw new FailedToSaveElementException("Unknown element type detected.");
                    }

                    // Validation is cleared first, so an element whose validation fields are all
                    // empty ends up with no validation attached. SetElementDescription attaches a
                    // new one only when some field is set.
                    dbDescription.ElementValidation = null;

                    // The default removeLookupsIfMissing of true makes the entity's lookups
                    // exactly the view model's lookups.
                    SetElementDescription(e, ref dbDescription);

                    if (isNew)
                    {
                        context.ElementDescriptions.Add(dbDescription);
                    }

                    var resource = ServiceLocator.Instance.GetService<IResourceService>();
                    // The resource key is the entity's DisplayName, which SetElementDescription
                    // has just set to ElementID + "_DisplayName". Text equal to "Resource not
                    // set." is not saved. The culture comes from the "Culture" setting, falling
                    // back to the resource service's default culture.
                    if(e.DisplayName != "Resource not set.") resource.SaveResource(Settings.GetString("Culture", resource.DefaultCulture), dbDescription.DisplayName, e.DisplayName);
                    if(e.Description != "Resource not set.") resource.SaveResource(Settings.GetString("Culture", resource.DefaultCulture), dbDescription.Description, e.Description);
                }

                // Unlike the machine setting methods, this SaveChanges call passes no user name.
                context.SaveChanges();

                //Make sure we have a fresh element list next time we need to query it
                AllElements = null;
            }
        }
        /// <summary>
        /// Saves many elements; each is matched by element ID and shop, and existing lookups are kept
        /// and updated rather than replaced.
        /// </summary>
        public void SaveEditableElementDescriptions(IEnumerable<ElementDescriptionViewModel> elements)
        {
            // Every element of every shop is loaded once with its related rows, and each incoming
            // view model is matched against that list in memory.
            using (var context = Database.getEntities())
            {
                var allElements = context.ElementDescriptions.Include("ElementLookups")
                    .Include("ElementLookups.Image")
                    .Include("ElementDefaults").Include("ElementRequirement").Include("ElementRequirement.Machines")
                    .Include("ElementValidation").ToList();

                foreach (var e in elements)
                {
                    // Set when no stored element matches, so the new entity is added to the
                    // context after mapping.
                    var isNew = false;
                    // An element is keyed by its ID and its shop.
                    var dbDescription = allElements.FirstOrDefault(d => d.ElementID == e.ElementId && d.AARShopCode == e.AarShopCode);

                    // The view model's type decides the entity type for new elements. An existing
                    // entity is cast to the same type, so a stored element of the other type would
                    // fail the cast.
                    switch (e)
                    {
                        case ComponentElementDescriptionViewModel ce:
                            if (dbDescription == null)
                            {
                                dbDescription = new ComponentElementDescription();
                                isNew = true;
                            }
                            ((ComponentElementDescription)dbDescription).ComponentTypeName = ce.ComponentType;
                            ((ComponentElementDescription)dbDescription).PropertyName = ce.PropertyName;
                            ((ComponentElementDescription)dbDescription).RequiredForUniqueness = ce.RequiredForUniqueness;
                            ((ComponentElementDescription)dbDescription).IsUserDefined = true;
                            ((ComponentElementDescription)dbDescription).SearchableByDefault = false;
                            break;
                        case InspectionElementDescriptionViewModel ie:
                            if (dbDescription == null)
                            {
                                dbDescription = new InspectionElementDescription();
                                isNew = true;
                            }
                            ((InspectionElementDescription)dbDescription).IsStatusElement = ie.IsStatusElement;
                            ((InspectionElementDescription)dbDescription).ScrapReasonCode = ie.ScrapReasonCode;
                            break;
                        default:
                            throw new FailedToSaveElementException("Unknown element type detected.");
                    }

                    dbDescription.ElementValidation = null;

                    // Passing false keeps stored lookups that the view model does not list; listed
                    // ones are updated or added by value.
                    SetElementDescription(e, ref dbDescription, false);

                    if (isNew)
                    {
                        context.ElementDescriptions.Add(dbDescription);
                    }

                    var resource = ServiceLocator.Instance.GetService<IResourceService>();
                    // Resource texts are saved per element as in the single-element save, skipping
                    // the "Resource not set." text.
                    if (e.DisplayName != "Resource not set.") resource.SaveResource(Settings.GetString("Culture", resource.DefaultCulture), dbDescription.DisplayName, e.DisplayName);
                    if (e.Description != "Resource not set.") resource.SaveResource(Settings.GetString("Culture", resource.DefaultCulture), dbDescription.Description, e.Description);
                }

                context.SaveChanges();

                //Make sure we have a fresh element list next time we need to query it
                AllElements = null;
            }
        }

        /// <summary>
        /// Returns each component property name once, across all shops, read directly from the
        /// database rather than the cache.
        /// </summary>
        public IEnumerable<string> GetComponentElementDescriptionPropertyNames()
        {
            using (var ctx = Database.getEntities())
            {
                var retval = ctx.ElementDescriptions.OfType<ComponentElementDescription>().OrderBy(e => e.GroupBy)
                    .ThenBy(e => e.OrderBy ?? short.MaxValue).Select(d => d.PropertyName).Distinct().ToList();
                return retval;
            }
        }
        /// <summary>
        /// Copies a view model onto an entity. Scalar fields and the Condition and Hidden
        /// expression text are copied. Validation is attached only when some field is set, and the
        /// requirement is replaced only when its condition is not empty. Lookups are merged or
        /// replaced depending on removeLookupsIfMissing. Finally the resource keys are set to
        /// ElementID + "_DisplayName" and ElementID + "_Description"; for example, "Weight" gives
        /// "Weight_DisplayName".
        /// </summary>
        private void SetElementDescription(ElementDescriptionViewModel e, ref ElementDescription dbDescription, bool removeLookupsIfMissing = true)
        {
            if (e == null) return;

            dbDescription.AARShopCode = e.AarShopCode;
            dbDescription.ElementID = e.ElementId;
            dbDescription.DataType = e.DataType;
            dbDescription.GroupBy = e.GroupBy;
            dbDescription.OrderBy = e.OrderBy;
            dbDescription.Format = e.Format;
            dbDescription.Condition = e.Condition?.Expression;
            dbDescription.Hidden = e.Hidden?.Expression;
            // These fill blank keys early; the end of the method assigns both keys from the
            // element ID again.
            if(string.IsNullOrEmpty(dbDescription.Description)) dbDescription.Description = dbDescription.ElementID + "_Description";
            if(string.IsNullOrEmpty(dbDescription.DisplayName)) dbDescription.DisplayName = dbDescription.ElementID + "_DisplayName";

            // Deal with ElementValidation
            if (e.Validation != null)
            {
                // Empty strings count as unset for the min and max values and the expression,
                // while the lengths and Lookup count as set whenever they are not null. For
                // example, MinLength 0 alone still creates a validation row.
                if (!string.IsNullOrEmpty(e.Validation.MinValue) ||
                    !string.IsNullOrEmpty(e.Validation.MaxValue) ||
                    !string.IsNullOrEmpty(e.Validation.RegularExpression) ||
                    e.Validation.MinLength != null ||
                    e.Validation.MaxLength != null ||
                    e.Validation.Lookup != null)
                {
                    dbDescription.ElementValidation = new ElementValidation
                    {
                        ElementID = e.ElementId,
                        AARShopCode = e.AarShopCode,
                        MinValue = e.Validation.MinValue,
                        MaxValue = e.Validation.MaxValue,
                        MinLength = e.Validation.MinLength,
                        MaxLength = e.Validation.MaxLength,
                        RegularExpression = e.Validation.RegularExpression,
                        Lookup = e.Validation.Lookup
                    };
                }
            }

            // An empty or missing requirement condition leaves the entity's current requirement in
            // place.
            if (!string.IsNullOrEmpty(e.Requirement?.Condition))
            {
                var condition = e.Requirement?.Condition;
                if (!string.IsNullOrEmpty(condition))
                {
                    // The error message defaults to the display name followed by " is required".
                    // Machines are copied with their own shop codes and this element's ID, or an
                    // empty list when the view model lists none.
                    dbDescription.ElementRequirement = new ElementRequirement
                    {
                        ElementID = e.ElementId,
                        AARShopCode = e.AarShopCode,
                        Condition = e.Requirement?.Condition ?? "false",
                        ErrorMessage = e.Requirement?.ErrorMessage ?? e.DisplayName + " is required",
                        Machines = (e.Requirement?.Machines
                            ?.Select(m => new ElementRequirement_Machines()
                            {
                                AARShopCode = m.ShopCode,
                                ElementID = e.ElementId,
                                MachineNumber = m.MachineNumber
                            })
                            .ToList()) ?? new List<ElementRequirement_Machines>()
                    };
                }
            }

            // When true the stored lookups are dropped from the collection, so only the view
            // model's lookups remain. When false, stored lookups the view model omits are kept.
            if(removeLookupsIfMissing) dbDescription.ElementLookups = new List<ElementLookup>();

            foreach (var l in e.Lookups)
            {
                // Values are compared case-insensitively. For example, an incoming "abc" updates a
                // stored "ABC", keeping the stored value's casing.
                var lookup = dbDescription.ElementLookups.FirstOrDefault(existing => existing.AARShopCode == e.AarShopCode && existing.ElementID == e.ElementId && existing.Value.ToLower() == l.Value.ToLower());

                if (lookup == null)
                {
                    lookup = new ElementLookup
                    {
                        AARShopCode = e.AarShopCode,
                        ElementID = e.ElementId,
                        Value = l.Value,
                    };
                    dbDescription.ElementLookups.Add(lookup);
                }

                lookup.Index = l.Index;
                lookup.Name = l.Name;
                lookup.Condition = l.Condition;
                // A lookup without an image in the view model keeps whatever ImageID and Image it
                // already had.
                if (l.Image != null)
                {
                    lookup.ImageID = l.Image.Id;

                    // A new Image object is attached carrying the view model's data.
                    // GetValueOrDefault gives ID 0 when the view model image has no Id.
                    lookup.Image = new Image()
                    {
                        ID = l.Image.Id.GetValueOrDefault(),
                        Name = l.Image.Name,
                        Image1 = l.Image.Image,
                        Format = l.Image.Format
                    };
                }
            }

            // Both resource keys are always reset to the ID-based names, so the save methods write
            // resource text under these keys.
            dbDescription.DisplayName = dbDescription.ElementID + "_DisplayName";
            dbDescription.Description = dbDescription.ElementID + "_Description";
        }

        /// <summary>
        /// Deletes one element with its defaults, lookups, requirement and validation. It then
        /// removes the matching entry from the cache instead of clearing it, so other cached
        /// elements stay loaded. It returns without changes when the element is not found.
        /// </summary>
        public void Delete(ComponentElementDescriptionViewModel elem)
        {
            using (var ctx = Database.getEntities())
            {
                // The element is found by its ID and shop code.
                var dbDescription = ctx.ElementDescriptions.FirstOrDefault(ed => ed.ElementID == elem.ElementId && ed.AARShopCode == elem.AarShopCode);
                if (dbDescription == null) return;

                // The defaults and lookups are reached through navigation properties and cleared
                // before the description itself is removed.
                dbDescription.ElementDefaults.Clear();
                dbDescription.ElementLookups.Clear();

                if (dbDescription.ElementRequirement != null)
                {
                    ctx.ElementRequirements.Remove(dbDescription.ElementRequirement);
                    dbDescription.ElementRequirement = null;
                }
                if (dbDescription.ElementValidation != null)
                {
                    ctx.ElementValidations.Remove(dbDescription.ElementValidation);
                    dbDescription.ElementValidation = null;
                }

                ctx.ElementDescriptions.Remove(dbDescription);

                // This SaveChanges call passes no user name.
                ctx.SaveChanges();

                if (AllElements != null)
                {
                    // When the element was never cached, v is null, and List.Remove(null) returns
                    // false without changing the list.
                    var v = AllElements.FirstOrDefault(e => e.AarShopCode == elem.AarShopCode && e.ElementId == elem.ElementId);
                    AllElements.Remove(v);
                }
            }
        }

    }
}
