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
