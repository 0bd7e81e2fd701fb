/*
 * Holds a labelled group of production-total stations for display.
 */
using System.Collections.Generic;

namespace BRIRAVIK.Dashboard
{
    public class ProductionTotalsGroup
    {
        public string Label { get; set; }
        public List<ProductionTotalsStation> Stations { get; set; }
    }
}
