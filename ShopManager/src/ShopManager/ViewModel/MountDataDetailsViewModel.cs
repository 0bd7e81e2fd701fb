/*
 * Holds the details of one recorded mount for display. Most properties are plain values filled by
 * the caller. The force/distance curve is decoded from the byte array passed to the constructor,
 * and a template is built from the component's recording settings and the AAR force limits. Only
 * Comment, DemountComment and Template raise PropertyChanged. RerunMisfitsCommand re-runs misfit
 * detection on the stored curve: it copies detection settings from the recording settings into the
 * static MisfitHelper.MisfitSettings, builds a fresh template and reports the outcome in a message
 * box. Any exception in that path is logged and shown as a generic error.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using ALRATRA.Logging;
using Telerik.Windows.Controls;
using LORRANIA.Charts;
using BRIRAVIK.PressRecording;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel
{
    public class MountDataDetailsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created on first read of RerunMisfitsCommand and reused afterwards.
        /// </summary>
        private DelegateCommand _rerunMisfitsCommand;
        private string _comment;
        private string _demountComment;
        private ITemplate _template;

        public string Name { get; set; }

        public string SerialNumber { get; set; }

        public DataPointList ChartData { get; set; }

        public DateTimeOffset MountTimestamp { get; set; }

        public string MountOperator { get; set; }

        public string MountMachine { get; set; }

        public decimal AarMaxForce { get; set; }

        public decimal AarMinForce { get; set; }

        public MisfitCode? Misfit { get; set; }

        public string MisfitDescription { get; set; }

        public decimal? MountingForce { get; set; }

        public decimal? SpikeHeight { get; set; }

        public decimal? TotalForce { get; set; }

        public string ReviewedBy { get; set; }

        public DateTimeOffset? DemountTimestamp { get; set; }

        public string DemountOperator { get; set; }

        public string DemountMachine { get; set; }

        public string Comment
        {
            get => _comment;
            set
            {
                // Equal text raises no notification.
                if (Equals(value, _comment)) return;
                _comment = value;
                OnPropertyChanged();
            }
        }

        public Guid? Id { get; set; }

        public bool? Remount { get; set; }

        public string DemountComment
        {
            get => _demountComment;
            set
            {
                if (Equals(value, _demountComment)) return;
                _demountComment = value;
                OnPropertyChanged();
            }
        }

        public string ComponentType { get; set; }

        public ComponentConfiguration Configuration { get; set; }

        public MountDataDetailsViewModel(ComponentConfiguration componentConfig, byte[] chartData, decimal aarMinForce, decimal aarMaxForce)
        {
            // Configuration is dereferenced right after this assignment, so componentConfig must
            // not be null.
            Configuration = componentConfig;
            AarMinForce = aarMinForce;
            AarMaxForce = aarMaxForce;

            TemplateType templateType = TemplateType.Rectangular;
            // Reads the template type name stored in the recording settings and parses it into the
            // enum.
            Enum.TryParse(Configuration.RecordingSettings["TemplateType"], out templateType);

            ChartData = new DataPointList(chartData);
            // The template width is the largest Distance on the curve, or 0 when the curve has no
            // points, which keeps Max from throwing on an empty sequence; for points at distances
            // 0.5, 3.2 and 7.1 the width is 7.1.
            Template = BRIRAVIK.PressRecording.Template.GetTemplate(Configuration.RecordingSettings, templateType, Convert.ToSingle(ChartData.Any() ? ChartData.Max(x => x.Distance) : 0.0f), (float)AarMinForce, (float)AarMaxForce);
        }

        public ITemplate Template
        {
            get => _template;
            set
            {
                // Assigning the same template again raises no notification.
                if (Equals(value, _template)) return;
                _template = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand RerunMisfitsCommand
        {
            get
            {
                // Returning the same instance on every read means bindings always see one command
                // object.
                return _rerunMisfitsCommand ?? (_rerunMisfitsCommand = new DelegateCommand(RerunMisfitsExecute));
            }
        }

        private void RerunMisfitsExecute(object obj)
        {
            try
            {
                // With no configuration there are no settings to detect against, so the command
                // returns without showing any message.
                if (Configuration == null) return;

                // Replaces the static settings object that MisfitHelper uses; it stays in place
                // after this method returns.
                MisfitHelper.MisfitSettings = new MisfitSettings();
                // Each setting is converted from its stored value, and a value that Convert cannot
                // parse throws and ends in the catch below.
                MisfitHelper.MisfitSettings.DetectAbnormalMounts = Convert.ToBoolean(Configuration.RecordingSettings["DetectAbnormalMounts"]);
                MisfitHelper.MisfitSettings.DetectBuildForceTo75Percent = Convert.ToBoolean(Configuration.RecordingSettings["DetectBuildForceTo75Percent"]);
                MisfitHelper.MisfitSettings.DetectDropoffAfterMinForce = Convert.ToBoolean(Configuration.RecordingSettings["DetectDropoffAfterMinForce"]);
                MisfitHelper.MisfitSettings.DetectEntrySpike = Convert.ToBoolean(Configuration.RecordingSettings["DetectEntrySpike"]);
                MisfitHelper.MisfitSettings.DetectHighDistance = Convert.ToBoolean(Configuration.RecordingSettings["DetectHighDistance"]);
                MisfitHelper.MisfitSettings.HighDistanceValue = Convert.ToDouble(Configuration.RecordingSettings["HighDistanceValue"]);
                MisfitHelper.MisfitSettings.LowDistanceValue = Convert.ToDouble(Configuration.RecordingSettings["LowDistanceValue"]);
                MisfitHelper.MisfitSettings.DetectHighLowForce = Convert.ToBoolean(Configuration.RecordingSettings["DetectHighLowForce"]);
                MisfitHelper.MisfitSettings.DetectLowDistance = Convert.ToBoolean(Configuration.RecordingSettings["DetectLowDistance"]);
                MisfitHelper.MisfitSettings.DetectPressureDip = Convert.ToBoolean(Configuration.RecordingSettings["DetectPressureDip"]);
                MisfitHelper.MisfitSettings.PressureDipExclusionStart = Convert.ToDouble(Configuration.RecordingSettings["PressureDipExclusionStart"]);
                MisfitHelper.MisfitSettings.PressureDipExclusionEnd = Convert.ToDouble(Configuration.RecordingSettings["PressureDipExclusionEnd"]);
                MisfitHelper.MisfitSettings.DetectTemplateMisfit = Convert.ToBoolean(Configuration.RecordingSettings["DetectTemplateMisfit"]);
                MisfitHelper.MisfitSettings.DetectDistanceVariation = Convert.ToBoolean(Configuration.RecordingSettings["DetectDistanceVariation"]);
                MisfitHelper.MisfitSettings.DistanceVariationAmount = Convert.ToDouble(Configuration.RecordingSettings["DistanceVariationAmount"]);
                MisfitHelper.MisfitSettings.DetectSpike = Convert.ToBoolean(Configuration.RecordingSettings["DetectSpike"]);
                MisfitHelper.MisfitSettings.MinimumSpikeForce = Convert.ToDouble(Configuration.RecordingSettings["MinimumSpikeForce"]);
                MisfitHelper.MisfitSettings.MaximumSpikeForce = Convert.ToDouble(Configuration.RecordingSettings["MaximumSpikeForce"]);
                // These two keys may be absent: a missing slope setpoint leaves the value null,
                // and a missing slopes-to-average falls back to 2.0.
                MisfitHelper.MisfitSettings.SpikeDetectionSlopeSetpoint = Configuration.RecordingSettings.ContainsKey("SpikeDetectionSlopeSetpoint") ? Convert.ToDouble(Configuration.RecordingSettings["SpikeDetectionSlopeSetpoint"]) : (double?)null;
                MisfitHelper.MisfitSettings.SpikeDetectionSlopesToAverage = Configuration.RecordingSettings.ContainsKey("SpikeDetectionSlopesToAverage") ? Convert.ToDouble(Configuration.RecordingSettings["SpikeDetectionSlopesToAverage"]) : 2.0;

                var dataPoints = new DataPointList(ChartData);
                // Unlike the constructor, this call has no empty-curve guard, so Max on a curve
                // with no points throws InvalidOperationException and is reported through the
                // catch.
                var template = BRIRAVIK.PressRecording.Template.GetTemplate(Configuration?.RecordingSettings, null, dataPoints.Max(x => x.Distance), (float)AarMinForce, (float)AarMaxForce);

                MisfitCode misfit;
                // The misfit code is only meaningful when HasMisfits returns true, which is the
                // only case where it is shown.
                var hasMisfits = MisfitHelper.HasMisfits(dataPoints, template, AarMinForce, AarMaxForce, out misfit);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(hasMisfits ? $"Misfit '{misfit}' detected" : "No Misfits detected");
            }
            catch (Exception ex)
            {
                // Covers everything from settings conversion to the dialog call; the details go to
                // the log and the user sees only the generic message.
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An error has occurred.  Please see the log file for more information.");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied to a local so it cannot become null between the check and the
            // call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
