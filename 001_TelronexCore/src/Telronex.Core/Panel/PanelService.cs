using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telronex.Core.Api;
using Telronex.Core.Chat;
using Telronex.Core.I18n;

namespace Telronex.Core.Panel;

/// <summary>Leitura e gravação dos dados do painel: perfil, ritmo, notificações, agendamentos e conexões.</summary>
public sealed class PanelService(TelronexApi api)
{
    /// <summary>
    /// Shared API client; every request in this class goes through it, and relative paths such as
    /// "profile/me" are passed to it unchanged.
    /// </summary>
    private readonly TelronexApi _api = api;

    // ==== Perfil ====

    public Task<ProfileMe> ProfileAsync(CancellationToken ct = default) => _api.GetAsync("profile/me", CoreJson.Default.ProfileMe, ct);

    /// <summary>Timezone IANA do SO. IDs Windows são convertidos para IANA quando possível.
    /// Só retorna se for IANA (contém '/').</summary>
    public static string? LocalTimezone()
    {
        // On Linux and macOS the local ID is normally already IANA, such as "America/Sao_Paulo".
        // On Windows it is a Windows name without a slash and needs converting.
        var id = TimeZoneInfo.Local.Id;
        if (id.Contains('/')) return id;
        // Null comes back when the conversion fails or its result still lacks '/', so callers must
        // handle the absence of a timezone.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && iana.Contains('/') ? iana : null;
    }

