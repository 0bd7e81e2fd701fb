using System.Collections.Generic;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Infrastructure
{
    /// <summary>
    /// The sets of a model in the order BulkSaveChanges writes them. Entity sets are ordered
    /// principal first for inserts and updates, dependent first for deletes.
    /// </summary>
    public class SetCollections
    {
        public SetCollections()
        {
            InsertEntitySets = new List<EntityContainerEntitySet>();
            UpdateEntitySets = new List<EntityContainerEntitySet>();
            UpdateOnlyEntitySets = new List<EntityContainerEntitySet>();
            DeleteEntitySets = new List<EntityContainerEntitySet>();
            RemovalEntitySets = new List<EntityContainerEntitySet>();
            InsertAssociationSets = new List<EntityContainerAssociationSet>();
            RestoreKeyAssociationSets = new List<EntityContainerAssociationSet>();
            DeleteAssociationSets = new List<EntityContainerAssociationSet>();
            SyncAssociationSets = new List<EntityContainerAssociationSet>();
        }

        /// <summary>All mapped sets, principal first.</summary>
        public List<EntityContainerEntitySet> InsertEntitySets { get; set; }

        /// <summary>Sets whose order had to relax a foreign key (a cycle): rows inserted with a null key are updated after.</summary>
        public List<EntityContainerEntitySet> UpdateEntitySets { get; set; }

        public List<EntityContainerEntitySet> UpdateOnlyEntitySets { get; set; }

        /// <summary>All mapped sets, dependent first.</summary>
        public List<EntityContainerEntitySet> DeleteEntitySets { get; set; }

        /// <summary>Dependent sets of one-to-one associations, deleted before any insert.</summary>
        public List<EntityContainerEntitySet> RemovalEntitySets { get; set; }

        /// <summary>Many-to-many sets: their link rows are inserted.</summary>
        public List<EntityContainerAssociationSet> InsertAssociationSets { get; set; }

        /// <summary>Sets whose foreign key lies on an entity: added links mark both ends modified.</summary>
        public List<EntityContainerAssociationSet> RestoreKeyAssociationSets { get; set; }

        /// <summary>Many-to-many sets: their link rows are deleted.</summary>
        public List<EntityContainerAssociationSet> DeleteAssociationSets { get; set; }

        /// <summary>Sets whose deleted links clear a foreign key or touch the parent entity.</summary>
        public List<EntityContainerAssociationSet> SyncAssociationSets { get; set; }
    }
}
