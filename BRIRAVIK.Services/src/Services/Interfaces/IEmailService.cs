using System.Net;
using System.Net.Mail;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Sending mail.
    /// </summary>
    public interface IEmailService
    {
        bool SendEmail(MailMessage mail, NetworkCredential credentials);
        /// <summary>
        /// Takes an array of licences for one attachment.
        /// </summary>
        Attachment AttachLicense(LicenseViewModel[] license, string tempFile);
    }
}
