/*
 * Decodes a base64 protobuf traffic pattern into a JSON object with named fields. Decode checks
 * the size, DecodeMessage walks tag-value pairs against a fixed schema and recurses into embedded
 * messages, ReadVarint reads each base-128 integer, and Merge combines repeated embedded messages.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace ServiceLib.Handler;

public static class MieruTrafficPattern
{
    public static JsonObject Decode(string encoded)
    {
        // The limit applies to the base64 text before decoding, which bounds the decoded buffer at
        // about three quarters of that size.
        if (encoded.Length > 65_536)
        {
            throw new FormatException("Traffic pattern is too large.");
        }
        return DecodeMessage(Convert.FromBase64String(encoded), "pattern");
    }

    private static JsonObject DecodeMessage(ReadOnlySpan<byte> data, string message)
    {
        var result = new JsonObject();
        var offset = 0;
        while (offset < data.Length)
        {
            var tag = ReadVarint(data, ref offset);
            // A zero tag is rejected, as are field numbers above 536,870,911, the protobuf maximum
            // of 2^29-1.
            if (tag == 0 || tag >> 3 > 536_870_911)
            {
                throw new FormatException("Invalid protobuf field number.");
            }
            // The schema kind doubles as the message name for recursion, and unknown fields throw
            // instead of being skipped. Only pattern-level fields are embedded messages, so
            // nesting is at most two levels deep.
            var field = (int)(tag >> 3);
            (string name, string kind) schema = (message, field) switch
            {
                ("pattern", 1) => (name: "seed", kind: "number"),
                ("pattern", 2) => ("unlockAll", "bool"),
                ("pattern", 3) => ("tcpFragment", "fragment"),
                ("pattern", 4) => ("nonce", "nonce"),
                ("pattern", 5) => ("padding", "padding"),
                ("pattern", 6) => ("lowEntropy", "entropy"),
                ("fragment", 1) => ("enable", "bool"),
                ("fragment", 2) => ("maxSleepMs", "number"),
                ("nonce", 1) => ("type", "number"),
                ("nonce", 2) => ("applyToAllUDPPacket", "bool"),
                ("nonce", 3) => ("minLen", "number"),
                ("nonce", 4) => ("maxLen", "number"),
                ("nonce", 5) => ("customHexStrings", "strings"),
                ("padding", 1) => ("maxMiddlePaddingLen", "number"),
                ("padding", 2) => ("maxEndPaddingLen", "number"),
                ("entropy", 1) => ("mode", "number"),
                ("entropy", 2) => ("maskRotation", "number"),
                _ => throw new FormatException("Unsupported traffic-pattern field.")
            };
            if (schema.kind is "number" or "bool")
            {
                // Numbers and booleans must use wire type 0 (varint); numbers are cast to int, and
                // any nonzero varint reads as true.
                if ((tag & 7) != 0)
                {
                    throw new FormatException("Invalid traffic-pattern wire type.");
                }
                var value = ReadVarint(data, ref offset);
                result[schema.name] = schema.kind == "bool" ? JsonValue.Create(value != 0) : JsonValue.Create((int)value);
            }
            else
            {
                if ((tag & 7) != 2)
                {
                    throw new FormatException("Invalid traffic-pattern wire type.");
                }
                var length = ReadVarint(data, ref offset);
                // Comparing as ulong against the remaining byte count rejects lengths past the end
                // before the int cast.
                if (length > (ulong)(data.Length - offset))
                {
                    throw new FormatException("Truncated traffic pattern.");
                }
                var payload = data.Slice(offset, (int)length);
                offset = checked(offset + (int)length);
                if (schema.kind == "strings")
                {
                    // Repeated string fields append to a single array, which is created on first
                    // use.
                    var array = result[schema.name] as JsonArray ?? new JsonArray();
                    result[schema.name] ??= array;
                    array.Add(Encoding.UTF8.GetString(payload));
                }
                else
                {
                    var decoded = DecodeMessage(payload, schema.kind);
                    // A second occurrence of the same embedded message is merged into the first
                    // rather than replacing it.
                    if (result[schema.name] is JsonObject obj)
                    {
                        Merge(obj, decoded);
                    }
                    else
                    {
                        result[schema.name] = decoded;
                    }
                }
            }
        }
        return result;
    }

    private static void Merge(JsonObject target, JsonObject source)
    {
        // Nested objects merge recursively, arrays are concatenated, and scalars take the later
        // value. Nodes are deep-cloned because a JSON node can have only one parent.
        foreach (var (key, value) in source)
        {
            if (target[key] is JsonObject existing && value is JsonObject incoming)
            {
                Merge(existing, incoming);
            }
            else if (target[key] is JsonArray existingArray && value is JsonArray incomingArray)
            {
                foreach (var node in incomingArray)
                {
                    existingArray.Add(node?.DeepClone());
                }
            }
            else
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    private static ulong ReadVarint(ReadOnlySpan<byte> bytes, ref int offset)
    {
        ulong value = 0;
        // Each byte adds its low seven bits, least significant group first, so 0x96 0x01 gives
        // 0x16 + (1 << 7) = 150; the top bit marks that more bytes follow.
        for (var shift = 0; shift < 64 && offset < bytes.Length; shift += 7)
        {
            var current = bytes[offset++];
            // The tenth byte may hold only bit 63, so any larger value overflows, including one
            // with the continuation flag set.
            if (shift == 63 && current > 1)
            {
                throw new FormatException("Varint overflow.");
            }
            value |= (ulong)(current & 0x7f) << shift;
            if ((current & 0x80) == 0)
            {
                return value;
            }
        }
        // This is reached only when the data ends before a byte without the continuation flag.
        throw new FormatException("Truncated varint.");
    }
}
