using System.Text.Json;

namespace Sellerix.ByteParser.DataTypes;

public static class ObjectExtensions
{
    /// <summary>
    /// Serializes the value as JSON to UTF-8 bytes.
    /// </summary>
    public static byte[] ToBytes<T>(this T value)
    {
        return JsonSerializer.SerializeToUtf8Bytes(value);
    }
}
