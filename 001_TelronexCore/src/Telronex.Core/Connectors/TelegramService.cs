/*
 * Declares JSON-mapped records keyed by snake_case names: two single-field records, each carrying
 * a username or a custom label, and an account listing whose entries expose a text key.
 */
namespace Telronex.Core.Connectors;

using System.Text.Json.Serialization;

internal sealed record UsernameOut([property: JsonPropertyName("username")] string Username);
internal sealed record LabelOut([property: JsonPropertyName("label_custom")] string LabelCustom);

/// <summary>
/// Keeping Id as a JsonElement lets either form deserialize; Key returns a string id without quotes
/// ("abc" gives abc) and any other kind as its JSON text (42 gives 42).
/// </summary>
public sealed record ConnAccount(
    [property: JsonPropertyName("id")]             System.Text.Json.JsonElement Id,
    [property: JsonPropertyName("email")]          string                       Email,
    [property: JsonPropertyName("primary")]        bool                         Primary,
    [property: JsonPropertyName("label_custom")]   string                       LabelCustom,
    [property: JsonPropertyName("label_default")]  string                       LabelDefault)
{
    // The id may arrive as a JSON string or as a number.
    public string Key => Id.ValueKind == System.Text.Json.JsonValueKind.String
        ? Id.GetString() ?? ""
        : Id.ToString();
}

public sealed record ConnAccounts(
    [property: JsonPropertyName("allowed")]   bool                  Allowed,
    [property: JsonPropertyName("mailbox")]   bool                  Mailbox,
    [property: JsonPropertyName("connected")] bool                  Connected,
    [property: JsonPropertyName("accounts")]  List<ConnAccount>     Accounts);
