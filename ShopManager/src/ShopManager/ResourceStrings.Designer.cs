namespace ShopManager
{
  using System;
  using BRIRAVIK.Services;

  public class ResourceStrings : BRIRAVIK.Services.Resources.ResourceStrings
  {
    public static string ExcelErrorApplication => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ExcelErrorApplication", "Exporting settings was not able to create a new page in excel." + Environment.NewLine + " Make sure you have Microsoft Excel installed and try again");
    public static string ExcelErrorTitle => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ExcelErrorTitle", @"Export to Excel Failed");

    /// <summary>
    ///   Looks up a localized string similar to A Shipment with the same name already exists, Please use a different name..
    /// </summary>
    public static string DuplicateShipmentName => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("DuplicateShipmentName", @"A Shipment with the same name already exists, Please use a different name.");


    /// <summary>
    ///   Looks up a localized string similar to Are you sure you want to delete this business rule? This action cannot be undone.
    /// </summary>
    public static string ConfirmDeleteBusinessRule => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ConfirmDeleteBusinessRule", @"Are you sure you want to delete this business rule? This action cannot be undone");

    /// <summary>
    ///   Looks up a localized string similar to Are you sure you want to delete this recall? This action cannot be undone.
    /// </summary>
    public static string ConfirmDeleteRecall => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ConfirmDeleteRecall", @"Are you sure you want to delete this recall? This action cannot be undone");
    /// <summary>
    ///   Looks up a localized string similar to Purge Data Prior to: {0}?.
    /// </summary>
    public static string ConfirmPurgeDataWithDate => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ConfirmPurgeDataWithDate", @"Purge Data Prior to: {0}?");
    /// <summary>
    ///   Looks up a localized string similar to This will purge all mount records and logs for assemblies mounted before {0}..
    /// </summary>
    public static string ConfirmPurgeDataPrompt => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("ConfirmPurgeDataPrompt", "This will purge all mount records and logs for assemblies mounted before {0}.\r\nPlease confirm that you want to purge mount records for:\r\n\r\n{1} assemblies\r\n\r\nThis may take a while.");

    /// <summary>
    ///   Looks up a localized string similar to Old data successfully purged!.
    /// </summary>
    public static string PurgeSuccessful => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("PurgeSuccessful", @"Old data successfully purged!");
    /// <summary>
    ///   Looks up a localized string similar to Data purge failed.  See log file for details..
    /// </summary>
    public static string PurgeFailed => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("PurgeFailed", @"Data purge failed.  See log file for details.");
    /// <summary>
    ///   Looks up a localized string similar to Machine Cannot be Blank.
    /// </summary>
    public static string MachineCannotBeBlank => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("MachineCannotBeBlank", @"Machine cannot be left blank.");

    /// <summary>
    ///   Looks up a localized string similar to Start Time Cannot be Blank.
    /// </summary>
    public static string StartTimeCannotBeBlank => ServiceLocator.Instance.GetService<BRIRAVIK.Services.IResourceService>().GetValue("StartTimeCannotBeBlank", @"Start Time cannot be left blank.");
  }
}
