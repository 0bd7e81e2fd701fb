using System.Windows.Controls;

namespace BRIRAVIK.PressRecording.Views
{
    /// <summary>
    /// The default calibration view; each kind of input or output names the engineering value it
    /// calibrates.
    /// </summary>
    public partial class CalibrationPages : UserControl
    {
        protected CalibrationPages(string valueName)
        {
            ValueName = valueName;
            InitializeComponent();
        }

        public string ValueName { get; }
    }

    public class DefaultForceCalibration : CalibrationPages
    {
        public DefaultForceCalibration() : base("Force")
        {
        }
    }

    public class DefaultDistanceCalibration : CalibrationPages
    {
        public DefaultDistanceCalibration() : base("Distance")
        {
        }
    }

    public class DefaultOutputCalibration : CalibrationPages
    {
        public DefaultOutputCalibration() : base("Output")
        {
        }
    }
}
