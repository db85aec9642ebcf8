using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreVio.V38.Foundation;

/// <summary>Serializer settings shared by persisted authority and its fingerprints.</summary>
public static class PersistenceModel
{
    public static JsonSerializerOptions JsonOptions { get; } = new() { Converters = { new JsonStringEnumConverter() } };
}
