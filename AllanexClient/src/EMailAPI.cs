using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Threading.Tasks;
using RestSharp;

namespace Allanex.Client
{
    /// <summary>
    /// Mail through the backend: info mails (SelraNix.InfoEMail) and mails with an attachment.
    /// </summary>
    public static class EMailAPI
    {
        /// <summary>
        /// Splits a comma separated list and returns the well-formed addresses in lower case. The
        /// others are added to errors, comma separated.
        /// </summary>
        public static List<string> ValidateEMails(string eMails, ref string errors)
        {
            List<string> valid = new List<string>();
            foreach (string entry in eMails.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string email = entry.Trim().ToLowerInvariant();
                if (email.Length == 0) continue;
                try
                {
                    if (new MailAddress(email).Address == email)
                    {
                        valid.Add(email);
                        continue;
                    }
                }
                catch (FormatException) { }
                errors = string.IsNullOrEmpty(errors) ? email : errors + ", " + email;
            }
            return valid;
        }

        public static Task<bool> InfoEMail(List<string> ToEMails, string BodyText, string subject, bool sendsingle = false)
        {
            return Task.Run(() => SelraNix.InfoEMail(ToEMails, BodyText, subject, sendsingle));
        }

        /// <summary>
        /// Sends one mail to all recipients, with the file at attachmentFile attached when it
        /// exists. False without a valid session or when the backend refuses.
        /// </summary>
        public static async Task<bool> SendEMail(List<string> ToEMails, string subject, string BodyText, string attachmentFile, string ccEMail, string replyTo)
        {
            if (!await SelraNix.GetValidSessionAsync()) return false;

            // The attachment travels in the JSON body, Base64 encoded, under its file name.
            bool attach = !string.IsNullOrEmpty(attachmentFile) && File.Exists(attachmentFile);
            RestRequest emailreq = APIFunctions.NewRequest("api/support/send_mail", new
            {
                recipients = ToEMails,
                subject = subject,
                html_content = BodyText,
                cc = ccEMail ?? string.Empty,
                reply_to = replyTo ?? string.Empty,
                attachment_name = attach ? Path.GetFileName(attachmentFile) : string.Empty,
                attachment = attach ? Convert.ToBase64String(File.ReadAllBytes(attachmentFile)) : string.Empty
            });
            emailreq.AddHeader("X-Blson-SessionID", SelraNix.SessionInfo.session_token);

            IRestResponse emailsent = await new RestClient(SelraNix.BaseAddress).ExecuteTaskAsync(emailreq);
            return emailsent.StatusCode == HttpStatusCode.OK;
        }
    }
}
