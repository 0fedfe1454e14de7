namespace EmailConverter
{
    // The per-message JSON file.
    public class JsonExportResult
    {
        public string? from { get; set; }
        public string[]? to { get; set; }
        public string[]? cc { get; set; }
        public string? subject { get; set; }
        public string? date { get; set; }
        public string? bodyText { get; set; }
        public string? bodyHtml { get; set; }
        public ExportAttachmentInfo[]? attachments { get; set; }
    }

    public class ExportAttachmentInfo
    {
        public string? Name { get; set; }
        public long Size { get; set; }
    }
}
