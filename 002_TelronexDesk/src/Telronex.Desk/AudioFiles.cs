using System;
using System.IO;
using System.Linq;
using Gio;
using GLib;
using Gtk;
using Telronex.Core.Crm;

namespace Telronex.Desk
{
    /// <summary>
    /// Play a clip on Linux: give GStreamer a real file to read.
    /// </summary>
    internal static class AudioFiles
    {
        private static readonly string Dir = Path.Combine(Services.DataDir, "play");

        // The extension matters only to GStreamer, which sniffs the
        // container from it.
        public static string Ext(string mime)
        {
            // Parameters after ';' are dropped and case is ignored, so "audio/ogg; codecs=opus"
            // gives ".ogg". Null, empty and unknown types all get ".mp3".
            switch ((mime ?? "").Split(';')[0].Trim().ToLowerInvariant())
            {
                case "audio/ogg":
                case "audio/opus":
                    return ".ogg";
                case "audio/mp4":
                case "audio/m4a":
                case "audio/aac":
                case "audio/x-m4a":
                    return ".m4a";
                case "audio/webm":
                    return ".webm";
                case "audio/wav":
                case "audio/x-wav":
                    return ".wav";
                default:
                    return ".mp3";
            }
        }

        /// <summary>Write the bytes out and hand back a player over
        /// the file. A file rather than a stream because
        /// MediaFile.NewForFilename has to query the size before it
        /// will play, and it cannot for a read-on-demand
        /// MemoryInputStream.</summary>
        public static MediaFile Media(byte[] bytes, string ext = ".mp3")
        {
            try
            {
                Directory.CreateDirectory(Dir);

                // Only the four newest clips are kept.
                foreach (var old in new DirectoryInfo(Dir).GetFiles()
                    .OrderByDescending(f => f.LastWriteTimeUtc).Skip(4))
                    old.Delete();

                // A Guid, not the id: two views can hold the same
                // message.
                var path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ext);
                // This is written after the prune, so the folder holds up to five clips: the four
                // kept and this one.
                System.IO.File.WriteAllBytes(path, AudioBytes.WithoutId3(bytes));
                return MediaFile.NewForFilename(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Console.Error.WriteLine("audio file: " + e.Message);
                // If the folder cannot be created or written, the clip plays from memory instead.
                // The ID3 stripping still applies, but ext is not used on this path.
                return MediaFile.NewForInputStream(
                    MemoryInputStream.NewFromBytes(
                        Bytes.New(AudioBytes.WithoutId3(bytes))));
            }
        }
    }
}
