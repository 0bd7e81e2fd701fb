namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// The kind of items a saved query searches. Component queries search assemblies (their
    /// predicates start at the assembly's Component) and Assembly queries search components. The
    /// callers' other names stand for the same kinds: Assemblies for Component; Components and
    /// WheelSet, the older name that saved rows still carry, for Assembly; MachineInspection for
    /// Inspection. Entity is a query on a service of its own, such as a dashboard's work orders.
    /// </summary>
    public enum QueryType
    {
        Component,
        Assembly,
        Shipment,
        WorkOrder,
        Inspection,
        Queue,
        Entity,
        Assemblies = Component,
        Components = Assembly,
        WheelSet = Assembly,
        MachineInspection = Inspection
    }
}
