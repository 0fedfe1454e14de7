namespace EmailConverter
{
    // One mail in the combined JSON file.
    public class ConversionResult
    {
        public string? from { get; set; }
        public List<string>? to { get; set; }
        public string? subject { get; set; }
        public DateTime date { get; set; }
        public string? body { get; set; }
    }
}
