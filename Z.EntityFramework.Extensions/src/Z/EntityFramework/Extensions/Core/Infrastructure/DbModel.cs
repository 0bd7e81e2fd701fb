using System.Data.Entity.Core.Objects;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Infrastructure
{
    /// <summary>
    /// The model of a context as ModelLoader reads it: conceptual, storage and mapping schemas,
    /// and the order in which BulkSaveChanges writes the sets.
    /// </summary>
    public class DbModel
    {
        public Schema ConceptualModel { get; set; }

        public Schema StoreModel { get; set; }

        public SchemaMapping MappingModel { get; set; }

        public SetCollections BulkSaveOrder { get; set; }

        /// <summary>The conceptual entity type of TEntity (a proxy type resolves to its entity type).</summary>
        public DbModelEntity Entity<TEntity>()
        {
            string name = ObjectContext.GetObjectType(typeof(TEntity)).Name;
            SchemaEntityType entityType;
            if (ConceptualModel.EntityTypesByName == null || !ConceptualModel.EntityTypesByName.TryGetValue(name, out entityType))
            {
                throw new System.Exception(string.Format(ErrorMessages.EntityTypeNotFoundMessage, name));
            }

            return new DbModelEntity { Info = entityType };
        }
    }

    /// <summary>An entity type of the model, as DbModel.Entity returns it.</summary>
    public class DbModelEntity
    {
        public SchemaEntityType Info { get; set; }
    }
}
