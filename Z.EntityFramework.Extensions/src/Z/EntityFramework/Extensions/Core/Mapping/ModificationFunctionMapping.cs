/*
 * Groups the insert, update and delete function mappings of an entity type mapping. Each
 * InsertFunction, UpdateFunction and DeleteFunction element is read into its own FunctionMapping,
 * and the Function values in Insert, Update and Delete are held alongside them.
 */
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class ModificationFunctionMapping
    {
        Function _insert;
        Function _update;
        Function _delete;
        FunctionMapping _functionMappingInsert;
        FunctionMapping _functionMappingUpdate;
        FunctionMapping _functionMappingDelete;

        /// <summary>
        /// Skipped by XmlSerializer, so it is null after deserialization until it is assigned.
        /// </summary>
        [XmlIgnore]
        public Function Insert
        {
            get { return _insert; }
            set { _insert = value; }
        }

        public Function Update
        {
            get { return _update; }
            set { _update = value; }
        }

        public Function Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }

        /// <summary>
        /// This stays null when the element is absent, so callers cannot assume that all three
        /// operations have a mapping.
        /// </summary>
        [XmlElement("InsertFunction")]
        public FunctionMapping InsertFunction
        {
            get { return _functionMappingInsert; }
            set { _functionMappingInsert = value; }
        }

        [XmlElement("UpdateFunction")]
        public FunctionMapping UpdateFunction
        {
            get { return _functionMappingUpdate; }
            set { _functionMappingUpdate = value; }
        }

        [XmlElement("DeleteFunction")]
        public FunctionMapping DeleteFunction
        {
            get { return _functionMappingDelete; }
            set { _functionMappingDelete = value; }
        }
    }
}
