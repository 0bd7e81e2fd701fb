/*
 * Holds a stored report by name with its description, category, engine, version, content bytes,
 * type and default parameters.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class Report
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Engine { get; set; }
        public string Version { get; set; }
        public byte[] Data { get; set; }
        public string Type { get; set; }
        public string DefaultParameters { get; set; }
        /// <summary>
        /// ParentReport holds a name string, not an object reference.
        /// </summary>
        public string ParentReport { get; set; }
    }
}
