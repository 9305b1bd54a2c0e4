namespace Telronex.Core.Connectors;

using System.Text.Json;
using System.Text.Json.Serialization;

// Resposta do endpoint GET /api/connectors (lista de conectores).
public sealed record Catalog(
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("conectores")] IReadOnlyList<ConnectorDetail> Conectores);

// Item do catálogo (campos extras são ignorados — BFF faz allowlist).
public sealed record ConnectorDetail(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("tipo")] string Tipo,
    [property: JsonPropertyName("status")] string Status);

// Resultado do start OAuth: redirect_url para o browser.
public sealed record OAuthStartOut(
    [property: JsonPropertyName("redirect_url")] string RedirectUrl);

// connect-existing / session: resposta com pareamento opcional.
public sealed record ConnectOut(
    [property: JsonPropertyName("pairing")] PairingOut? Pairing);

// Snapshot do Telegram (TelegramState do Room Manager C#).
public sealed record TelegramState(
    [property: JsonPropertyName("online")] bool Online,
    [property: JsonPropertyName("host")] string? Host,
    [property: JsonPropertyName("bot_user")] string? BotUser,
    [property: JsonPropertyName("bot_id")] long? BotId,
    [property: JsonPropertyName("synced")] bool Synced,
    [property: JsonPropertyName("pairing")] PairingOut? Pairing);

// Snapshot do WhatsApp (proxy para o engine Baileys).
public sealed record WhatsAppState(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("pairing")] PairingOut? Pairing);

/// <summary>
/// Pairing payload shared by ConnectOut, TelegramState and WhatsAppState, each holding it as an
/// optional field, so a change to its shape reaches all three responses. The wire key is "timeout"
/// with no unit in it. The "seconds" reading comes only from the C# property name, so renaming
/// TimeoutSeconds leaves the JSON unchanged, while renaming the key breaks every response that
/// carries a pairing. Any JSON number outside the int range fails to deserialize here.
/// </summary>
public sealed record PairingOut(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("timeout")] int TimeoutSeconds);

// Definição de widget ("canal tipo 4": chat-widget instalado no site externo).
// GetWidget NUNCA expõe o segredo de install — só o snippet + o start&token público.
public sealed record WidgetTokenOut(
    [property: JsonPropertyName("widget_uuid")] string WidgetUuid,
    [property: JsonPropertyName("site_origin")] string SiteOrigin,
    [property: JsonPropertyName("snippet")] string Snippet,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("color")] string Color,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("greeting")] string Greeting);

// Estilo MÍNIMO que o loader embute no installToken/<token>. Só o suficiente
// para o PRIMEIRO PAINT ser fiel antes de buscar install.json (a fonte da
// verdade). NÃO é um subset de install.json.
public sealed record WidgetStyleOut(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("color")] string Color,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("greeting")] string Greeting);

// Resposta do Custom Tracking: cookie do visitante informado na LP.
// Auth: reusa O MESMO widget_uuid (UUID, single-use) em vez de um install token
// distinto. Mesmo INSTALL_SIG_SECRET.
public sealed record VisitorCollectOut(
    [property: JsonPropertyName("is_valid")] bool IsValid,
    [property: JsonPropertyName("is_collected")] bool IsCollected);

// Plugins instalados no site WordPress (catálogo read-only).
public sealed record WpSites(
    [property: JsonPropertyName("sites")] System.Text.Json.JsonElement Sites);

// Stores de apps/plugin (WordPress + marketplaces) instalados para o cliente.
public sealed record AppStores(
    [property: JsonPropertyName("stores")] System.Text.Json.JsonElement Stores);

// Regras de canal, sob a chave "profile".
public sealed record ChannelRulesOut(
    [property: JsonPropertyName("profile")] ChannelRules Profile);

// snake_case definido por propriedade via [JsonPropertyName] (como o resto
// desta camada). TranscribeMode é string.
public sealed record ChannelRules(
    [property: JsonPropertyName("controle_ativo")] bool? TakeOver,
    [property: JsonPropertyName("smart_silence")] bool? SmartSilence,
    [property: JsonPropertyName("auto_transcribe")] bool? AutoTranscribe,
    [property: JsonPropertyName("transcribe_mode")] string TranscribeMode,
    [property: JsonPropertyName("rejeitar_chamadas")] bool? RejectCalls,
    [property: JsonPropertyName("import_wa_history")] bool? ImportHistory,
    [property: JsonPropertyName("spam_guard_on")] bool? SpamGuard,
    [property: JsonPropertyName("spam_guard_limit")] int? SpamGuardLimit,
    [property: JsonPropertyName("auto_pause_minutes")] int? PauseMinutes,
    [property: JsonPropertyName("response_pace_seconds")] int? PaceSeconds);

// Source-gen context para Native AOT.
[JsonSerializable(typeof(Catalog))]
[JsonSerializable(typeof(ConnectorDetail))]
[JsonSerializable(typeof(OAuthStartOut))]
[JsonSerializable(typeof(ConnectOut))]
[JsonSerializable(typeof(TelegramState))]
[JsonSerializable(typeof(WhatsAppState))]
[JsonSerializable(typeof(PairingOut))]
[JsonSerializable(typeof(WidgetTokenOut))]
[JsonSerializable(typeof(WidgetStyleOut))]
[JsonSerializable(typeof(VisitorCollectOut))]
[JsonSerializable(typeof(WpSites))]
[JsonSerializable(typeof(AppStores))]
[JsonSerializable(typeof(ChannelRulesOut))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class ConnJson : JsonSerializerContext;
