// Stands in for the TELRONEX web API: misc.
using System.Text.Json.Nodes;
using static Telronex.Server.Routes;

namespace Telronex.Server;

public static class Misc
{
    /// <summary>A 1×1 PNG, the stand-in for every image the server would draw.</summary>
    public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>A silent 8 kHz mono WAV of the given length, the stand-in for recorded audio.</summary>
    public static byte[] Wav(double secs)
    {
        var n = (int)(Math.Clamp(secs, 0.1, 600) * 8000);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + n * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(n * 2); w.Write(new byte[n * 2]);
        return ms.ToArray();
    }

    public static void Map()
    {
    }
}
