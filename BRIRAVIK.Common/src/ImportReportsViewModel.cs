using System.IO;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels.Reports;
using BRIRAVIK.Common.ViewModels;
using RENBEVIA.Reports;

namespace BRIRAVIK.Common
{
    /// <summary>
    /// Imports report definitions into the program's reports (ImportReportsDialog): the report
    /// file chosen, or every .rdl file of the folder chosen, each under its file name in the
    /// category given.
    /// </summary>
    public class ImportReportsViewModel : CloseableViewModel
    {
        private string _filePath;
        private DelegateCommand _importCommand;

        public string FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        public string Category { get; set; }

        public DelegateCommand ImportCommand => _importCommand ?? (_importCommand = new DelegateCommand(o => CloseAfter(Import, ResourceStrings.FailedToImportReport)));

        private void Import()
        {
            var files = Directory.Exists(FilePath) ? Directory.GetFiles(FilePath, "*.rdl") : new[] { FilePath };
            var reportService = ServiceLocator.Instance.GetService<IReportService>();
            foreach (var file in files)
            {
                reportService.Save(new ReportViewModel
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    Category = Category,
                    Engine = ReportEngines.RDL,
                    Data = File.ReadAllBytes(file)
                });
            }
        }
    }
}
