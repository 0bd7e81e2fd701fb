using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Inspection
{
    /// <summary>
    /// The machine inspection screen of one of the station's inspection options: its view shows
    /// the option's custom view, with the option's inspection definition.
    /// </summary>
    public class InspectMachineViewModel : ViewModelBase
    {
        public InspectMachineViewModel(MachineInspectionOption inspectionOption)
        {
            InspectionOption = inspectionOption;
        }

        public MachineInspectionOption InspectionOption { get; }
    }
}
