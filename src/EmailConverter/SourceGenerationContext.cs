using System.Text.Json.Serialization;
using System.Text.Json;

namespace EmailConverter
{
    [JsonSerializable(typeof(ConversionResult))]
    [JsonSerializable(typeof(ConverterResponse))]
    [JsonSerializable(typeof(JsonExportResult))]
    [JsonSerializable(typeof(JsonElement))]
    internal partial class SourceGenerationContext : JsonSerializerContext
    {
    }
}
