// Stand-in for Aspose.Email's mail storages: the members that EmailConverter calls.
// The MBOX writer writes real mboxrd. The PST part is NOT the Outlook PST format: no served package writes
// PST, and a writer would outgrow its callers. Its file is plain text: a first line that says so, then each
// added message, as it is added, under a "Folder: <path>" line, in MIME form. Not Aspose's code.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Mbox
{
    public class MboxSaveOptions { }

    public class MboxrdStorageWriter : IDisposable
    {
        static readonly Regex FromLine = new("^>*From ", RegexOptions.Multiline);
        readonly Stream _stream;

        public MboxrdStorageWriter(Stream stream, MboxSaveOptions options) => _stream = stream;

        // A "From " line, the MIME text with each ">*From " line quoted once more, a blank line; then flushed.
        public void WriteMessage(MailMessage mail)
        {
            string date = mail.Date.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
            string text = FromLine.Replace(mail.ToMimeText().TrimEnd('\n'), ">$0");
            _stream.Write(Encoding.UTF8.GetBytes($"From {mail.From?.Address ?? "MAILER-DAEMON"} {date}\n{text}\n\n"));
            _stream.Flush();
        }

        public void Dispose() => _stream.Flush();
    }
}

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion { Unicode }

    public enum StandardIpmFolder { Appointments, Contacts, Tasks }

    public class PersonalStorage : IDisposable
    {
        PersonalStorage(string path)
        {
            File.WriteAllText(path, "PST stand-in (not the Outlook PST format): messages by folder, in MIME form\n");
            RootFolder = new FolderInfo(path, "", "");
        }

        public static PersonalStorage Create(string path, FileFormatVersion version) => new(path);

        public FolderInfo RootFolder { get; }

        public FolderInfo CreatePredefinedFolder(string name, StandardIpmFolder folder) => RootFolder.AddSubFolder(name);

        // Each message is on disk once added: nothing is left open.
        public void Dispose() { }
    }

    public class FolderInfo
    {
        readonly string _file, _path;
        readonly List<FolderInfo> _subFolders = new();

        internal FolderInfo(string file, string path, string name)
        {
            _file = file;
            _path = path;
            DisplayName = name;
        }

        public string DisplayName { get; }

        public List<FolderInfo> GetSubFolders() => _subFolders;

        public FolderInfo AddSubFolder(string name)
        {
            var folder = new FolderInfo(_file, _path == "" ? name : _path + "/" + name, name);
            _subFolders.Add(folder);
            return folder;
        }

        public void AddMessage(MapiMessage message) => File.AppendAllText(_file, $"Folder: {_path}\n{message.Mail.ToMimeText()}\n");
    }
}
