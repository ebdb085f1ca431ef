using System.Text.Json.Serialization;

namespace SolneRel.Pro.Core;

[JsonSerializable(typeof(List<LicenseEntryData>))]
internal sealed partial class ProJsonContext : JsonSerializerContext
{
}
