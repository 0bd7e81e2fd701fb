/*
 * Links a user to a saved query with a dashboard flag, an index and configuration text.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class UserQuery
    {
        public string UserName { get; set; }
        public System.Guid QueryID { get; set; }
        public bool ShowOnDashboard { get; set; }
        public short Index { get; set; }
        public string Configuration { get; set; }
    
        public virtual User User { get; set; }
        public virtual Query Query { get; set; }
    }
}
