/*
 * Serialization helpers that turn failures into empty results: reads give default or null and
 * writes give an empty string, with only Serialize logging the error. Reading uses one cached
 * options object, while each write builds options from its indent and null flags.
 */
using System.Text.Json.Serialization;

namespace ServiceLib.Common;

public static partial class JsonUtils
{
    private static readonly string _tag = "JsonUtils";

    /// <summary>
    /// Property names match case-insensitively and quoted numbers are accepted, so {"port":"443"}
    /// fills an int. Non-ASCII and HTML characters are written unescaped.
    /// </summary>
    private static JsonSerializerOptions Options(bool indented, bool nullValue) => new()
    {
        WriteIndented = indented,
        DefaultIgnoreCondition = nullValue ? JsonIgnoreCondition.Never : JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// The two flags only shape the written output, so the read options are built once and reused.
    /// </summary>
    private static readonly JsonSerializerOptions _readOptions = Options(false, false);

    /// <summary>
    /// A JSON copy of the object.
    /// </summary>
    public static T DeepCopy<T>(T obj)
        => Deserialize<T>(Serialize(obj, false))!;

    public static T? Deserialize<T>(string? strJson)
    {
        try
        {
            if (strJson.IsNullOrEmpty())
            {
                // Whitespace-only text gives default (null for classes, 0 for int) without any
                // parse attempt.
                return default;
            }
            return JsonSerializer.Deserialize<T>(strJson!, _readOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// The parsed node, or null when the text is not JSON.
    /// </summary>
    public static JsonNode? ParseJson(string? strJson)
    {
        try
        {
            if (strJson.IsNullOrEmpty())
            {
                return null;
            }
            // Comments are skipped and trailing commas allowed, so a hand-edited config with notes
            // in it still parses.
            return JsonNode.Parse(strJson!, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch
        {
            return null;
        }
    }

    public static string Serialize(object? obj, bool indented = true, bool nullValue = false)
    {
        if (obj is null)
        {
            return string.Empty;
        }
        try
        {
            // Serializing by the runtime type writes a derived class's properties even when obj is
            // typed as its base.
            return JsonSerializer.Serialize(obj, obj.GetType(), Options(indented, nullValue));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Unlike Serialize, this call does not catch serializer exceptions.
    /// </summary>
    public static JsonNode? SerializeToNode(object? obj, bool indented = false)
        => obj is null ? null : JsonSerializer.SerializeToNode(obj, obj.GetType(), Options(indented, false));
}
