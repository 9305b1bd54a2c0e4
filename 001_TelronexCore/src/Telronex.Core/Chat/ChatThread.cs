using System.Text.Json.Nodes;
using Telronex.Core.I18n;

namespace Telronex.Core.Chat;

/// <summary>One conversation as the phone holds it — the lines shown and the id the next turn files under.</summary>
public sealed class ChatThread
{
    private readonly ChatService _chat;
    private readonly Lang _lang;
    /// <summary>
    /// Every line shown, sent as history, and matched against in ServerLinesAsync.
    /// </summary>
    private readonly List<ChatMessage> _lines = new();
    /// <summary>
    /// The title from the latest reply. It is sent with the next save and cleared once that save
    /// returns.
    /// </summary>
    private string? _pendingTitle;

    public ChatThread(ChatService chat, Lang lang)
    {
        this._chat = chat;
        this._lang = lang;
        this.Intent = "";
    }

    /// <summary>The conversation the next turn is filed under — null until the first one is kept.</summary>
    public string? Id { get; private set; }

    /// <summary>
    /// A read-only view of the live list, so it changes as turns are added.
    /// </summary>
    public IReadOnlyList<ChatMessage> Lines => this._lines;

    /// <summary>
    /// The conversation again, from the server — the turn that just finished can still be mid-write while the reply
    /// is already on the phone, and every line the phone has not seen yet is returned. Empty when nothing is there
    /// yet, or when the conversation moved on while it was being read.
    /// </summary>
    public async Task<List<ChatMessage>> ServerLinesAsync(CancellationToken ct = default)
    {
        // Nothing has been kept yet, so there is no server copy to read.
        if (this.Id is not { } id)
            return new List<ChatMessage>();
        var c = await this._chat.ConversationAsync(id, ct).ConfigureAwait(false);
        // The thread was filed under another id while the read was awaited, so this copy is
        // dropped rather than mixed in.
        if (this.Id != id)
            return new List<ChatMessage>();
        // Lines are matched on their first 80 chars. A server line that differs from a held line
        // only after that is treated as already present.
        var have = this._lines.Select(m => Head(m.Content)).ToHashSet();
        // Only lines flagged Server can be added, so lines the phone wrote itself are never added
        // twice.
        var fresh = c.Messages.Where(m => m.Server && !have.Contains(Head(m.Content))).ToList();
        this._lines.AddRange(fresh);
        return fresh;
    }

    public bool IsEmpty => this._lines.Count == 0;

    public static ChatThread Open(ChatService chat, Lang lang, Conversation c)
    {
        // An opened conversation keeps its id, so the next save updates it instead of creating a
        // new one.
        var t = new ChatThread(chat, lang) { Id = c.Id };
        t._lines.AddRange(c.Messages);
        return t;
    }

    /// <summary>The words the server stores for one line — each attachment leaves a mark the transcript keeps.</summary>
    public static string StoredText(string text, IReadOnlyList<Attachment> files)
        => text + string.Concat((files ?? Array.Empty<Attachment>()).Select(a => a.IsImage ? " [image]" : " [file: " + a.Name + "]"));

    /// <summary>
    /// A turn's mark for the kept images, in the order they were summed — "[image]" becomes "[image:URL]" so the
    /// transcript opens the picture again. A file that did not keep (null) owns its mark without one.
    /// </summary>
    public static string KeptImages(string content, IReadOnlyList<string?> urls)
    {
        // Each url fills the next " [image]" mark in order. E.g. "hi [image] [image]" with [null,
        // "u"] gives "hi [image] [image:u]".
        var from = 0;
        foreach (var u in urls)
        {
            var at = content.IndexOf(" [image]", from, StringComparison.Ordinal);
            // When there are more urls than marks, the extra urls are ignored.
            if (at < 0) break;
            // 8 is the length of " [image]". A null url skips its mark, so the next url takes the
            // following one.
            if (u is null) { from = at + 8; continue; }
            var mark = " [image:" + u + "]";
            content = content[..at] + mark + content[(at + 8)..];
            // The search resumes after the inserted mark, so a url that contains " [image]" is
            // never matched.
            from = at + mark.Length;
        }
        return content;
    }

