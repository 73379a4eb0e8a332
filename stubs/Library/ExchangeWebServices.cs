// Stand-in for Microsoft.Exchange.WebServices (the Exchange server can't be had here).
// Send and SendAndSaveCopy write the whole message as one .eml file into the folder named by
// the environment variable EWS_PICKUP_DIR (default: a folder "ews" under the system's temp folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BodyType
    {
        HTML,
        Text
    }

    public class ExchangeService
    {
        public NetworkCredential Credentials { get; set; }
        public Uri Url { get; set; }

        /// <summary>
        /// Builds the URL from the address's domain with no network lookup, unlike EWS, which
        /// queries Autodiscover; Credentials are never used either.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress)
        {
            int at = (emailAddress ?? "").IndexOf('@');
            if (at < 0 || at == emailAddress.Length - 1)
            {
                throw new FormatException("Địa chỉ email không có tên miền: " + emailAddress);
            }
            Url = new Uri("https://autodiscover." + emailAddress.Substring(at + 1) + "/EWS/Exchange.asmx");
        }
    }

    public class MessageBody
    {
        public BodyType BodyType { get; }
        public string Text { get; }

        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }
    }

    public class EmailAddressCollection : List<string>
    {
    }

    public class AttachmentCollection : List<KeyValuePair<string, Stream>>
    {
        public void AddFileAttachment(string name, Stream contentStream)
        {
            Add(new KeyValuePair<string, Stream>(name, contentStream));
        }
    }

    public class EmailMessage
    {
        public string From { get; set; }
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection BccRecipients { get; } = new EmailAddressCollection();
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        public EmailMessage(ExchangeService service)
        {
        }

        public void Send()
        {
            string folder = Environment.GetEnvironmentVariable("EWS_PICKUP_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "ews");
            }
            Directory.CreateDirectory(folder);
            using (MailMessage message = new MailMessage())
            using (SmtpClient writer = new SmtpClient())
            {
                message.From = new MailAddress(From);
                ToRecipients.ForEach(message.To.Add);
                if (BccRecipients.Count > 0)
                {
                    // a pickup file leaves out the Bcc collection: keep the blind copies as a header
                    message.Headers.Add("Bcc", string.Join(", ", BccRecipients));
                }
                message.Subject = Subject;
                message.Body = Body?.Text;
                message.IsBodyHtml = Body?.BodyType == BodyType.HTML;
                foreach (KeyValuePair<string, Stream> attachment in Attachments)
                {
                    message.Attachments.Add(new Attachment(attachment.Value, attachment.Key));
                }
                writer.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                writer.PickupDirectoryLocation = folder;
                writer.Send(message);
            }
        }

        /// <summary>
        /// Saves no copy to Sent Items, unlike EWS; it only writes the same pickup file as Send.
        /// </summary>
        public void SendAndSaveCopy()
        {
            Send();
        }
    }
}
