/*
 * Represents one tracked component, with its type, owning shop, CID string, disposition code,
 * optional account and last-modified time. It links to the records that refer to it, such as
 * element values, assembly placements and snapshots, inspections, mount and demount data, notes,
 * attachments, locations, queues, materials and shipments. The constructor creates all sixteen
 * collections empty. Single references such as Assembly, ComponentInventory and
 * ComponentRegistration start null.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class Component
    {
        public Component()
        {
            ComponentElements = new HashSet<ComponentElement>();
            AssemblySubcomponents = new HashSet<AssemblySubcomponent>();
            AssemblySnapshot_Components = new HashSet<AssemblySnapshot_Components>();
            Scrap = new HashSet<ComponentScrap>();
            ShipmentDetails = new HashSet<ShipmentDetail>();
            WipIds = new HashSet<ComponentWipId>();
            Notes = new HashSet<ComponentNote>();
            ComponentInspections = new HashSet<ComponentInspection>();
            DemountDatas = new HashSet<DemountData>();
            MountDatas = new HashSet<MountData>();
            ComponentRecalls = new HashSet<ComponentRecall>();
            Attachments = new HashSet<Attachment>();
            ComponentLocations = new HashSet<ComponentLocation>();
            ComponentQueues = new HashSet<ComponentQueue>();
            ComponentAssociation_ComponentLineItems = new HashSet<ComponentAssociation_ComponentLineItems>();
            ComponentMaterials = new HashSet<ComponentMaterial>();
        }

        /// <summary>
        /// ID and CreationDate have private setters, and nothing in this class assigns them, so
        /// callers cannot choose either value.
        /// </summary>
        public System.Guid ID { get; private set; }
        public System.DateTimeOffset CreationDate { get; private set; }
        public string ComponentTypeName { get; set; }
        public string AARShopCode { get; set; }
        public string CID { get; set; }
        /// <summary>
        /// LastModified is a plain settable value, and nothing here updates it when other
        /// properties change.
        /// </summary>
        public System.DateTimeOffset LastModified { get; set; }
        /// <summary>
        /// Disposition pairs this short code with a ComponentDisposition, which also carries a
        /// ComponentTypeName and a short Disposition.
        /// </summary>
        public short DispositionId { get; set; }
        /// <summary>
        /// A null AccountId means the component is tied to no account.
        /// </summary>
        public Nullable<System.Guid> AccountId { get; set; }

        public virtual Assembly Assembly { get; set; }
        public virtual ICollection<ComponentElement> ComponentElements { get; set; }
        public virtual ComponentType ComponentType { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ComponentInventory ComponentInventory { get; set; }
        public virtual ICollection<AssemblySubcomponent> AssemblySubcomponents { get; set; }
        public virtual ICollection<AssemblySnapshot_Components> AssemblySnapshot_Components { get; set; }
        public virtual ICollection<ComponentScrap> Scrap { get; set; }
        public virtual ComponentDisposition Disposition { get; set; }
        public virtual ICollection<ShipmentDetail> ShipmentDetails { get; set; }
        public virtual ICollection<ComponentWipId> WipIds { get; set; }
        public virtual ICollection<ComponentNote> Notes { get; set; }
        public virtual ICollection<ComponentInspection> ComponentInspections { get; set; }
        public virtual ICollection<DemountData> DemountDatas { get; set; }
        public virtual ICollection<MountData> MountDatas { get; set; }
        public virtual ICollection<ComponentRecall> ComponentRecalls { get; set; }
        public virtual Account Account { get; set; }
        /// <summary>
        /// Attachments is a typed set here, although Attachment itself refers to objects only
        /// through ObjectId and ObjectTypeName.
        /// </summary>
        public virtual ICollection<Attachment> Attachments { get; set; }
        public virtual ICollection<ComponentLocation> ComponentLocations { get; set; }
        public virtual ICollection<ComponentQueue> ComponentQueues { get; set; }
        public virtual ComponentRegistration ComponentRegistration { get; set; }
        public virtual ICollection<ComponentAssociation_ComponentLineItems> ComponentAssociation_ComponentLineItems { get; set; }
        public virtual ICollection<ComponentMaterial> ComponentMaterials { get; set; }
    }
}
