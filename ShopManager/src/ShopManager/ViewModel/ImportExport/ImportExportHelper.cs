/*
 * Builds a blank export template in a new Excel workbook and returns the running Excel application
 * that holds it. The application comes from the CreateExcel delegate, so replacing that delegate
 * changes which instance is filled. Seven named worksheets are set up one after another, each
 * placed to the right of the one before: ComponentTypes, ScrapReasons, ComponentElements,
 * Inspections, InspectionElements, Lookups and Requirements. Each sheet gets the same header
 * treatment: column titles in row 1, a shaded header, frozen panes below it and auto-fitted
 * columns. Any exception is logged and shown to the user in an error dialog, and the caller then
 * gets null.
 */
namespace ShopManager.ViewModel.ImportExport
{
    using System;
    using System.Drawing;
    using Microsoft.Office.Interop.Excel;
    using ALRATRA.Logging;
    using System.Reflection;
    using BRIRAVIK.Services;
    using BRIRAVIK.ServiceClients;

    public static partial class ImportExportHelper
    {
        private const int BlankThreshold = 20;

        /// <summary>
        /// Starts the Excel instance that GetExportSheet fills; tests hand in one of their own.
        /// </summary>
        public static Func<Microsoft.Office.Interop.Excel.Application> CreateExcel = () => new Microsoft.Office.Interop.Excel.Application();

        /// <summary>
        /// Returns the Excel application rather than the workbook, so callers reach the sheets
        /// through its workbooks. The caller owns the instance, because nothing here closes or
        /// quits it.
        /// </summary>
        public static Microsoft.Office.Interop.Excel.Application GetExportSheet()
        {
            try
            {
                // The delegate is invoked once per call. A delegate that hands back the same
                // instance each time gets one more workbook added to it on every call.
                Microsoft.Office.Interop.Excel.Application excel = CreateExcel();
                // Missing.Value passes no template, so a default blank workbook is created. Its
                // existing active sheet is renamed instead of adding a new one, which puts
                // ComponentTypes first.
                Workbook wb = excel.Workbooks.Add(Missing.Value);

                _Worksheet assemblyTypeSheet = (_Worksheet)wb.ActiveSheet;
                assemblyTypeSheet.Name = "ComponentTypes";

                // Header titles go in row 1, and Excel cell indexes start at 1. Columns therefore
                // run 1 to 7 here, with Name in column A.
                assemblyTypeSheet.Cells[1, 1] = "Name";
                assemblyTypeSheet.Cells[1, 2] = "Description";
                assemblyTypeSheet.Cells[1, 3] = "JobCode";
                assemblyTypeSheet.Cells[1, 4] = "Modifier";
                assemblyTypeSheet.Cells[1, 5] = "IsMountable";
                assemblyTypeSheet.Cells[1, 6] = "ParentName";
                assemblyTypeSheet.Cells[1, 7] = "ImageId";

                // The sheet must be activated before touching ActiveWindow. SplitRow and
                // FreezePanes apply to whatever sheet the window is showing, so without this the
                // freeze would land on the previously active sheet.
                assemblyTypeSheet.Activate();
                // Splitting below row 1 and then freezing keeps the header row visible while
                // scrolling through data rows.
                assemblyTypeSheet.Application.ActiveWindow.SplitRow = 1;
                assemblyTypeSheet.Application.ActiveWindow.FreezePanes = true;

                // Only the header row exists at this point, so AutoFit sizes each column to its
                // title text. Data written later will not resize the columns.
                Range atRow1 = (Range)assemblyTypeSheet.Rows[1];
                atRow1.Interior.Color = Color.AliceBlue;
                atRow1.Columns.AutoFit();

                // The arguments to Worksheets.Add are Before (omitted), After (the previous
                // sheet), Count 1 and an ordinary worksheet. This places the new sheet directly
                // after the previous one, and it becomes the active sheet.
                _Worksheet scrapReasonsSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, assemblyTypeSheet, 1, XlSheetType.xlWorksheet);
                scrapReasonsSheet.Name = "ScrapReasons";

                scrapReasonsSheet.Cells[1, 1] = "ComponentType";
                scrapReasonsSheet.Cells[1, 2] = "ReasonCode";
                scrapReasonsSheet.Cells[1, 3] = "Reason";
                scrapReasonsSheet.Cells[1, 4] = "Order";

                scrapReasonsSheet.Activate();
                scrapReasonsSheet.Application.ActiveWindow.SplitRow = 1;
                scrapReasonsSheet.Application.ActiveWindow.FreezePanes = true;

                Range rrRow1 = (Range)scrapReasonsSheet.Rows[1];
                rrRow1.Interior.Color = Color.AliceBlue;
                rrRow1.Columns.AutoFit();

                // This variable holds the ComponentElements sheet. It has 18 header columns, the
                // widest sheet here, ending at column R with RequiredForUniqueness.
                _Worksheet compTypeSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, scrapReasonsSheet, 1, XlSheetType.xlWorksheet);
                compTypeSheet.Name = "ComponentElements";

