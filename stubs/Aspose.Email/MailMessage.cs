// Stand-in for the paid Aspose.Email library, which is not to be had here: only the members that
// TgzToPstConvertor calls, with the .eml parsing handed on to MimeKit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace Aspose.Email
{
    public class MailAddress
    {
        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; }
        public string DisplayName { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? Address : DisplayName + " <" + Address + ">";
        }
    }

    public class MailAddressCollection : List<MailAddress>
    {
        public override string ToString()
        {
            return string.Join(", ", this.Select(a => a.ToString()));
        }
    }

    public class MailMessage
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public MailAddress From { get; set; }
        public MailAddressCollection To { get; set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; set; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; set; } = new MailAddressCollection();
        public DateTime Date { get; set; }

        /// <summary>HtmlBody's text with the tags taken out.</summary>
        public string HtmlBodyText
        {
            get { return HtmlBody == null ? null : WebUtility.HtmlDecode(Regex.Replace(HtmlBody, "<[^>]*>", "")); }
        }

        /// <summary>
        /// Always parses the file as MIME through MimeKit; Aspose.Email's Load detects the file
        /// format, MSG included.
        /// </summary>
        public static MailMessage Load(string path)
        {
            MimeMessage m = MimeMessage.Load(path);
            var msg = new MailMessage
            {
                Subject = m.Subject,
                Body = m.TextBody,
                HtmlBody = m.HtmlBody,
                From = m.From.Mailboxes.Select(ToAddress).FirstOrDefault(),
                Date = m.Date.DateTime
            };
            msg.To.AddRange(m.To.Mailboxes.Select(ToAddress));
            msg.CC.AddRange(m.Cc.Mailboxes.Select(ToAddress));
            msg.Bcc.AddRange(m.Bcc.Mailboxes.Select(ToAddress));
            return msg;
        }

        private static MailAddress ToAddress(MailboxAddress a)
        {
            return new MailAddress(a.Address, a.Name);
        }
    }
}
