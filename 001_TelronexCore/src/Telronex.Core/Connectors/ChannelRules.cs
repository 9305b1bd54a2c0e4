using System.Text.Json.Serialization;

namespace Telronex.Core.Connectors;

/// <summary>The per-channel rule profile.</summary>
public sealed record ChannelRules(
    [property: JsonPropertyName("controle_ativo")]     bool?   TakeOver,
    [property: JsonPropertyName("smart_silence")]      bool?   SmartSilence,
    [property: JsonPropertyName("auto_transcribe")]    bool?   AutoTranscribe,
    [property: JsonPropertyName("transcribe_mode")]    string? TranscribeMode,
    [property: JsonPropertyName("rejeitar_chamadas")]  bool?   RejectCalls,
    [property: JsonPropertyName("import_wa_history")]  bool?   ImportHistory,
    [property: JsonPropertyName("spam_guard_on")]      bool?   SpamGuard,
    [property: JsonPropertyName("spam_guard_limit")]   int?    SpamGuardLimit,
    [property: JsonPropertyName("auto_pause_minutes")] int?    PauseMinutes,
    [property: JsonPropertyName("response_pace_seconds")] int? PaceSeconds);

/// <summary>JSON response body carrying the profile.</summary>
internal sealed record ChannelRulesOut(
    [property: JsonPropertyName("profile")] ChannelRules Profile);
