using System.Globalization;
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>The <c>profile</c> block of <c>GET profile/me</c> as the panel reads it: the AI switches per
/// channel, the channel rules, the timezone, the widget's last visit and the WhatsApp warm-up.</summary>
public sealed record ProfileSettings(
    [property: JsonPropertyName("ia_ativa")] bool? IaAtiva = null,
    [property: JsonPropertyName("ia_ativa_wa")] bool? IaWa = null,
    [property: JsonPropertyName("ia_ativa_tg")] bool? IaTg = null,
    [property: JsonPropertyName("ia_ativa_web")] bool? IaWeb = null,
    [property: JsonPropertyName("ia_ativa_fb")] bool? IaFb = null,
    [property: JsonPropertyName("ia_ativa_ig")] bool? IaIg = null,
    [property: JsonPropertyName("controle_ativo")] bool? Takeover = null,
    [property: JsonPropertyName("auto_pause_minutes")] int? AutoPauseMinutes = null,
    [property: JsonPropertyName("smart_silence")] bool? SmartSilence = null,
    [property: JsonPropertyName("response_pace_seconds")] int? PaceSeconds = null,
    [property: JsonPropertyName("auto_transcribe")] bool? AutoTranscribe = null,
    [property: JsonPropertyName("transcribe_mode")] string? TranscribeMode = null,
    [property: JsonPropertyName("rejeitar_chamadas")] bool? RejectCalls = null,
    [property: JsonPropertyName("import_wa_history")] bool? ImportWaHistory = null,
    [property: JsonPropertyName("spam_guard_on")] bool? SpamGuard = null,
    [property: JsonPropertyName("spam_guard_limit")] int? SpamGuardLimit = null,
    [property: JsonPropertyName("timezone")] string? Timezone = null,
    [property: JsonPropertyName("widget_last_seen_at"), JsonConverter(typeof(LooseDateConverter))] DateTime? WidgetLastSeenAt = null,
    [property: JsonPropertyName("wa_warmup_until")] string? WaWarmupUntil = null)
{
    /// <summary>End of the WhatsApp number's warm-up while it is still running at <paramref name="now"/>; else null.</summary>
    public DateTimeOffset? WarmupEnds(DateTimeOffset now) =>
        DateTimeOffset.TryParse(WaWarmupUntil, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var end) && end > now
            ? end : null;
}
