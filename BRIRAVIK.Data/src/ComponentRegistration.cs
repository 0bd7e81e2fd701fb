/*
 * Holds a component's registration result: a CID string, a status, an optional registration time
 * and the response text.
 */
using System;

namespace BRIRAVIK.Data
{
    public partial class ComponentRegistration
    {
        public System.Guid ComponentID { get; set; }
        public string CID { get; set; }
        public BRIRAVIK.Data.RegistrationStatus Status { get; set; }
        public Nullable<System.DateTimeOffset> DateRegistered { get; set; }
        public string Response { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
