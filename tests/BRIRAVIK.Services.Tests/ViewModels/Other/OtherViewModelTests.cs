using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using Xunit;

namespace BRIRAVIK.Services.Tests.ViewModels.Other
{
    /// <summary>
    /// Shipment types and reports: the rules that their view models hold.
    /// </summary>
    public class OtherViewModelTests
    {
        [Fact]
        public void A_shipment_types_configuration_round_trips_through_its_stored_xml()
        {
            var config = new OutboundShipmentConfiguration
            {
                ShipmentTypeName = "Outbound wheelsets", IShipmentOnManipulate = "Scanner", ReportName = "Shipping/Manifest",
                PrintOnReview = true, RegisterOnReview = true
            };
            // A column definition goes along so that the list of component fields is part of the
            // round trip.
            config.ComponentFieldDefinitions.Add(new ComponentConfigurationFieldDefinition { Header = "CID", Width = 120, Selector = "Cid" });

            var back = OutboundShipmentConfiguration.FromXml(config.ToXml());

            Assert.Equal(("Scanner", "Shipping/Manifest", true, true), (back.IShipmentOnManipulate, back.ReportName, back.PrintOnReview, back.RegisterOnReview));
            Assert.Equal(("CID", 120, "Cid"), (back.ComponentFieldDefinitions[0].Header, back.ComponentFieldDefinitions[0].Width, back.ComponentFieldDefinitions[0].Selector));
            // The name comes from the shipment type's row, not from the XML.
            Assert.Null(back.ShipmentTypeName);
            // A type saved without configuration gets the defaults: no plug-in takes over.
            Assert.Null(InboundShipmentConfiguration.FromXml(null).IShipmentOnCreate);
        }

        [Fact]
        public void A_reports_show_command_reaches_the_registered_report_service_with_its_parameters()
        {
            object[] shown = null;
            // The fake keeps the arguments of ShowReport only. Any other call on it sets shown
            // back to null, so shown holds whatever the last call left.
            ServiceLocator.Instance.AddService(Fake<IReportService>.Of(call => { shown = call.MethodName == "ShowReport" ? call.Args : null; return null; }));
            var report = new ReportDetailsViewModel { Category = "Shipping", Name = "Manifest" };
            var parameters = new Dictionary<string, object> { { "ShipmentId", Guid.NewGuid() } };

            report.ShowReportCommand.Execute(parameters);

            // The command hands over the report view model itself and the very dictionary passed
            // to Execute, not a copy.
            Assert.Same(report, shown[0]);
            Assert.Same(parameters, shown[1]);
        }
    }
}
