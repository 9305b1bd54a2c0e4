using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telronex.Core.Chat;

/// <summary>
/// Source-generated JSON metadata for the chat media shapes.
/// </summary>
[JsonSerializable(typeof(MediaPage))]
[JsonSerializable(typeof(MediaItem))]
[JsonSerializable(typeof(CloudSaved))]
internal sealed partial class MediaJson : JsonSerializerContext { }