    /// <summary>The app's model running on the phone, for when the server didn't answer — null everywhere but the app.</summary>
    public static IOfflineChat? Offline { get; set; }

    /// <summary>
    /// One turn, end to end — asked, shown and kept before this returns.
    /// </summary>
    /// <param name="nano">one sentence, cut off there — the quick bar answers in the bubble, not on screen.</param>
    public async Task<ChatReply> SendAsync(string text, IReadOnlyList<Attachment>? files = null, CancellationToken ct = default, bool nano = false, Action<string>? partial = null, Action<string>? live = null)
    {
        var request = new ChatRequest(
            text,
            files?.ToList(),
            "owner",
            this._lines.TakeLast(8).ToList(),
            ChatService.ApiLang(this._lang),
            this.Intent,
            this.Context());

        ChatReply reply;
        try
        {
            reply = await this._chat.AskLiveAsync(request, live, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (Offline is { } o && Nano.NanoRoute.IsNoNetwork(ex, ct))
        {
            // no connection, or the server is the one that is down — the model on the phone answers
            var offline = await o.AnswerAsync(text, files?.Count ?? 0, this._lines, this._lang, partial, ct).ConfigureAwait(false);
            // The offline model declined this turn, so the original network error is rethrown.
            if (offline is null) throw;
            reply = offline;
        }

        // the quick bar keeps only what it showed
        var shown = nano ? ChatText.Short(reply.Reply) : reply.Reply;
        // An empty reply adds nothing to the thread and saves nothing.
        if (!string.IsNullOrEmpty(shown))
        {
            // each attachment leaves its mark; an image kept on the server (not while it is out of reach) opens again
            var kept = new List<string?>();
            // When reply.Nano is set, no image is uploaded and the turn isn't saved, so the marks
            // stay plain.
            if (!reply.Nano)
                foreach (var f in (files ?? []).Where(a => a.IsImage))
                    kept.Add(await this._chat.KeepImageAsync(f.DataUrl, ct).ConfigureAwait(false));
            // The user line keeps the text with its attachment marks, never the attachment data.
            this._lines.Add(new ChatMessage("user", KeptImages(StoredText(text, files ?? []), kept), DateTime.UtcNow.ToString("O"), true));
            this._lines.Add(new ChatMessage("assistant", shown, DateTime.UtcNow.ToString("O"), false));

            if (!string.IsNullOrEmpty(reply.Title))
                this._pendingTitle = nano ? ChatText.Short(reply.Title) : reply.Title;

            if (!reply.Nano) await this.SaveAsync(ct).ConfigureAwait(false);   // the server is out of reach: kept here, saved with the next turn
        }
        return reply;
    }

    /// <summary>A card the phone rendered itself, kept where it happened.</summary>
    public void AddCard(string label, string text)
    {
        // Card lines are local only. They reach the server with the next SaveAsync.
        this._lines.Add(new ChatMessage("user", label, DateTime.UtcNow.ToString("O"), false));
        this._lines.Add(new ChatMessage("assistant", text, DateTime.UtcNow.ToString("O"), false));
    }

    /// <summary>A line said on the phone that is not part of a reasoned turn.</summary>
    public void AddLine(bool owner, string text) => this._lines.Add(new ChatMessage(owner ? "user" : "assistant", text, DateTime.UtcNow.ToString("O"), false));

    /// <summary>A note from this app — an error, a reminder — kept where it happened.</summary>
    public void AddNote(string text) => this._lines.Add(new ChatMessage("assistant", text, DateTime.UtcNow.ToString("O"), false));

    /// <summary>One card's worth of reasoning asked of a conversation already on this screen — the same thread, so the reasoning on the server sees what was said before it.</summary>
    public async Task<ChatReply> FollowUpAsync(string kind, string cardText, CancellationToken ct = default)
    {
        // The card kind goes in the message as "[CARD:kind]", and its text goes in the context,
        // cut at 1500 chars.
        var request = new ChatRequest(
            "[CARD:" + kind + "]",
            null,
            "owner",
            this._lines.TakeLast(8).ToList(),
            ChatService.ApiLang(this._lang),
            this.Intent,
            this.Context(kind, cardText.Length > 1500 ? cardText[..1500] : cardText));

        // Follow-ups take the plain route, with no streaming and no offline fallback.
        var reply = await this._chat.AskAsync(request, ct).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(reply.Reply))
        {
            // Only the reply is added; the card marker never becomes a user line.
            this._lines.Add(new ChatMessage("assistant", reply.Reply, DateTime.UtcNow.ToString("O"), false));
            if (!string.IsNullOrEmpty(reply.Title))
                this._pendingTitle = reply.Title;
            await this.SaveAsync(ct).ConfigureAwait(false);
        }
        return reply;
    }

    // —— This thread's citizenship in the client ——

    /// <summary>Where the user came from — the page section sent with each turn.</summary>
    public PageSection Section { get; set; }

    /// <summary>The intent sent with each turn.</summary>
    public string Intent { get; set; }

    /// <summary>The page's own key, sent with each turn.</summary>
    public string? SectionKey { get; set; }

    /// <summary>
    /// The page context every send carries — the screens go along everywhere but the quick bar.
    /// </summary>
    private ChatContext Context(string? card = null, string? cardText = null) => new(
        true, true, true,
        this._lang == Lang.Br ? "br" : this._lang == Lang.Pt ? "pt" : "",
        this.Id ?? "",
        card, cardText, this.Section, this.SectionKey, this.QuickBar, !this.QuickBar,
        this.QuickBar ? null : ChatScreens.Context(this._lang));

    /// <summary>
    /// A quick-bar thread asks not to navigate and sends no screen list.
    /// </summary>
    public bool QuickBar { get; init; }

    /// <summary>
    /// Opens a fresh conversation for a page — the title is asked, the reply kept, and the conversation titled and
    /// filed under the project.
    /// </summary>
    public async Task<ChatReply> OpenSectionAsync(string title, string? project = null, CancellationToken ct = default)
    {
        // A section opener always sends no history and an empty intent, whatever the thread holds.
        var request = new ChatRequest(title, null, "owner", new List<ChatMessage>(), ChatService.ApiLang(this._lang), "", this.Context());
        var reply = await this._chat.AskAsync(request, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(reply.Reply))
            return reply;
        this._lines.Add(new ChatMessage("assistant", reply.Reply, DateTime.UtcNow.ToString("O"), false));
        await this.SaveSectionAsync(title, project, ct).ConfigureAwait(false);
        return reply;
    }

    /// <summary>
    /// Keeps the conversation; one kept here for the first time takes this page's title and folder, one already kept
    /// stays as it is.
    /// </summary>
    public async Task SaveSectionAsync(string title, string? project, CancellationToken ct = default)
    {
        // Read before saving, because SaveAsync sets Id. Only the save that first files the
        // conversation titles it and files it under the project.
        var isNew = this.Id is null;
        await this.SaveAsync(ct).ConfigureAwait(false);
        // Also returns when the server gave back no id.
        if (!isNew || this.Id is not { } id)
            return;
        // Title and project go as two patches. If the second one fails, the conversation is titled
        // but outside its project.
        await this._chat.PatchConversationAsync(id, new JsonObject { ["title"] = title, ["auto"] = true }, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(project))
            await this._chat.PatchConversationAsync(id, new JsonObject { ["project"] = project, ["auto"] = true }, ct).ConfigureAwait(false);
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        // An empty thread is never sent, so Id stays null.
        if (this._lines.Count == 0)
            return;
        var id = await this._chat.SaveAsync(new SaveRequest(this.Id, this._lines.ToList(), this._pendingTitle), ct).ConfigureAwait(false);
        // An empty id leaves the current one in place. The pending title is cleared either way
        // once the save returns, so it is sent at most once.
        if (!string.IsNullOrEmpty(id))
            this.Id = id;
        this._pendingTitle = null;
    }

    /// <summary>
    /// The first 80 chars of a line, used as its match key; null counts as an empty string.
    /// </summary>
    internal static string Head(string s) => (s ?? "").Length <= 80 ? s ?? "" : s[..80];
}
