using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A document (a file by its path) that the shop offers on its machines.
    /// </summary>
    public class DocumentViewModel
    {
        /// <summary>
        /// Null until the document is saved.
        /// </summary>
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public string Path { get; set; }

        public string UpdatedBy { get; set; }

        public DateTimeOffset LastUpdated { get; set; }

        /// <summary>
        /// The machines that show the document.
        /// </summary>
        public List<Machine> Machines { get; set; } = new List<Machine>();
    }

    /// <summary>
    /// A machine with the documents it shows (as many as the licences allow).
    /// </summary>
    public class MachineDocumentViewModel
    {
        public string AARShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public ObservableCollection<DocumentViewModel> Documents { get; set; } = new ObservableCollection<DocumentViewModel>();
    }

    /// <summary>
    /// A machine offered for a document, checked when the document is to be shown on it.
    /// </summary>
    public class DocumentMachineSelector : ViewModelBase
    {
        private bool? _isSelected;

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public bool? IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
