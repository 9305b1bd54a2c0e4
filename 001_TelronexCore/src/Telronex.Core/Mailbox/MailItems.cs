using System.Text.Json.Serialization;

namespace Telronex.Core.Mailbox;

/// <summary>A single mailbox message.</summary>
public sealed record MailItem(
    [property: JsonPropertyName("id")]      long     Id,
    [property: JsonPropertyName("dir")]     string   Dir,
    [property: JsonPropertyName("from_addr")] string FromAddr,
    [property: JsonPropertyName("from_name")] string FromName,
    [property: JsonPropertyName("to_addr")] string   ToAddr,
    [property: JsonPropertyName("to_name")] string   ToName,
    [property: JsonPropertyName("cc")]      string   Cc,
    [property: JsonPropertyName("subject")] string   Subject,
    [property: JsonPropertyName("folder")]  string   Folder,
    [property: JsonPropertyName("unread")]  bool     Unread,
    [property: JsonPropertyName("starred")] bool     Starred,
    [property: JsonPropertyName("ts")]      string   Ts,
    [property: JsonPropertyName("snippet")] string?  Snippet = null,
    [property: JsonPropertyName("body")]    string?  Body = null,
    [property: JsonPropertyName("html")]    string?  Html = null)
{
    /// <summary>True when this item was sent by us (outbound).</summary>
    public bool Out => Dir == "out";
}

/// <summary>Folder counters shown on the navigation tabs.</summary>
public sealed record MailCounts(
    [property: JsonPropertyName("inbox")]   int Inbox,
    [property: JsonPropertyName("trash")]   int Trash,
    [property: JsonPropertyName("starred")] int Starred);

/// <summary>A page of mailbox items.</summary>
public sealed record MailList(
    [property: JsonPropertyName("items")]   List<MailItem> Items,
    [property: JsonPropertyName("total")]   int            Total,
    [property: JsonPropertyName("page")]    int            Page,
    [property: JsonPropertyName("counts")]  MailCounts     Counts,
    [property: JsonPropertyName("folders")] List<string>   Folders,
    [property: JsonPropertyName("address")] string         Address,
    [property: JsonPropertyName("name")]    string         Name,
    [property: JsonPropertyName("owner")]   string         Owner);

/// <summary>A known correspondent for recipient autocomplete.</summary>
public sealed record MailPerson(
    [property: JsonPropertyName("name")]    string Name,
    [property: JsonPropertyName("email")]   string Email,
    [property: JsonPropertyName("company")] string Company);

/// <summary>People autocomplete payload.</summary>
public sealed record MailPeople(
    [property: JsonPropertyName("items")]   List<MailPerson> Items);
