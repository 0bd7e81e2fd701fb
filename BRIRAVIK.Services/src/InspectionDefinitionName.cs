/*
 * Holds a name together with a Guid identifier, with no behaviour.
 */
namespace BRIRAVIK.Services
{
    using System;
    internal class InspectionDefinitionName
    {
        public string Name { get; set; }

        public Guid Id { get; set; }
    }
}
