/*
 * Drives the built converter end to end: each test sends JSON command lines through Session, which
 * starts a fresh program process, then checks the answer lines and the files left in a new
 * temporary folder. Most sessions are an init that sets format, output path and options, then
 * converts that each carry one base64 message, then a done, and answers come back in that order.
 * Expected file names follow from the fixed date in Session.Mail and a counter that restarts with
 * each init, so most assertions compare exact names and contents.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using static EmailConverter.Tests.Session;

namespace EmailConverter.Tests;

// One test a job of ../shared/JOBS.md, each through the program as the app runs it, then the rules they rest on.
public class JobTests
{
    /// <summary>
    /// The name the default Subject_Date convention gives the first Session.Mail after an init: the
    /// subject, then the mail's date as yyyyMMdd_HHmmss, then the counter 1.
    /// </summary>
    const string FirstName = "Quarterly report_20260302_101500_1";

    static string Read(string folder, string file) => File.ReadAllText(Path.Combine(folder, file));

    [Fact]
    public void Start_WarnsThatTheLicenceFailedThenIsReady()
    {
        // The program sends these two answers at start, before any command, which is why
        // Session.Answers drops the first two.
        var answers = Run(Done);
        Assert.Equal("warning", answers[0].Status());
        Assert.Contains("License load failed", answers[0].GetProperty("message").GetString());
        Assert.Equal("ready", answers[1].Status());
    }

    [Fact]
    public void Init_ResolvesTheOutputLocation()
    {
        string root = NewFolder();
        // With a Profiles folder present, a Thunderbird path beside it is moved under Profiles, as
        // expected[3] shows.
        Directory.CreateDirectory(Path.Combine(root, "Thunderbird", "Profiles"));
        // Six inits in one process, each answered with the path it resolved; the uppercase "PST"
        // is answered as "pst".
        var answers = Answers(
            Init("PST", Path.Combine(root, "pst")),
            Init("pst", Path.Combine(root, "mine.pst")),
            Init("mbox", Path.Combine(root, "mbox")),
            Init("thunderbird", Path.Combine(root, "Thunderbird", "abc.default")),
            Init("eml", Path.Combine(root, "each")),
            Init("pdf", Path.Combine(root, "combined"), ",\"combineIntoSingleFile\":true"),
            Done);
        // A folder given for pst or mbox gets Backup plus the extension, a path already ending in
        // .pst is kept, eml keeps the folder, and a combined pdf gets Combined_Backup.pdf inside
        // the folder.
        string[] expected =
        [
            Path.Combine(root, "pst", "Backup.pst"), Path.Combine(root, "mine.pst"), Path.Combine(root, "mbox", "Backup.mbox"),
            Path.Combine(root, "Thunderbird", "Profiles", "abc.default"), Path.Combine(root, "each"), Path.Combine(root, "combined", "Combined_Backup.pdf")
        ];
        // Take(6) leaves out the seventh answer, the one to done.
        Assert.Equal(expected, answers.Take(6).Select(a => a.GetProperty("path").GetString()));
        Assert.Equal("pst", answers[0].GetProperty("format").GetString());
        // The init creates the folders it will write into, not only the files.
        Assert.True(Directory.Exists(expected[3]) && Directory.Exists(expected[4]) && Directory.Exists(Path.Combine(root, "combined")));
    }

    [Fact]
    public void NamingConventions_NameEachFileAndNumberIt()
    {
        string root = NewFolder();
        var lines = new List<string>();
        // Each convention gets its own folder and two mails, all in one process.
        foreach (var convention in new[] { "Subject_Date", "From_Subject", "Date_Subject", "Subject_From" })
            lines.AddRange([Init("eml", Path.Combine(root, convention), $",\"namingConvention\":\"{convention}\""), Convert(Mail()), Convert(Mail("Next"))]);
        Run([.. lines, Done]);
        Assert.True(File.Exists(Path.Combine(root, "Subject_Date", FirstName + ".eml")));
        Assert.True(File.Exists(Path.Combine(root, "Subject_Date", "Next_20260302_101500_2.eml")));
        // This is the third mail of the run yet ends in _1, so the counter restarts with each
        // init.
        Assert.True(File.Exists(Path.Combine(root, "From_Subject", "alice@example.com_Quarterly report_1.eml")));
        Assert.True(File.Exists(Path.Combine(root, "Date_Subject", "20260302_101500_Quarterly report_1.eml")));
        Assert.True(File.Exists(Path.Combine(root, "Subject_From", "Quarterly report_alice@example.com_1.eml")));
    }

    [Fact]
    public void PerMessage_DocumentFormatsHoldTheMail()
    {
        string root = NewFolder();
        string[] formats = ["eml", "emlx", "html", "txt", "csv", "json", "pdf", "odt", "ott", "svg"];
        // Ten formats, each written from the same two mails in one process.
        Run([.. formats.SelectMany(f => new[] { Init(f, Path.Combine(root, f)), Convert(Mail()), Convert(Mail("Second")) }), Done]);

        foreach (var format in new[] { "eml", "emlx", "html", "txt", "svg" })
        {
            string text = Read(Path.Combine(root, format), $"{FirstName}.{format}");
            foreach (var part in new[] { "Quarterly report", "alice@example.com", "bob@example.com", "quarter went" }) Assert.Contains(part, text);
        }
        // The txt date is month/day/year, so 2 March shows as 03/02/2026.
        Assert.Contains("Date: 03/02/2026 10:15:00", Read(Path.Combine(root, "txt"), FirstName + ".txt"));

        // The EML written is loaded again by the program with its addresses and attachment.
        string again = NewFolder();
        Run(Init("json", again), Convert(Read(Path.Combine(root, "eml"), FirstName + ".eml")), Done);
        var json = JsonDocument.Parse(Read(again, FirstName + ".json")).RootElement;
        // Only addresses are kept in to and cc, so display names such as Bob Jones and Dave drop
        // out.
        Assert.Equal("""["bob@example.com","carol@example.com"]""", json.GetProperty("to").GetRawText());
        Assert.Equal("""["dave@example.com"]""", json.GetProperty("cc").GetRawText());
        // The +0000 date comes back as UTC with seven fractional digits.
        Assert.Equal("2026-03-02T10:15:00.0000000Z", json.GetProperty("date").GetString());
        Assert.StartsWith("Hello Bob,", json.GetProperty("bodyText").GetString());
        Assert.Contains("<b>well</b>", json.GetProperty("bodyHtml").GetString());
        // Size 12 matches the 12 characters of the attachment body "Twelve bytes".
        Assert.Equal("""[{"Name":"notes.txt","Size":12}]""", json.GetProperty("attachments").GetRawText());

        // The csv format writes one emails.csv for the whole session rather than a file for each
        // mail: a header line plus one row for each mail gives three lines.
        var csv = File.ReadAllLines(Path.Combine(root, "csv", "emails.csv"));
        Assert.Equal(3, csv.Length);
        // The end of the second row is compared exactly, quotes included.
        Assert.EndsWith("\"Second\",\"2026-03-02 10:15:00\",\"51\",\"Yes\"", csv[2]);

        var pdf = File.ReadAllBytes(Path.Combine(root, "pdf", FirstName + ".pdf"));
        // Only the %PDF signature is checked here.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        foreach (var format in new[] { "odt", "ott" })
        {
            // ODT and OTT are zip packages; the mail text sits in content.xml, XML-escaped, with
            // the To display name in quotes.
            using var odf = ZipFile.OpenRead(Path.Combine(root, format, $"{FirstName}.{format}"));
            using var content = new StreamReader(odf.GetEntry("content.xml")!.Open());
            Assert.Contains("To: &quot;Bob Jones&quot; &lt;bob@example.com&gt;, carol@example.com", content.ReadToEnd());
        }
    }

    [Fact]
    public void PerMessage_OutlookAndCalendarFormatsHoldTheMail()
    {
        string root = NewFolder();
        string[] formats = ["msg", "doc", "rtf", "ics", "vcf"];
        Run([.. formats.SelectMany(f => new[] { Init(f, Path.Combine(root, f)), Convert(Mail()) }), Done]);

        var bytes = File.ReadAllBytes(Path.Combine(root, "msg", FirstName + ".msg"));
        // D0 CF 11 E0 starts the OLE compound file signature that an Outlook msg uses.
        Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, bytes[..4]);
        // Strings in the msg may be UTF-16 at an even or an odd byte offset, so the bytes are
        // decoded twice, once shifted by one, and both texts are searched together.
        string text = Encoding.Unicode.GetString(bytes) + Encoding.Unicode.GetString(bytes, 1, bytes.Length - 1);
        foreach (var part in new[] { "Quarterly report", "alice@example.com", "carol@example.com", "dave@example.com", "quarter went well" }) Assert.Contains(part, text);
        // The doc output is the same RTF text as rtf, holding only the plain-text body with a par
        // control word for its line break.
        foreach (var format in new[] { "rtf", "doc" })
            Assert.Equal("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs20 Hello Bob,\\par\nFrom the numbers, the quarter went well.}",
                Read(Path.Combine(root, format), $"{FirstName}.{format}"));
        string ics = Read(Path.Combine(root, "ics"), FirstName + ".ics");
        // The mail becomes an event: the subject as SUMMARY, the mail date as a UTC DTSTART, the
        // body as DESCRIPTION and a recipient as a mailto line.
        foreach (var part in new[] { "SUMMARY:Quarterly report", "DTSTART:20260302T101500Z", "DESCRIPTION:Hello Bob", "mailto:carol@example.com" }) Assert.Contains(part, ics);
        string vcf = Read(Path.Combine(root, "vcf"), FirstName + ".vcf");
        // The vcf describes the sender, with the subject placed in ORG.
        foreach (var part in new[] { "FN:Alice Smith", "EMAIL;TYPE=INTERNET:alice@example.com", "ORG:Quarterly report" }) Assert.Contains(part, vcf);
    }

    [Fact]
    public void PerMessage_PngDrawsTheMailWithinTheWidth()
    {
        string root = NewFolder();
        // Thirty sentences, far more than fits on one 800-pixel line, so the body has to wrap.
        string body = string.Join(" ", Enumerable.Range(0, 30).Select(i => $"The quick brown fox jumps over the lazy dog {i}."));
        Run(Init("png", root), Convert($"From: a@example.com\nTo: b@example.com\nSubject: Long\nDate: Mon, 02 Mar 2026 10:15:00 +0000\n\n{body}\n"), Done);

        using var image = Image.Load<Rgba32>(Path.Combine(root, "Long_20260302_101500_1.png"));
        Assert.Equal(800, image.Width);
        // A white margin at the corner, then a grey pixel (R equal to B, between 200 and 240) at x
        // 400, y 75, the rule under the subject.
        Assert.Equal(new Rgba32(255, 255, 255), image[5, 5]);
        Assert.True(image[400, 75] is { R: < 240 and > 200 } rule && rule.R == rule.B, "the grey rule under the subject");
        bool Inked(int x, int y, Func<Rgba32, bool> colour) => colour(image[x, y]);
        var rows = Enumerable.Range(0, image.Height);
        // Range(30, 80) covers x from 30 to 109.
        Assert.Contains(rows, y => Enumerable.Range(30, 80).Any(x => Inked(x, y, p => p.B > 100 && p.R < 60 && p.G < 60))); // dark blue subject
        // Rows below y 205 with dark ink between x 30 and 769 count as body; more than 100 such
        // rows means several wrapped lines.
        int bodyRows = rows.Count(y => y > 205 && Enumerable.Range(30, 740).Any(x => Inked(x, y, p => p.R < 100)));
        Assert.True(bodyRows > 100, $"the body is wrapped over several lines ({bodyRows} rows inked)");
        // No darker pixel in the last 25 columns, x 775 to 799, so wrapping keeps text off the
        // right edge.
        Assert.DoesNotContain(rows, y => Enumerable.Range(775, 25).Any(x => Inked(x, y, p => p.R < 200)));
    }

    [Fact]
    public void CalendarAndContactInputs_AreKeptOrTurnedIntoMail()
    {
        string root = NewFolder();
        // Turns a plain Session.Mail into a meeting request: a text/calendar part, with the event
        // renamed Design review, is added inside the YY alternative just before its closing
        // boundary.
        string request = Mail("Meeting").Replace("--YY--", "--YY\nContent-Type: text/calendar; method=REQUEST\n\n" + Event.Replace("Planning meeting", "Design review") + "--YY--");
        Run(Init("ics", Path.Combine(root, "ics")), Convert(Event), Convert(request),
            Init("vcf", Path.Combine(root, "vcf")), Convert(Card),
            Init("txt", Path.Combine(root, "txt")), Convert(Event), Convert(Card), Done);

        // Calendar input converted to ics is copied unchanged and named from its SUMMARY and
        // DTSTART.
        Assert.Equal(Event, Read(Path.Combine(root, "ics"), "Planning meeting_20260305_140000_1.ics"));
        // A mail carrying a calendar part is named from the mail's subject and date, with counter
        // 2, but the event's summary is written.
        Assert.Contains("SUMMARY:Design review", Read(Path.Combine(root, "ics"), "Meeting_20260302_101500_2.ics"));
        // The one vcf written is the card itself, unchanged.
        Assert.Equal(Card, Directory.GetFiles(Path.Combine(root, "vcf")).Select(File.ReadAllText).Single());
        // Converted to txt, the event reads as a mail whose subject is its summary and whose date
        // is its start, followed by the event's own fields.
        Assert.Contains("Subject: Planning meeting\nDate: 03/05/2026 14:00:00\n---\nEvent: Planning meeting\nStart: 03/05/2026 14:00:00\nEnd: 03/05/2026 15:00:00\nLocation: Room 4",
            Read(Path.Combine(root, "txt"), "Planning meeting_20260305_140000_1.txt"));
        // The card has no date, so the date part of its name is matched by a wildcard; its first
        // email becomes the sender.
        string contact = Directory.GetFiles(Path.Combine(root, "txt"), "Erin Example_*_2.txt").Select(File.ReadAllText).Single();
        Assert.Contains("From: erin@example.com", contact);
        Assert.Contains("Contact: Erin Example\nEmails: erin@example.com, erin.work@example.com\nPhones: +1 555 0100", contact);
    }

    [Fact]
    public void Pst_FilesEachMessageUnderItsFolder()
    {
        string root = NewFolder();
        Run(Init("pst", root), Convert(Mail("One"), "Inbox/Work"), Convert(Mail("Two"), "Inbox"), Convert(Mail("Three"), "Work calendar"), Done);
        // Backup.pst is read as text: splitting on a newline followed by "Folder: " and dropping
        // what comes before the first gives one entry for each message, its folder name running up
        // to the line end.
        var entries = Read(root, "Backup.pst").Split("\nFolder: ").Skip(1).Select(e => (Folder: e[..e.IndexOf('\n')], Text: e)).ToList();
        // Folders are kept as given, except "Work calendar", which is filed under Calendar.
        Assert.Equal(["Inbox/Work", "Inbox", "Calendar"], entries.Select(e => e.Folder));
        Assert.Contains("Subject: One", entries[0].Text);
        Assert.Contains("Subject: Three", entries[2].Text);
    }

    [Fact]
    public void Mbox_HoldsEveryMessageInMboxrdForm()
    {
        string root = NewFolder();
        Run(Init("mbox", root), Convert(Mail("One")), Convert(Mail("Two")), Convert(Mail("Three")), Done);
        var lines = File.ReadAllLines(Path.Combine(root, "Backup.mbox"));
        // Each message gets a From_ separator line built from the sender and the date.
        Assert.Equal(3, lines.Count(l => l.StartsWith("From alice@example.com Mon Mar 02 10:15:00 2026")));
        // The body line starting with "From " is written with a leading >, as mboxrd does, once
        // for each of the three messages.
        Assert.Equal(3, lines.Count(l => l == ">From the numbers, the quarter went well."));
        // Messages stay in the order they were converted.
        Assert.Equal(["Subject: One", "Subject: Two", "Subject: Three"], lines.Where(l => l.StartsWith("Subject:")));
    }

    [Fact]
    public void Thunderbird_WritesTheProfileFolderTree()
    {
        string root = NewFolder();
        Run(Init("thunderbird", root), Convert(Mail("One"), "Work/Projects"), Convert(Mail("Two"), "Inbox"), Convert(Mail("Three"), "Work/Projects"), Done);
        // Inbox is an empty file at the root; folder trees sit under Inbox.sbd, where a parent
        // such as Work is an empty file beside its .sbd directory and the leaf holds the mail.
        Assert.Equal(0, new FileInfo(Path.Combine(root, "Inbox")).Length);
        Assert.Equal(0, new FileInfo(Path.Combine(root, "Inbox.sbd", "Work")).Length);
        Assert.Equal(["Subject: One", "Subject: Three"], File.ReadAllLines(Path.Combine(root, "Inbox.sbd", "Work.sbd", "Projects")).Where(l => l.StartsWith("Subject:")));
        // Even the folder named Inbox lands under Inbox.sbd, not in the root Inbox file.
        Assert.Equal(["Subject: Two"], File.ReadAllLines(Path.Combine(root, "Inbox.sbd", "Inbox")).Where(l => l.StartsWith("Subject:")));
    }

    [Fact]
    public void Split_StartsANewPartAtTheSize()
    {
        string root = NewFolder();
        // Each command is built once and sent twice, after the mbox init and after the pst init.
        string[] mails = [Convert(Mail("One")), Convert(Mail("Two")), Convert(Mail("Three"))];
        // At 100 bytes every message overflows a part; mbox is given splitPstMbox along with the
        // size, while the pst init passes only the size.
        var answers = Answers([Init("mbox", Path.Combine(root, "mbox"), ",\"splitPstMbox\":true,\"splitSizeBytes\":100"), .. mails,
                               Init("pst", Path.Combine(root, "pst"), ",\"splitSizeBytes\":100"), .. mails, Done]);

        // With splitting on, the init answers with the first part's name.
        Assert.Equal(Path.Combine(root, "mbox", "Backup_Part1.mbox"), answers[0].GetProperty("path").GetString());
        // Among the first seven answers, the init's and those for three converts, three warnings
        // start Parts 2, 3 and 4.
        Assert.Equal(["Splitting file... Started Part 2", "Splitting file... Started Part 3", "Splitting file... Started Part 4"],
            answers.Take(7).Where(a => a.Status() == "warning").Select(a => a.GetProperty("message").GetString()));
        // Parts 1 to 3 each hold one message; for pst that is one Folder: Inbox line, the folder
        // written when a convert passes none.
        for (int part = 1; part <= 3; part++)
        {
            Assert.StartsWith("From alice@example.com", Read(Path.Combine(root, "mbox"), $"Backup_Part{part}.mbox"));
            Assert.Single(File.ReadAllLines(Path.Combine(root, "pst", $"Backup_Part{part}.pst")), l => l.StartsWith("Folder: Inbox"));
        }
    }

    [Fact]
    public void Combined_OneFileHoldsEveryMail()
    {
        string root = NewFolder();
        string[] formats = ["pdf", "txt", "rtf", "html", "json", "svg", "odt", "ott", "doc", "eml", "mbox"];
        // Each format runs in its own process but into the same folder, so their file names must
        // not clash.
        foreach (var format in formats) Run(Init(format, root, ",\"combineIntoSingleFile\":true"), Convert(Mail()), Convert(Mail("Second")), Done);

        string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(root, "Combined_Backup.pdf")));
        // The \b keeps /Pages out of the count: two pages, one for each mail.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b").Count);
        foreach (var format in new[] { "txt", "rtf", "html", "svg", "doc" })
            Assert.Equal(2, Read(root, "Combined_Backup." + format).Split("alice@example.com").Length - 1);
        // The svg opens with a width of 800 and a height of 2400 for the two mails.
        Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"2400\">", Read(root, "Combined_Backup.svg"));
        // The combined doc is written as RTF.
        Assert.StartsWith("{\\rtf1", Read(root, "Combined_Backup.doc"));
        // Formats with no combined form write a file a mail, or their container, as without the flag.
        Assert.True(File.Exists(Path.Combine(root, "Second_20260302_101500_2.eml")));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(root, "Backup.mbox")).Count(l => l.StartsWith("From alice@example.com")));
        var json = JsonDocument.Parse(Read(root, "Combined_Backup.json")).RootElement;
        // The combined json is one array of mails in convert order.
        Assert.Equal(["Quarterly report", "Second"], json.EnumerateArray().Select(m => m.GetProperty("subject").GetString()));
        foreach (var (format, mimeType) in new[] { ("odt", "text"), ("ott", "text-template") })
        {
            using var odf = ZipFile.OpenRead(Path.Combine(root, "Combined_Backup." + format));
            using var content = new StreamReader(odf.GetEntry("content.xml")!.Open());
            // Each mail in content.xml ends with an END OF MESSAGE marker.
            Assert.Equal(2, content.ReadToEnd().Split("--- END OF MESSAGE ---").Length - 1);
            using var type = new StreamReader(odf.GetEntry("mimetype")!.Open());
            // The mimetype entry tells ODT and OTT apart.
            Assert.Equal("application/vnd.oasis.opendocument." + mimeType, type.ReadToEnd());
        }
    }

    [Fact]
    public void Done_ReportsTheCountAndEndsTheProgram()
    {
        string root = NewFolder();
        // The line after done gets no answer because the program has ended, leaving four answers:
        // the init, two converts and done.
        var answers = Answers(Init("txt", root, ",\"combineIntoSingleFile\":true"), Convert(Mail()), Convert(Mail("Second")), Done, "{\"action\":\"fly\"}");
        Assert.Equal(4, answers.Count);
        // The done answer is compared as raw text, field order included, with the count of
        // converted mails.
        Assert.Equal("{\"status\":\"complete\",\"totalConverted\":2}", answers[3].GetRawText());
        // The combined txt holds the second mail, with SUBJECT in capitals.
        Assert.Contains("SUBJECT: Second", Read(root, "Combined_Backup.txt"));
    }

    [Fact]
    public void Errors_EachGiveOneLineAndTheNextCommandWorks()
    {
        string root = NewFolder();
        // An unknown action, a line that is not JSON, an init with no format and a convert with
        // bad base64 each get one error answer, and the commands after them still work.
        var answers = Answers("{\"action\":\"fly\"}", "not json", "{\"action\":\"init\",\"outputPath\":\"x\"}", Init("txt", root),
            "{\"action\":\"convert\",\"emlBase64\":\"@@@\"}", Convert(Mail()), Done);
        Assert.Equal(["error", "error", "error", "initialized", "error", "converted", "complete"], answers.Select(a => a.Status()));
        Assert.Equal("Unknown action: fly", answers[0].GetProperty("message").GetString());
        // Case is ignored because only the words base-64 are sought in the message.
        Assert.Contains("base-64", answers[4].GetProperty("message").GetString(), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void FailedOdfFile_IsReportedAndWrittenAsHtml()
    {
        string root = NewFolder();
        // A folder with the odt's file name blocks writing that file.
        Directory.CreateDirectory(Path.Combine(root, FirstName + ".odt"));
        var answers = Answers(Init("odt", root), Convert(Mail()), Done);
        // The failure comes as its own answer, before the convert's answer.
        Assert.StartsWith("ODT generation failed", answers[1].GetProperty("message").GetString());
        Assert.Equal("converted", answers[2].Status());
        // The mail is written as html under the same base name instead.
        Assert.Contains("quarter went", Read(root, FirstName + ".html"));
    }
}
