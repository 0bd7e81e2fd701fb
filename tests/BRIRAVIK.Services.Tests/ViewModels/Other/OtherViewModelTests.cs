using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using Xunit;

namespace BRIRAVIK.Services.Tests.ViewModels.Other
{
    /// <summary>
    /// Shipments, reports and progress: the rules that their view models hold.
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
        public void A_shipments_status_is_stored_as_the_data_model_counts_it()
        {
            // The program creates shipments as Planned, lists New ones and adds items to Created
            // ones: one status, stored as Incomplete.
            foreach (var status in new[] { ShipmentStatus.Planned, ShipmentStatus.New, ShipmentStatus.Created })
                Assert.Equal(BRIRAVIK.Data.ShipmentStatus.Incomplete, (BRIRAVIK.Data.ShipmentStatus)(short)status);
            Assert.Equal(BRIRAVIK.Data.ShipmentStatus.Complete, (BRIRAVIK.Data.ShipmentStatus)(short)ShipmentStatus.Completed);
            Assert.Equal(BRIRAVIK.Data.ShipmentStatus.Reviewed, (BRIRAVIK.Data.ShipmentStatus)(short)ShipmentStatus.Reviewed);
        }

        [Fact]
        public void A_reports_show_command_reaches_the_registered_report_service_with_its_parameters()
        {
            var service = new RecordingReportService();
            ServiceLocator.Instance.AddService<IReportService>(service);
            var report = new ReportDetailsViewModel { Category = "Shipping", Name = "Manifest" };
            var parameters = new Dictionary<string, object> { { "ShipmentId", Guid.NewGuid() } };

            report.ShowReportCommand.Execute(parameters);

            Assert.Same(report, service.Shown);
            Assert.Same(parameters, service.Parameters);
        }

        [Fact]
        public void Closing_a_progress_closes_its_dialog()
        {
            var progress = new ProgressViewModel("Updating", 0, 100, 1);
            bool? closed = null;
            progress.OnCloseDialog += (s, result) => closed = result;

            progress.Close();

            Assert.True(closed);
        }

        private class RecordingReportService : IReportService
        {
            public ReportDetailsViewModel Shown;
            public Dictionary<string, object> Parameters;

            public void ShowReport(ReportDetailsViewModel report, Dictionary<string, object> parameters) => (Shown, Parameters) = (report, parameters);

            public List<ReportDetailsViewModel> GetReports(Expression<Func<BRIRAVIK.Data.Report, bool>> predicate = null) => throw new NotSupportedException();
            public List<ReportIndexDetails> GetReportsIndexDetails() => throw new NotSupportedException();
            public ReportDetailsViewModel GetReport(string categoryAndName) => throw new NotSupportedException();
            public IEnumerable<string> GetReportFullNames() => throw new NotSupportedException();
            public IEnumerable<string> GetReportCategories() => throw new NotSupportedException();
            public void Delete(ReportDetailsViewModel report) => throw new NotSupportedException();
            public void UpdateVersionNumber(string reportName) => throw new NotSupportedException();
            public void Update(ReportDetailsViewModel oldReport, ReportDetailsViewModel report) => throw new NotSupportedException();
            public void Save(ReportViewModel report) => throw new NotSupportedException();
            public void Print(string categoryAndName, Dictionary<string, object> parameters) => throw new NotSupportedException();
        }
    }
}
