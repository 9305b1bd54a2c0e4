/*
 * Checks the panel rules directly, with no server: push filtering, the mapping of notification
 * URLs to desktop pages, and the text catalogue's fallback, code parsing and start-language
 * detection. A second class uses the shared Strings catalogue inside the desk collection and
 * restores its Missing hook afterwards.
 */
using Telronex.Core.Account;
using Telronex.Core.I18n;
using Telronex.Core.Panel;

namespace Telronex.Tests.Core;

// Where a notification lands, which ones the push preferences hide, and how texts fall back.
public class PanelRulesTests
{
    /// <summary>
    /// Builds a notification in which only the id and the kind vary; every other field is fixed.
    /// </summary>
    private static NotifItem Item(string id, string? kind) => new(id, "t", "b", kind, null, null, 1);

    [Fact]
    public void PushPreferencesHideByIdPrefixThenByKind()
    {
        // Push is on, with message and sale off and booking on.
        var push = new NotifChannel(true, new() { ["message"] = false, ["booking"] = true, ["sale"] = false });
        // m_1 is hidden even though its kind, booking, is allowed, because the m_ prefix is
        // expected to select the message preference.
        Assert.False(PushFilter.Allowed(Item("m_1", "booking"), push));   // the id prefix decides first
        Assert.True(PushFilter.Allowed(Item("b_1", null), push));
        // An id without a known prefix falls through to the kind.
        Assert.False(PushFilter.Allowed(Item("x", "sale"), push));
        Assert.True(PushFilter.Allowed(Item("x", "unknown"), push));      // an unknown type never hides
        // With the channel off the item is hidden, whatever its preferences say.
        Assert.False(PushFilter.Allowed(Item("b_1", null), push with { On = false }));
        Assert.True(PushFilter.Allowed(Item("m_1", null), null));          // no snapshot allows everything
    }

    [Fact]
    public void NotificationUrlsMapToPages()
    {
        Assert.Equal(new NotifTarget(NotifTargetKind.Page, "chat"), NotifRoute.Map("/pt/panel/dashboard"));
        // A task query gives a Task target carrying the task id.
        Assert.Equal(new NotifTarget(NotifTargetKind.Task, "chat", "42"), NotifRoute.Map("/chat?task=42"));
        // The + in the open query becomes a space and is percent-encoded into the page path.
        Assert.Equal(new NotifTarget(NotifTargetKind.Page, "activity", "/activity/conversations/a%20b"),
            NotifRoute.Map("/activity/conversations?open=a+b"));
        Assert.Equal(new NotifTarget(NotifTargetKind.Page, "activity", "/activity/leads?stage=new"), NotifRoute.Map("/leads?stage=new"));
        Assert.Equal(new NotifTarget(NotifTargetKind.Page, "reunioes", "/reunioes/7"), NotifRoute.Map("/meetings/7"));
        // A meetings path with a non-numeric id falls back to the meetings list.
        Assert.Equal(new NotifTarget(NotifTargetKind.Page, "reunioes", "/reunioes"), NotifRoute.Map("/meetings/x"));
        Assert.Equal(NotifTargetKind.External, NotifRoute.Map("https://other.example/a").Kind);
        // Empty input gives a Detail target.
        Assert.Equal(NotifTargetKind.Detail, NotifRoute.Map("").Kind);
    }

    [Fact]
    public void CatalogFallsBackToEnglishThenTheKeyShows()
    {
        var bundle = new Dictionary<string, Dictionary<string, string?>>
        {
            ["a"] = new() { ["pt"] = "olá", ["en"] = "hello" },
            ["b"] = new() { ["en"] = "only english" },
        };
        var catalog = new TextCatalog(bundle, null, null);
        Assert.Equal("olá", catalog.Get(Lang.Pt, "a"));
        // b has no Spanish text, so the English one is used.
        Assert.Equal("only english", catalog.Get(Lang.Es, "b"));
        // A key missing in every language throws rather than returning null.
        Assert.Throws<KeyNotFoundException>(() => catalog.Get(Lang.En, "c"));
        Assert.True(catalog.Has(Lang.Pt, "a"));
        // Has checks only the language asked for and ignores the English fallback.
        Assert.False(catalog.Has(Lang.Pt, "b"));
    }

    /// <summary>
    /// Brazilian Portuguese maps to br, other Portuguese to pt and any Spanish to es; an
    /// unsupported code or null maps to en.
    /// </summary>
    [Theory]
    [InlineData("pt_BR.UTF-8", "br")]
    [InlineData("pt-PT", "pt")]
    [InlineData("es_MX", "es")]
    [InlineData("de", "en")]
    [InlineData(null, "en")]
    public void CatalogParsesServerAndLocaleCodes(string? code, string lang)
        => Assert.Equal(lang, new TextCatalog(new Dictionary<string, Dictionary<string, string?>>(), null, null).Parse(code).Code);

    /// <summary>
    /// The region decides for BR, AO and MX, whatever the UI language; for US the supported UI
    /// language es is kept.
    /// </summary>
    [Theory]
    [InlineData("de", "BR", "br")]
    [InlineData("en", "AO", "pt")]
    [InlineData("", "MX", "es")]
    [InlineData("es", "US", "es")]
    public void CatalogDetectsTheStartLanguage(string ui, string region, string lang)
        => Assert.Equal(lang, new TextCatalog(new Dictionary<string, Dictionary<string, string?>>(), null, null).Detect(ui, region).Code);
}

// Strings is the program's one catalogue: run beside the running program (its collection), which also reads it.
[Collection("desk")]
public class StringsTests
{
    [Fact]
    public void AKeyWithoutTextShowsItselfAndIsToldOnce()
    {
        var told = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Strings is shared with the running program, so the previous hook is saved here and
        // restored in finally.
        var before = Strings.Missing;
        // The hook records only no.such. keys, so missing keys reported by the running program do
        // not land in told.
        Strings.Missing = key => { if (key.StartsWith("no.such.", StringComparison.Ordinal)) told.Enqueue(key); };
        try
        {
            Assert.Equal("no.such.key", Strings.Get(Lang.En, "no.such.key"));
            Assert.Equal("no.such.key", Strings.Get(Lang.Pt, "no.such.key"));
            // Two lookups in two languages must produce a single report.
            Assert.Equal(["no.such.key"], told);
        }
        finally { Strings.Missing = before; }
    }
}
