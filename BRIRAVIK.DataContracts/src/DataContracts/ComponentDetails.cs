/*
 * Describes one component as it moves between caller and service: identity, type, position,
 * identifiers, disposition, scrap reason, element values and notes. Subcomponents reuse this same
 * type, so a whole component tree serializes as one graph.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class ComponentDetails
    {
        /// <summary>
        /// Nullable, so a component can be sent without an Id.
        /// </summary>
        [DataMember]
        public Guid? Id { get; set; }

        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public short? ComponentPosition { get; set; }

        [DataMember]
        public string Cid { get; set; }

        [DataMember]
        public List<string> WipIds { get; set; }

        [DataMember]
        public short Disposition { get; set; }

        [DataMember]
        public short? ScrapReason { get; set; }

        [DataMember]
        public List<Element> Elements { get; set; }

        /// <summary>
        /// Recursive: each entry is another ComponentDetails, and the contract sets no limit on
        /// nesting depth.
        /// </summary>
        [DataMember]
        public List<ComponentDetails> Subcomponents { get; set; }

        [DataMember]
        public List<string> Notes { get; set; }
    }
}
