using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telronex.Core.Meetings;

/// <summary>How creating a scheduled meeting ended.</summary>
public enum MeetOutcome { Scheduled, NeedGoogle, Failed }

public static class MeetOutcomes
{
    extension(MeetOutcome)
    {
        /// <summary>The outcome the create answer tells: the AI Google account is needed, nothing was
        /// made (no id and no link came back), or it is scheduled. <paramref name="notice"/> is the
        /// text key the caller shows for a scheduled one.</summary>
        public static MeetOutcome From(MeetCreated created, string notice) =>
            created.NeedGoogle ? MeetOutcome.NeedGoogle
            : created.Id is > 0 || created.MeetingId is > 0 || !string.IsNullOrEmpty(created.Link) ? MeetOutcome.Scheduled
            : MeetOutcome.Failed;
    }
}

/// <summary>What opening the AI Google account's remote session gave: the screen, or a busy remote
/// browser.</summary>
public enum AiGoogleOpen { Ready, Busy }

public sealed partial class MeetingsService
{
    /// <summary>The screen URL of a tunnel — the inverse of <see cref="Screen"/>: the tunnel's path
    /// and password as the query of a page on the tunnel's host.</summary>
    public static string EmbedUrl(Uri tunnel, string password) =>
        "https://" + tunnel.Host + "/?password=" + Uri.EscapeDataString(password)
        + "&path=" + Uri.EscapeDataString(tunnel.AbsolutePath.TrimStart('/'));
}

[JsonSerializable(typeof(AiGoogleState))]
[JsonSerializable(typeof(ExtractOut))]
[JsonSerializable(typeof(ScreenOut))]
[JsonSerializable(typeof(JsonElement))]
internal sealed partial class MeetMoreJson : JsonSerializerContext;
