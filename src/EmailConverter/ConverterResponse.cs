using System.Text.Json.Serialization;

namespace EmailConverter
{
    // One answer line on stdout; the fields that are not set are left out.
    public class ConverterResponse
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? status { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? message { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? format { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? path { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? index { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? totalConverted { get; set; }
    }
}
