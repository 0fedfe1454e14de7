// Stand-in for Aspose.Email's Outlook (MAPI) items: the members that EmailConverter calls. The .msg files
// are written by MsgKit, the vCards by FolkerKinzel.VCards. Not Aspose's code.
using System.Text;
using Aspose.Email.Calendar;
using Aspose.Email.PersonalInfo;
using FolkerKinzel.VCards;

namespace Aspose.Email.Mapi
{
    public interface IMapiMessageItem { }

    public class MapiConversionOptions
    {
        public static MapiConversionOptions UnicodeFormat { get; } = new();
    }

    public class MapiMessage : IMapiMessageItem
    {
        MapiMessage(MailMessage mail) => Mail = mail;

        internal MailMessage Mail { get; }

        public static MapiMessage FromMailMessage(MailMessage mail) => new(mail);
        public static MapiMessage FromMailMessage(MailMessage mail, MapiConversionOptions options) => new(mail);

        // The text body as RTF: control characters escaped, line ends as \par, other than ASCII as \uN.
        public string BodyRtf
        {
            get
            {
                var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0\fs20 ");
                foreach (char c in (Mail.Body ?? "").Replace("\r\n", "\n"))
                {
                    if (c is '\\' or '{' or '}') rtf.Append('\\').Append(c);
                    else if (c == '\n') rtf.Append("\\par\n");
                    else if (c > 127) rtf.Append("\\u").Append((short)c).Append('?');
                    else rtf.Append(c);
                }
                return rtf.Append('}').ToString();
            }
        }

        // A calendar when the message carries a text/calendar view, else the message itself.
        public IMapiMessageItem ToMapiMessageItem()
        {
            var calendar = Mail.AlternateViews.FirstOrDefault(v => v.Part.ContentType.IsMimeType("text", "calendar"));
            return calendar != null ? new MapiCalendar(calendar.Part.Text) : this;
        }

        // An Outlook message (a compound file), converted from the MIME form by MsgKit.
        public void Save(string path)
        {
            using var eml = new MemoryStream();
            Mail.ToMime().WriteTo(eml);
            eml.Position = 0;
            using var msg = File.Create(path);
            MsgKit.Converter.ConvertEmlToMsg(eml, msg);
        }
    }

    public class MapiCalendar : IMapiMessageItem
    {
        readonly string _ics;

        internal MapiCalendar(string ics) => _ics = ics;

        public void Save(string path, AppointmentSaveFormat format) => File.WriteAllText(path, _ics);
    }

    public class MapiContact : IMapiMessageItem
    {
        readonly string _displayName, _email, _company;

        public MapiContact(string displayName, string email, string company)
        {
            _displayName = displayName;
            _email = email;
            _company = company;
        }

        public string? Body { get; set; }

        public void Save(string path, ContactSaveFormat format)
        {
            var builder = VCardBuilder.Create()
                .DisplayNames.Add(_displayName)
                .EMails.Add(_email)
                .Organizations.Add(_company);
            if (!string.IsNullOrEmpty(Body)) builder.Notes.Add(Body);
            Vcf.Save([builder.VCard], path);
        }
    }
}
