/*
 * Counts, filters and stores component data through the entity context, and handles attachments
 * and component type lookups. GroupCount builds its base query with GetComponents, which filters
 * by shop code, component type and dynamic LINQ predicates, then hands it to ParseSearch to narrow
 * by the search context, and finally groups by a field selector or by date buckets. ParsePredicate
 * rewrites relative date keywords into numbered parameters. Each method opens and disposes its own
 * context, so every query it builds is run before the using block ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Z.EntityFramework.Extensions;
using BRIRAVIK.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using BRIRAVIK.Common;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Windows.Input;
using System.Xaml;
using System.Data.SqlClient;
using Microsoft.Reporting.WinForms;
using System.Windows.Threading;
using ALRATRA;
using System.Windows.Media.Imaging;
using BRIRAVIK.Services.ViewModels;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using ShipmentDirection = BRIRAVIK.Data.ShipmentDirection;

namespace BRIRAVIK.Services
{
#pragma warning disable CS1591
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Returns one entry per group, with the label as key and the row count as value. Keys must
        /// be distinct because Dictionary.Add throws on a repeat. A null label is stored under the
        /// empty string.
        /// </summary>
        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy = null)
        {
            using (LORRANIA6Entities context = Database.getEntities())
            {
                // This query is tied to the context and is only run when it is enumerated below,
                // while the context is still open.
                IQueryable queryable = GetComponents(componentType, context, predicates, parameters, searchContext);
                var res = new Dictionary<string, int>();

                // if groupBy is a DateTime field try bucketing by DateGrouping
                if (!string.IsNullOrWhiteSpace(dateGroupBy) && ((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTime) || (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTimeOffset)))
                    //http://dynamic-linq.net/basic-simple-query-ordering
                    try
                    {
                        // The date path is taken only when dateGroupBy is set and the field type,
                        // with Nullable unwrapped, is DateTime or DateTimeOffset. Values are
                        // loaded into memory and parsed from their string form, and nulls are
                        // skipped. Any exception in this block falls back to grouping the raw
                        // field in the database.
                        var timelist = new List<DateTime>();
                        foreach (var date in queryable.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
                        {
                            if (date != null) timelist.Add(DateTime.Parse(date.ToString()));
                        }
                        // An unrecognised dateGroupBy value leaves the times unchanged, so the
                        // grouping on d.Date below buckets them by calendar day, the same as
                        // "Day".
                        switch (dateGroupBy)
                        {
                            case "Day":
                                timelist = timelist.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d)
                                    .ToList();
                                break;
                            case "Week":
                                // Moves each date to the Monday of its week. Wednesday has
                                // DayOfWeek 3, so it moves by -3+1 = -2 days to Monday. Sunday has
                                // DayOfWeek 0, so it moves by +1 to the following Monday. Time of
                                // day survives here but is dropped by d.Date below.
                                timelist = timelist.Select(d => d.AddDays((int)d.DayOfWeek * -1 + 1))
                                    .OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                timelist = timelist.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d)
                                    .ToList();
                                break;
                            case "Year":
                                timelist = timelist.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                        }
                        // Groups the in-memory dates by calendar date. Key is a DateTime, so the
                        // label formatting below shows it as a short date.
                        queryable = timelist.AsQueryable().GroupBy(d => d.Date)
                            .Select("new (Key as myLabel, Count() as myCount)");

                    }
                    catch (Exception)
                    {
                        // Falls back to grouping on the field's own values in the database, the
                        // same as the non-date branch.
                        queryable = queryable.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                            .Select("new (Key as myLabel, Count() as myCount )");
                    }
                else
                {
                    queryable = queryable.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                        .Select("new (Key as myLabel, Count() as myCount)");
                }
                // Enumerating runs the grouped query. Each element is a dynamic type, so myLabel
                // and myCount are read by reflection.
                foreach (var e in queryable)
                {
                    var t = e.GetType();
                    // With a date grouping a DateTime label is shown as a short date. Any other
                    // label is shown through its string form.
                    var key = !string.IsNullOrWhiteSpace(dateGroupBy) && t.GetProperty("myLabel").GetValue(e) is DateTime ?
                        (t.GetProperty("myLabel").GetValue(e) as DateTime?)?.ToString("d") :
                        t.GetProperty("myLabel").GetValue(e)?.ToString();
                    // The cast expects Count() to yield an int.
                    var count = (int) t.GetProperty("myCount").GetValue(e);

                    res.Add(key ?? string.Empty, count);
                }
                return res;
            }
        }

        /// <summary>
        /// Builds the base query: components of this shop, optionally of one type, then each
        /// predicate applied in turn, so all of them must hold. Predicate strings refer to
        /// parameters by name through paramDictionary. Repeated parameter names make ToDictionary
        /// throw.
        /// </summary>
        private IQueryable<Component> GetComponents(string componentType, LORRANIA6Entities context, IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters)
        {
            // A blank type becomes null so that the null check in the filter lets every type
            // through.
            if (string.IsNullOrWhiteSpace(componentType)) componentType = null;
            var components = context.Components.Where(x => x.AARShopCode == _shopCode && (componentType == null || x.ComponentTypeName == componentType));

            var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

            return predicates.Aggregate(components, (current, predicate) => current.Where(predicate.Query, paramDictionary));
        }

        private IQueryable<Component> GetComponents(string componentType, LORRANIA6Entities context,
            IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            // The shop, type and predicate filters run first, and the search context narrows that
            // result.
            var components = ParseSearch(componentType, GetComponents(componentType, context, predicates, parameters),
                searchContext);

            return components;
        }

        /// <summary>
        /// Applies at most one filter, chosen by the runtime type of searchContext. A null or
        /// unhandled context returns the query unchanged. The text cases trim the value and write
        /// it back onto the context object, and a value that is blank after trimming adds no
        /// filter.
        /// </summary>
        public IQueryable<Component> ParseSearch(string componentType, IQueryable<Component> assembly, SearchContext searchContext)
        {
            switch (searchContext)
            {
                case CidSearchContext cid:
                    cid.Cid = cid.Cid?.Trim();
                    if (string.IsNullOrWhiteSpace(cid.Cid))
                        break;
                    // A CID that parses as a Guid matches the component ID exactly. Any other text
                    // is a substring match on CID.
                    if (Guid.TryParse(cid.Cid, out var cidGuid))
                        assembly = assembly.Where(a => a.ID == cidGuid);
                    else
                        assembly = assembly.Where(c => c.CID.Contains(cid.Cid));
                    break;
                case WipIdSearchContext wipId:
                    wipId.WipId = wipId.WipId?.Trim();
                    if (string.IsNullOrWhiteSpace(wipId.WipId))
                        break;
                    // Matches components that have any WIP id containing the text.
                    assembly = assembly.Where(c => c.WipIds.Any(w => w.WipId.Contains(wipId.WipId)));
                    break;
                case SerialNumberSearchContext serial:
                    serial.SerialNumber = serial.SerialNumber?.Trim();
                    if (string.IsNullOrWhiteSpace(serial.SerialNumber))
                        break;
                    // A null ComponentType on the context matches every type. The serial number is
                    // a substring match on the element whose property name is SerialNumber.
                    assembly = assembly.Where(c => (serial.ComponentType == null ||
                                                    serial.ComponentType == c.ComponentTypeName) &&
                                                   c.ComponentElements.Any(ce =>
                                                       ce.ElementDescription.PropertyName == "SerialNumber" &&
                                                       ce.Value.Contains(serial.SerialNumber)));
                    break;
                case DateSearchContext timestamp:
                    // The start bound is inclusive and the end bound is exclusive. Without a
                    // DateFieldId the filter uses LastModified.
                    if (timestamp.SearchStartDateOffset != null)
                    {
                        // The DateTime is converted to a DateTimeOffset using its Kind, so Local
                        // and Unspecified values take the local offset. A range from 1 Jan to 2
                        // Jan therefore covers exactly 1 Jan.
                        var dateAsDTO = new DateTimeOffset(timestamp.SearchStartDateOffset.Value);
                        if (string.IsNullOrEmpty(timestamp.DateFieldId))
                            assembly = assembly.Where(c => c.LastModified >= dateAsDTO);
                        else
                            assembly = assembly.Where($"{GetFieldSelector(timestamp.DateFieldId, componentType)} >= @0 ", dateAsDTO);
                    }
                    if (timestamp.SearchEndDateOffset != null)
                    {
                        var dateAsDTO = new DateTimeOffset(timestamp.SearchEndDateOffset.Value);
                        if (string.IsNullOrEmpty(timestamp.DateFieldId))
                            assembly = assembly.Where(c => c.LastModified < dateAsDTO);
                        else
                            assembly = assembly.Where($"{GetFieldSelector(timestamp.DateFieldId, componentType)} < @0 ", dateAsDTO);
                    }
                    break;
                case AdvancedSearchContext advanced:
                    if (advanced.SearchConditions != null && advanced.SearchConditions.Any())
                    {
                        // Conditions run in order, each narrowing the previous result. Each
                        // Evaluate must return an IQueryable<Component>, or the cast throws.
                        assembly = advanced.SearchConditions.Aggregate(assembly, (current, cond) => (IQueryable<Component>) cond.Evaluate(current));
                    }
                    break;
                case ShipmentSearchContext shipment:
                    if(!string.IsNullOrEmpty(shipment.LoadNumber))
                    {
                        // The direction passes through short into the data enum, and both sides
                        // are compared as int in the query.
                        var direction = (ShipmentDirection)(short)shipment.Direction;
                        // Matches components that have a shipment detail whose shipment has the
                        // same direction and exactly the same load number.
                        assembly = assembly.Where(s => s.ShipmentDetails.Any(x => (int) x.Shipment.Direction == (int) direction && x.Shipment.LoadNumber == shipment.LoadNumber));
                    }
                    break;
                case LocationSearchContext location:
                    if (location.Id != null)
                        assembly = assembly.Where(c => c.ComponentLocations.Any(cl => cl.LocationId == location.Id && cl.TimeOut == null));
                    break;
            }

            return assembly;
        }

        private object[] ParsePredicate(ref string predicate)
        {
            var paramList = new List<object>();
            // possible field statements: @Today, @ThisWeek, @ThisMonth, @ThisYear
            var regex = new Regex(@"(?<key>@Today|@ThisWeek|@ThisMonth|@ThisYear)(?:(?<operator>\s*[\+-]\s*)(?<value>\d+))?");
            if (predicate != null && regex.IsMatch(predicate))
            {
                // For each date statement
                foreach (Match m in regex.Matches(predicate))
                {
                    var key = m.Groups["key"].Value.Trim();
                    // The operator group includes surrounding spaces, so trimming leaves just "+"
                    // or "-".
                    var op = m.Groups["operator"].Value.Trim();
                    var value = m.Groups["value"].Value.Trim();

                    // Calculate the offset date from the date statement
                    var date = DateTime.MaxValue;
                    switch (key)
                    {
                        case "@Today":
                            date = DateTime.Today;
                            break;
                        case "@ThisWeek":
                            // DayOfWeek is 0 for Sunday, so this goes back to the Sunday that
                            // starts the week. On a Wednesday it subtracts 3 days.
                            date = DateTime.Today.AddDays(-1 * (int)DateTime.Today.DayOfWeek);
                            break;
                        case "@ThisMonth":
                            date = DateTime.Today.AddDays(-1 * (DateTime.Today.Day - 1));
                            break;
                        case "@ThisYear":
                            date = DateTime.Today.AddDays(-1 * (DateTime.Today.DayOfYear - 1));
                            break;
                    }
                    // An offset is applied only when both the operator and digits are present. The
                    // digits are never negative, and Convert.ToInt32 throws on values above
                    // int.MaxValue.
                    if (!string.IsNullOrEmpty(op) && !string.IsNullOrEmpty(value))
                    {
                        var number = Convert.ToInt32(value);
                        date = date.AddDays(op == "-" ? -1 * number : number);
                    }
                    // find the matching date key and replace it with a token for the source date statement
                    // Add the calculated date as a datetime offset param
                    var token = new Regex(Regex.Escape(m.Value));
                    predicate = token.Replace(predicate, string.Format("@{0}", paramList.Count), 1);
                    // The index was taken from Count before this Add, so token @n lines up with
                    // element n of the returned array.
                    paramList.Add(new DateTimeOffset(date));
                }
            }
            return paramList.ToArray();
        }

        /// <summary>
        /// Attachments are identified by file name plus object id. A match throws unless
        /// overwriteIfExists is set, in which case the existing row is updated in place. Otherwise
        /// a new row is added.
        /// </summary>
        public void UploadAttachment(AttachmentViewModel vm, MemoryStream stream, bool overwriteIfExists)
        {
            using (var context = Database.getEntities())
            {
                var attachment = context.Attachments.FirstOrDefault(a => a.FileName == vm.FileName && a.ObjectId == vm.ObjectId);
                if (attachment != null && !overwriteIfExists)
                {
                    throw new Exception(
                        $"Could not add attachment with duplicated name {vm.FileName}"
                    );
                }
                if (attachment == null)
                {
                    attachment = new Attachment();
                    context.Attachments.Add(attachment);
                }
                attachment.ObjectId = vm.ObjectId;
                attachment.ObjectTypeName = vm.ObjectTypeName;
                // A missing timestamp defaults to the local time now.
                attachment.Timestamp = vm.Timestamp ?? DateTime.Now;
                attachment.Username = vm.Username;
                attachment.FileName = vm.FileName;
                // ToArray copies the whole stream whatever its current Position is.
                attachment.Data = stream.ToArray();

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Projects metadata only, so the Data column is not loaded. An object with no attachments
        /// gives an empty list.
        /// </summary>
        public List<AttachmentViewModel> GetAttachments(Guid componentID)
        {
            using (var context = Database.getEntities())
            {
                var res = context.Attachments.Where(a => a.ObjectId == componentID)
                    .Select(a => new AttachmentViewModel()
                    {
                        ID = a.Id,
                        ObjectId = a.ObjectId,
                        ObjectTypeName = a.ObjectTypeName,
                        Timestamp = a.Timestamp,
                        Username = a.Username,
                        FileName = a.FileName
                    }).ToList();
                return res;
            }
        }

        public void DeleteAttachment(Guid id)
        {
            using (var context = Database.getEntities())
            {
                // A missing id throws rather than being ignored.
                var attachment = context.Attachments.FirstOrDefault(a => a.Id == id);
                if (attachment == null)
                {
                    throw new Exception($"Could not remove attachment. No attachment with id {id}");
                }
                context.Attachments.Remove(attachment);
                context.SaveChanges();
            }
        }

        public MemoryStream DownloadAttachment(Guid attachmentID)
        {
            using (var context = Database.getEntities())
            {
                // Only the Data column is fetched. Both a missing row and a null column end in the
                // exception below.
                var data = context.Attachments.Where(a => a.Id == attachmentID).Select(a => a.Data).FirstOrDefault();
                if (data == null)
                {
                    throw new Exception($"Could not download attachment with id {attachmentID}, data field is empty");
                }
                // The stream wraps an array that is already loaded, so it stays usable after the
                // context is disposed and starts at position 0.
                return new MemoryStream(data);
            }
        }

        public List<ComponentTypeViewModel> GetAssemblyTypes()
        {
            using (var context = Database.getEntities())
            {
                // A type counts as an assembly when it has at least one subtype. Only the subtype
                // names are kept, and Qualifier is taken from Modifier.
                var types = context.ComponentTypes.Where(c => c.SubComponentTypes.Any() == true).Select(ct =>new ComponentTypeViewModel()
                {
                    Name = ct.Name,
                    Description = ct.Description,
                    JobCode = ct.JobCode,
                    Qualifier = ct.Modifier,
                    SubComponentTypes = ct.SubComponentTypes.Select(s => s.Name).ToList()
                }); 

                return types.ToList();
            }
        }

        public List<ComponentTypeViewModel> GetSubComponentTypes(string assemblyType, bool recursive = false)
        {
            using (var context = Database.getEntities())
            {
                // Returns null when no type has this name. The Select over the loaded navigation
                // collection is deferred and is only run by the ToList below, inside the using
                // block.
                var subTypes = context.ComponentTypes.FirstOrDefault(c => c.Name == assemblyType)?.SubComponentTypes.Select(s => new ComponentTypeViewModel()
                {
                    Name = s.Name,
                    Description = s.Description,
                    JobCode = s.JobCode,
                    Qualifier = s.Modifier,
                    SubComponentTypes = s.SubComponentTypes.Select(x => x.Name).ToList(),
                    IsMountable = s.IsMountable
                });

                if (recursive && subTypes != null)
                {
                    // The foreach captures the sequence as it was before the loop, so reassigning
                    // subTypes inside does not change what is iterated. Each nested assembly's
                    // subtypes, and in turn theirs, are unioned in, each recursive call using its
                    // own context.
                    foreach (var subType in subTypes.Where(t => t.SubComponentTypes.Any()))
                    {
                        subTypes = subTypes.Union(GetSubComponentTypes(subType.Name, true));
                    }
                }
                // Distinct and the Union above compare view models by their equality, so
                // duplicates are removed only where that equality treats them as equal.
                return subTypes?.Distinct().ToList();
            }
        }

        public List<ComponentTypeViewModel> GetSubComponentTypes()
        {
            using (var context = Database.getEntities())
            {
                // Selects leaf types, those with no subtypes, so SubComponentTypes is empty on
                // every result.
                var types = context.ComponentTypes.Where(ct => ct.SubComponentTypes.Any() == false).Select(s => new ComponentTypeViewModel()
                {
                    Name = s.Name,
                    Description = s.Description,
                    JobCode = s.JobCode,
                    Qualifier = s.Modifier,
                    SubComponentTypes = s.SubComponentTypes.Select(x => x.Name).ToList(),
                    IsMountable = s.IsMountable
                });
                return types?.ToList();
            }
        }

        /// <summary>
        /// Returns null when the source is not a BitmapSource. The caller's encoder picks the
        /// output format and gets a frame appended, so a new encoder is needed for each call.
        /// </summary>
        public byte[] ImageSourceToBytes(BitmapEncoder encoder, ImageSource imageSource)
        {
            byte[] bytes = null;
            var bitmapSource = imageSource as BitmapSource;
            if (bitmapSource == null) return null;
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                bytes = stream.ToArray();
            }
            return bytes;
        }

        public void RemoveBusinessRules (ViewModels.BusinessRule ruleViewModel)
        {
            using (var db = Database.getEntities ())
            {
                // An id with no matching rule returns without saving or touching _ruleStore.
                var rule = db.ComponentBusinessRules.FirstOrDefault (b => b.Id == ruleViewModel.Id);
                if (rule == null) return;
                db.ComponentBusinessRules.Remove (rule);
                db.SaveChanges ();
                // _ruleStore is reset only after the delete has been saved.
                _ruleStore = null;
            }
        }

    }
}
