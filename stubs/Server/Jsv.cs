// Part of the stand-in for the app's backend (which can't be had here).

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TypeSerializer = ServiceStack.Text.TypeSerializer;

namespace Synotec.Stubs.Server;

/// <summary>
/// The data folder keeps designs, configs, headers and translations as JSON (easy to edit); the
/// app wants JSV (ServiceStack's TypeSerializer format) in its *Jsv fields. This turns a JSON tree
/// into plain objects (maps keep their order, nulls are left out) and writes them with
/// TypeSerializer, so quoting and escaping are ServiceStack's own.
/// </summary>
public static class Jsv
{
    public static string FromJson(JsonNode node)
    {
        return node == null ? null : TypeSerializer.SerializeToString(ToPlain(node));
    }

    public static string FromJsonText(string json)
    {
        return FromJson(JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }));
    }

    public static string Serialize<T>(T value)
    {
        return TypeSerializer.SerializeToString(value);
    }

    /// <summary>
    /// A JSON tree as Dictionary/List/string/long/double/bool, as ServiceStack writes them.
    /// </summary>
    public static object ToPlain(JsonNode node)
    {
        switch (node)
        {
            case null:
                return null;
            case JsonObject obj:
                var map = new Dictionary<string, object>();
                foreach (var pair in obj)
                {
                    if (pair.Value != null)
                    {
                        map[pair.Key] = ToPlain(pair.Value);
                    }
                }
                return map;
            case JsonArray array:
                return array.Select(ToPlain).ToList();
            default:
                var element = node.GetValue<JsonElement>();
                return element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => element.TryGetInt64(out var whole) ? whole : element.GetDouble(),
                    _ => null,
                };
        }
    }

    /// <summary>
    /// An ETag: the first 16 hex digits of the SHA-256 of the parts.
    /// </summary>
    public static string ETag(params object[] parts)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var part in parts)
        {
            var bytes = part switch
            {
                null => Array.Empty<byte>(),
                byte[] raw => raw,
                _ => Encoding.UTF8.GetBytes(part.ToString()),
            };
            sha.AppendData(bytes);
            sha.AppendData(new byte[] { 0 });
        }
        return Convert.ToHexString(sha.GetHashAndReset()).Substring(0, 16).ToLowerInvariant();
    }
}
