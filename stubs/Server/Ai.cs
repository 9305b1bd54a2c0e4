// Stands in for the TELRONEX web API: the AI is not rebuilt; every "AI" text here is computed from the request it answers.
using System.Text.Json.Nodes;

namespace Telronex.Server;

public static class Ai
{
    public static string Cut(string s, int n) => s.Length <= n ? s : s[..n].TrimEnd() + "…";

    /// <summary>The words of a request, cut to a short quote.</summary>
    public static string Quote(string s) => "“" + Cut(string.Join(' ', (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), 160) + "”";

    /// <summary>A chat reply: names what was asked and what the account holds that the words point at.</summary>
    public static string Reply(Account a, string message, int historyTurns)
    {
        var words = message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var kinds = a.Cols.Where(c => c.Value.Count > 0 && words.Any(w => c.Key.Contains(w.Trim('?', '.', '!', ',').ToLowerInvariant().TrimEnd('s')) && w.Length > 3))
                          .Select(c => $"{c.Value.Count} {c.Key}").ToList();
        var text = $"Stand-in assistant: you asked {Quote(message)} ({words.Length} words";
        text += historyTurns > 0 ? $", after {historyTurns} earlier lines)." : ").";
        if (kinds.Count > 0) text += " Your account holds " + string.Join(", ", kinds) + ".";
        return text;
    }

    /// <summary>The panels a reply opens and the app actions it runs, as the message names them (the client's ChatPanels
    /// reads them): "show/open/pick/change/upload" with voices, languages, website chat, avatars, library, documents,
    /// photos (of PRODUCT, my photo); "dark mode on/off", "bigger/smaller/reset text", "open the X screen", "conversation
    /// with NAME", "add/remove folder X", "switch language to X", "set avatar to N" (a gallery picture, kept as the AI's).</summary>
    public static (JsonArray Panels, JsonArray App) Acts(Account a, string m)
    {
        const System.Text.RegularExpressions.RegexOptions I = System.Text.RegularExpressions.RegexOptions.IgnoreCase;
        System.Text.RegularExpressions.Match Find(string pattern) => System.Text.RegularExpressions.Regex.Match(m, pattern, I);
        var panels = new List<string>();
        var app = new List<string>();
        if (Find(@"\b(show|open|pick|choose|change|upload|see)\b").Success)
        {
            foreach (var (words, panel) in new[] { ("voices", "voices"), ("languages", "languages"), ("website chat|widget", "website_chat"), ("avatars", "avatars"), ("library|media", "media"), ("documents", "documents") })
                if (Find($@"\b({words})\b").Success) panels.Add(panel);
            if (Find(@"\bphotos of (?:the )?([\w -]*\w)") is { Success: true } product) panels.Add("product_photos=" + product.Groups[1].Value);
            else if (Find(@"\bmy photo\b").Success) panels.Add("owner_photo");
            else if (Find(@"\bphotos\b").Success) panels.Add("photos");
        }
        if (Find(@"\bdark mode (?<v>on|off)\b|\b(?:turn|switch) (?<v>on|off) (?:the )?dark mode\b|\b(?<v>light) mode\b") is { Success: true } dark)
            app.Add(dark.Groups["v"].Value.ToLowerInvariant() == "on" ? "dark_on" : "dark_off");
        if (Find(@"\b(?<v>bigger|larger|smaller|reset(?: the)?) (?:text|font)\b") is { Success: true } font)
            app.Add(font.Groups["v"].Value.ToLowerInvariant() switch { "smaller" => "font_down", var v when v.StartsWith("reset") => "font_reset", _ => "font_up" });
        if (Find(@"\bopen (?:the )?(\w+) (?:screen|page)\b") is { Success: true } screen) app.Add("open=" + screen.Groups[1].Value);
        if (Find(@"\bconversation with ([^.?!]+)") is { Success: true } conv
            && a.Col("conversations").FirstOrDefault(c => (Req.Str(c["name"]) ?? "").Contains(conv.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase) || Req.Str(c["phone"]) == conv.Groups[1].Value.Trim()) is { } found)
            app.Add("conv=" + Req.Str(found["phone"]));
        if (Find(@"\b(?<v>add|share|remove) (?:the )?folder ?(?<n>[^\s,!?]*)") is { Success: true } folder)
            app.Add((folder.Groups["v"].Value.ToLowerInvariant() == "remove" ? "pc_folder_remove=" : "pc_folder_add=") + folder.Groups["n"].Value.TrimEnd('.'));
        if (Find(@"\b(?:switch|change) (?:the )?language to (\w+)") is { Success: true } lang
            && Panel.Languages.FirstOrDefault(l => l.Code.Equals(lang.Groups[1].Value, StringComparison.OrdinalIgnoreCase) || l.Name.StartsWith(lang.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) is { Code: { } code })
            app.Add("lang_" + code);
        if (Find(@"\b(?:change|set) (?:the |your )?avatar to (?:picture )?g?([1-8])\b") is { Success: true } pic)
            app.Add("avatar=" + (string)(a.Profile["ai_avatar_url"] = $"static/avatars/gallery/{pic.Groups[1].Value}.png"));
        return (new JsonArray(panels.Select(p => (JsonNode?)p).ToArray()), new JsonArray(app.Select(x => (JsonNode?)x).ToArray()));
    }

    /// <summary>A short title made of the first words asked.</summary>
    public static string Title(string message) => Cut(string.Join(' ', message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6)), 60);

    /// <summary>A text improved: the same words, tidied, with what it was asked for named.</summary>
    public static string Improve(string text, string what)
    {
        var t = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (t.Length > 0) t = char.ToUpperInvariant(t[0]) + t[1..];
        if (t.Length > 0 && !".!?".Contains(t[^1])) t += ".";
        return what.Length > 0 ? $"{t} ({what})" : t;
    }

    /// <summary>Fields picked out of free text: e-mail, phone, a money amount, and the first words as a name/title.</summary>
    public static JsonObject Fields(string text)
    {
        var f = new JsonObject();
        var email = System.Text.RegularExpressions.Regex.Match(text, @"[\w.+-]+@[\w-]+\.[\w.]+");
        if (email.Success) f["email"] = email.Value;
        var phone = System.Text.RegularExpressions.Regex.Match(text, @"\+?\d[\d ()-]{6,}\d");
        if (phone.Success) f["phone"] = phone.Value;
        var rest = text;
        if (email.Success) rest = rest.Replace(email.Value, "");
        if (phone.Success) rest = rest.Replace(phone.Value, "");
        var name = string.Join(' ', rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(3)).Trim(',', '.', ';');
        if (name.Length > 0) { f["name"] = name; f["title"] = name; }
        if (text.Length > 0) f["notes"] = text;
        return f;
    }
}
