/*
 * Maps a component type name and integer Index to a Location string.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentAssociationLocation
    {
        public string ComponentTypeName { get; set; }
        public int Index { get; set; }
        public string Location { get; set; }

    }
}
