// Stand-in for Aspose.Email's calendar appointment: the members that EmailConverter calls, reading and
// writing iCalendar through Ical.Net. Not Aspose's code.
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using MimeKit;

namespace Aspose.Email.Calendar
{
    public enum AppointmentSaveFormat { Ics }

    public class Appointment
    {
        readonly Ical.Net.Calendar _calendar;

        Appointment(Ical.Net.Calendar calendar) => _calendar = calendar;

        // organizer and attendees are address lists as text ("Name <address>, ...").
        public Appointment(string summary, DateTime startDate, DateTime endDate, string organizer, string attendees) : this(new Ical.Net.Calendar())
        {
            var appointment = new CalendarEvent { Summary = summary, DtStart = new CalDateTime(startDate), DtEnd = new CalDateTime(endDate) };
            if (InternetAddressList.TryParse(organizer, out var organizers) && organizers.Mailboxes.FirstOrDefault() is { } from)
                appointment.Organizer = new Organizer("mailto:" + from.Address) { CommonName = NameOrNull(from) };
            if (InternetAddressList.TryParse(attendees, out var list))
                foreach (var to in list.Mailboxes) appointment.Attendees.Add(new Attendee("mailto:" + to.Address) { CommonName = NameOrNull(to) });
            _calendar.Events.Add(appointment);
        }

        static string? NameOrNull(MailboxAddress mailbox) => string.IsNullOrEmpty(mailbox.Name) ? null : mailbox.Name;

        CalendarEvent Event => _calendar.Events.First();

        public static Appointment Load(Stream stream) => new(Ical.Net.Calendar.Load(stream) ?? throw new FormatException("No calendar in the input."));

        public string? Summary => Event.Summary;
        public DateTime StartDate => Event.DtStart?.AsUtc ?? default;
        public DateTime EndDate => Event.End?.AsUtc ?? StartDate;
        public string? Location => Event.Location;
        public string? Description { get => Event.Description; set => Event.Description = value; }

        // The event as a meeting request: a text/calendar view with method REQUEST.
        public AlternateView RequestApointment()
        {
            var request = _calendar.Copy<Ical.Net.Calendar>()!;
            request.Method = "REQUEST";
            var part = new TextPart("calendar") { Text = new CalendarSerializer().SerializeToString(request) ?? "" };
            part.ContentType.Parameters.Add("method", "REQUEST");
            return new AlternateView(part);
        }

        public void Save(string path, AppointmentSaveFormat format) => File.WriteAllText(path, new CalendarSerializer().SerializeToString(_calendar));
    }
}