                compTypeSheet.Cells[1, 1] = "ElementId";
                compTypeSheet.Cells[1, 2] = "ComponentType";
                compTypeSheet.Cells[1, 3] = "DisplayName";
                compTypeSheet.Cells[1, 4] = "Description";
                compTypeSheet.Cells[1, 5] = "DataType";
                compTypeSheet.Cells[1, 6] = "MinValue";
                compTypeSheet.Cells[1, 7] = "MaxValue";
                compTypeSheet.Cells[1, 8] = "MinLength";
                compTypeSheet.Cells[1, 9] = "MaxLength";
                compTypeSheet.Cells[1, 10] = "ValueInLookups";
                compTypeSheet.Cells[1, 11] = "RegularExpression";
                compTypeSheet.Cells[1, 12] = "GroupBy";
                compTypeSheet.Cells[1, 13] = "OrderBy";
                compTypeSheet.Cells[1, 14] = "Condition";
                compTypeSheet.Cells[1, 15] = "Hidden";
                compTypeSheet.Cells[1, 16] = "Format";
                compTypeSheet.Cells[1, 17] = "PropertyName";
                compTypeSheet.Cells[1, 18] = "RequiredForUniqueness";


                compTypeSheet.Activate();
                compTypeSheet.Application.ActiveWindow.SplitRow = 1;
                compTypeSheet.Application.ActiveWindow.FreezePanes = true;

                Range reRow1 = (Range)compTypeSheet.Rows[1];
                reRow1.Interior.Color = Color.AliceBlue;
                reRow1.Columns.AutoFit();


                // The Inspections sheet goes after ComponentElements and uses the same activate,
                // freeze and shade sequence with six columns.
                _Worksheet inspectionsSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, compTypeSheet, 1, XlSheetType.xlWorksheet);
                inspectionsSheet.Name = "Inspections";

                inspectionsSheet.Cells[1, 1] = "AssemblyInspection";
                inspectionsSheet.Cells[1, 2] = "AssemblyType";
                inspectionsSheet.Cells[1, 3] = "ComponentInspection";
                inspectionsSheet.Cells[1, 4] = "ComponentType";
                inspectionsSheet.Cells[1, 5] = "ElementId";
                inspectionsSheet.Cells[1, 6] = "Required";

                inspectionsSheet.Activate();
                inspectionsSheet.Application.ActiveWindow.SplitRow = 1;
                inspectionsSheet.Application.ActiveWindow.FreezePanes = true;

                Range inspRow1 = (Range)inspectionsSheet.Rows[1];
                inspRow1.Interior.Color = Color.AliceBlue;
                inspRow1.Columns.AutoFit();


