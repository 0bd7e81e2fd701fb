/*
 * Reads component types from the database into cached view models and validates the WipId and Cid
 * of a component type against per-type settings. Validation takes a requirement flag, an optional
 * condition expression and, for Cids, a format pattern, and returns a list of error messages that
 * is empty when all checks pass. The remaining queries return the creation date of the earliest
 * component and a view model for the first component of a given type.
 */
using ALRATRA.Logging;
using ALRATRA;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data.Entity.Core;
using ComponentDisposition = BRIRAVIK.Data.ComponentDisposition;

namespace BRIRAVIK.Services
{
    public partial class DbComponentService : IComponentService, ISearchService
    {
        #region Storage

        /// <summary>
        /// Backing cache for ComponentTypesStore; it stays null until the first read fills it, and
        /// later reads reuse it while it is non-null.
        /// </summary>
        private IEnumerable<ComponentTypeViewModel> _componentTypes;
        private IEnumerable<ComponentBusinessRule> _ruleStore;
        private IEnumerable<ComponentScrapReason> _scrapReasonStore;
        private IEnumerable<ComponentDisposition> _dispositionStore;
        private List<pocoRecall> _recallStore;
        /// <summary>
        /// Static, so one value is shared by every instance of the service.
        /// </summary>
        private static string _shopCode;

        private short _machineNumber;
        private List<ShipmentTypeBusinessRule> _ruleShipmentsStore;



        /// <summary>
        /// ToList loads the entities and their included relations before the context is disposed,
        /// but the Select projection stays deferred, so each enumeration of the cached sequence
        /// builds new view model objects.
        /// </summary>
        private IEnumerable<ComponentTypeViewModel> ComponentTypesStore
        {
            get
            {
                if (_componentTypes == null)
                {
                    using (var context = Database.getEntities())
                    {
                        try
                        {
                            _componentTypes = context.ComponentTypes
                                .Include("Image")
                                .Include("AssemblyTypes")
                                .Include("SubComponentTypes")
                                .ToList()
                                .Select(ct => new ComponentTypeViewModel()
                                {
                                    Description = ct.Description,
                                    Name = ct.Name,
                                    JobCode = ct.JobCode,
                                    Qualifier = ct.Modifier,
                                    IsMountable = ct.IsMountable,
                                    // Read so that a type saved again (SaveComponentType) keeps its image.
                                    ImageId = ct.ImageId,
                                    AssemblyTypes = ct.AssemblyTypes.Select(t => t.Name).ToList(),
                                    SubComponentTypes = ct.SubComponentTypes.Select(t => t.Name).ToList(),
                                    Image = ct.Image == null ? null : ct.Image.Bitmap
                                });
                        }
                        catch (EntityCommandExecutionException ex)
                        {
                            // If the query with the assembly and subcomponent includes throws,
                            // only the image is loaded, and AssemblyTypes, SubComponentTypes and
                            // ImageId are left unset on every view model.
                            _componentTypes = context.ComponentTypes
                                .Include("Image")
                                .ToList()
                                .Select(ct => new ComponentTypeViewModel()
                                {
                                    Description = ct.Description,
                                    Name = ct.Name,
                                    JobCode = ct.JobCode,
                                    Qualifier = ct.Modifier,
                                    IsMountable = ct.IsMountable,
                                    Image = ct.Image == null ? null : ct.Image.Bitmap
                                });
                        }
                    }
                }
                return _componentTypes;
            }
        }


        public List<string> ValidateWipId(string componentType, string NewWipId)
        {
            List<string> requestResults = new List<string>();
            // Setting keys are built from the type name; for type X the flag is RequireXWipId and
            // the condition is RequireXWipIdCondition.
            if (Settings.GetBool("Require" + componentType + "WipId", false))
            {
                string wipIdCondition = @Settings.GetString("Require" + componentType + "WipIdCondition", null);
                // A blank or missing condition is parsed as "true", so the requirement then
                // applies unconditionally.
                var cond = ConditionParser.Parse(null, string.IsNullOrWhiteSpace(wipIdCondition) ? "true" : wipIdCondition);
                // Only a null WipId counts as missing here; an empty string passes, unlike the Cid
                // check.
                if ((bool)cond.Value && NewWipId == null)
                {
                    requestResults.Add("WipId is required");
                }
            }

            return requestResults;
        }
        public List<string> ValidateCid(string componentType, string cid)
        {
            List<string> requestResults = new List<string>();

            if (Settings.GetBool("Require" + componentType + "Cid", false))
            {
                string cidCondition = @Settings.GetString("Require" + componentType + "CidCondition", null);
                var cond = ConditionParser.Parse(null, string.IsNullOrWhiteSpace(cidCondition) ? "true" : cidCondition);
                if ((bool)cond.Value && string.IsNullOrEmpty(cid))
                {
                    requestResults.Add("Cid is required");
                }
            }
            // A per-type pattern under CidValidationRegex/ replaces the default, which accepts 14
            // characters: 1 to 4 word characters padded with trailing spaces to width 4, then
            // exactly 10 digits. For example, "AB  0123456789" matches, while "ABCDE0123456789"
            // does not.
            string regexString = Settings.GetString("CidValidationRegex/" + componentType, "^(?:\\w{4}|\\w{3} |\\w{2}  |\\w   )\\d{10}$");
            // The format is checked even when no Cid is required, but an empty Cid skips it, so
            // one input yields at most one of the two messages.
            if (!string.IsNullOrEmpty(cid) && !Regex.IsMatch(cid, regexString))
            {
                requestResults.Add("Cid '" + cid + "' is invalid format.  Must be 4 characters and 10 digits");
            }
            return requestResults;
        }
        #endregion
        public DateTime GetFirstComponentCreated()
        {
            using (var context = Database.getEntities())
            {
                // With no components at all, comp is null and today's date is returned.
                var comp = context.Components.OrderBy(c => c.CreationDate).FirstOrDefault();
                if (comp == null)
                    return DateTime.Today;
                // Date drops the time of day, so the result is midnight of the creation day.
                return comp.CreationDate.Date;
            }
        }
        public ComponentViewModel GetFirstComponentByType(string ComponentTypeName)
        {
            using (var context = Database.getEntities())
            {
                var comp = context.Components.Where(ct => ct.ComponentTypeName == ComponentTypeName);
                // No ordering is applied, so which matching component counts as first is left to
                // the database. The query narrows to that single ID before
                // CreateComponentViewModel builds the view model.
                var firstComponentQuery = context.Components.Where(c => c.ID == comp.FirstOrDefault().ID);
                return CreateComponentViewModel(firstComponentQuery).FirstOrDefault();
            }
        }
    }
}
