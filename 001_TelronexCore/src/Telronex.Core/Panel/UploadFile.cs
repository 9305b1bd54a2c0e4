namespace Telronex.Core.Panel;

/// <summary>One file sent in a multipart upload: its name, bytes and MIME type.</summary>
public sealed record UploadFile(string Name, byte[] Bytes, string Mime);