                // InspectionElements has 17 columns. Its first 15 titles match ComponentElements
                // without the ComponentType column, and StatusField and ScrapReasonCode are added
                // at the end.
                _Worksheet inspectionElementsSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, inspectionsSheet, 1, XlSheetType.xlWorksheet);
                inspectionElementsSheet.Name = "InspectionElements";

                inspectionElementsSheet.Cells[1, 1] = "ElementId";
                inspectionElementsSheet.Cells[1, 2] = "DisplayName";
                inspectionElementsSheet.Cells[1, 3] = "Description";
                inspectionElementsSheet.Cells[1, 4] = "DataType";
                inspectionElementsSheet.Cells[1, 5] = "MinValue";
                inspectionElementsSheet.Cells[1, 6] = "MaxValue";
                inspectionElementsSheet.Cells[1, 7] = "MinLength";
                inspectionElementsSheet.Cells[1, 8] = "MaxLength";
                inspectionElementsSheet.Cells[1, 9] = "ValueInLookups";
                inspectionElementsSheet.Cells[1, 10] = "RegularExpression";
                inspectionElementsSheet.Cells[1, 11] = "GroupBy";
                inspectionElementsSheet.Cells[1, 12] = "OrderBy";
                inspectionElementsSheet.Cells[1, 13] = "Condition";
                inspectionElementsSheet.Cells[1, 14] = "Hidden";
                inspectionElementsSheet.Cells[1, 15] = "Format";
                inspectionElementsSheet.Cells[1, 16] = "StatusField";
                inspectionElementsSheet.Cells[1, 17] = "ScrapReasonCode";

                inspectionElementsSheet.Activate();
                inspectionElementsSheet.Application.ActiveWindow.SplitRow = 1;
                inspectionElementsSheet.Application.ActiveWindow.FreezePanes = true;

                Range iRow1 = (Range)inspectionElementsSheet.Rows[1];
                iRow1.Interior.Color = Color.AliceBlue;
                iRow1.Columns.AutoFit();


                _Worksheet lookupsSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, inspectionElementsSheet, 1, XlSheetType.xlWorksheet);
                lookupsSheet.Name = "Lookups";


                lookupsSheet.Cells[1, 1] = "ElementId";
                lookupsSheet.Cells[1, 2] = "Index";
                lookupsSheet.Cells[1, 3] = "Name";
                lookupsSheet.Cells[1, 4] = "Value";
                lookupsSheet.Cells[1, 5] = "ImageId";
                lookupsSheet.Cells[1, 6] = "Condition";
                // Activation follows right after the headers, in the same order as the other
                // sheets, so the freeze still targets Lookups.
                lookupsSheet.Activate();
                lookupsSheet.Application.ActiveWindow.SplitRow = 1;
                lookupsSheet.Application.ActiveWindow.FreezePanes = true;

                Range lRow1 = (Range)lookupsSheet.Rows[1];
                lRow1.Interior.Color = Color.AliceBlue;
                lRow1.Columns.AutoFit();

                // Requirements is added last, so it is both the rightmost sheet and the one left
                // active when the application is returned.
                _Worksheet requirementSheet = (_Worksheet)wb.Worksheets.Add(Missing.Value, lookupsSheet, 1, XlSheetType.xlWorksheet);
                requirementSheet.Name = "Requirements";

                requirementSheet.Cells[1, 1] = "ElementId";
                requirementSheet.Cells[1, 2] = "Condition";
                requirementSheet.Cells[1, 3] = "ErrorMessage";

                requirementSheet.Activate();
                requirementSheet.Application.ActiveWindow.SplitRow = 1;
                requirementSheet.Application.ActiveWindow.FreezePanes = true;

                Range rRow1 = (Range)requirementSheet.Rows[1];
                rRow1.Interior.Color = Color.AliceBlue;
                rRow1.Columns.AutoFit();

                // The workbook is returned unsaved. Saving, showing Excel and releasing the COM
                // objects are left to the caller.
                return excel;
            }
            catch (Exception ex)
            {
                // Both the message and the full exception are written to the log before the user
                // sees anything. This way the details survive even though the dialog only shows
                // resource strings.
                Logger.LogError("Failed to create excel worksheet");
                Logger.LogException(ex);
                // The dialog service is resolved through the service locator at the moment of
                // failure and shows a fixed error message with an error icon. The exception text
                // is not passed to it.
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ExcelErrorApplication, ResourceStrings.ExcelErrorTitle, BRIRAVIK.Services.MessageDialogIcon.Error);
            }

            // Null is the only failure signal, since the exception is swallowed above. Every
            // caller has to check for null before using the result.
            return null;
        }
    }
}
