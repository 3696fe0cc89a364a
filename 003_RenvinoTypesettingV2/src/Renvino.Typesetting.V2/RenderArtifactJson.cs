/*
 * Serializes artifact metadata to indented camelCase JSON, reusing one shared options instance
 * across calls.
 */
using System.Text.Json;

namespace Renvino.Typesetting.V2;

public static class RenderArtifactJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    public static string SerializeMetadata(RenderArtifactMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        return JsonSerializer.Serialize(metadata, Options);
    }
}
