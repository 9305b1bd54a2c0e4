using System.Text.Json.Serialization;

namespace Telronex.Core.Dm;

/// <summary>The OTHER person on a thread.</summary>
public sealed record DmPerson(
    [property: JsonPropertyName("handle")] string Handle,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("avatar")] string Avatar)
{
    /// <summary>Display: "@handle" when there's one, else the name, else the
    /// app name.</summary>
    public string At => string.IsNullOrEmpty(Handle) ? (string.IsNullOrEmpty(Name) ? "TELRONEX" : Name) : "@" + Handle;
}

/// <summary>The last message, as a preview line.</summary>
public sealed record DmLast(
    [property: JsonPropertyName("mine")] bool Mine,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("at")] DateTimeOffset At);

/// <summary>One conversation. State drives the section: accepted (inbox) / incoming
/// / outgoing (pending) / blocked_by_me (restricted).</summary>
public sealed record DmThread(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("with")] DmPerson With,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("unread")] int Unread,
    [property: JsonPropertyName("last")] DmLast? Last,
    [property: JsonPropertyName("updated_at")] DateTimeOffset? UpdatedAt)
{
    /// <summary>
    /// State is compared as exact, case-sensitive strings. Any other value, "accepted" included,
    /// leaves all three flags false, and that is how an inbox thread reads. Because one string is
    /// tested, at most one flag is ever true.
    /// </summary>
    public bool Incoming => State == "incoming";
    public bool Outgoing => State == "outgoing";
    /// <summary>
    /// Mirrors the "blocked_by_me" wire value. A blocked thread is the only state whose flag names
    /// the side that acted.
    /// </summary>
    public bool BlockedByMe => State == "blocked_by_me";
}

/// <summary>The list envelope, plus the unread total.</summary>
public sealed record DmThreads(
    [property: JsonPropertyName("threads")] List<DmThread> Threads,
    [property: JsonPropertyName("unread")] int Unread);

/// <summary>One message. Kind drives rendering (text / link / image + Meta).
/// Seen = the message has been seen by the other side.</summary>
public sealed record DmMessage(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("mine")] bool Mine,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("meta")] System.Text.Json.JsonElement? Meta,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("seen")] bool Seen = false);
