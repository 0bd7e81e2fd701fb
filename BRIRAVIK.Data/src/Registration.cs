/*
 * Holds the registration state of one component within an assembly, with an optional time and the
 * response text.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class Registration
    {
        public System.Guid AssemblyID { get; set; }
        /// <summary>
        /// ComponentID is a string here, unlike the Guid AssemblyID.
        /// </summary>
        public string ComponentID { get; set; }
        public RegistrationStatus Status { get; set; }
        public Nullable<System.DateTimeOffset> DateRegistered { get; set; }
        public string Response { get; set; }
    
        public virtual Assembly Assembly { get; set; }
    }
}
