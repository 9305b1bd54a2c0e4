using Telronex.Core.Chat;

namespace Telronex.Desk.Views;

/// A file from disk made ready to go with a message: its type ("image" or
/// "file"), its bytes as a data URL and its name.
internal static class Attachments
{
    /// The largest file that is sent, as the quick bar's.
    private const long MaxBytes = 12 * 1024 * 1024;

    /// The file as an attachment; null when it is missing, unreadable or too big.
    public static async Task<Attachment?> ReadAsync(string path)
    {
        var fi = new FileInfo(path);
        // The size is checked before reading, so a file over 12 MiB (12 × 1024 × 1024 = 12,582,912
        // bytes) is never loaded into memory.
        if (!fi.Exists || fi.Length > MaxBytes) return null;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        var mime = MimeOf(fi.Name);
        // Only image/ types go as "image". Everything else goes as "file", including unknown
        // extensions sent as application/octet-stream. Base64 makes the data URL about 4/3 of the
        // file size.
        return new Attachment(mime.StartsWith("image/", StringComparison.Ordinal) ? "image" : "file",
            "data:" + mime + ";base64," + Convert.ToBase64String(bytes), fi.Name);
    }

    /// The content type by the file's extension.
    public static string MimeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".pdf" => "application/pdf",
        ".csv" => "text/csv",
        ".txt" => "text/plain",
        ".md" => "text/markdown",
        ".rtf" => "application/rtf",
        ".odt" => "application/vnd.oasis.opendocument.text",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        _ => "application/octet-stream",
    };
}
