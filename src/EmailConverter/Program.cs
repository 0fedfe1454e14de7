/*
 * Runs as a line-driven converter process: it reads one JSON command per line from standard input
 * and answers with one-line JSON status messages on standard output. An "init" command stores the
 * target format, output path and options in static fields, and opens a PST store, an mbox stream
 * or a Thunderbird folder set when the format needs one. Each "convert" command decodes a base64
 * mail, calendar or vCard payload into a MailMessage and either writes it out at once or adds it
 * to a combined document. "done" writes any combined document, closes every open container and
 * reports the total. Because all state is static, init must come before convert for its settings
 * to apply.
 */
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Calendar;
using Aspose.Email.PersonalInfo;

using PdfSharp.Pdf;
using PdfSharp.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing.Processing;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EmailConverter;

/// <summary>
/// Keeps every setting and open output in static fields shared by all commands, so the class holds
/// the state of one conversion run at a time, from HandleInit until HandleDone.
/// </summary>
class Program
{
    /// <summary>
    /// Lowercased format key that picks the branch in HandleInit, InitializeContainer,
    /// HandleIndividualConvert and HandleCombinedConvert; it stays "pst" until init sets it, and
    /// init falls back to "eml" when the format value is null.
    /// </summary>
    static string _format = "pst";
    /// <summary>
    /// After init this is either a directory (per-mail formats, Thunderbird) or one file path (PST,
    /// mbox, combined output); while splitting it is overwritten with the path of the current part
    /// file.
    /// </summary>
    static string _outputPath = "";
    /// <summary>
    /// Top-level Thunderbird folder under which every folder path from convert commands is nested;
    /// only GetMboxWriterForThunderbird reads it.
    /// </summary>
    static string _baseFolderName = "Inbox";
    /// <summary>
    /// Chooses the order of subject, sender and timestamp in per-mail file names; any value the
    /// switch in HandleConvert does not list gives subject then timestamp.
    /// </summary>
    static string _namingConvention = "Subject_Date";
    /// <summary>
    /// When true, all mails go into one output file; init clears it for Thunderbird and for any
    /// format outside the combinable list.
    /// </summary>
    static bool _combineIntoSingleFile = false;
    /// <summary>
    /// Enables size-based splitting into numbered part files; init clears it when combining. With a
    /// size of 0 every check passes, so a new part starts after each mail.
    /// </summary>
    static bool _splitPstMbox = false;
    static long _splitSizeBytes = 0;
    /// <summary>
    /// 1-based number of the current part, written as "_Part{n}" in front of the file extension.
    /// </summary>
    static int _partIndex = 1;
    /// <summary>
    /// InitializeContainer rewrites _outputPath for each part, so part names are built from this
    /// unchanged path, e.g. C:\out\Backup.pst gives C:\out\Backup_Part2.pst.
    /// </summary>
    static string _baseFilePath = ""; // Track the original base path for split files
    /// <summary>
    /// Number of successful converts since the last init; it feeds the "_N" file name suffix, the
    /// index in each "converted" reply, the comma decision in combined JSON and the vertical offset
    /// in combined SVG.
    /// </summary>
    static int _convertedCount = 0;

    // Open containers and accumulated mails
    static PersonalStorage? _pst;
    /// <summary>
    /// Writer over _mboxStream for the single-file mbox format; the two are closed together, writer
    /// first, on rotation and in HandleDone.
    /// </summary>
    static MboxrdStorageWriter? _mboxWriter;
    static FileStream? _mboxStream;
    /// <summary>
    /// Buffer for the Office formats (odt, ott, doc) in combined mode; they are only written out
    /// once, in FinishCombinedFile.
    /// </summary>
    static List<MailMessage> _combinedMails = new();

    // PDF and text formats for combined file
    static PdfDocument? _combinedPdf;
    /// <summary>
    /// Holds the whole text of a combined txt, rtf, html, json or svg file; HandleInit opens it
    /// with any header markup and FinishCombinedFile closes and writes it.
    /// </summary>
    static StringBuilder? _combinedText;

    /// <summary>
    /// Cache from the raw folder string of a convert command to its PST folder, so the folder path
    /// is walked only once; cleared for each new PST part because its entries belong to the
    /// previous store.
    /// </summary>
    static Dictionary<string, FolderInfo> _pstFolders = new();
    static bool _thunderbirdMode = false;
    /// <summary>
    /// One open stream and writer per Thunderbird folder string, kept open across convert commands
    /// so each folder's mbox file is appended to; all are closed in HandleDone or when the
    /// container is set up again.
    /// </summary>
    static Dictionary<string, (FileStream, MboxrdStorageWriter)> _mboxWriters = new();

