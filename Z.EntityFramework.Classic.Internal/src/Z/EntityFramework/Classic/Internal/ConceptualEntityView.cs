/*
 * Groups a conceptual EntityType with its scalar property mappings and the relational table view
 * it maps to; Relational() returns that same view.
 */
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;

namespace Z.EntityFramework.Classic.Internal
{
    public class ConceptualEntityView
    {
        public EntityType EntityType { get; set; }

        /// <summary>
        /// Starts empty rather than null, so mappings can be added at once.
        /// </summary>
        public List<ScalarMapping> Properties { get; set; } = new List<ScalarMapping>();

        public RelationalTableView RelationalTableView { get; set; }

        public RelationalTableView Relational()
        {
            return RelationalTableView;
        }
    }
}
