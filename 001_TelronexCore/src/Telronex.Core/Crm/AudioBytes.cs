namespace Telronex.Core.Crm;

/// <summary>Strips leading ID3v2 tag(s) + trailing ID3v1 from MP3 bytes.
///
/// Returns the input array unchanged when there's no tag (common
/// path) so the per-upload cost is a single byte
/// length / magic check.</summary>
public static class AudioBytes
{
    public static byte[] WithoutId3(byte[] b)
    {
        int start = 0;
        int end = b.Length;
        // ID3v2 at the start: "ID3" + 2 version + 1 flags +
        // 4 size (synchsafe ints). Tag header itself: 10 bytes.
        while (end - start >= 10
            && b[start] == (byte)'I' && b[start + 1] == (byte)'D' && b[start + 2] == (byte)'3'
            && (b[start + 6] & 0x80) == 0 && (b[start + 7] & 0x80) == 0
            && (b[start + 8] & 0x80) == 0 && (b[start + 9] & 0x80) == 0)
        {
            // Synchsafe sizes use seven bits per byte, 28 bits at most, so total cannot overflow
            // int. For example, bytes 00 00 02 01 give 2<<7 | 1 = 257.
            int size = (b[start + 6] << 21) | (b[start + 7] << 14)
                     | (b[start + 8] << 7) | b[start + 9];
            // Tag total = 10 (base header) + size + 10 (footer,
            // only present when flags bit 0x10 is set). Extended
            // header (flag 0x40) lives inside `size`, so we don't
            // need to add it again — it's already counted there.
            int total = 10 + size + ((b[start + 5] & 0x10) != 0 ? 10 : 0);
            // Keeps the input rather than slicing it down to nothing or past its end.
            if (total >= end - start) return b; // tag would consume the whole file
            start += total;
        }
        // ID3v1 trailer at the end: fixed 128-byte block starting with "TAG".
        if (end - start > 128
            && b[end - 128] == (byte)'T' && b[end - 127] == (byte)'A' && b[end - 126] == (byte)'G')
        {
            end -= 128;
        }
        return (start == 0 && end == b.Length)
            ? b
            : b[start..end];
    }
}