    /// <summary>
    /// Sets up fonts and the license, announces "ready", then handles commands until "done" or end
    /// of input; each command gets at least one JSON reply.
    /// </summary>
    static void Main(string[] args)
    {
        // Only failures outside the per-line handler reach the outer catch; they end the process
        // with exit code 1 after a "Fatal" error line.
        try
        {
            // Initialize fonts for PdfSharp
            PdfSharp.Fonts.GlobalFontSettings.FontResolver = new SimpleFontResolver();

            LoadLicense();

            // The caller can wait for this "ready" line before sending the first command.
            WriteJson(new ConverterResponse { status = "ready" });

            string? line;
            // The loop also ends when standard input closes; only the "done" action runs
            // HandleDone.
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines are skipped without any reply.
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A line that is not valid JSON, or has no "action" property, throws here and is
                // answered with an error line; the loop then reads the next command.
                try
                {
                    var doc = JsonSerializer.Deserialize<JsonElement>(line, SourceGenerationContext.Default.JsonElement);
                    string action = doc.GetProperty("action").GetString() ?? "";

                    switch (action)
                    {
                        case "init": HandleInit(doc); break;
                        case "convert": HandleConvert(doc); break;
                        // Returning after "done" ends Main, so any lines sent after it are never
                        // read.
                        case "done": HandleDone(); return;
                        default: WriteJson(new ConverterResponse { status = "error", message = "Unknown action: " + action }); break;
                    }
                }
                catch (Exception ex)
                {
                    WriteJson(new ConverterResponse { status = "error", message = ex.Message });
                }
            }
        }
        catch (Exception ex)
        {
            WriteJson(new ConverterResponse { status = "error", message = "Fatal: " + ex.Message });
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Decodes the embedded base64 key into a memory stream and hands it to the Aspose.Email
    /// license object; any failure is reported as a "warning" line and startup goes on.
    /// </summary>
    private static void LoadLicense()
    {
        try
        {
            string base64Key = "<ASPOSE_EMAIL_LICENSE_BASE64>";
            byte[] data = Convert.FromBase64String(base64Key);
            using var ms = new MemoryStream(data);
            var lic = new Aspose.Email.License();
            lic.SetLicense(ms);
        }
        catch (Exception ex)
        {
            // This line is written with Console.WriteLine directly, without the flush that
            // WriteJson performs after each message.
            Console.WriteLine(JsonSerializer.Serialize(new { status = "warning", message = $"Embedded License load failed: {ex.Message}" }));
        }
    }

    /// <summary>
    /// Reads the required "format" and "outputPath" properties (a missing one throws and Main
    /// replies with an error) and the optional settings, then resolves the output path for the
    /// chosen format. After that it prepares combined buffers, opens the container and resets the
    /// count, and replies "initialized" with the final format and path.
    /// </summary>
    static void HandleInit(JsonElement cmd)
    {
        // Lowercasing lets "PDF" and "pdf" select the same branch everywhere below.
        _format = cmd.GetProperty("format").GetString()?.ToLower() ?? "eml";
        _outputPath = cmd.GetProperty("outputPath").GetString() ?? "";
        
        if (cmd.TryGetProperty("folderName", out var fn)) _baseFolderName = fn.GetString() ?? "Inbox";
        if (cmd.TryGetProperty("namingConvention", out var nc)) _namingConvention = nc.GetString() ?? "Subject_Date";
        if (cmd.TryGetProperty("combineIntoSingleFile", out var cs)) _combineIntoSingleFile = cs.GetBoolean();
        if (cmd.TryGetProperty("splitPstMbox", out var sp)) _splitPstMbox = sp.GetBoolean();
        // The size is read as a double and truncated, so both 104857600 and 104857600.0 give
        // 104857600 bytes.
        if (cmd.TryGetProperty("splitSizeBytes", out var ss)) _splitSizeBytes = (long)ss.GetDouble();

        // Thunderbird output is a folder tree of mbox files, so combining is always switched off
        // for it.
        _thunderbirdMode = (_format == "thunderbird");
        if (_thunderbirdMode) _combineIntoSingleFile = false;
        // Only these formats have a combined form; the others write a file a mail or their container
        if (!new[] { "pdf", "txt", "rtf", "svg", "html", "json", "odt", "ott", "doc" }.Contains(_format)) _combineIntoSingleFile = false;

        // Validation: Detect if path is a directory or file for special multi-file formats
        bool isDirectoryLike = Directory.Exists(_outputPath) || (!Path.HasExtension(_outputPath) && !string.IsNullOrEmpty(_outputPath));

        // PST and mbox write one file: a path that is an existing directory or has no extension
        // gets "Backup.pst" or "Backup.mbox" appended, e.g. D:\Exports becomes
        // D:\Exports\Backup.pst; a path with an extension is used as the file itself. The parent
        // directory is created if needed.
        if (_format == "pst" || _format == "mbox")
        {
            if (isDirectoryLike)
            {
                var ext = _format == "pst" ? ".pst" : ".mbox";
                _outputPath = Path.Combine(_outputPath, "Backup" + ext);
            }
            var dir = Path.GetDirectoryName(_outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
        else if (_thunderbirdMode)
        {
            // Thunderbird MUST be a directory. If the path points at the Thunderbird root without the profile folder, try the Profiles folder.
            if (_outputPath.Contains("Thunderbird") && !_outputPath.Contains("\\Profiles\\") && !_outputPath.Contains("/Profiles/"))
            {
               try {
                   // The match ignores case and the cut falls right after the word, 11 being the
                   // length of "Thunderbird"; e.g. C:\Data\Thunderbird\abc.default becomes
                   // C:\Data\Thunderbird\Profiles\abc.default, which is kept only if
                   // C:\Data\Thunderbird\Profiles exists.
                   int tIndex = _outputPath.IndexOf("Thunderbird", StringComparison.OrdinalIgnoreCase);
                   if (tIndex != -1) {
                       var tPath = _outputPath.Substring(0, tIndex + 11);
                       var remainder = _outputPath.Substring(tPath.Length).TrimStart('\\', '/');
                       var guessedPath = Path.Combine(tPath, "Profiles", remainder);
                       if (Directory.Exists(Path.GetDirectoryName(guessedPath))) {
                           _outputPath = guessedPath;
                       }
                   }
               } catch {}
            }
            
            // The Thunderbird target is used as a directory in every case and is created if
            // missing.
            if (!Directory.Exists(_outputPath)) Directory.CreateDirectory(_outputPath);
        }
        else if (_combineIntoSingleFile)
        {
            // A directory-like path gets "Combined_Backup" plus the format as extension, e.g.
            // format json in D:\Exports gives D:\Exports\Combined_Backup.json.
            if (isDirectoryLike)
            {
                var ext = "." + _format;
                if (_format == "doc") ext = ".doc";

                _outputPath = Path.Combine(_outputPath, "Combined_Backup" + ext);
            }
            var dir = Path.GetDirectoryName(_outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
        else
        {
            // Per-mail formats treat the output path as a directory in every case, so even a path
            // with an extension is created as a directory of that name.
            if (!Directory.Exists(_outputPath)) Directory.CreateDirectory(_outputPath);
        }

        // The PDF format gets a document that gains one page per mail, the text formats get a
        // StringBuilder with their opening markup, and odt, ott and doc use only _combinedMails.
        // Splitting is turned off because combined output is always one file.
        if (_combineIntoSingleFile)
        {
            _combinedMails.Clear();
            if (_format == "pdf") _combinedPdf = new PdfDocument();
            else if (new[] { "txt", "html", "rtf", "json", "svg" }.Contains(_format))
            {
                _combinedText = new StringBuilder();
                if (_format == "html")
                    _combinedText.AppendLine("<html><body style='font-family: Arial, sans-serif;'>");
                if (_format == "json") _combinedText.AppendLine("[");
                // The height "30000" is a placeholder that FinishCombinedFile replaces by exact
                // text match, so the two strings must stay identical.
                if (_format == "svg") _combinedText.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"30000\">");
            }
            _splitPstMbox = false;
        }

        // Saved before InitializeContainer may rename _outputPath, so that part names always
        // derive from the unsplit path.
        _baseFilePath = _outputPath;
        _partIndex = 1;
        // With splitting on, this renames _outputPath to the part 1 file, which is the path
        // reported in the reply below.
        InitializeContainer();

        _convertedCount = 0;
        WriteJson(new ConverterResponse { status = "initialized", format = _format, path = _outputPath });
    }

    /// <summary>
    /// Opens the output container for the current part; HandleInit calls it once and
    /// RotateContainerIfNecessary calls it again for each new part. Formats other than pst, mbox
    /// and thunderbird open nothing here.
    /// </summary>
    private static void InitializeContainer()
    {
        string targetFile = _outputPath;
        
        // Part names put the index between name and extension: base D:\out\Backup.mbox with
        // _partIndex 3 gives D:\out\Backup_Part3.mbox.
        if (_splitPstMbox)
        {
            var dir = Path.GetDirectoryName(_baseFilePath) ?? "";
            var name = Path.GetFileNameWithoutExtension(_baseFilePath);
            var ext = Path.GetExtension(_baseFilePath);
            targetFile = Path.Combine(dir, $"{name}_Part{_partIndex}{ext}");
            _outputPath = targetFile; // Update main outputPath so legacy methods work on the current part
        }

        switch (_format)
        {
            case "pst":
                // An existing file at the target is removed first, so each run or part starts with
                // a new empty store.
                if (File.Exists(targetFile)) File.Delete(targetFile);
                _pst = PersonalStorage.Create(targetFile, FileFormatVersion.Unicode);
                // Cached folders belonged to the store just replaced, so they are dropped before
                // the new store is used.
                _pstFolders.Clear();
                break;
            case "mbox":
                // FileMode.Create truncates an existing file, so an mbox part always starts empty.
                _mboxStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write);
                _mboxWriter = new MboxrdStorageWriter(_mboxStream, new MboxSaveOptions());
                break;
            // Thunderbird writers are opened lazily per folder; this only closes and forgets any
            // left from an earlier init.
            case "thunderbird":
                // Ensure no old writers are hanging
                foreach (var (fs, writer) in _mboxWriters.Values) { writer.Dispose(); fs.Dispose(); }
                _mboxWriters.Clear();
                break;
        }
    }

    /// <summary>
    /// Decodes the base64 payload, inspects its start to pick a loader for calendar, contact or
    /// mail content, builds a file base name, then writes the mail directly or adds it to the
    /// combined output. Decode and load errors happen before the inner try, so Main answers them
    /// with its generic error line and the count stays unchanged.
    /// </summary>
    static void HandleConvert(JsonElement cmd)
    {
        var base64 = cmd.GetProperty("emlBase64").GetString() ?? "";
        string folder = "Inbox";
        if (cmd.TryGetProperty("folder", out var f)) folder = f.GetString() ?? "Inbox";
        var bytes = Convert.FromBase64String(base64);

        // Guard: Detect Calendar (.ics) or Contact (.vcf) content and skip Aspose.Email Load
        string fileContent = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 100));
        
        // Only the first 100 bytes are decoded for the marker test, so a BEGIN:VCALENDAR or
        // BEGIN:VCARD line that starts later in the payload is not seen and the data is loaded as
        // EML.
        MailMessage mail;
        if (fileContent.Contains("BEGIN:VCALENDAR"))
        {
            using var ms = new MemoryStream(bytes);
            var appt = Aspose.Email.Calendar.Appointment.Load(ms);
            mail = new MailMessage
            {
                Subject = appt.Summary ?? "Calendar Event",
                Date = appt.StartDate,
                Body = $"Event: {appt.Summary}\nStart: {appt.StartDate}\nEnd: {appt.EndDate}\nLocation: {appt.Location}\n\n{appt.Description}"
            };
            // The appointment's request form is added as an alternate view, so the calendar data
            // travels inside the mail built from the event.
            mail.AddAlternateView(appt.RequestApointment());
        }
        else if (fileContent.Contains("BEGIN:VCARD"))
        {
            using var ms = new MemoryStream(bytes);
            var contact = Aspose.Email.PersonalInfo.Contact.Load(ms);
            // The sender falls back to a fixed placeholder address when the card has no e-mail
            // addresses.
            mail = new MailMessage
            {
                Subject = contact.DisplayName ?? "Contact",
                Body = $"Contact: {contact.DisplayName}\nEmails: {string.Join(", ", contact.EmailAddresses.Select(e => e.Address))}\nPhones: {string.Join(", ", contact.PhoneNumbers.Select(p => p.Number))}",
                From = new MailAddress(contact.EmailAddresses != null && contact.EmailAddresses.Count > 0 ? contact.EmailAddresses[0].Address : "contact@local")
            };
        }
        else
        {
            using var ms = new MemoryStream(bytes);
            mail = MailMessage.Load(ms, new EmlLoadOptions());
        }

        try
        {
            // Both parts go through GetSafeFileName, which removes characters not allowed in file
            // names and cuts to 50 characters; a null subject or sender gets a fixed word instead.
            string safeSubject = GetSafeFileName(mail.Subject ?? "no_subject");
            string safeFrom = GetSafeFileName(mail.From?.Address ?? "unknown");
            // The timestamp is eight date digits, an underscore and six digits of 24-hour time, so
            // names sort by time when the date comes first.
            string timestamp = mail.Date.ToString("yyyyMMdd_HHmmss");
            string baseName = _namingConvention switch
            {
                "From_Subject" => $"{safeFrom}_{safeSubject}",
                "Date_Subject" => $"{timestamp}_{safeSubject}",
                "Subject_From" => $"{safeSubject}_{safeFrom}",
                _ => $"{safeSubject}_{timestamp}"
            }; 
            // The running number keeps names distinct when two mails share subject and time; the
            // first mail gets "_1". A failed mail does not increment the count, so the next one
            // reuses its number.
            baseName += $"_{_convertedCount + 1}";

            // Specialized handling for Standard .ics and .vcf (1:1)
            if (!_combineIntoSingleFile && fileContent.Contains("BEGIN:VCALENDAR") && _format == "ics")
            {
                File.WriteAllBytes(Path.Combine(_outputPath, baseName + ".ics"), bytes);
                _convertedCount++;
                WriteJson(new ConverterResponse { status = "converted", index = _convertedCount });
                return;
            }
            if (!_combineIntoSingleFile && fileContent.Contains("BEGIN:VCARD") && _format == "vcf")
            {
                File.WriteAllBytes(Path.Combine(_outputPath, baseName + ".vcf"), bytes);
                _convertedCount++;
                WriteJson(new ConverterResponse { status = "converted", index = _convertedCount });
                return;
            }

            if (_combineIntoSingleFile)
            {
                HandleCombinedConvert(mail);
            }
            else
            {
                HandleIndividualConvert(mail, baseName, folder);
            }

            // The count rises and "converted" is sent once the writer returns; converters that
            // catch their own errors and write a fallback file still count as converted.
            _convertedCount++;
            WriteJson(new ConverterResponse { status = "converted", index = _convertedCount });
        }
        catch (Exception ex)
        {
            // Errors from naming or writing are reported with the folder name, and the loop
            // continues with the next command.
            WriteJson(new ConverterResponse { status = "error", message = $"Conversion failed for {folder}: {ex.Message}" });
        }
    }

    /// <summary>
    /// Routes one mail into the open combined output; HandleInit only leaves combining on for the
    /// formats listed here.
    /// </summary>
    static void HandleCombinedConvert(MailMessage mail)
    {
        switch (_format)
        {
            case "pdf": AddToCombinedPdf(mail); break;
            
            case "txt":
            case "rtf":
            case "svg":
            case "html": 
            case "json":
                AddToCombinedText(mail); 
                break;
                
            // Office formats must accumulate mails to generate a single document
            case "odt":
            case "ott":
            case "doc":
                _combinedMails.Add(mail);
                break;
        }
    }

    /// <summary>
    /// Writes one mail in the selected format, into the open container or as its own file named
    /// from fileName. A format not listed here writes nothing, yet HandleConvert still counts the
    /// mail as converted.
    /// </summary>
    static void HandleIndividualConvert(MailMessage mail, string fileName, string folder)
    {
        switch (_format)
        {
            case "pst": ConvertToPst(mail, folder); break;
            case "mbox": ConvertToMbox(mail); break;
            case "thunderbird": ConvertToThunderbird(mail, folder); break;
            case "msg": ConvertToMsg(mail, fileName); break;
            case "eml": ConvertToEml(mail, fileName); break;
            case "emlx": ConvertToEmlx(mail, fileName); break;
            case "html": ConvertToHtml(mail, fileName); break;
            case "txt": ConvertToTxt(mail, fileName); break;
            case "rtf": ConvertToRtf(mail, fileName); break;
            case "pdf": ConvertToPdf(mail, fileName); break;
            case "csv": ConvertToCsv(mail, fileName); break;
            case "json": ConvertToJson(mail, fileName); break;
            case "doc": ConvertToDoc(mail, fileName); break;
            case "odt": ConvertToOdt(mail, fileName); break;
            case "ott": ConvertToOtt(mail, fileName); break;
            case "png": ConvertToPng(mail, fileName); break;
            case "svg": ConvertToSvg(mail, fileName); break;
            case "ics": ConvertToIcs(mail, fileName); break;
            case "vcf": ConvertToVcf(mail, fileName); break;
        }

        // The size check runs after every written mail, but only when splitting is on.
        if (_splitPstMbox)
        {
            RotateContainerIfNecessary();
        }
    }
    
    /// <summary>
    /// Compares the size of the current part file with the threshold and, once it is reached,
    /// closes the PST or mbox container and opens the next numbered part. Because the check follows
    /// a write, each part can exceed the threshold by up to one mail.
    /// </summary>
    static void RotateContainerIfNecessary()
    {
        try
        {
            // For per-mail formats and Thunderbird _outputPath is a directory, so this returns and
            // no rotation happens.
            if (!File.Exists(_outputPath)) return;
            long size = new FileInfo(_outputPath).Length;
            // Example: with a threshold of 1073741824 bytes, a part that reaches 1073750000 bytes
            // after a mail is closed and the next mail goes into the next part.
            if (size >= _splitSizeBytes)
            {
                // Close currently open container
                if (_pst != null) { _pst.Dispose(); _pst = null; }
                if (_mboxWriter != null) { _mboxWriter.Dispose(); _mboxWriter = null; }
                if (_mboxStream != null) { _mboxStream.Dispose(); _mboxStream = null; }

                _partIndex++;
                InitializeContainer();
                // Notify user via stdout that container was split
                WriteJson(new ConverterResponse { status = "warning", message = $"Splitting file... Started Part {_partIndex}" });
            }
        }
        catch (Exception ex)
        {
            // A failed check is reported as a warning only; later mails keep going to whatever
            // container is open.
            WriteJson(new ConverterResponse { status = "warning", message = $"Split check failed: {ex.Message}" });
        }
    }

    /// <summary>
    /// Finishes the run: writes the combined file if there is one, closes every container, then
    /// reports the total with "complete". Errors in the combined save are reported but do not stop
    /// the final reply.
    /// </summary>
    static void HandleDone()
    {
        if (_combineIntoSingleFile) FinishCombinedFile();

        _pst?.Dispose(); _pst = null;
        _mboxWriter?.Dispose(); _mboxWriter = null;
        _mboxStream?.Dispose(); _mboxStream = null;
        
        // Each Thunderbird folder has its own writer and stream; the writer is closed before its
        // stream in each pair.
        foreach (var (fs, writer) in _mboxWriters.Values)
        {
            writer.Dispose();
            fs.Dispose();
        }
        _mboxWriters.Clear();

        WriteJson(new ConverterResponse { status = "complete", totalConverted = _convertedCount });
    }

    /// <summary>
    /// Writes the combined buffer in the form its format needs; every failure is caught and sent as
    /// an error line, so HandleDone still closes the containers.
    /// </summary>
    static void FinishCombinedFile()
    {
        try
        {
            // The PDF already holds one page per mail, so it only needs saving and releasing.
            if (_format == "pdf" && _combinedPdf != null)
            {
                _combinedPdf.Save(_outputPath);
                _combinedPdf.Dispose();
                _combinedPdf = null;
            }
            else if (_format == "doc")
            {
                // Word opens an RTF document under a .doc name, not an OpenDocument one
                File.WriteAllText(_outputPath, MapiMessage.FromMailMessage(new MailMessage { Body = string.Join("\n\n--- END OF MESSAGE ---\n\n",
                    _combinedMails.Select(m => $"{m.Subject}\nFrom: {m.From}\nDate: {m.Date}\n\n{m.Body}")) }).BodyRtf);
            }
            else if (new[] { "odt", "ott" }.Contains(_format))
            {
                // The two ODF kinds differ only in the MIME type written into the package, text
                // for odt and text template for ott.
                string mimeType = _format == "odt" ? "application/vnd.oasis.opendocument.text" : "application/vnd.oasis.opendocument.text-template";
                CreateCombinedOdfFile(_combinedMails, _outputPath, mimeType);
            }
            else if (_combinedText != null)
            {
                // The closing markup matches what HandleInit opened, so the HTML, JSON array and
                // SVG end well-formed.
                if (_format == "html") _combinedText.AppendLine("</body></html>");
                if (_format == "json") _combinedText.AppendLine("]");
                // Example: 5 mails give height 6000, i.e. 5 slots of 1200 units, which matches the
                // offsets used in AddToCombinedText.
                if (_format == "svg") _combinedText.Replace("height=\"30000\"", $"height=\"{_convertedCount * 1200}\"").AppendLine("</svg>"); // each mail is 1200 high
                
                File.WriteAllText(_outputPath, _combinedText.ToString());
                _combinedText = null;
            }
        }
        catch (Exception ex)
        {
            WriteJson(new ConverterResponse { status = "error", message = "Failed to save combined file: " + ex.Message });
        }
    }

    /// <summary>
    /// Adds one page per mail to the combined PDF: title, sender, recipients and date with a rule
    /// below, then the body wrapped to the page width. Text that would go below 40 points from the
    /// page bottom is not drawn.
    /// </summary>
    static void AddToCombinedPdf(MailMessage mail)
    {
        if (_combinedPdf == null) return;
        var page = _combinedPdf.AddPage();
        var gfx = XGraphics.FromPdfPage(page);
        var font = new XFont("Arial", 10);
        var fontBold = new XFont("Arial", 10, XFontStyleEx.Bold);
        var titleFont = new XFont("Arial", 14, XFontStyleEx.Bold);

        // The header steps of 30, 15, 15, 25 and 20 points put the first body line at y = 145.
        double y = 40;
        gfx.DrawString(mail.Subject ?? "No Subject", titleFont, XBrushes.DarkBlue, new XRect(40, y, page.Width.Point - 80, 20), XStringFormats.TopLeft);
        y += 30;
        gfx.DrawString("From: " + (mail.From?.ToString() ?? "Unknown"), fontBold, XBrushes.Black, new XRect(40, y, page.Width.Point - 80, 15), XStringFormats.TopLeft);
        y += 15;
        string toStr = mail.To?.Count > 0 ? string.Join(", ", mail.To.Select(t => t?.ToString() ?? "Unknown")) : "Unknown";
        gfx.DrawString("To: " + toStr, font, XBrushes.Black, new XRect(40, y, page.Width.Point - 80, 15), XStringFormats.TopLeft);
        y += 15;
        gfx.DrawString($"Date: {mail.Date}", font, XBrushes.Black, new XRect(40, y, page.Width.Point - 80, 15), XStringFormats.TopLeft);
        y += 25;
        gfx.DrawLine(XPens.LightGray, 40, y, page.Width.Point - 40, y);
        y += 20;

        // All three line-break styles are split on, so bodies with CRLF, CR or LF endings give the
        // same lines.
        var bodyLines = (mail.Body ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        // Despite the name this is the usable text width (page width less 40 points on each side),
        // not an x position.
        double rightMargin = page.Width.Point - 80;
        foreach (var line in bodyLines)
        {
            // Once the page is full, the remaining body lines are dropped.
            if (y > page.Height.Point - 40) break; 
            var words = line.Split(' ');
            var currentLine = "";
            foreach(var word in words)
            {
                var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                // Greedy wrapping: words are added while the measured width fits, and when the
                // next word would overflow, the line so far is drawn and that word starts a new
                // line.
                if (gfx.MeasureString(testLine, font).Width > rightMargin)
                {
                    gfx.DrawString(currentLine, font, XBrushes.Black, new XRect(40, y, rightMargin, 15), XStringFormats.TopLeft);
                    y += 15;
                    currentLine = word;
                    // This only leaves the word loop; the height test at the start of the line
                    // loop then stops the remaining lines.
                    if (y > page.Height.Point - 40) break;
                }
                else
                {
                    currentLine = testLine;
                }
            }
            // The last part of a line is drawn only if it still fits above the bottom margin.
            if (!string.IsNullOrEmpty(currentLine) && y <= page.Height.Point - 40)
            {
                gfx.DrawString(currentLine, font, XBrushes.Black, new XRect(40, y, rightMargin, 15), XStringFormats.TopLeft);
                y += 15;
            }
        }
    }

    /// <summary>
    /// Appends one mail's block to the combined text in the style of the current format; txt and
    /// rtf share the plain text block at the end.
    /// </summary>
    static void AddToCombinedText(MailMessage mail)
    {
        if (_combinedText == null) return;

        if (_format == "json")
        {
            // A comma comes before every entry except the first; _convertedCount is still 0 for
            // the first mail because HandleConvert increments it after this call returns. With "["
            // from init and "]" from finish this gives a JSON array.
            if (_convertedCount > 0) _combinedText.Append(",");
            // ConversionResult holds sender, recipient addresses, subject, date and plain body,
            // and is serialized through the generated context.
            var result = new ConversionResult
            {
                from = mail.From?.ToString(),
                to = mail.To.Select(t => t.Address).ToList(),
                subject = mail.Subject,
                date = mail.Date,
                body = mail.Body
            };
            _combinedText.AppendLine(JsonSerializer.Serialize(result, SourceGenerationContext.Default.ConversionResult));
        }
        else if (_format == "html")
        {
            _combinedText.AppendLine("<div style='border: 1px solid #ccc; padding: 20px; margin-bottom: 40px; border-radius: 8px;'>");
            // Subject, sender and body are HTML-encoded so that their angle brackets and
            // ampersands cannot break the markup; the date string is inserted as it is.
            _combinedText.AppendLine($"<h1 style='color: #003366;'>{WebUtility.HtmlEncode(mail.Subject ?? "No Subject")}</h1>");
            _combinedText.AppendLine($"<p><b>From:</b> {WebUtility.HtmlEncode(mail.From?.ToString() ?? "Unknown")}</p>");
            _combinedText.AppendLine($"<p><b>Date:</b> {mail.Date}</p>");
            _combinedText.AppendLine("<hr/>");
            _combinedText.AppendLine($"<pre style='white-space: pre-wrap;'>{WebUtility.HtmlEncode(mail.Body ?? "")}</pre>");
            _combinedText.AppendLine("</div>");
        }
        else if (_format == "svg")
        {
            // Each mail gets a 1200-unit slot; the third mail (count 2) is translated to y = 2400.
            float yOffset = _convertedCount * 1200;
            _combinedText.AppendLine($"<g transform='translate(0, {yOffset})'>");
            _combinedText.AppendLine($"<text x='30' y='40' font-family='Arial' font-size='24' font-weight='bold' fill='#00008B'>{WebUtility.HtmlEncode(mail.Subject ?? "No Subject")}</text>");
            _combinedText.AppendLine("<line x1='30' y1='80' x2='770' y2='80' stroke='#D3D3D3' stroke-width='1'/>");
            _combinedText.AppendLine($"<text x='30' y='110' font-family='Arial' font-size='14' fill='black'>From: {WebUtility.HtmlEncode(mail.From?.ToString() ?? "Unknown")}</text>");
            _combinedText.AppendLine($"<text x='30' y='135' font-family='Arial' font-size='14' fill='black'>Date: {mail.Date}</text>");
            _combinedText.AppendLine("<line x1='30' y1='170' x2='770' y2='170' stroke='#D3D3D3' stroke-width='1'/>");
            
            var rawLines = (mail.Body ?? "").Split('\n');
            float y = 200;
            foreach (var rawLine in rawLines)
            {
                // Lines start at y = 200 and step by 18, so at most 53 body lines (up to y = 1136)
                // fit in a slot; the rest of the body is dropped.
                if (y > 1150) break;
                _combinedText.AppendLine($"<text x='30' y='{y}' font-family='Arial' font-size='12' fill='black'>{WebUtility.HtmlEncode(rawLine)}</text>");
                y += 18;
            }
            _combinedText.AppendLine("</g>");
        }
        else
        {
            // This block also serves rtf, so a combined .rtf file holds this plain text rather
            // than RTF markup.
            _combinedText.AppendLine("================================================================================");
            _combinedText.AppendLine($"SUBJECT: {mail.Subject}");
            _combinedText.AppendLine($"FROM: {mail.From}");
            _combinedText.AppendLine($"DATE: {mail.Date}");
            _combinedText.AppendLine("--------------------------------------------------------------------------------");
            _combinedText.AppendLine(mail.Body);
            _combinedText.AppendLine();
        }
    }

    /// <summary>
    /// Builds a minimal OpenDocument package as a zip: the mimetype entry, a manifest and
    /// content.xml with a heading, sender, date and body paragraphs for each mail, each mail
    /// followed by an end marker. The using declarations close the archive last, which writes the
    /// zip directory.
    /// </summary>
    static void CreateCombinedOdfFile(List<MailMessage> mails, string path, string mimeType)
    {
        using var fs = new FileStream(path, FileMode.Create);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Create);

        // 'mimetype' MUST be stored uncompressed and first.
        var entry = archive.CreateEntry("mimetype", CompressionLevel.NoCompression);
        // The default StreamWriter encoding writes UTF-8 without a byte-order mark, so the entry
        // holds only the MIME type text.
        using (var sw = new StreamWriter(entry.Open())) sw.Write(mimeType);

        // The manifest lists only the package root and content.xml, the sole content entry written
        // here.
        var manifest = archive.CreateEntry("META-INF/manifest.xml");
        using (var sw = new StreamWriter(manifest.Open()))
        {
            sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">");
            sw.Write("<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"" + mimeType + "\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
        }

        var content = archive.CreateEntry("content.xml");
        using (var sw = new StreamWriter(content.Open()))
        {
            sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:text>");

            foreach (var mail in mails)
            {
                // HtmlEncode escapes ampersands, angle brackets and quotes, which also makes the
                // text valid XML content.
                sw.Write("<text:h text:outline-level=\"1\">" + WebUtility.HtmlEncode(mail.Subject ?? "No Subject") + "</text:h>");
                sw.Write("<text:p text:style-name=\"Standard\">From: " + WebUtility.HtmlEncode(mail.From?.ToString() ?? "Unknown") + "</text:p>");
                sw.Write($"<text:p text:style-name=\"Standard\">Date: {mail.Date}</text:p>");
                sw.Write("<text:p text:style-name=\"Standard\"/>");

                // Body
                foreach (var line in (mail.Body ?? "").Split('\n'))
                {
                    // Every body line becomes its own paragraph; splitting on '\n' alone leaves
                    // any '\r' from CRLF endings inside the line text.
                    sw.Write("<text:p text:style-name=\"Standard\">" + WebUtility.HtmlEncode(line) + "</text:p>");
                }

                // Separator between messages
                sw.Write("<text:p text:style-name=\"Standard\"/><text:p text:style-name=\"Standard\">--- END OF MESSAGE ---</text:p><text:p text:style-name=\"Standard\"/>");
            }

            sw.Write("</office:text></office:body></office:document-content>");
        }
    }

    /// <summary>
    /// Adds the mail to a PST folder chosen from the folder string: names containing "calendar",
    /// "contacts" or "tasks" go to the matching special folder, which is reused or created at the
    /// root; any other string is a path of nested mail folders.
    /// </summary>
    static void ConvertToPst(MailMessage mail, string folderName)
    {
        if (_pst == null) return;
        FolderInfo folder;
        // The test is case-sensitive, so "calendar" and "shared/calendar" go to Calendar but
        // "Calendar" is treated as an ordinary folder path.
        if (folderName.Contains("calendar")) folder = _pst.RootFolder.GetSubFolders().FirstOrDefault(f => f.DisplayName == "Calendar") ?? _pst.CreatePredefinedFolder("Calendar", StandardIpmFolder.Appointments);
        else if (folderName.Contains("contacts")) folder = _pst.RootFolder.GetSubFolders().FirstOrDefault(f => f.DisplayName == "Contacts") ?? _pst.CreatePredefinedFolder("Contacts", StandardIpmFolder.Contacts);
        else if (folderName.Contains("tasks")) folder = _pst.RootFolder.GetSubFolders().FirstOrDefault(f => f.DisplayName == "Tasks") ?? _pst.CreatePredefinedFolder("Tasks", StandardIpmFolder.Tasks);
        else
        {
            // The path is walked once and cached: "Inbox/Work" or "Inbox\Work" finds or adds Inbox
            // under the root, then Work under Inbox.
            if (!_pstFolders.TryGetValue(folderName, out folder!))
            {
                var parts = folderName.Replace("/", "\\").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                folder = _pst.RootFolder;
                foreach (var part in parts) folder = folder.GetSubFolders().FirstOrDefault(f => f.DisplayName == part) ?? folder.AddSubFolder(part);
                _pstFolders[folderName] = folder;
            }
        }
        // Items are added as MAPI messages, so the mail is converted before it is stored.
        MapiMessage msg = MapiMessage.FromMailMessage(mail);
        folder.AddMessage(msg);
    }

    /// <summary>
    /// Appends the mail to the open mbox file; nothing is written when no writer is open.
    /// </summary>
    static void ConvertToMbox(MailMessage mail)
    {
        _mboxWriter?.WriteMessage(mail);
    }

    /// <summary>
    /// When the folder writer could not be opened the mail is skipped here, though HandleConvert
    /// still counts it.
    /// </summary>
    static void ConvertToThunderbird(MailMessage mail, string folderName)
    {
        GetMboxWriterForThunderbird(folderName)?.WriteMessage(mail);
    }

    /// <summary>
    /// Returns the cached writer for a folder or builds Thunderbird's layout: each folder is an
    /// mbox file with a sibling ".sbd" directory for its children. With base "Inbox",
    /// "Work/Reports" gives out/Inbox (empty), out/Inbox.sbd/Work (empty) and
    /// out/Inbox.sbd/Work.sbd/Reports as the mbox; an empty folder string gives
    /// out/Inbox.sbd/Inbox.
    /// </summary>
    static MboxrdStorageWriter? GetMboxWriterForThunderbird(string folderName)
    {
        if (_mboxWriters.TryGetValue(folderName, out var existing)) return existing.Item2;

        try
        {
            var parts = folderName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            
            string currentDir = _outputPath;

            // Base folder: its .sbd directory and the empty mbox file beside it
            var baseSbd = Path.Combine(currentDir, _baseFolderName + ".sbd");
            if (!Directory.Exists(baseSbd)) Directory.CreateDirectory(baseSbd);
            var baseFile = Path.Combine(currentDir, _baseFolderName);
            // File.Create followed by Dispose makes an empty file and releases its handle straight
            // away.
            if (!File.Exists(baseFile)) File.Create(baseFile).Dispose();
            currentDir = baseSbd;

            string folderFileBase = _baseFolderName;
            
            if (parts.Length > 0)
            {
                // All but last are subfolders
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    var sbd = Path.Combine(currentDir, parts[i] + ".sbd");
                    if (!Directory.Exists(sbd)) Directory.CreateDirectory(sbd);
                    
                    // Thunderbird also often has an empty file at the subfolder level
                    var emptyFile = Path.Combine(currentDir, parts[i]);
                    if (!File.Exists(emptyFile)) File.Create(emptyFile).Dispose();
                    
                    currentDir = sbd;
                }
                folderFileBase = parts[parts.Length - 1];
            }

            var fileName = Path.Combine(currentDir, folderFileBase);
            
            // Diagnostic logging to Desktop
            try {
                var debugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SelmeLor_Debug_Path.txt");
                // The file is overwritten for each newly opened folder, so it holds only the last
                // one; any failure writing it is ignored.
                File.WriteAllText(debugPath, $"Time: {DateTime.Now}\nFolder: {folderName}\nTarget: {fileName}\nBaseDir: {_outputPath}");
            } catch {}

            FileStream? fs = null;
            try
            {
                // OpenOrCreate with a seek to the end appends to an existing mbox file instead of
                // replacing it.
                fs = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Seek(0, SeekOrigin.End);
                var writer = new MboxrdStorageWriter(fs, new MboxSaveOptions());
                _mboxWriters[folderName] = (fs, writer);
                return writer;
            }
            catch (Exception ex)
            {
                fs?.Dispose();
                WriteJson(new ConverterResponse { status = "error", message = $"CRITICAL: Failed to open file stream at {fileName}: {ex.Message}" });
                // The rethrow lands in the outer catch, so a failed open gives two error lines and
                // the method returns null.
                throw;
            }
        }
        catch (Exception ex)
        {
            WriteJson(new ConverterResponse { status = "error", message = $"CRITICAL: Failed to create Thunderbird folder '{folderName}': {ex.Message}" });
            return null;
        }
    }

