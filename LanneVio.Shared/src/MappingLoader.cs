using System.Text.Json;
using LanneVio.Abstractions;
using YamlDotNet.Serialization;

namespace LanneVio.Shared;

/// <summary>
/// Reads a YAML mapping file (mappingId, mappingVersion, source, target, fields) into a MappingSpec.
/// </summary>
public static class MappingLoader
{
    public static MappingSpec LoadMapping(string path)
    {
        // YAML is read as plain data and handed on as JSON, so MapRule.Item stays a JsonObject.
        var data = new DeserializerBuilder().Build().Deserialize<object>(File.ReadAllText(path));
        var json = new SerializerBuilder().JsonCompatible().Build().Serialize(data);
        return JsonSerializer.Deserialize<MappingSpec>(json, JsonOptionsFactory.PropertyNameCaseInsensitive()) ?? new MappingSpec();
    }
}
