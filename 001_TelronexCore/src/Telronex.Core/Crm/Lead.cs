/*
 * Holds one lead as an immutable record that System.Text.Json reads and writes under fixed key
 * names. Get looks up a field by the same key its JSON property uses and returns its string value.
 * It covers the contact, company, pipeline, social and address fields plus notes and birthday, and
 * turns any null into an empty string. RuleKey chooses the WhatsApp id when one is set and
 * otherwise the phone.
 */
using System.Text.Json.Serialization;

namespace Telronex.Core.Crm;

// One lead / contact row.
// [JsonPropertyName] keeps the JSON keys snake_case, while the C#
// property names stay PascalCase.
public sealed record Lead
{
    /// <summary>
    /// Get has no "id" case, so asking it for "id" falls through to the default arm and returns ""
    /// rather than this number.
    /// </summary>
    [JsonPropertyName("id")]                public long Id { get; init; }
    /// <summary>
    /// When a key is missing from the JSON, its string property stays null. Get turns that null
    /// into "" through its trailing ?? so callers never receive null from it.
    /// </summary>
    [JsonPropertyName("name")]              public string Name { get; init; }
    [JsonPropertyName("phone")]             public string Phone { get; init; }
    /// <summary>
    /// RuleKey uses this value whenever it is non-empty. When it is null or "", for example
    /// WhatsApp "" with Phone "123", RuleKey gives "123". If both are null, it gives "".
    /// </summary>
    [JsonPropertyName("whatsapp")]          public string WhatsApp { get; init; }
    [JsonPropertyName("telegram")]          public string Telegram { get; init; }
    [JsonPropertyName("email")]             public string Email { get; init; }
    [JsonPropertyName("website")]           public string Website { get; init; }
    [JsonPropertyName("company")]           public string Company { get; init; }
    [JsonPropertyName("role")]              public string Role { get; init; }
    [JsonPropertyName("category")]          public string Category { get; init; }
    [JsonPropertyName("source")]            public string Source { get; init; }
    [JsonPropertyName("interest")]          public string Interest { get; init; }
    [JsonPropertyName("tags")]              public string Tags { get; init; }
    [JsonPropertyName("stage")]             public string Stage { get; init; }
    [JsonPropertyName("next_action")]       public string NextAction { get; init; }
    /// <summary>
    /// This is kept as a raw string and is neither parsed nor validated here, so whatever text the
    /// JSON holds is passed through unchanged.
    /// </summary>
    [JsonPropertyName("next_at")]           public string NextAt { get; init; }
    [JsonPropertyName("preferred_channel")] public string PreferredChannel { get; init; }
    [JsonPropertyName("instagram")]         public string Instagram { get; init; }
    [JsonPropertyName("facebook")]          public string Facebook { get; init; }
    [JsonPropertyName("linkedin")]          public string LinkedIn { get; init; }
    /// <summary>
    /// Get expects the full key "x_handle" here, so the lookup name must match this JSON name
    /// exactly.
    /// </summary>
    [JsonPropertyName("x_handle")]          public string XHandle { get; init; }
    [JsonPropertyName("tiktok")]            public string TikTok { get; init; }
    [JsonPropertyName("address")]           public string Address { get; init; }
    [JsonPropertyName("city")]              public string City { get; init; }
    [JsonPropertyName("postal")]            public string Postal { get; init; }
    [JsonPropertyName("country")]           public string Country { get; init; }
    [JsonPropertyName("notes")]             public string Notes { get; init; }
    /// <summary>
    /// session_key and conversation_key have no case in Get, so looking them up returns "".
    /// </summary>
    [JsonPropertyName("session_key")]       public string SessionKey { get; init; }
    [JsonPropertyName("conversation_key")]  public string ConversationKey { get; init; }
    [JsonPropertyName("birthday")]          public string Birthday { get; init; }
    /// <summary>
    /// created_at, ai_enriched_at, phone_display and photo are also absent from Get, so they are
    /// readable only through their properties.
    /// </summary>
    [JsonPropertyName("created_at")]        public string CreatedAt { get; init; }
    [JsonPropertyName("ai_enriched_at")]    public string AiEnrichedAt { get; init; }
    [JsonPropertyName("phone_display")]     public string PhoneDisplay { get; init; }
    /// <summary>
    /// A bool property whose key is missing from the JSON keeps its default of false.
    /// </summary>
    [JsonPropertyName("phone_hidden")]      public bool PhoneHidden { get; init; }
    [JsonPropertyName("is_contact")]        public bool IsContact { get; init; }
    [JsonPropertyName("photo")]             public string Photo { get; init; }
    /// <summary>
    /// ai_instructions has no case in Get, so a lookup by that name returns "".
    /// </summary>
    [JsonPropertyName("ai_instructions")]   public string AiInstructions { get; init; }

    /// <summary>
    /// Get returns strings only, so this flag is never available through a key lookup.
    /// </summary>
    [JsonPropertyName("ai_off")]            public bool AiOff { get; init; }

    /// <summary>
    /// Like the other bool fields, this one defaults to false when the JSON omits its key.
    /// </summary>
    [JsonPropertyName("has_conversation")]  public bool HasConversation { get; init; }

    // Map a field name to this lead's value; unknown names and unset
    // values give an empty string.
    public string Get(string key) => key switch
    {
        "name"              => Name,
        "phone"             => Phone,
        "whatsapp"          => WhatsApp,
        "telegram"          => Telegram,
        "email"             => Email,
        "website"           => Website,
        "company"           => Company,
        "role"              => Role,
        "category"          => Category,
        "source"            => Source,
        "interest"          => Interest,
        "tags"              => Tags,
        "stage"             => Stage,
        "next_action"       => NextAction,
        "next_at"           => NextAt,
        "preferred_channel" => PreferredChannel,
        "instagram"         => Instagram,
        "facebook"          => Facebook,
        "linkedin"          => LinkedIn,
        "x_handle"          => XHandle,
        "tiktok"            => TikTok,
        "address"           => Address,
        "city"              => City,
        "postal"            => Postal,
        "country"           => Country,
        "notes"             => Notes,
        "birthday"          => Birthday,
        _                   => null,
    } ?? "";

    // WhatsApp id first, phone as fallback.
    public string RuleKey => string.IsNullOrEmpty(WhatsApp) ? (Phone ?? "") : WhatsApp;
}
