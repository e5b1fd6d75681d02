using System;
using System.Text;

namespace RE4Company;

/// <summary>Base64 wrapper for netcode strings that are not byte-array RPC friendly.</summary>
public static class SnapshotWire
{
    public static string Encode(byte[] utf8) => Convert.ToBase64String(utf8);
    /// <summary>
    /// The strict decoder throws on invalid UTF-8 instead of substituting characters. Malformed
    /// Base64 throws as well.
    /// </summary>
    public static string Decode(string encoded) => new UTF8Encoding(false, true).GetString(Convert.FromBase64String(encoded));
}
