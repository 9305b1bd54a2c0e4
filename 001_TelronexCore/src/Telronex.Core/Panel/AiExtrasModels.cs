using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Panel;

/// <summary>
/// Perfil/identidade do agente WhatsApp (paridade com
/// <c>panel/app/ai/_model.py::AiProfile</c>).
/// </summary>
public sealed record AiProfileFields(
    [property: JsonPropertyName("nome_job")] string? AiName = null,
    [property: JsonPropertyName("real_name")] string? RealName = null,
    [property: JsonPropertyName("company_name")] string? CompanyName = null,
    [property: JsonPropertyName("pais")] string? Country = null,
    [property: JsonPropertyName("timezone")] string? Timezone = null,
    [property: JsonPropertyName("genero")] string? Gender = null,
    [property: JsonPropertyName("tone_of_voice")] string? Tone = null,
    [property: JsonPropertyName("message_style")] string? MessageStyle = null,
    [property: JsonPropertyName("use_emojis")] bool? UseEmojis = null,
    [property: JsonPropertyName("idioma_principal")] string? Languages = null,
    [property: JsonPropertyName("agent_role")] string? AgentRole = null,
    [property: JsonPropertyName("conversation_goal")] string? ConversationGoal = null,
    [property: JsonPropertyName("restrictions")] string? Restrictions = null,
    [property: JsonPropertyName("use_agent_name")] bool? UseAgentName = null,
    [property: JsonPropertyName("signature_enabled")] bool? SignatureEnabled = null,
    [property: JsonPropertyName("signature_text")] string? SignatureText = null,
    [property: JsonPropertyName("audio_ativo")] bool? AudioReplies = null,
    [property: JsonPropertyName("voz_id")] string? VoiceId = null,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl = null);

/// <summary>Resposta com a ficha ativa do agente.</summary>
public sealed record AiProfileMe(
    [property: JsonPropertyName("profile")] AiProfileFields? Profile);
