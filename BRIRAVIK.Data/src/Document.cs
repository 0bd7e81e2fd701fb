/*
 * A named, categorised document stored by path, with who last updated it and when. It links to the
 * machines it belongs to, and Machine holds the matching Documents collection.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class Document
    {
        public Document()
        {
            // The collection starts empty on a new instance.
            Machines = new HashSet<Machine>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Path { get; set; }
        public string UpdatedBy { get; set; }
        public System.DateTimeOffset LastUpdated { get; set; }
        public virtual ICollection<Machine> Machines { get; set; }
    }
}
