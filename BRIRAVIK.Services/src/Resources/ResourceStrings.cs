namespace BRIRAVIK.Services.Resources
{
    /// <summary>
    /// The program's texts in the loaded culture, read through the resource service by id; the text
    /// given here is the default culture's, used (and stored for translators) while the culture has
    /// none. A part adds its own texts in a class derived from this one.
    /// </summary>
    public class ResourceStrings
    {
        /// <summary>
        /// Every property below resolves the resource service and calls GetValue on each read. This
        /// class holds nothing, so a text read after the culture changes comes from that new lookup
        /// rather than an earlier value. Keep each getter an expression body: a static field
        /// initializer would read the text only once.
        /// </summary>
        public static string ApplicationWillRestart => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ApplicationWillRestart", @"The application will now restart.");
        /// <summary>
        /// The first argument is the lookup id and matches the property name. Changing the id
        /// detaches the property from any text already stored under the old id; renaming only the
        /// property does not.
        /// </summary>
        public static string Cancel => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Cancel", @"Cancel");
        public static string Confirm => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Confirm", @"Confirm");
        public static string ConfirmContinueWithChanges => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ConfirmContinueWithChanges", @"Do you want to continue with these changes?");
        /// <summary>
        /// Texts holding {0} are composite format strings for the caller to fill with string.Format
        /// or similar. A translation has to keep the same placeholders. A {1} in a translation used
        /// with one argument throws a FormatException, and a missing {0} silently drops the
        /// argument.
        /// </summary>
        public static string ConfirmDelete => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ConfirmDelete", @"Delete {0}?");
        public static string ConfirmDeleteCustomView => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ConfirmDeleteCustomView", @"Are you sure you want to delete the custom view '{0}'?");
        /// <summary>
        /// Takes two arguments, and {1} follows the question mark, so the second argument is shown
        /// as a further sentence after the question.
        /// </summary>
        public static string ConfirmDeleteDashboard => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ConfirmDeleteDashboard", @"Are you sure you want to delete the dashboard of {0}? {1}");
        public static string ConfirmRemoveFromWorkOrder => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ConfirmRemoveFromWorkOrder", @"Are you sure you want to remove the selected items from the work order");
        public static string Continue => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Continue", @"Continue");
        public static string CreateCustomDashboard => ServiceLocator.Instance.GetService<IResourceService>().GetValue("CreateCustomDashboard", @"Create Custom Dashboard");
        public static string DeleteDashboardPrompt => ServiceLocator.Instance.GetService<IResourceService>().GetValue("DeleteDashboardPrompt", @"Delete Dashboard");
        public static string DeleteFailed => ServiceLocator.Instance.GetService<IResourceService>().GetValue("DeleteFailed", @"Delete Failed");
        public static string DuplicateMachineNumber => ServiceLocator.Instance.GetService<IResourceService>().GetValue("DuplicateMachineNumber", @"A machine with this number already exists.");
        public static string Error => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Error", @"Error");
        public static string ErrorOccurred => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ErrorOccurred", @"An error has occurred");
        /// <summary>
        /// Pairs with ErrorOccurred, which has the same text without an argument.
        /// </summary>
        public static string ErrorOccurredWithMessage => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ErrorOccurredWithMessage", @"An error has occurred: {0}");
        public static string ErrorRemovingDashboard => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ErrorRemovingDashboard", @"An error occurred while removing the dashboard.");
        public static string ExportFailed => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ExportFailed", @"Export Failed");
        public static string FailedToAddWidget => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToAddWidget", @"Failed to add the widget");
        public static string FailedToDeleteShippingCarrier => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToDeleteShippingCarrier", @"Failed to delete the shipping carrier {0}.");
        public static string FailedToDeleteWorkOrder => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToDeleteWorkOrder", @"Failed to delete the work order.");
        public static string FailedToExportViews => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToExportViews", @"Failed to export the views.");
        public static string FailedToImportReport => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToImportReport", @"Failed to import the report");
        public static string FailedToLoad => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToLoad", @"Failed to load");
        public static string FailedToLoadDashboard => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToLoadDashboard", @"Failed to load the dashboard.");
        public static string FailedToLoadView => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToLoadView", @"Failed to load the view");
        public static string FailedToSaveImage => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToSaveImage", @"Failed to save the image: {0}");
        public static string FailedToSaveQueue => ServiceLocator.Instance.GetService<IResourceService>().GetValue("FailedToSaveQueue", @"Failed to save the queue {0}.");
        public static string ImageExistsChooseNewName => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ImageExistsChooseNewName", @"An image with this name already exists. Please choose a new name.");
        public static string InvalidBarcodeType => ServiceLocator.Instance.GetService<IResourceService>().GetValue("InvalidBarcodeType", @"The scanned barcode is not of a type this search accepts.");
        public static string InvalidMachineNumber => ServiceLocator.Instance.GetService<IResourceService>().GetValue("InvalidMachineNumber", @"The machine number is not valid.");
        /// <summary>
        /// Title for LargeNumberOfResultsPrompt; LicenseRequired and LicenseRequiredPrompt follow
        /// the same title and prompt pairing.
        /// </summary>
        public static string LargeNumberOfResults => ServiceLocator.Instance.GetService<IResourceService>().GetValue("LargeNumberOfResults", @"Large Number of Results");
        public static string LargeNumberOfResultsPrompt => ServiceLocator.Instance.GetService<IResourceService>().GetValue("LargeNumberOfResultsPrompt", @"This search returns a large number of results and may take a while. Do you want to continue?");
        public static string LicenseRequired => ServiceLocator.Instance.GetService<IResourceService>().GetValue("LicenseRequired", @"License Required");
        public static string LicenseRequiredPrompt => ServiceLocator.Instance.GetService<IResourceService>().GetValue("LicenseRequiredPrompt", @"You do not currently have a license for this {0} feature.");
        public static string NameCannotBeBlank => ServiceLocator.Instance.GetService<IResourceService>().GetValue("NameCannotBeBlank", @"The name cannot be blank.");
        public static string No => ServiceLocator.Instance.GetService<IResourceService>().GetValue("No", @"No");
        /// <summary>
        /// {0} and {1} select arguments by index, not by position, so a translation may put them in
        /// either order.
        /// </summary>
        public static string NoDashboardDefaultUserPrompt => ServiceLocator.Instance.GetService<IResourceService>().GetValue("NoDashboardDefaultUserPrompt", @"{0} has no dashboard of their own and uses the default dashboard {1}. Do you want to create one?");
        public static string NoMatchingResultsFound => ServiceLocator.Instance.GetService<IResourceService>().GetValue("NoMatchingResultsFound", @"No matching results found.");
        public static string Ok => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Ok", @"Ok");
        public static string ProblemDeletingView => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ProblemDeletingView", @"There was a problem deleting the view.");
        public static string ProblemLoadingView => ServiceLocator.Instance.GetService<IResourceService>().GetValue("ProblemLoadingView", @"There was a problem loading the view.");
        /// <summary>
        /// {0} sits between the two sentences with no space on either side, so whatever the caller
        /// passes is the only separator between them.
        /// </summary>
        public static string RemoveSelectedQueuePrompt => ServiceLocator.Instance.GetService<IResourceService>().GetValue("RemoveSelectedQueuePrompt", @"The selected queue will be removed.{0}Components in it will no longer be listed in a queue.");
        public static string SaveCompleted => ServiceLocator.Instance.GetService<IResourceService>().GetValue("SaveCompleted", @"The changes were saved.");
        public static string SaveFailed => ServiceLocator.Instance.GetService<IResourceService>().GetValue("SaveFailed", @"Save Failed");
        /// <summary>
        /// Has the same shape as SearchByWipIdInvalidType, taking the component's type as {0} and a
        /// second value as {1}. A translation of either has to keep both placeholders.
        /// </summary>
        public static string SearchByCidInvalidType => ServiceLocator.Instance.GetService<IResourceService>().GetValue("SearchByCidInvalidType", @"The component with this CID is a {0}, which this search does not show: {1}");
        public static string SearchByWipIdInvalidType => ServiceLocator.Instance.GetService<IResourceService>().GetValue("SearchByWipIdInvalidType", @"The component with this WIP ID is a {0}, which this search does not show: {1}");
        public static string SearchFailed => ServiceLocator.Instance.GetService<IResourceService>().GetValue("SearchFailed", @"Search Failed");
        public static string UnableToDeleteElementInUse => ServiceLocator.Instance.GetService<IResourceService>().GetValue("UnableToDeleteElementInUse", @"The element is in use and cannot be deleted.");
        public static string UnableToSave => ServiceLocator.Instance.GetService<IResourceService>().GetValue("UnableToSave", @"Unable to save the changes.");
        public static string UpdateFailed => ServiceLocator.Instance.GetService<IResourceService>().GetValue("UpdateFailed", @"Update failed");
        public static string UpdateSuccessful => ServiceLocator.Instance.GetService<IResourceService>().GetValue("UpdateSuccessful", @"Update Successful");
        public static string Yes => ServiceLocator.Instance.GetService<IResourceService>().GetValue("Yes", @"Yes");
        public static string YouMustSelectAnImage => ServiceLocator.Instance.GetService<IResourceService>().GetValue("YouMustSelectAnImage", @"You must select an image.");
    }
}
