using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// The licence counts of the licensed features, per shop and machine.
    /// </summary>
    public interface ILicenseService
    {
        List<LicenseViewModel> GetAllLicenses(string shopCode);
        int MaxLicensesAvailable(LicenseType licenseType, string shopCode, short machineNumber);
        int MaxLicensesAvailable(LicenseType licenseType, string shopCode, string machineName);
        void SetLicenseCount(LicenseType licenseType, int quantity, string shopCode, short machineNumber);
        void SaveLicense(LicenseViewModel licenseVm);
    }
}