    static void ConvertToMsg(MailMessage mail, string baseName)
    {
        // The MailMessage is converted to a MAPI message, whose Save writes the .msg file.
        string filePath = Path.Combine(_outputPath, baseName + ".msg");
        MapiMessage msg = MapiMessage.FromMailMessage(mail);
        msg.Save(filePath);
    }

    static void ConvertToEml(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".eml");
        mail.Save(filePath, SaveOptions.DefaultEml);
    }

    static void ConvertToEmlx(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".emlx");
        // The file gets EML content under an .emlx name.
        mail.Save(filePath, SaveOptions.DefaultEml); // Apple EMLX is basically EML
    }

    static void ConvertToHtml(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".html");
        mail.Save(filePath, SaveOptions.DefaultHtml);
    }

    static void ConvertToTxt(MailMessage mail, string baseName)
    {
        // Writes a plain header block (sender, recipient addresses, subject, date), a "---" line
        // and the plain body.
        string filePath = Path.Combine(_outputPath, baseName + ".txt");
        var sb = new StringBuilder();
        sb.AppendLine($"From: {mail.From}");
        string toStr = mail.To != null ? string.Join(", ", mail.To.Select(t => t.Address)) : "Unknown";
        sb.AppendLine($"To: {toStr}");
        sb.AppendLine($"Subject: {mail.Subject}");
        sb.AppendLine($"Date: {mail.Date}");
        sb.AppendLine("---");
        sb.AppendLine(mail.Body);
        File.WriteAllText(filePath, sb.ToString());
    }

    static void ConvertToRtf(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".rtf");
        // The MAPI conversion supplies the body as RTF; when that is empty, a minimal RTF document
        // is built around the escaped plain body instead.
        var message = MapiMessage.FromMailMessage(mail);
        string rtf = message.BodyRtf;
        if (!string.IsNullOrEmpty(rtf))
        {
            File.WriteAllText(filePath, rtf);
        }
        else
        {
            string fallback = "{\\rtf1\\ansi " + EscapeRtf(mail.Body ?? "") + "}";
            File.WriteAllText(filePath, fallback);
        }
    }

    /// <summary>
    /// Draws a one-page PDF with title, header fields, the wrapped body and a list of attachment
    /// names. Any exception is reported and an HTML file with the same base name is written
    /// instead.
    /// </summary>
    static void ConvertToPdf(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".pdf");
        try
        {
            using var doc = new PdfDocument();
            var page = doc.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            var font = new XFont("Verdana", 14);
            var fontSmall = new XFont("Verdana", 10);

            // Title
            gfx.DrawString(mail.Subject ?? "No Subject", font, XBrushes.DarkBlue, new XRect(40, 40, page.Width.Point - 80, 20), XStringFormats.TopLeft);
            
            // Metadata
            var yPos = 70.0;
            gfx.DrawLine(XPens.LightGray, 40, yPos, page.Width.Point - 40, yPos);
            yPos += 10;
            gfx.DrawString("From: " + (mail.From?.ToString() ?? "Unknown"), fontSmall, XBrushes.Black, new XRect(40, yPos, page.Width.Point - 80, 20), XStringFormats.TopLeft);
            yPos += 15;
            string toStr = mail.To != null && mail.To.Count > 0 ? string.Join(", ", mail.To.Select(t => t?.ToString() ?? "Unknown")) : "Unknown";
            gfx.DrawString("To: " + toStr, fontSmall, XBrushes.Black, new XRect(40, yPos, page.Width.Point - 80, 20), XStringFormats.TopLeft);
            yPos += 15;
            gfx.DrawString($"Date: {mail.Date}", fontSmall, XBrushes.Black, new XRect(40, yPos, page.Width.Point - 80, 20), XStringFormats.TopLeft);
            yPos += 20;
            gfx.DrawLine(XPens.LightGray, 40, yPos, page.Width.Point - 40, yPos);
            yPos += 20;

            // Body - Simplified wrapping for managed PdfSharp
            var bodyLines = (mail.Body ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            double rightMargin = page.Width.Point - 80;
            foreach (var line in bodyLines)
            {
                // Body lines stop once y passes 40 points above the page bottom; there is no
                // second page.
                if (yPos > page.Height.Point - 40) break; 
                
                // Simple word wrap
                var words = line.Split(' ');
                var currentLine = "";
                foreach(var word in words)
                {
                    var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    if (gfx.MeasureString(testLine, fontSmall).Width > rightMargin)
                    {
                        gfx.DrawString(currentLine, fontSmall, XBrushes.Black, new XRect(40, yPos, rightMargin, 15), XStringFormats.TopLeft);
                        yPos += 15;
                        currentLine = word;
                        if (yPos > page.Height.Point - 40) break;
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }
                if (!string.IsNullOrEmpty(currentLine))
                {
                    gfx.DrawString(currentLine, fontSmall, XBrushes.Black, new XRect(40, yPos, rightMargin, 15), XStringFormats.TopLeft);
                    yPos += 15;
                }
            }

            // Attachments List
            if (mail.Attachments.Count > 0)
            {
                // Attachment names are listed below the body, one per 15-point line, with null
                // entries skipped.
                yPos += 20;
                gfx.DrawString("Attachments:", font, XBrushes.Black, new XRect(40, yPos, page.Width.Point - 80, 20), XStringFormats.TopLeft);
                yPos += 20;
                foreach(var att in mail.Attachments)
                {
                    if (att == null) continue;
                    gfx.DrawString("• " + (att.Name ?? "Attachment"), fontSmall, XBrushes.Black, new XRect(50, yPos, page.Width.Point - 90, 15), XStringFormats.TopLeft);
                    yPos += 15;
                }
            }
            
            doc.Save(filePath);
        }
        catch (Exception ex)
        {
            WriteJson(new ConverterResponse { status = "error", message = "Managed PDF conversion failed: " + ex.Message });
            ConvertToHtml(mail, baseName);
        }
    }

    /// <summary>
    /// Every mail adds one row to a single emails.csv in the output directory, so baseName is not
    /// used. The header row is written only when the file does not yet exist, and rows are
    /// appended, so a second run into the same directory extends the file.
    /// </summary>
    static void ConvertToCsv(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, "emails.csv");
        bool isNew = !File.Exists(filePath);

        using var writer = new StreamWriter(filePath, append: true, Encoding.UTF8);
        if (isNew)
        {
            writer.WriteLine("\"From\",\"To\",\"Subject\",\"Date\",\"Size\",\"HasAttachments\"");
        }

        string from = EscapeCsv(mail.From?.Address ?? "");
        string to = EscapeCsv(string.Join("; ", mail.To.Select(t => t.Address)));
        string subject = EscapeCsv(mail.Subject ?? "");
        string date = mail.Date.ToString("yyyy-MM-dd HH:mm:ss");
        // The Size column is the character count of the plain body, not the byte size of the mail.
        string size = mail.Body?.Length.ToString() ?? "0";
        string hasAttachments = mail.Attachments.Count > 0 ? "Yes" : "No";

        writer.WriteLine($"{from},{to},{subject},\"{date}\",\"{size}\",\"{hasAttachments}\"");
    }

    static void ConvertToJson(MailMessage mail, string baseName)
    {
        // Writes one JSON file per mail with sender, To and CC addresses, subject, the date in
        // round-trip ("o") format, both bodies and attachment names with sizes.
        string filePath = Path.Combine(_outputPath, baseName + ".json");
        var result = new JsonExportResult
        {
            from = mail.From?.Address,
            to = mail.To.Select(t => t.Address).ToArray(),
            cc = mail.CC.Select(c => c.Address).ToArray(),
            subject = mail.Subject,
            date = mail.Date.ToString("o"),
            bodyText = mail.Body,
            bodyHtml = mail.HtmlBody,
            attachments = mail.Attachments.Select(a => new ExportAttachmentInfo { Name = a.Name, Size = a.ContentStream?.Length ?? 0 }).ToArray()
        };
        string json = JsonSerializer.Serialize(result, SourceGenerationContext.Default.JsonExportResult);
        File.WriteAllText(filePath, json);
    }

    static void ConvertToDoc(MailMessage mail, string baseName)
    {
        // The file holds the RTF body produced by the MAPI conversion.
        string filePath = Path.Combine(_outputPath, baseName + ".doc");
        MapiMessage msg = MapiMessage.FromMailMessage(mail);
        File.WriteAllText(filePath, msg.BodyRtf); // Word opens an RTF document under a .doc name, not an Outlook message
    }

    static void ConvertToOdt(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".odt");
        // When the package cannot be built, the error is reported and an HTML file with the same
        // base name is written instead.
        try { CreateOdfFile(mail, filePath, "application/vnd.oasis.opendocument.text"); }
        catch (Exception ex) { WriteJson(new ConverterResponse { status = "error", message = "ODT generation failed: " + ex.Message }); ConvertToHtml(mail, baseName); }
    }

    static void ConvertToOtt(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".ott");
        try { CreateOdfFile(mail, filePath, "application/vnd.oasis.opendocument.text-template"); }
        catch (Exception ex) { WriteJson(new ConverterResponse { status = "error", message = "OTT generation failed: " + ex.Message }); ConvertToHtml(mail, baseName); }
    }

    /// <summary>
    /// Builds the same minimal OpenDocument zip as CreateCombinedOdfFile for a single mail, adding
    /// a To line and a date in the current culture's full date, short time pattern.
    /// </summary>
    static void CreateOdfFile(MailMessage mail, string path, string mimeType)
    {
        using var fs = new FileStream(path, FileMode.Create);
        using var archive = new ZipArchive(fs, ZipArchiveMode.Create);
        
        // 'mimetype' MUST be stored uncompressed and first.
        var entry = archive.CreateEntry("mimetype", CompressionLevel.NoCompression);
        using (var sw = new StreamWriter(entry.Open())) sw.Write(mimeType);

        var manifest = archive.CreateEntry("META-INF/manifest.xml");
        using (var sw = new StreamWriter(manifest.Open()))
        {
            sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sw.Write("<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">");
            sw.Write("<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"" + mimeType + "\"/>");
            sw.Write("<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>");
            sw.Write("</manifest:manifest>");
        }

        var content = archive.CreateEntry("content.xml");
        using (var sw = new StreamWriter(content.Open()))
        {
            // Splitting on all three line-break kinds gives clean paragraph text for CRLF, CR or
            // LF bodies.
            var bodyLines = (mail.Body ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            
            sw.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sw.Write("<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\">");
            sw.Write("<office:body><office:text>");
            
            // Meta
            sw.Write("<text:h text:outline-level=\"1\">" + WebUtility.HtmlEncode(mail.Subject ?? "No Subject") + "</text:h>");
            sw.Write("<text:p text:style-name=\"Standard\">From: " + WebUtility.HtmlEncode(mail.From?.ToString() ?? "Unknown") + "</text:p>");
            string toStrMeta = mail.To != null ? string.Join(", ", mail.To) : "Unknown";
            sw.Write("<text:p text:style-name=\"Standard\">To: " + WebUtility.HtmlEncode(toStrMeta) + "</text:p>");
            sw.Write("<text:p text:style-name=\"Standard\">Date: " + WebUtility.HtmlEncode(mail.Date.ToString("f")) + "</text:p>");
            sw.Write("<text:p text:style-name=\"Standard\"/>");
            
            // Body
            foreach (var line in bodyLines)
            {
                sw.Write("<text:p text:style-name=\"Standard\">" + WebUtility.HtmlEncode(line) + "</text:p>");
            }
            
            sw.Write("</office:text></office:body></office:document-content>");
        }
    }

    /// <summary>
    /// Renders the mail as an 800-pixel-wide PNG with header text and the wrapped body; on failure
    /// an error is reported and an HTML file is written instead.
    /// </summary>
    static void ConvertToPng(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".png");
        try
        {
            int width = 800;
            string body = mail.Body ?? "";
            // Height grows 20 pixels per full 60 body characters on top of 400: a 3000-character
            // body gives 400 + 50 * 20 = 1400 pixels, and 59 characters add nothing because of
            // integer division.
            int estimatedHeight = 400 + (body.Length / 60) * 20; // Rough estimate
            // The height is capped at 5000 pixels; body text that runs past the bottom does not
            // appear in the image.
            if (estimatedHeight > 5000) estimatedHeight = 5000; // Max limit

            using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(width, estimatedHeight);
            image.Mutate(ctx => 
            {
                ctx.Fill(SixLabors.ImageSharp.Color.White);
                
                // Cross-platform font fallback using SystemFonts (ImageSharp.Drawing + Fonts)
                SixLabors.Fonts.Font GetFont(float size, bool bold = false)
                {
                    try 
                    {
                        return SixLabors.Fonts.SystemFonts.CreateFont("Arial", size, bold ? SixLabors.Fonts.FontStyle.Bold : SixLabors.Fonts.FontStyle.Regular);
                    }
                    catch 
                    {
                        // When Arial cannot be created, the first installed font family is used,
                        // in bold if asked.
                        var firstFamily = SixLabors.Fonts.SystemFonts.Families.FirstOrDefault();
                        var f = firstFamily.CreateFont(size);
                        return bold ? f.Family.CreateFont(size, SixLabors.Fonts.FontStyle.Bold) : f;
                    }
                }

                // Header
                var titleFont = GetFont(22, true);
                var bodyFont = GetFont(14);
                var y = 30f;

                ctx.DrawText(mail.Subject ?? "No Subject", titleFont, SixLabors.ImageSharp.Color.DarkBlue, new SixLabors.ImageSharp.PointF(30, y));
                y += 45;
                ctx.DrawLine(SixLabors.ImageSharp.Color.LightGray, 1, new SixLabors.ImageSharp.PointF(30, y), new SixLabors.ImageSharp.PointF(width - 30, y));
                y += 20;
                ctx.DrawText($"From: {mail.From}", bodyFont, SixLabors.ImageSharp.Color.Black, new SixLabors.ImageSharp.PointF(30, y));
                y += 25;
                string toVal = mail.To != null ? string.Join(", ", mail.To) : "Unknown";
                ctx.DrawText("To: " + toVal, bodyFont, SixLabors.ImageSharp.Color.Black, new SixLabors.ImageSharp.PointF(30, y));
                y += 25;
                ctx.DrawText($"Date: {mail.Date}", bodyFont, SixLabors.ImageSharp.Color.Black, new SixLabors.ImageSharp.PointF(30, y));
                y += 35;
                ctx.DrawLine(SixLabors.ImageSharp.Color.LightGray, 1, new SixLabors.ImageSharp.PointF(30, y), new SixLabors.ImageSharp.PointF(width - 30, y));
                // After the header steps the body starts at y = 210.
                y += 30;

                // Content with wrapping
                var bodyTextOptions = new SixLabors.ImageSharp.Drawing.Processing.RichTextOptions(bodyFont)
                {
                    WrappingLength = width - 60,
                    Origin = new SixLabors.ImageSharp.PointF(30, y)
                };
                // The body wraps at 740 pixels, leaving a 30-pixel margin on both sides of the
                // 800-pixel image.
                ctx.DrawText(bodyTextOptions, body, SixLabors.ImageSharp.Color.Black);
            });
            
            image.SaveAsPng(filePath);
        }
        catch (Exception ex)
        {
            WriteJson(new ConverterResponse { status = "error", message = "Managed PNG conversion failed: " + ex.Message });
            ConvertToHtml(mail, baseName);
        }
    }

    /// <summary>
    /// Writes one mail as an 800 by 1200 SVG with a white background, header lines and the body
    /// wrapped by a character-count estimate. Text below y = 1150 is dropped, and any exception
    /// leads to an HTML file instead.
    /// </summary>
    static void ConvertToSvg(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".svg");
        try
        {
            var rawLines = (mail.Body ?? "").Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>");
            sb.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"1200\">");
            sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"white\"/>");
            
            // The header steps (40, 30, 25, 25, 35, 30) put the first body line at y = 225.
            float y = 40;
            sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"24\" font-weight=\"bold\" fill=\"#00008B\">{WebUtility.HtmlEncode(mail.Subject ?? "No Subject")}</text>");
            y += 40;
            sb.AppendLine($"<line x1=\"30\" y1=\"{y}\" x2=\"770\" y2=\"{y}\" stroke=\"#D3D3D3\" stroke-width=\"1\"/>");
            y += 30;
            
            string toStr = mail.To != null ? string.Join(", ", mail.To) : "Unknown";

            sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"14\" fill=\"black\">From: {WebUtility.HtmlEncode(mail.From?.ToString() ?? "Unknown")}</text>"); y += 25;
            sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"14\" fill=\"black\">To: {WebUtility.HtmlEncode(toStr)}</text>"); y += 25;
            sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"14\" fill=\"black\">Date: {WebUtility.HtmlEncode(mail.Date.ToString("f"))}</text>"); y += 35;
            sb.AppendLine($"<line x1=\"30\" y1=\"{y}\" x2=\"770\" y2=\"{y}\" stroke=\"#D3D3D3\" stroke-width=\"1\"/>");
            y += 30;
            
            foreach (var rawLine in rawLines)
            {
                if (y > 1150) break;
                // naive wrapping for SVG
                var words = rawLine.Split(' ');
                var currentLine = "";
                foreach (var word in words)
                {
                    if (y > 1150) break;
                    var testLine = string.IsNullOrEmpty(currentLine) ? word : currentLine + " " + word;
                    // A line wraps once its text would pass 720 units at 7 per character, so lines
                    // carry at most 102 characters.
                    if (testLine.Length * 7 > 720) // rough width heuristic for Arial 12
                    {
                        sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"12\" fill=\"black\">{WebUtility.HtmlEncode(currentLine)}</text>");
                        y += 18;
                        currentLine = word;
                    }
                    else
                    {
                        currentLine = testLine;
                    }
                }
                if (!string.IsNullOrEmpty(currentLine) && y <= 1150)
                {
                    sb.AppendLine($"<text x=\"30\" y=\"{y}\" font-family=\"Arial\" font-size=\"12\" fill=\"black\">{WebUtility.HtmlEncode(currentLine)}</text>");
                    y += 18;
                }
            }
            sb.AppendLine("</svg>");
            File.WriteAllText(filePath, sb.ToString());
        }
        catch (Exception ex) { WriteJson(new ConverterResponse { status = "error", message = "SVG generation failed: " + ex.Message }); ConvertToHtml(mail, baseName); }
    }

    static void ConvertToIcs(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".ics");
        try
        {
            // Works only when the mail converts to a MAPI calendar item; for any other mail the
            // cast throws and the fallback below runs.
            var msg = MapiMessage.FromMailMessage(mail, MapiConversionOptions.UnicodeFormat);
            var appt = (MapiCalendar)msg.ToMapiMessageItem();
            appt.Save(filePath, AppointmentSaveFormat.Ics);
        }
        catch 
        {
            // Fallback: create a basic appointment if message conversion fails
            var appt = new Appointment(
                mail.Subject ?? "No Subject", 
                mail.Date, 
                mail.Date.AddHours(1), 
                mail.From?.ToString() ?? "Unknown",
                mail.To?.ToString() ?? "Unknown"
            );
            // The fallback appointment starts at the mail date and lasts one hour, with the body
            // as its description; an exception here goes to HandleConvert's catch.
            appt.Description = mail.Body;
            appt.Save(filePath, AppointmentSaveFormat.Ics);
        }
    }

    static void ConvertToVcf(MailMessage mail, string baseName)
    {
        string filePath = Path.Combine(_outputPath, baseName + ".vcf");
        try
        {
            // As with ICS, a mail that is not a contact item fails the cast and the fallback
            // builds a contact from the sender name, address and subject.
            var msg = MapiMessage.FromMailMessage(mail, MapiConversionOptions.UnicodeFormat);
            var contact = (MapiContact)msg.ToMapiMessageItem();
            contact.Save(filePath, ContactSaveFormat.VCard);
        }
        catch (Exception ex)
        {
             // Fallback for contacts if conversion fails, or log error
             try {
                var contact = new MapiContact(mail.From?.DisplayName ?? "Contact", mail.From?.Address ?? "unknown@local", mail.Subject ?? "Imported Contact");
                contact.Body = mail.Body;
                contact.Save(filePath, ContactSaveFormat.VCard);
             } catch {
                // When the fallback also fails, the first error is reported, yet HandleConvert
                // still counts the mail as converted.
                WriteJson(new ConverterResponse { status = "error", message = "VCard conversion failed: " + ex.Message });
             }
        }
    }

    /// <summary>
    /// Removes every character the platform forbids in file names, cuts to 50 characters and then
    /// trims, so the result can be shorter than 50; an empty or whitespace-only result becomes
    /// "email". On Windows "Re: Q3/Q4?" gives "Re Q3Q4".
    /// </summary>
    static string GetSafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new string(name.Where(c => !invalid.Contains(c)).ToArray());
        if (safe.Length > 50) safe = safe.Substring(0, 50);
        if (string.IsNullOrWhiteSpace(safe)) safe = "email";
        return safe.Trim();
    }

    static string EscapeCsv(string value)
    {
        // Wraps the value in quotes and doubles inner quotes, so He said "hi" becomes "He said
        // ""hi""".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    static string EscapeRtf(string text)
    {
        // Backslashes are escaped first so the backslashes added for braces are not doubled again.
        return text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
    }

    /// <summary>
    /// Serializes one reply and writes it as a single line; ConverterResponse uses its generated
    /// type info, and other objects are looked up in the same context by their runtime type.
    /// </summary>
    static void WriteJson(object obj)
    {
        string json;
        if (obj is ConverterResponse cr)
        {
            json = JsonSerializer.Serialize(cr, SourceGenerationContext.Default.ConverterResponse);
        }
        else
        {
            json = JsonSerializer.Serialize(obj, obj.GetType(), SourceGenerationContext.Default);
        }
        
        Console.WriteLine(json);
        // Flushing after each line lets the reading process see every reply at once rather than
        // when the buffer fills.
        Console.Out.Flush();
    }
}
