using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>A Facebook Page of the account and whether the AI answers on it.</summary>
public sealed record MetaPage(
    [property: JsonPropertyName("page_id")] string PageId,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("instagram")] string? Instagram,
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("label_custom")] string? LabelCustom,
    [property: JsonPropertyName("label_default")] string? LabelDefault);

/// <summary><c>GET api/integrations/meta/pages</c>.</summary>
public sealed record MetaPages(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("has_main")] bool HasMain,
    [property: JsonPropertyName("pages")] List<MetaPage>? Pages);

/// <summary>A Page subscribed to Messenger; <c>Messaging</c> is false while it is a draft.</summary>
public sealed record MsgrPage(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("page")] string? Page,
    [property: JsonPropertyName("messaging")] bool Messaging);

/// <summary><c>GET meta/msgr/status</c>.</summary>
public sealed record MsgrStatus(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("page_key")] string? PageKey,
    [property: JsonPropertyName("page_name")] string? PageName,
    [property: JsonPropertyName("instagram")] string? Instagram,
    [property: JsonPropertyName("connected_at")] string? ConnectedAt,
    [property: JsonPropertyName("last_inbound_at")] string? LastInboundAt,
    [property: JsonPropertyName("last_error")] string? LastError,
    [property: JsonPropertyName("pages")] List<MsgrPage>? Pages,
    [property: JsonPropertyName("dm_ai")] bool? DmAi,
    [property: JsonPropertyName("comments_ai")] bool? CommentsAi);
