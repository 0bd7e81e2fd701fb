using System;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Splits a component off the assembly that holds it (SplitComponentDialog); the component
    /// then stands alone.
    /// </summary>
    public class SplitComponentViewModel : CloseableViewModel
    {
        private DelegateCommand _splitCommand;

        public SplitComponentViewModel(Guid assemblyId, ComponentViewModel component)
        {
            AssemblyId = assemblyId;
            Component = component;
        }

        public Guid AssemblyId { get; }

        public ComponentViewModel Component { get; }

        /// <summary>
        /// A failure is shown under the SaveFailed caption and keeps the dialog open. Success
        /// closes it with true.
        /// </summary>
        public DelegateCommand SplitCommand => _splitCommand ?? (_splitCommand = new DelegateCommand(o => CloseAfter(
            () => ServiceLocator.Instance.GetService<IComponentService>().SplitComponent(AssemblyId, Component), ResourceStrings.SaveFailed)));
    }
}
