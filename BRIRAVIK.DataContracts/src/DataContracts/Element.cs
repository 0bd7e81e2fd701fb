/*
 * A single identified element value that components and search criteria carry.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class Element
    {
        /// <summary>
        /// IsRequired makes deserialization fail when ElementId is missing from the message;
        /// [Required] separately makes DataAnnotations validation reject a null or empty value.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Required]
        public string ElementId { get; set; }

        [DataMember(IsRequired = false)]
        public string DisplayName { get; set; }

        [DataMember(IsRequired = false)]
        public string Description { get; set; }

        /// <summary>
        /// The same two checks as on ElementId apply to Value.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Required]
        public string Value { get; set; }
    }
}
