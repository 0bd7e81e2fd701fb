/*
 * Sends a prepared mail message over SMTP using credentials the caller supplies. It also writes an
 * array of license view models to a file in binary form so the file can be attached. Neither
 * method throws: a send failure is logged and returned as false, and an attachment failure is
 * shown in a message box and returned as null.
 */
using ALRATRA.Logging;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// Sends mail through the shop's mail server (the Email\SmtpHost, Email\SmtpPort and
    /// Email\EnableSsl settings; an online server by default) and writes license lists into a
    /// temporary file so they can be attached.
    /// </summary>
    public class DbEmailService : IEmailService
    {

        /// <summary>
        /// Host, port and the SSL flag are read from settings on every call. True is returned only
        /// after Send completes, and the message is disposed only on that path. After a false
        /// result the caller still holds an undisposed message.
        /// </summary>
        public bool SendEmail(MailMessage mail, NetworkCredential credentials)
        {
            try
            {
                var host = Settings.GetString("Email\\SmtpHost", "smtp.office365.com");
                var port = Settings.GetInt("Email\\SmtpPort", 587);
                var service = new SmtpClient(host, port)
                {
                    UseDefaultCredentials = false,
                    Port = port,
                    Host = host,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    EnableSsl = Settings.GetBool("Email\\EnableSsl", true),
                    Credentials = credentials
                };
                Logger.LogInfo($"Sending email: {mail.Subject} from {mail.From}");
                Logger.LogInfo(mail.Body);
                service.Send(mail);
                Logger.LogInfo("Email Sent");
                mail.Dispose();
                Logger.LogInfo("Request successfully sent.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// The using block closes the file before the Attachment is built from its path, so the
        /// file must still exist when the mail is sent. FileMode.Create overwrites any earlier file
        /// at the same path.
        /// </summary>
        public Attachment AttachLicense(LicenseViewModel[] license, string tempFile)
        {
            var formatter = new BinaryFormatter();

            try
            {
                using (Stream stream = new FileStream(tempFile, FileMode.Create,
                    FileAccess.Write, FileShare.None))
                {
                    formatter.Serialize(stream, license);
                }
                var licenseAttachment = new Attachment(tempFile);
                return licenseAttachment;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "An error occurred");
                return null;
            }
        }
    }
}
