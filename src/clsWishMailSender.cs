// clsWishMailSender: the suite's mail sender. Sends an HTML mail with its attachments through
// System.Net.Mail; port, delivery method and pickup folder come from system.net/mailSettings.
using System;
using System.Configuration;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;

namespace BELVANO.WISHCommonFunction
{
    public class clsWishMailSender
    {
        // [0] user, [1] property, [2] module, [3] product, [13] chain, [14] caller name
        object[] FoLogParameters;

        public clsWishMailSender(object[] LoLogParameters)
        {
            FoLogParameters = LoLogParameters;
        }

        public bool SendMail_SMTP(string LsTo, string LsCC, string LsFrom, string LsSubject, string LsBody, string LsSMTPServer, string LsAttachType, string LsTimeStamp, string LsUserEmail, string LsProductId, string LsModuleId, string LsExtra, ref string LsMessage)
        {
            return SendMail_SMTP(LsTo, LsCC, LsFrom, LsSubject, LsBody, LsSMTPServer, LsAttachType, LsTimeStamp, null, LsUserEmail, LsProductId, LsModuleId, LsExtra, ref LsMessage);
        }

        public bool SendMail_SMTP(string LsTo, string LsCC, string LsFrom, string LsSubject, string LsBody, string LsSMTPServer, string LsAttachType, string LsTimeStamp, object[] LoAttachments, string LsUserEmail, string LsProductId, string LsModuleId, string LsExtra, ref string LsMessage)
        {
            LsMessage = "";
            try
            {
                using (MailMessage LoMail = new MailMessage())
                using (SmtpClient LoClient = new SmtpClient())
                {
                    LoMail.From = new MailAddress(LsFrom);
                    // Address lists are ';'-separated; empty entries are skipped.
                    foreach (string LsAddress in (LsTo ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        LoMail.To.Add(LsAddress.Trim());
                    foreach (string LsAddress in (LsCC ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        LoMail.CC.Add(LsAddress.Trim());
                    LoMail.Subject = LsSubject;
                    LoMail.Body = LsBody;
                    LoMail.IsBodyHtml = true;
                    if (LoAttachments != null)
                    {
                        foreach (object LoFile in LoAttachments)
                        {
                            if (Convert.ToString(LoFile) != "")
                                LoMail.Attachments.Add(new Attachment(Convert.ToString(LoFile)));
                        }
                    }
                    LoClient.Host = LsSMTPServer;
                    // Mono's SmtpClient reads only the network part of mailSettings: the delivery
                    // method and pickup folder are taken from the section here.
                    SmtpSection LoSection = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                    if (LoSection != null && LoSection.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        LoClient.DeliveryMethod = LoSection.DeliveryMethod;
                        LoClient.PickupDirectoryLocation = LoSection.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    }
                    // Only a configured SMTP user name makes the mail authenticate.
                    string LsUserName = Convert.ToString(ConfigurationManager.AppSettings["SMTPUserName"]);
                    if (LsUserName != "")
                        LoClient.Credentials = new NetworkCredential(LsUserName, Convert.ToString(ConfigurationManager.AppSettings["SMTPPassword"]));
                    LoClient.Send(LoMail);
                }
                return true;
            }
            catch (Exception ex)
            {
                // The whole chain of messages, so callers can look for the reason in it.
                for (Exception LoEx = ex; LoEx != null; LoEx = LoEx.InnerException)
                    LsMessage = LsMessage + (LsMessage == "" ? "" : " ") + LoEx.Message;
                return false;
            }
        }
    }
}
