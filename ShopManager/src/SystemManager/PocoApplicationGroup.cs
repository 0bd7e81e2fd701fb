using System.Collections.Generic;

namespace SystemManager
{
    /// <summary>
    /// Simple application group object
    /// </summary>
    public class PocoApplicationGroup
    {
        /// <summary>
        /// Gets or sets the application name
        /// </summary>
        public string Application { get; set; }

    }

    /// <summary>
    /// Application group with machines
    /// </summary>
    public class PocoStationApplicationGroup : PocoApplicationGroup
    {
        /// <summary>
        /// Gets or sets machines for this application
        /// </summary>
        public List<PocoMachine> Machines { get; set; }
    }

    /// <summary>
    /// Shop Manager applications
    /// </summary>
    public class PocoShopManagerApplicationGroup : PocoApplicationGroup
    {
        /// <summary>
        /// Gets or sets the type;  User groups or Users.
        /// </summary>
        public string Type {get;set;}
      
        /// <summary>
        /// Gets or sets a list of owners of this type that have a dashboard
        /// </summary>
        public List<PocoDashboardOwner> Existing { get; set; }

        /// <summary>
        /// Gets or sets a list of owners of this type that have no dashboard
        /// </summary>
        public List<PocoDashboardOwner> Available { get; set; }
    }

    /// <summary>
    /// Holds an existing dashboard owner
    /// </summary>
    public class PocoDashboardOwner
    {
        /// <summary>
        /// Gets or sets the name of the group or user
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name that should be displayed for this dashboard owner
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the name of the group that is the default dashboard
        /// </summary>
        public string DefaultDashboard { get; set; }
    }
}
