namespace Telronex.Core.Panel;

/// <summary>
/// Notification icon mapping. WhatsApp / Telegram / Messenger / Instagram / Call / Booking
/// get a distinct icon + brand colour; the generic bell otherwise.
/// </summary>
public static class NotifIcon
{
    /// <summary>
    /// (glyph, icon family, brand colour or null) for the bell cell. Null colour = caller's default.
    /// </summary>
    public static (string Icon, string Family, string? Color) Of(NotifItem it)
    {
        // Null fields become empty strings so the tests below never throw.
        var title = (it.Title ?? "").ToLowerInvariant();
        var kind = it.Kind ?? "";
        var channel = it.Channel ?? "";
        var id = it.Id ?? "";
        // Checks run in order and the first match wins, so a title mentioning both WhatsApp and a
        // call gets the WhatsApp icon. Title tests are case-insensitive substring matches;
        // channel, kind and id must match exactly.
        if (channel == "whatsapp" || id.StartsWith("m_", StringComparison.Ordinal) || title.Contains("whatsapp"))
            return ("\uF232", "FaBrands", "#25d366");
        if (title.Contains("telegram")) return ("\uF2C6", "FaBrands", "#2aabee");
        if (channel == "messenger" || kind == "msg_messenger" || title.Contains("messenger")
            || title.Contains("facebook"))
            return ("\uF39F", "FaBrands", "#0084ff");
        if (channel == "instagram" || kind == "msg_instagram" || title.Contains("instagram"))
            return ("\uF16D", "FaBrands", "#e1306c");
        if (title.Contains("chamada") || title.Contains("call") || title.Contains("llamada"))
            return ("\uF095", "FaSolid", "#6366f1"); // phone
        if (kind == "booking" || id.StartsWith("b_", StringComparison.Ordinal) || title.Contains("agendamento")
            || title.Contains("booking") || title.Contains("cita") || title.Contains("compromisso"))
            return ("\uF133", "FaRegular", "#6366f1"); // calendar-days
        return ("\uF0F3", "FaRegular", null); // bell
    }
}
