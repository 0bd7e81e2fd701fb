using System;
using System.Xml.Serialization;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A widget value shared by the shop's dashboards, kept as XML in a SharedWidgets row; Id,
    /// shop code and description come from the row's columns.
    /// </summary>
    public abstract class SharedWidgetViewModel
    {
        [XmlIgnore]
        public int Id { get; set; }

        [XmlIgnore]
        public string AARShopCode { get; set; }

        [XmlIgnore]
        public string Description { get; set; }

        public string ToXml() => StoredXml.Write(this);
    }

    /// <summary>
    /// A count up or down to or from a date, shown alike on every dashboard of the shop.
    /// </summary>
    public class SharedCountUpDownTimer : SharedWidgetViewModel
    {
        public DateTime TargetDate { get; set; }

        public bool CountDown { get; set; }

        public static SharedCountUpDownTimer FromXml(string xml) => StoredXml.Read<SharedCountUpDownTimer>(xml);
    }

    /// <summary>
    /// A message shown alike on every dashboard of the shop.
    /// </summary>
    public class SharedMessage : SharedWidgetViewModel
    {
        public string Message { get; set; }

        public static SharedMessage FromXml(string xml) => StoredXml.Read<SharedMessage>(xml);
    }
}