    /// <summary>Grava no perfil o timezone da máquina se o perfil ainda não tiver um.
    /// Falhas não afetam a abertura do painel.</summary>
    public async Task EnsureTimezoneAsync(CancellationToken ct = default)
    {
        try
        {
            // Any awaited step here can throw. Only the four exception types in the filter below
            // are swallowed; any other type still propagates to the caller.
            var prof = await ProfileAsync(ct).ConfigureAwait(false);
            // Matches only when Profile itself is non-null and its Timezone is null or empty. A
            // null Profile skips the write entirely, so an existing timezone is never overwritten.
            if (prof.Profile is { Timezone: null or "" })
            {
                var tz = LocalTimezone();
                // Sends a PUT of {"timezone": tz} through SetAsync.
                if (tz is not null) await SetAsync("timezone", JsonValue.Create(tz), ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or JsonException) { }
    }

    /// <summary>
    /// Path segment by language: En adds nothing, Br adds "br/", and any other language adds the
    /// code from Strings.Code plus "/". The result always ends in "dashboard/".
    /// </summary>
    public static string AffiliatesUrl(Lang lang) =>
        "https://affiliate.partner.example/" + (lang == Lang.En ? "" : (lang == Lang.Br ? "br" : Strings.Code(lang)) + "/") + "dashboard/";

    /// <summary>
    /// Wraps the single field in a one-key object, so a null value is sent as JSON null. The
    /// response is read as a JsonElement and discarded.
    /// </summary>
    public Task SetAsync(string field, JsonNode? value, CancellationToken ct = default) =>
        _api.PutJsonAsync("profile/me", new JsonObject { [field] = value }, CoreJson.Default.JsonElement, ct);

    // ==== Ritmo de resposta ====

    /// <summary>Ritmos de resposta disponíveis, em segundos.</summary>
    public static readonly int[] Paces = [60, 40, 20, 10, 3];
    /// <summary>
    /// Returns the index of the nearest value in Paces. The strict "&lt;" keeps the earlier index
    /// on ties. For 30 s, index 1 (40) wins with distance 10, and index 2 (20) ties without
    /// replacing it. For 0 s the result is index 4 (3).
    /// </summary>
    public static int PaceIndex(int seconds)
    {
        var best = 0;
        for (var i = 1; i < Paces.Length; i++)
            if (Math.Abs(Paces[i] - seconds) < Math.Abs(Paces[best] - seconds)) best = i;
        return best;
    }

    // Pausas em minutos, com o rótulo de cada uma.
    public static readonly (int Minutes, string Key)[] Pauses =
        [(5, "5 min"), (10, "10 min"), (15, "15 min"), (30, "30 min"), (60, "1h"), (360, "6h"), (720, "12h"), (1440, "24h")];

    /// <summary>
    /// The seconds value is sent as given inside PaceIn; it is not snapped to a value from Paces
    /// here.
    /// </summary>
    public Task SetPaceAsync(int seconds, CancellationToken ct = default) =>
        _api.PutAsync("profile/response-pace", new PaceIn(seconds), CoreJson.Default.PaceIn, CoreJson.Default.JsonElement, ct);

    // ==== Notificações — GET api/ui/notif-summary ====

    /// <param name="full">Pede a lista completa.</param>
    public Task<NotifSummary> NotificationsAsync(bool full = false, CancellationToken ct = default) =>
        _api.GetAsync(full ? "api/ui/notif-summary?full=1" : "api/ui/notif-summary", CoreJson.Default.NotifSummary, ct);

    // Dispensa (uma/todas) — falhas de rede e da API são ignoradas.
    public async Task DismissAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // Unlike EnsureTimezoneAsync, the filter below does not include JsonException, so a
            // malformed response body still throws to the caller.
            await _api.PostJsonAsync("api/ui/notif-dismiss", new JsonObject { ["id"] = id }, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    public async Task DismissAllAsync(CancellationToken ct = default)
    {
        try
        {
            // An empty JSON object is posted because the endpoint needs no parameters.
            await _api.PostJsonAsync("api/ui/notif-dismiss-all", new JsonObject { }, CoreJson.Default.JsonElement, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
    }

    // ==== Atividade / saudação / agendamentos ====

    public Task<Activity> ActivityAsync(CancellationToken ct = default) =>
        _api.GetAsync("api/ui/activity", CoreJson.Default.Activity, ct);

    /// <summary>
    /// The language enters only as a query parameter built from Strings.Code.
    /// </summary>
    public Task<DashGreeting> GreetingAsync(Lang lang, CancellationToken ct = default) =>
        _api.GetAsync("assistant/greeting?lang=" + Strings.Code(lang), CoreJson.Default.DashGreeting, ct);

    /// <summary>
    /// Downloads the full booking list and counts it on the client; nothing is filtered by the
    /// server.
    /// </summary>
    public async Task<int> BookingsWeekAsync(DateTimeOffset now, CancellationToken ct = default) =>
        BookingsWeek(await BookingsAsync(ct).ConfigureAwait(false), now);

    /// <summary>
    /// Counts bookings created at or after now minus 7 days, with an inclusive cutoff. Bookings
    /// with no CreatedAt are excluded, and creation times later than now also count.
    /// </summary>
    public static int BookingsWeek(IEnumerable<Booking> list, DateTimeOffset now) =>
        list.Count(b => b.CreatedAt is { } c && c >= now.AddDays(-7));

    public Task<List<Booking>> BookingsAsync(CancellationToken ct = default) =>
        _api.GetAsync("agendamentos", CoreJson.Default.ListBooking, ct);

    /// <summary>
    /// Deletes by numeric id placed in the path.
    /// </summary>
    public Task DeleteBookingAsync(long id, CancellationToken ct = default) => _api.DeleteAsync($"agendamentos/{id}", ct);

    // ==== Conexões / WhatsApp / silêncio ====

    /// <summary>slug → conectado (OR entre contas) — GET api/integrations.</summary>
    public async Task<Dictionary<string, bool>> ConnectionsAsync(CancellationToken ct = default) =>
        (await _api.GetAsync("api/integrations", CoreJson.Default.ListIntegration, ct).ConfigureAwait(false))
            .GroupBy(i => i.Slug).ToDictionary(g => g.Key, g => g.Any(i => i.Connected));

    /// <summary>
    /// Open on the result is true only when the instance state is exactly "open".
    /// </summary>
    public Task<WhatsAppStatus> WhatsAppAsync(CancellationToken ct = default) => _api.GetAsync("evolution/status", CoreJson.Default.WhatsAppStatus, ct);

    public Task<TelegramStatus> TelegramAsync(CancellationToken ct = default) => _api.GetAsync("api/telegram/status", CoreJson.Default.TelegramStatus, ct);

    public Task<SmartSilenceInfo> SmartSilenceAsync(CancellationToken ct = default) => _api.GetAsync("api/ui/smart-silence", CoreJson.Default.SmartSilenceInfo, ct);

    // ==== Widget — status + interações do mês ====

    /// <summary>Widget ativo = visto nos últimos 7 dias.</summary>
    public static bool WidgetLive(ProfileSettings p, DateTime utcNow) =>
        p.WidgetLastSeenAt is { } seen && utcNow - DateTime.SpecifyKind(seen, DateTimeKind.Utc) < TimeSpan.FromDays(7);

    /// <summary>(usadas, limite, 0..1 clampado) — ilimitado (Limit==0) devolve limite e fração zero.</summary>
    public static (int Used, int Limit, double Frac) Interactions(Usage u)
    {
        // A limit of zero means unlimited. Used is returned unclamped, and the fraction is 0 so no
        // progress is shown.
        if (u.Limit == 0) return (u.Used, 0, 0);
        var l = u.Limit;
        // Used is clamped to the limit only from above. With used 120 and limit 100 the result is
        // (100, 100, 1.0).
        var used = Math.Min(u.Used, l);
        return (used, l, (double)used / l);
    }
}

// ==== DTOs ====

/// <summary>Lê datas em string de forma tolerante; outros tokens ou texto inválido viram null.</summary>
public sealed class LooseDateConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Skip consumes a whole object or array, so the reader stays aligned for the next property
        // while the value becomes null.
        if (reader.TokenType != JsonTokenType.String) { reader.Skip(); return null; }
        // With RoundtripKind, text ending in "Z" parses with Kind Utc, and text without a zone
        // parses as Unspecified. Unparseable text gives null instead of throwing.
        return DateTime.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
    }
    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        // A value is written as an ISO 8601 string; null is written as JSON null.
        if (value is { } d) writer.WriteStringValue(d); else writer.WriteNullValue();
    }
}

/// <summary>GET /evolution/status — `base64` traz o QR de conexão.</summary>
public sealed record WhatsAppStatus(
    [property: JsonPropertyName("instance")] EvolutionInstance? Instance,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("base64")] string? QrBase64
)
{ public bool Open => Instance?.State == "open"; }

/// <summary>GET /api/telegram/status — `allowed` pode vir ausente.</summary>
public sealed record TelegramStatus(
    [property: JsonPropertyName("connected")] bool Connected,
    [property: JsonPropertyName("allowed")] bool? Allowed,
    [property: JsonPropertyName("bot_username")] string? BotUsername
);

/// <summary>
/// Maps the smart-silence endpoint's "on" and "available" flags.
/// </summary>
public sealed record SmartSilenceInfo(
    [property: JsonPropertyName("on")] bool On,
    [property: JsonPropertyName("available")] bool Available
);

/// <summary>
/// Request body of SetPaceAsync, serialized as {"seconds": n}.
/// </summary>
internal sealed record PaceIn([property: JsonPropertyName("seconds")] int Seconds);
/// <summary>
/// Both fields are non-nullable strings mapped from "h1" and "sub" in the greeting response.
/// </summary>
public sealed record DashGreeting([property: JsonPropertyName("h1")] string H1, [property: JsonPropertyName("sub")] string Sub);
