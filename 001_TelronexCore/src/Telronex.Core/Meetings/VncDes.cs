using System.Security.Cryptography;

namespace Telronex.Core.Meetings;

/// <summary>VNC authentication (RFB security type 2): the 16-byte challenge encrypted with DES-ECB
/// under the password — its first 8 bytes, zero-padded, each byte's bits mirrored as VNC does.</summary>
internal static class VncDes
{
    public static byte[] Response(string password, byte[] challenge)
    {
        // Only the first 8 password bytes count; a shorter password leaves the remaining key bytes
        // zero.
        var key = new byte[8];
        var raw = System.Text.Encoding.Latin1.GetBytes(password ?? "");
        for (var i = 0; i < key.Length && i < raw.Length; i++)
            key[i] = Mirror(raw[i]);
        using var des = DES.Create();
        des.Key = key;
        // No padding: the challenge must be a whole number of 8-byte blocks, as the 16-byte RFB
        // challenge is.
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    /// <summary>
    /// Reverses the bit order of one byte. For example, 0x01 becomes 0x80 and 0x06 becomes 0x60.
    /// </summary>
    private static byte Mirror(byte b)
    {
        var r = 0;
        for (var i = 0; i < 8; i++)
            if ((b & (1 << i)) != 0) r |= 1 << (7 - i);
        return (byte)r;
    }
}
