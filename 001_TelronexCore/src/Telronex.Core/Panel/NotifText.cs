namespace Telronex.Core.Panel;

/// <summary>Wording rules for saved notifications.</summary>
public static class NotifText
{
    /// <summary>
    /// A message body must never carry a raw WhatsApp identity. Anything that slipped through
    /// (an old notification, a new message type) is rewritten to say WhatsApp, as the web's
    /// clip() does — the id stays on saved automation cards and the actions, where it's needed.
    /// </summary>
    public static string NoRawIds(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var words = text.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            // Punctuation is trimmed for matching only; the replace below keeps it in the word.
            var w = words[i].Trim(',', '.', ':', ';', '(', ')', '"', '\'');
            var at = w.IndexOf('@');
            if (at <= 0) continue;
            var local = w[..at];
            var host = w[(at + 1)..];
            // The host must match exactly and case-sensitively; the local part allows only digits,
            // '-' and ':'.
            if (local.All(c => char.IsAsciiDigit(c) || c is '-' or ':') && Hosts.Contains(host))
                words[i] = words[i].Replace(w, "WhatsApp");
        }
        return string.Join(' ', words);
    }

    private static readonly HashSet<string> Hosts = new() { "lid", "s.whatsapp.net", "c.us", "g.us", "broadcast" };
}
