// Stand-in for Aspose.Email, a paid library that no registry here serves: the mail-message members that
// EmailConverter calls, doing their work through MimeKit. Not Aspose's code.
using System.Net;
using System.Text;
using MimeKit;
using MimeKit.Text;

namespace Aspose.Email
{
    public class MailMessage
    {
        public string? Subject { get; set; }
        public DateTime Date { get; set; } = DateTime.UtcNow;
        public string? Body { get; set; }
        public string? HtmlBody { get; set; }
        public MailAddress? From { get; set; }
        public MailAddressCollection To { get; } = new();
        public MailAddressCollection CC { get; } = new();
        public List<Attachment> Attachments { get; } = new();
        internal List<AlternateView> AlternateViews { get; } = new();

        public void AddAlternateView(AlternateView view) => AlternateViews.Add(view);

        // Reads an RFC 822 message: headers, bodies, attachments, and text/calendar parts as alternate views.
        public static MailMessage Load(Stream stream, EmlLoadOptions options)
        {
            var mime = MimeMessage.Load(stream);
            var mail = new MailMessage
            {
                Subject = mime.Subject,
                Date = mime.Date.UtcDateTime,
                HtmlBody = mime.HtmlBody,
                Body = mime.TextBody ?? (mime.HtmlBody == null ? null : HtmlToText(mime.HtmlBody)),
                From = mime.From.Mailboxes.Select(m => new MailAddress(m)).FirstOrDefault()
            };
            mail.To.AddRange(mime.To.Mailboxes.Select(m => new MailAddress(m)));
            mail.CC.AddRange(mime.Cc.Mailboxes.Select(m => new MailAddress(m)));
            foreach (var part in mime.Attachments.OfType<MimePart>())
            {
                using var content = new MemoryStream();
                part.Content?.DecodeTo(content);
                mail.Attachments.Add(new Attachment(part.FileName ?? "attachment", content.ToArray()));
            }
            foreach (var part in mime.BodyParts.OfType<TextPart>().Where(p => p.ContentType.IsMimeType("text", "calendar")))
                mail.AddAlternateView(new AlternateView(part));
            return mail;
        }

        public void Save(string path, SaveOptions options)
        {
            if (options == SaveOptions.DefaultHtml) File.WriteAllText(path, ToHtml());
            else File.WriteAllText(path, ToMimeText());
        }

        internal MimeMessage ToMime()
        {
            var mime = new MimeMessage { Subject = Subject ?? "", Date = Date };
            if (From != null) mime.From.Add(From.ToMailbox());
            mime.To.AddRange(To.Select(a => a.ToMailbox()));
            mime.Cc.AddRange(CC.Select(a => a.ToMailbox()));

            var alternative = new Multipart("alternative") { new TextPart(TextFormat.Plain) { Text = Body ?? "" } };
            if (HtmlBody != null) alternative.Add(new TextPart(TextFormat.Html) { Text = HtmlBody });
            foreach (var view in AlternateViews) alternative.Add(view.Part);
            MimeEntity body = alternative.Count == 1 ? alternative[0] : alternative;

            if (Attachments.Count > 0)
            {
                var mixed = new Multipart("mixed") { body };
                foreach (var attachment in Attachments)
                    mixed.Add(new MimePart(MimeTypes.GetMimeType(attachment.Name))
                    {
                        Content = new MimeContent(attachment.ContentStream),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = attachment.Name
                    });
                body = mixed;
            }
            mime.Body = body;
            return mime;
        }

        // The message as MIME text, with Unix line ends.
        internal string ToMimeText()
        {
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Unix;
            using var stream = new MemoryStream();
            ToMime().WriteTo(options, stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        string ToHtml()
        {
            string E(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");
            return "<html><head><meta charset=\"utf-8\"><title>" + E(Subject) + "</title></head><body>\n" +
                   $"<p><b>From:</b> {E(From)}<br/>\n<b>To:</b> {E(To)}<br/>\n<b>Subject:</b> {E(Subject)}<br/>\n<b>Date:</b> {E(Date)}</p>\n<hr/>\n" +
                   (HtmlBody ?? "<pre>" + E(Body) + "</pre>") + "\n</body></html>\n";
        }

        static string HtmlToText(string html)
        {
            var text = new StringBuilder();
            var tokenizer = new HtmlTokenizer(new StringReader(html));
            bool skip = false;
            while (tokenizer.ReadNextToken(out var token))
            {
                if (token is HtmlTagToken tag)
                {
                    if (tag.Id is HtmlTagId.Script or HtmlTagId.Style or HtmlTagId.Head) skip = !tag.IsEndTag;
                    else if (tag.Id is HtmlTagId.Br or HtmlTagId.P or HtmlTagId.Div or HtmlTagId.TR or HtmlTagId.LI) text.Append('\n');
                }
                else if (token is HtmlDataToken data && !skip) text.Append(data.Data);
            }
            return text.ToString().Trim();
        }
    }

    public class MailAddress
    {
        public MailAddress(string address) : this(MailboxAddress.Parse(address)) { }

        internal MailAddress(MailboxAddress mailbox)
        {
            Address = mailbox.Address;
            DisplayName = mailbox.Name ?? "";
        }

        public string Address { get; }
        public string DisplayName { get; }

        internal MailboxAddress ToMailbox() => new(DisplayName, Address);

        public override string ToString() => ToMailbox().ToString();
    }

    public class MailAddressCollection : List<MailAddress>
    {
        public override string ToString() => string.Join(", ", this);
    }

    public class Attachment
    {
        readonly byte[] _content;

        internal Attachment(string name, byte[] content)
        {
            Name = name;
            _content = content;
        }

        public string Name { get; }
        public Stream ContentStream => new MemoryStream(_content, false);
    }

    // A further view of the body, such as a text/calendar part.
    public class AlternateView
    {
        internal AlternateView(TextPart part) => Part = part;

        internal TextPart Part { get; }
    }

    public class EmlLoadOptions { }

    public class SaveOptions
    {
        public static SaveOptions DefaultEml { get; } = new();
        public static SaveOptions DefaultHtml { get; } = new();
    }

    // The licence check. The stand-in has no licence to grant: it always refuses.
    public class License
    {
        public void SetLicense(Stream stream) => throw new InvalidOperationException("The Aspose.Email stand-in grants no licence.");
    }
}
