/*
 * Maps the element descriptions attached to one component inspection definition into Element
 * objects with localized display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;


namespace BRIRAVIK.Services {

	/// <summary>
	/// Implementation of <see cref="IAssemblyService"/>
	/// </summary>
	public partial class DbAssemblyService : IAssemblyService, ISearchService {

        #region private methods

        /// <summary>
        /// A definition id that matches no row yields an empty list.
        /// </summary>
        private static List<Element> GetInspectionElements(Guid? definitionId) {
            var resSvc = ServiceLocator.Instance.GetService<IResourceService>();
            using (var ctx = Database.getEntities())
            {
                // The first ToList runs the query so the resource lookup happens in memory, and
                // the second runs before the context is disposed so ElementLookups can still be
                // read. An element with no Format gets a default pass, fail or scrap format when
                // it is a status element, and null otherwise.
                return ctx
                    .ComponentInspectionDefinitions
                    .Where(d => d.Id == definitionId)
                    .SelectMany(d => d.ComponentInspectionDefinition_Elements.Select(e => e.ElementDescription))
                    .ToList()
                    .Select(d => new Element
                    {
                        DisplayName = resSvc.GetValue(d.DisplayName, null),
                        ElementId = d.ElementID,
                        FormatString = !string.IsNullOrEmpty(d.Format)
                            ? d.Format
                            : d.IsStatusElement ? "Pass,Fail,Scrap" : null,
                        HasLookups = d.ElementLookups.Any(),
                    }).ToList();
            }
        }
        #endregion
    }
}
