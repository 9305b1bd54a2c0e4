/*
 * Fixed tables of section sub-bar entries, built once as static arrays of string tuples.
 */
namespace Telronex.Core.Panel;

// Entrées des sous-barres de sections — source unique ;
// clé = ancre #href, valeur = clé i18n du libellé.
public static class SectionMenus
{
    /// <summary>
    /// Eight entries, each a single-character escape string paired with a short key that has no
    /// namespace prefix.
    /// </summary>
    public static readonly (string I, string L)[] AiProfile =
    {
        ("\uf2c1", "identity"), ("\uf0b1", "business"), ("\uf086", "comm"), ("\uf1ab", "langs"),
        ("\uf4fe", "role"), ("\uf140", "objective"), ("\uf3ed", "rules"), ("\uf130", "voice"),
    };

    /// <summary>
    /// Six entries that put an anchor key before the escape string and the label; the label keys
    /// use the "brain." prefix.
    /// </summary>
    public static readonly (string K, string I, string L)[] Brain =
    {
        ("knowledge", "\uf044", "brain.brain_section_knowledge"), ("links", "\uf0c1", "brain.brain_label_add_link"),
        ("docs", "\uf15c", "brain.brain_label_upload_doc"), ("availability", "\uf017", "brain.avail_title"),
        ("products", "\uf466", "brain.brain_section_products"), ("forms", "\uf46d", "brain.brain_section_forms"),
    };

    /// <summary>
    /// Ten anchor and label pairs with no escape string; the label keys use the "acct." prefix.
    /// </summary>
    public static readonly (string K, string L)[] Account =
    {
        ("verification", "acct.kyc.t"), ("sec-notif", "acct.nt.t"),
        ("sec-billing", "acct.m.billing"), ("sec-devices", "acct.dev.t"),
        ("sec-computer", "acct.comp.t"), ("sec-mcp-tools", "acct.mcpt.t"),
        ("sec-tvs", "acct.tv.t"), ("sec-formats", "acct.fm.t"),
        ("sec-security", "acct.m.security"), ("ep-del-sec", "acct.del.t"),
    };
}
