using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// A machine whose production a production totals group adds up. The machine is saved with the
    /// widget; the count is not.
    /// </summary>
    public class ProductionTotalsStation
    {
        public Machine Machine { get; set; }

        /// <summary>
        /// The machine's production over the last refreshed range; null until a refresh, or when
        /// the last one failed.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public int? Count { get; set; }

        public void RefreshCount(DateSearchContext searchContext)
        {
            try
            {
                Count = ServiceLocator.Instance.GetService<IOeeService>().GetProductionTotals(Machine, searchContext?.SearchStartDateOffset, searchContext?.SearchEndDateOffset);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Count = null;
            }
        }
    }
}
