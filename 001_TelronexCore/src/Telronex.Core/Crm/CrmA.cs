/*
 * Wraps the backend's CRM, conversation and automation endpoints in async methods. Most calls go
 * through the shared TelronexApi and pass source-generated JSON type info, so responses come back
 * as typed records. Lead deletion, photo upload and the byte downloads instead use a private
 * HttpClient through SendRawAsync. SendRawAsync attaches the bearer token from the supplied
 * delegate on each request and turns an HttpRequestException into null, so those callers report
 * false or null rather than throwing. ValuesAsync and CallRecordingsAsync catch ApiException and
 * return empty collections. Rule lookup and voice-note routing are worked out on the client from
 * the phone string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Telronex.Core.Api;
using Telronex.Core.I18n;

namespace Telronex.Core.Crm;

/// <summary>CRM API: leads (contacts + pipeline), AI, automation rules, photos.</summary>
public sealed class CrmA
{
    private TelronexApi _api;
    /// <summary>
    /// Invoked on every raw request instead of being read once, so the value current at send time
    /// is used; a null or empty result sends the request with no Authorization header.
    /// </summary>
    private Func<string> _token;
    /// <summary>
    /// Shares TelronexApi.BaseUri as its base address, so the relative paths used by raw requests
    /// resolve the same way as those sent through _api.
    /// </summary>
    private readonly HttpClient _raw;

    public const double VoiceNoteMinSeconds = 0.8;
    /// <summary>
    /// 8388608 bytes is 8 MiB (8 × 1024 × 1024).
    /// </summary>
    public const int VoiceNoteMaxBytes = 8388608;
    public const int VoiceNoteMaxSeconds = 120;

    public CrmA(TelronexApi api, Func<string> token, HttpMessageHandler? handler = null)
    {
        _api = api; _token = token;
        // When a handler is given, the raw client sends through it; otherwise the default handler
        // is used.
        _raw = handler != null ? new HttpClient(handler) { BaseAddress = TelronexApi.BaseUri } : new HttpClient { BaseAddress = TelronexApi.BaseUri };
    }

    /// <summary>
    /// A null input becomes an empty string before percent-encoding, so every query value is safe
    /// to splice into a URL; for example "a b&amp;c" becomes "a%20b%26c".
    /// </summary>
    private static string Q(string s) => Uri.EscapeDataString(s ?? "");

    // ---- leads ---------------------------------------------------------------
    public Task<LeadList> LeadsAsync(bool contacts, string? stage, string? type, string period, string? q, int page, CancellationToken ct = default)
        => _api.GetAsync<LeadList>($"api/crm/leads?stage={Q(stage ?? "")}&saved={(contacts ? 1 : 0)}&page={page}&period={Q(period)}&q={Q(q ?? "")}&source={(contacts ? "&category=" + Q(type ?? "") : "")}", ActivityAJson.Default.LeadList, ct);
    public Task<LeadDetail> LeadAsync(long id, CancellationToken ct = default) => _api.GetAsync<LeadDetail>($"api/crm/leads/{id}", ActivityAJson.Default.LeadDetail, ct);
    /// <summary>
    /// Builds a map from field name to its list of string values. A non-object root yields an empty
    /// map, properties that are not arrays are skipped, and non-string items are dropped, so
    /// {"city":["Lisbon",3],"x":1} becomes {"city":["Lisbon"]}.
    /// </summary>
    public async Task<Dictionary<string, List<string>>> ValuesAsync(CancellationToken ct = default)
    {
        try
        {
            var el = await _api.GetAsync<JsonElement>("api/crm/leads/values", ActivityAJson.Default.JsonElement, ct).ConfigureAwait(false);
            var result = new Dictionary<string, List<string>>();
            // An ApiException anywhere in the try also yields an empty map, so callers cannot tell
            // a failed request from an empty result.
            if (el.ValueKind == JsonValueKind.Object)
                foreach (var p in el.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        result[p.Name] = p.Value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
            return result;
        }
        catch (ApiException) { return new Dictionary<string, List<string>>(); }
    }
    public Task<Lead> UpdateLeadAsync(long id, JsonObject fields, CancellationToken ct = default)
        => _api.PutJsonAsync<Lead>($"api/crm/leads/{id}", fields, ActivityAJson.Default.Lead, ct);
    public Task<Lead> CreateLeadAsync(JsonObject fields, CancellationToken ct = default)
        => _api.PostJsonAsync<Lead>("api/crm/leads", fields, ActivityAJson.Default.Lead, ct);
    /// <summary>
    /// Returns false both when the transport fails (SendRawAsync gives null) and when the server
    /// answers with a non-success status.
    /// </summary>
    public async Task<bool> DeleteLeadAsync(long id, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, $"api/crm/leads/{id}");
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        return resp is not null && resp.IsSuccessStatusCode;
    }
    /// <summary>
    /// The empty JSON object is the whole request body, and the parsed reply is discarded.
    /// </summary>
    public Task MoveToContactsAsync(long id, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>($"api/crm/leads/{id}/save-contact", new JsonObject(), ActivityAJson.Default.JsonElement, ct);
    /// <summary>
    /// Returns how many entries the server reports in Changed, or 0 when that list is absent.
    /// </summary>
    public async Task<int> EnrichAsync(long id, CancellationToken ct = default)
        => (await _api.PostJsonAsync<LeadEnrich>($"api/crm/leads/{id}/enrich", new JsonObject(), ActivityAJson.Default.LeadEnrich, ct).ConfigureAwait(false)).Changed?.Count ?? 0;
    public Task<LeadMemory> MemoryAsync(long id, CancellationToken ct = default)
        => _api.GetAsync<LeadMemory>($"api/crm/leads/{id}/memory", ActivityAJson.Default.LeadMemory, ct);
    /// <summary>Writes the lead's editable memory.</summary>
    public Task<LeadMemory> SaveMemoryAsync(long id, string memory, CancellationToken ct = default)
        => _api.PutJsonAsync<LeadMemory>($"api/crm/leads/{id}/memory",
            new JsonObject { ["memory"] = memory }, ActivityAJson.Default.LeadMemory, ct);
    /// <summary>
    /// Sends the image as a single multipart part named "file" and returns the Photo value from the
    /// reply; a transport failure or a non-success status returns null.
    /// </summary>
    public async Task<string?> UploadPhotoAsync(long id, byte[] bytes, string fileName, string mime, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        var part = new ByteArrayContent(bytes); part.Headers.ContentType = new MediaTypeHeaderValue(mime);
        form.Add(part, "file", fileName);
        using var req = new HttpRequestMessage(HttpMethod.Post, $"api/crm/leads/{id}/photo") { Content = form };
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        if (resp is null || !resp.IsSuccessStatusCode) return null;
        return JsonSerializer.Deserialize<LeadPhoto>(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), ActivityAJson.Default.LeadPhoto)?.Photo;
    }
    /// <summary>
    /// Downloads through BytesAsync, so a failure gives null rather than an exception.
    /// </summary>
    public Task<byte[]?> PhotoAsync(long id, string version, CancellationToken ct = default) => BytesAsync($"api/crm/leads/{id}/photo?v={Q(version)}", ct);
    // ---- exports & AI (lead-card assist, tasks) --------------------------
    public Task<byte[]?> ExportCsvAsync(string kind, CancellationToken ct = default) => BytesAsync($"api/crm/export.csv?kind={Q(kind)}", ct);
    /// <summary>
    /// Sends the section text, the current field values and an optional image, then flattens the
    /// returned fields to strings. Strings pass through, numbers keep their raw JSON text (12.50
    /// stays "12.50"), booleans become "true" or "false", and null, object and array values are
    /// dropped.
    /// </summary>
    public async Task<Dictionary<string, string>> AiFillAsync(string section, string text,
        Lang lang, IReadOnlyDictionary<string, string> current, string? imageDataUrl, CancellationToken ct = default)
    {
        var cur = new JsonObject();
        // Every current value is copied in as a JSON string.
        foreach (var (k, v) in current) cur[k] = v;
        var attachments = new JsonArray();
        // The attachment is added only for a non-empty data URL; otherwise an empty attachments
        // array is sent.
        if (!string.IsNullOrEmpty(imageDataUrl))
            attachments.Add(new JsonObject { ["type"] = "image", ["data_url"] = imageDataUrl });
        var req = new JsonObject { ["section"] = section, ["text"] = text,
            // lang is sent as a plain code; the Portuguese enum member is "Br"
            // but the code expected is "pt".
            ["lang"] = lang == Lang.Br ? "pt" : Strings.Code(lang),
            ["current"] = cur, ["attachments"] = attachments };
        var o = await _api.PostJsonAsync<AiFillOut>("api/crm/ai-fill", req, ActivityAJson.Default.AiFillOut, ct).ConfigureAwait(false);
        var d = new Dictionary<string, string>();
        // A reply without Fields is treated as having no fields, giving an empty dictionary.
        foreach (var (k, el) in o.Fields ?? new Dictionary<string, System.Text.Json.JsonElement>())
        {
            var val = el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Number => el.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            };
            // Empty strings are skipped as well, so the result holds only non-empty values.
            if (!string.IsNullOrEmpty(val)) d[k] = val;
        }
        return d;
    }

    // ---- automation rules (contact brain) --------------------------------
    public async Task<List<BrainRule>> RulesAsync(CancellationToken ct = default)
    {
        // Accepts either a bare JSON array or an object with an "items" array.
        var raw = await _api.GetAsync<System.Text.Json.JsonElement>("brain/contacts", ActivityAJson.Default.JsonElement, ct).ConfigureAwait(false);
        // When neither shape matches, arr is default(JsonElement), whose ValueKind is Undefined,
        // so the next check returns an empty list.
        var arr = raw.ValueKind == JsonValueKind.Array ? raw
            : (raw.ValueKind == JsonValueKind.Object && raw.TryGetProperty("items", out var its) ? its : default);
        if (arr.ValueKind != JsonValueKind.Array) return new List<BrainRule>();
        return JsonSerializer.Deserialize<List<BrainRule>>(arr, ActivityAJson.Default.ListBrainRule) ?? new List<BrainRule>();
    }
    public async Task<BrainRule?> RuleOfAsync(string phone, CancellationToken ct = default)
    {
        string d = CrmFormat.Digits(phone);
        var rules = await RulesAsync(ct).ConfigureAwait(false);
        // Rules are compared on digits only, so "+351 912" and "351912" match. The first match
        // wins, and null is returned when none matches. Every call fetches the full rule list
        // again.
        return rules.FirstOrDefault(r => CrmFormat.Digits(r.Phone) == d);
    }
    /// <summary>
    /// Updates when a rule is given and creates one otherwise; digits and name are used only on the
    /// create path.
    /// </summary>
    public async Task<BrainRule> SaveRuleAsync(BrainRule? existing, string digits, string? name, bool? aiEnabled, string? instructions, CancellationToken ct = default)
    {
        if (existing is not null)
        {
            // On update, only the arguments that are non-null are put in the body, so omitted ones
            // are left as they are on the server.
            var req = new JsonObject();
            if (aiEnabled is bool a) req["ai_enabled"] = a;
            if (instructions is not null) req["instructions"] = instructions;
            await _api.PutJsonAsync<System.Text.Json.JsonElement>("brain/contacts/" + Q(existing.IdText), req, ActivityAJson.Default.JsonElement, ct).ConfigureAwait(false);
            // Returns a local copy merged from the arguments rather than the server's reply,
            // keeping existing values wherever an argument was null.
            return existing with { AiEnabled = aiEnabled ?? existing.AiEnabled, Instructions = instructions ?? existing.Instructions };
        }
        // On create, a blank name is sent as null, missing instructions as "", and AI defaults to
        // enabled.
        var req2 = new JsonObject { ["phone"] = digits, ["name"] = string.IsNullOrWhiteSpace(name) ? null : name, ["instructions"] = instructions ?? "", ["ai_enabled"] = aiEnabled ?? true };
        return await _api.PostJsonAsync<BrainRule>("brain/contacts", req2, ActivityAJson.Default.BrainRule, ct).ConfigureAwait(false);
    }

    // ---- conversations -------------------------------------------------------
    public Task<ConvList> ConversationsAsync(string? q = null, int limit = 100, string? ch = null, CancellationToken ct = default)
        => _api.GetAsync<ConvList>($"api/ui/activity?limit={limit}" + (string.IsNullOrEmpty(q) ? "" : "&q=" + Q(q)) + (string.IsNullOrEmpty(ch) ? "" : "&ch=" + Q(ch)), ActivityAJson.Default.ConvList, ct);
    /// <summary>The autopilot is looked up by the contact's email address,
    /// so an email card must strip the "email:" prefix and any
    /// "#..." route suffix before asking.</summary>
    public static string EmailAddress(string phoneRaw)
    {
        var noPrefix = phoneRaw.StartsWith("email:", StringComparison.Ordinal) ? phoneRaw[6..] : phoneRaw;
        return noPrefix.Split('#')[0];
    }
    public Task<EmailAutopilotOf> EmailAutopilotOfAsync(string addr, CancellationToken ct = default)
        => _api.GetAsync<EmailAutopilotOf>("api/automations/email-autopilot/by-contact?addr=" + Q(addr),
            ActivityAJson.Default.EmailAutopilotOf, ct);
    /// <summary>
    /// true resumes the autopilot and false pauses it, both with an empty JSON body.
    /// </summary>
    public Task SetEmailAutopilotAsync(long id, bool on, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>(
            $"api/automations/email_autopilot/{id}/" + (on ? "resume" : "pause"),
            new JsonObject(), ActivityAJson.Default.JsonElement, ct);
    public Task ConsentAsync(bool enabled, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/ui/activity/consent", new JsonObject { ["enabled"] = enabled }, ActivityAJson.Default.JsonElement, ct);
    public Task<ConvDetail> ConversationAsync(string phone, CancellationToken ct = default)
        => _api.GetAsync<ConvDetail>("api/ui/conversation?phone=" + Q(phone), ActivityAJson.Default.ConvDetail, ct);
    /// <summary>Call recordings of a contact, at most four.</summary>
    public async Task<IReadOnlyList<CallRecording>> CallRecordingsAsync(string digits, CancellationToken ct = default)
    {
        // An empty digit string returns at once without a request.
        if (string.IsNullOrEmpty(digits)) return Array.Empty<CallRecording>();
        try
        {
            var o = await _api.GetAsync<CallRecordingsOut>("api/crm/calls/recordings?phone=" + Q(digits),
                CallRecJson.Default.CallRecordingsOut, ct).ConfigureAwait(false);
            // Caps the list at four; a missing Items list gives an empty result.
            return [.. (o.Items ?? new List<CallRecording>()).Take(4)];
        }
        catch (ApiException) { return Array.Empty<CallRecording>(); }
    }
    /// <summary>
    /// The id is formatted with the invariant culture, so the path carries plain digits whatever
    /// the current locale.
    /// </summary>
    public Task<byte[]?> CallRecordingAsync(CallRecording r, CancellationToken ct = default)
        => _api.GetBytesAsync("api/crm/calls/recording/" + r.Route + "/" + r.Id.ToString(CultureInfo.InvariantCulture), ct);
    public Task<ConvMedia?> MediaAsync(string mid, CancellationToken ct = default)
        => _api.GetAsync<ConvMedia>("api/ui/media?mid=" + Q(mid), ActivityAJson.Default.ConvMedia, ct);
    public Task SendAsync(string phone, string text, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/ui/send", new JsonObject { ["phone"] = phone, ["text"] = text }, ActivityAJson.Default.JsonElement, ct);
    /// <summary>Sends a voice note as audio, or as a WAV file on channels
    /// that take it as a file.</summary>
    public Task SendVoiceNoteAsync(string phone, byte[] wav, CancellationToken ct = default)
    {
        // Channels that match VoiceNoteAsFile get the WAV as a file attachment; all others get
        // base64 audio in the audio_b64 field.
        if (!VoiceNoteAsFile(phone))
            return _api.PostJsonAsync<JsonElement>("api/ui/send-audio",
                new JsonObject { ["phone"] = phone, ["audio_b64"] = Convert.ToBase64String(wav) },
                ActivityAJson.Default.JsonElement, ct);
        return SendFileAsync(phone, wav, "audio/wav", "voice.wav", "", ct);
    }
    /// <summary>
    /// The pattern is anchored and case-sensitive, and the prefix must be followed by a colon. So
    /// "tg:123" matches, while "TG:123", "351912" and null (treated as "") do not.
    /// </summary>
    public static bool VoiceNoteAsFile(string phone) =>
        Regex.IsMatch(phone ?? "", "^(fb|ig|tg|telegram|web|email):");
    /// <summary>
    /// The file bytes travel base64-encoded inside the JSON body, so the payload is about four
    /// thirds of the raw size.
    /// </summary>
    public Task SendFileAsync(string phone, byte[] data, string mime, string name, string caption, CancellationToken ct = default)
        => _api.PostJsonAsync<JsonElement>("api/ui/send-file", new JsonObject { ["phone"] = phone, ["data"] = Convert.ToBase64String(data), ["mimetype"] = mime, ["name"] = name, ["caption"] = caption }, ActivityAJson.Default.JsonElement, ct);
    public async Task<bool> DeleteConversationAsync(string phone, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, "api/ui/conversation?phone=" + Q(phone));
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        return resp is not null && resp.IsSuccessStatusCode;
    }
    /// <summary>
    /// Returns the server's Ok flag; transport and API errors propagate from _api.
    /// </summary>
    public async Task<bool> RenameAsync(string phone, string name, CancellationToken ct = default)
        => (await _api.PostJsonAsync<OkOut>("api/ui/contact-name", new JsonObject { ["phone"] = phone, ["name"] = name }, ActivityAJson.Default.OkOut, ct).ConfigureAwait(false)).Ok;
    // Lead-card assist
    public Task<LeadBySession> CardOfAsync(string key, bool create, CancellationToken ct = default)
        => _api.GetAsync<LeadBySession>("api/crm/leads/by-session?key=" + Q(key) + (create ? "&create=1" : ""), ActivityAJson.Default.LeadBySession, ct);
    // Tasks: manual + AI-suggested.
    public Task<OverviewData> OverviewAsync(CancellationToken ct = default)
        => _api.GetAsync<OverviewData>("api/crm/dashboard", ActivityAJson.Default.OverviewData, ct);
    /// <summary>
    /// Fetches only the first page of suggested tasks.
    /// </summary>
    public Task<SuggestedTasks> SuggestedAsync(CancellationToken ct = default)
        => _api.GetAsync<SuggestedTasks>("api/crm/tasks?status=suggested&page=1", ActivityAJson.Default.SuggestedTasks, ct);
    // HTTP helpers shared by the tasks above
    private async Task<HttpResponseMessage?> SendRawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var token = _token();
        // The token is attached to the request itself rather than to the shared client's default
        // headers.
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Only HttpRequestException becomes null; cancellation and other exceptions still
        // propagate. The caller owns the returned response and must dispose it.
        try { return await _raw.SendAsync(req, ct).ConfigureAwait(false); } catch (HttpRequestException) { return null; }
    }
    private async Task<byte[]?> BytesAsync(string path, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        using var resp = await SendRawAsync(req, ct).ConfigureAwait(false);
        // Reads the whole body into memory and returns null on a transport failure or non-success
        // status.
        return resp is not null && resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
    }
}
