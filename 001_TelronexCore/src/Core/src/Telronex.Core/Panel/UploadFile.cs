namespace Telronex.Core.Panel;

/// <summary>A file to send in a multipart upload: its name, content and MIME type.</summary>
public sealed record UploadFile(string Name, byte[] Bytes, string Mime);
