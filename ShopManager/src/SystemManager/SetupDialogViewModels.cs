using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using Microsoft.Office.Interop.Excel;
using ShopManager.ViewModel.ImportExport;

namespace SystemManager
{
    /// <summary>
    /// The view model of TemplateGeneratorDialog, which closes when CloseWindow is raised with the
    /// dialog's result: the component types, their elements and the inspection elements to put
    /// in the Excel template; OK writes the picked ones into the workbook and shows it in Excel.
    /// </summary>
    public class TemplateGeneratorViewModel
    {
        private DelegateCommand _okCommand;

        public event EventHandler<bool> CloseWindow;

        public TemplateGeneratorViewModel()
        {
            var shop = CurrentUser.AARShopCode;
            var elementService = ServiceLocator.Instance.GetService<IElementDescriptionService>();
            Components = ServiceLocator.Instance.GetService<IComponentService>().GetComponentTypes().Select(t => new TemplatePick(t.Name, t)).ToList();
            ComponentDetails = Components.Select(c => new TemplatePick(c.Name, null, elementService.GetEditableComponentElementDescriptions(shop, c.Name).Select(e => new TemplatePick(e.DisplayName, e)))).ToList();
            InspectionElements = elementService.GetEditableInspectionElementDescriptions(shop).Select(e => new TemplatePick(e.DisplayName, e)).ToList();
        }

        public List<TemplatePick> Components { get; }

        public List<TemplatePick> ComponentDetails { get; }

        public List<TemplatePick> InspectionElements { get; }

        public DelegateCommand OkCommand => _okCommand ?? (_okCommand = new DelegateCommand(o =>
        {
            var excel = ImportExportHelper.GetExportSheet();
            if (excel == null)
                return;
            var workbook = excel.Workbooks[1];
            Fill(workbook, "ComponentTypes", Picked<ComponentTypeViewModel>(Components).Select(t => new object[] { t.Name, t.Description, t.JobCode, t.Qualifier, t.IsMountable, t.AssemblyTypes.FirstOrDefault(), t.ImageId }));
            Fill(workbook, "ComponentElements", Picked<ComponentElementDescriptionViewModel>(ComponentDetails).Select(e => new object[] { e.ElementId, e.ComponentType }.Concat(Details(e)).Concat(new object[] { e.PropertyName, e.RequiredForUniqueness })));
            Fill(workbook, "InspectionElements", Picked<InspectionElementDescriptionViewModel>(InspectionElements).Select(e => new object[] { e.ElementId }.Concat(Details(e)).Concat(new object[] { e.IsStatusElement, e.ScrapReasonCode })));
            excel.Visible = true;
            Close(true);
        }));

        public void Close(bool result)
        {
            CloseWindow?.Invoke(this, result);
        }

        private static IEnumerable<T> Picked<T>(IEnumerable<TemplatePick> picks) =>
            picks.SelectMany(p => p.Children.Count == 0 ? new List<TemplatePick> { p } : p.Children).Where(p => p.IsChecked).Select(p => p.Item).OfType<T>();

        /// <summary>
        /// The columns the component and inspection element sheets share, from DisplayName to Format.
        /// </summary>
        private static object[] Details(ElementDescriptionViewModel e) => new object[]
        {
            e.DisplayName, e.Description, e.DataType, e.Validation?.MinValue, e.Validation?.MaxValue, e.Validation?.MinLength, e.Validation?.MaxLength,
            e.Validation?.Lookup, e.Validation?.RegularExpression, e.GroupBy, e.OrderBy, e.Condition?.Expression, e.Hidden?.Expression, e.Format
        };

        /// <summary>
        /// Writes the rows under the header row of the named sheet.
        /// </summary>
        private static void Fill(Workbook workbook, string sheetName, IEnumerable<IEnumerable<object>> rows)
        {
            var sheet = (_Worksheet)workbook.Worksheets[sheetName];
            var row = 1;
            foreach (var values in rows)
            {
                row++;
                var column = 0;
                foreach (var value in values)
                    sheet.Cells[row, ++column] = value;
            }
        }
    }

    /// <summary>
    /// A line of the template dialog's lists, ticked to go into the template; ticking a line
    /// ticks the lines under it.
    /// </summary>
    public class TemplatePick : ViewModelBase
    {
        private bool _isChecked;

        public TemplatePick(string name, object item, IEnumerable<TemplatePick> children = null)
        {
            Name = name;
            Item = item;
            Children = children?.ToList() ?? new List<TemplatePick>();
        }

        public string Name { get; }

        public object Item { get; }

        public List<TemplatePick> Children { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                SetProperty(ref _isChecked, value);
                Children.ForEach(c => c.IsChecked = value);
            }
        }
    }

    /// <summary>
    /// The view model of ManageLookupWindow: the lookups of one element, edited in place (they are
    /// saved with the element). The window closes when CloseWindow is raised with the dialog's
    /// result.
    /// </summary>
    public class ManageLookupViewModel
    {
        private DelegateCommand _closeCommand;

        public ManageLookupViewModel(ElementDescriptionViewModel element)
        {
            Element = element;
        }

        public ElementDescriptionViewModel Element { get; }

        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(o => Close(true)));

        public event EventHandler<bool> CloseWindow;

        public void Close(bool result)
        {
            CloseWindow?.Invoke(this, result);
        }
    }
}
